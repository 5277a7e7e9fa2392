using UnityEngine;

namespace ClockDaddy
{
    /// <summary>
    /// Reminds the player while they are allowed to sleep on an evening and have not done so.
    /// </summary>
    internal sealed class Reminder
    {
        /// <summary>
        /// A sentinel no real day number reaches, so each per-night field starts out matching no
        /// night.
        /// </summary>
        private const int NoNight = int.MinValue;

        private readonly AudioSource _audio;

        private int _pingCount;
        private float _snoozeUntil;
        private float _lastPing;

        public bool Active { get; private set; }

        /// <summary>How many times tonight's reminder has gone off.</summary>
        internal int PingCount { get { return _pingCount; } }
        public bool Snoozed
        {
            // Compared against the current or next night, so a snooze from a past night no longer
            // counts as snoozed.
            get { return GameClock.Ready && _snoozedNight == CurrentOrNextNight(GameClock.LogicDay, GameClock.LogicHour); }
        }

        public float SnoozeLeft
        {
            get { return Snoozed ? Mathf.Max(0f, _snoozeUntil - Time.realtimeSinceStartup) : 0f; }
        }

        /// <summary>How many times the early warning has fired.</summary>
        internal int HeadsUpCount { get; private set; }
        // Keyed by the night the reminder is for, so it cannot fire twice on the same one no matter
        // how a midnight crossing is handled.
        private int _night = NoNight;
        private int _silencedNight = NoNight;
        private int _headsUpNight = NoNight;
        private int _wentToBedNight = NoNight;
        private int _snoozedNight = NoNight;

        public Reminder(AudioSource audio)
        {
            _audio = audio;
        }

        /// <summary>The time the reminders start, in hours.</summary>
        public static float StartHour
        {
            get { return Settings.ToHour(Settings.BedTime.Value, 17f); }
        }

        private static float EndHour
        {
            get { return Settings.ToHour(Settings.GiveUpTime.Value, 6f); }
        }

        private static float HeadsUpHour
        {
            get { return Settings.ToHour(Settings.HeadsUpTime.Value, 16f); }
        }

        private static bool CrossesMidnight
        {
            get { return EndHour < StartHour; }
        }

        private static bool InWindow(float hour)
        {
            // For example, a start of 22 and an end of 6 cover 22:00 to 05:59, across midnight.
            if (CrossesMidnight) return hour >= StartHour || hour < EndHour;
            // A window within a single day.
            if (EndHour > StartHour) return hour >= StartHour && hour < EndHour;
            // Start and end equal: from bed time onwards.
            return hour >= StartHour;
        }

        /// <summary>The night a given day/hour falls into. Past midnight, the hours before the end belong to the previous night.</summary>
        private static int NightOf(int day, float hour)
        {
            // At 02:00 on day 5 with a 22 to 6 window, this is still night 4.
            return CrossesMidnight && hour < EndHour ? day - 1 : day;
        }

        /// <summary>The night whose reminder is current, or is next if this one is over already.</summary>
        private static int CurrentOrNextNight(int day, float hour)
        {
            if (InWindow(hour)) return NightOf(day, hour);
            // Outside the window and already past the start (only when the end is later than the
            // start the same day), tonight's reminder is over, so the next day's night is meant.
            return hour >= StartHour ? day + 1 : day;
        }

        /// <summary>Hours until the window opens, from a time that is outside it.</summary>
        public float HoursUntilBedtime(float hour)
        {
            // Repeat keeps the answer in 0 to 24: an hour of 23 with a start of 21 gives 22 hours
            // until bedtime.
            return InWindow(hour) ? 0f : Mathf.Repeat(StartHour - hour, 24f);
        }

        public bool SilencedTonight
        {
            get { return GameClock.Ready && _silencedNight == CurrentOrNextNight(GameClock.LogicDay, GameClock.LogicHour); }
        }

        /// <summary>
        /// Overrides <see cref="OwnsBed"/> when set.
        /// </summary>
        internal static bool? BedOverride;

        /// <summary>
        /// Whether the player has a bed of their own.
        /// </summary>
        /// <remarks>
        /// Judged by <c>PlayerProfile.HaveCustomSpawnPoint</c>. No profile at all means nothing to judge
        /// by, and counts as owning one.
        /// </remarks>
        private static bool OwnsBed()
        {
            if (BedOverride.HasValue) return BedOverride.Value;
            var game = Game.instance;
            var profile = game != null ? game.GetPlayerProfile() : null;
            return profile == null || profile.HaveCustomSpawnPoint();
        }

        public void Update()
        {
            // Cleared every frame, so Active is true only for frames in which the alarm is live.
            Active = false;

            if (!Settings.ReminderEnabled.Value || !GameClock.Ready) return;

            float hour = GameClock.LogicHour;
            Player player = Player.m_localPlayer;

            // Recorded before the checks below return, so going to bed counts even outside the window.
            bool asleep = player.InBed() || player.IsSleeping();
            // Marking comes before the bed and window checks so a nap before bed time still counts
            // toward tonight.
            if (asleep) MarkWentToBed(hour);

            if (!OwnsBed())
            {
                // No bed of their own: nothing to remind about, only the one joke.
                MaybeMockHomeless(hour);
                return;
            }

            // Outside the window only the early warning can fire.
            if (!InWindow(hour)) { MaybeHeadsUp(hour); return; }

            int night = NightOf(GameClock.LogicDay, hour);
            // A new night resets the ping count, so the first frame of each night pings at once.
            if (night != _night)
            {
                _night = night;
                _pingCount = 0;
            }

            if (_silencedNight == night || _wentToBedNight == night) return;

            // Already asleep or dead: leave them be.
            if (asleep || player.IsDead()) return;

            // Optionally stay quiet while the game would not let anyone sleep.
            if (Settings.OnlyWhenBedUsable.Value && !EnvMan.CanSleep()) return;

            // Snoozed, but the snooze is up: free the alarm again for tonight only.
            if (_snoozedNight == night)
            {
                if (Time.realtimeSinceStartup < _snoozeUntil) return;
                _snoozedNight = NoNight;
                // Resetting the count makes the alarm ping straight away once a snooze is over.
                _pingCount = 0;
            }

            Active = true;

            if (_pingCount == 0)
            {
                Ping();
            }
            else
            {
                float interval = Settings.RepeatSeconds.Value;
                int max = Settings.MaxRepeats.Value;
                // Zero repeats means no limit; otherwise the first ping plus max repeats can fire,
                // since the count is tested before it goes up.
                bool more = max == 0 || _pingCount <= max;

                // An interval of zero or less turns repeats off, leaving only the first ping.
                if (interval > 0f && more && Time.realtimeSinceStartup - _lastPing >= interval)
                    Ping();
            }
        }

        private bool _noBedJokeShown;

        /// <summary>The single joke, said once, from the heads-up time or inside the window.</summary>
        private void MaybeMockHomeless(float hour)
        {
            // Shown at most once for the object's life, not once a night.
            if (_noBedJokeShown || MessageHud.instance == null) return;

            // In the window, or between the heads-up time and bed time.
            if (!InWindow(hour) && !(hour >= HeadsUpHour && hour < StartHour)) return;

            _noBedJokeShown = true;
            MessageHud.instance.ShowMessage(
                MessageHud.MessageType.Center, "A real Viking would have a bed by now.", 0, null, false, true);
        }

        /// <summary>Whether the local player has been in their bed at any point tonight.</summary>
        internal bool WentToBedTonight
        {
            get { return GameClock.Ready && _wentToBedNight == CurrentOrNextNight(GameClock.LogicDay, GameClock.LogicHour); }
        }

        /// <summary>Recorded from the same local-player flag the alarm checks.</summary>
        private void MarkWentToBed(float hour)
        {
            if (InWindow(hour))
            {
                _wentToBedNight = NightOf(GameClock.LogicDay, hour);
                return;
            }

            // Outside the window, only the afternoon before bed time counts toward tonight.
            if (hour >= 12f && hour < StartHour) _wentToBedNight = GameClock.LogicDay;
        }

        /// <summary>The one-shot notice, sounded and shown before the window has opened.</summary>
        /// <remarks>
        /// Counts against tonight like everything else here, so anyone who has already been to bed, or
        /// has silenced tonight, is left alone.
        /// </remarks>
        private void MaybeHeadsUp(float hour)
        {
            if (!Settings.HeadsUpEnabled.Value) return;

            float from = HeadsUpHour;
            // A heads-up time that is not before bed time turns the early warning off.
            if (from >= StartHour || hour < from || hour >= StartHour) return;

            int night = CurrentOrNextNight(GameClock.LogicDay, hour);
            if (_headsUpNight == night || _silencedNight == night || _wentToBedNight == night) return;

            // Already in bed or dead: nobody to tell.
            Player player = Player.m_localPlayer;
            if (player.InBed() || player.IsSleeping() || player.IsDead()) return;

            // Recorded before the sound plays so the warning fires at most once per night.
            _headsUpNight = night;
            HeadsUpCount++;
            PlaySound();
            Show(Settings.HeadsUpMessage.Value);
        }

        /// <summary>Counts a ping, then plays and shows the reminder.</summary>
        private void Ping()
        {
            _pingCount++;
            _lastPing = Time.realtimeSinceStartup;
            PlayAndShow();
        }

        /// <summary>One press of the test button: <see cref="PlayAndShow"/> if there is a world to speak of, else a bare chime.</summary>
        public void TestPing()
        {
            if (!GameClock.Ready) { PlaySound(); return; }
            PlayAndShow();
        }

        /// <summary>The chime and the message, and nothing about pings or repeats.</summary>
        private void PlayAndShow()
        {
            PlaySound();
            Show(Settings.MessageText.Value);
        }

        private void Show(string template)
        {
            var style = Settings.MessageStyle.Value;
            // Never expands without a ready clock, since Expand reads the local player and the
            // environment.
            if (style == ReminderMessage.None || MessageHud.instance == null || !GameClock.Ready) return;
            if (string.IsNullOrEmpty(template)) return;

            string text = GameClock.Expand(template, this);
            var type = style == ReminderMessage.TopLeft
                ? MessageHud.MessageType.TopLeft
                : MessageHud.MessageType.Center;

            MessageHud.instance.ShowMessage(type, text, 0, null, true, true);
        }

        private void PlaySound()
        {
            AudioClip clip = Chime.Get(Settings.Sound.Value);
            if (clip != null && _audio != null)
                _audio.PlayOneShot(clip, Settings.Volume.Value);
        }

        public void ToggleSilence()
        {
            if (!GameClock.Ready) return;

            int night = CurrentOrNextNight(GameClock.LogicDay, GameClock.LogicHour);
            // A silence set for any other night counts as off, so pressing silences tonight.
            bool on = _silencedNight != night;

            _silencedNight = on ? night : NoNight;
            // Either way any snooze is cleared, and the last ping time is moved to now so a repeat
            // does not fire straight after the toggle.
            _snoozedNight = NoNight;
            _lastPing = Time.realtimeSinceStartup;

            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
                    on ? "ClockDaddy: silenced for tonight. Fine. Stay up." : "ClockDaddy: bedtime reminder back on.",
                    0, null, false, true);
            }
        }

        public void Snooze()
        {
            if (!GameClock.Ready) return;

            // Snoozing is allowed only while the alarm is live or already snoozed; pressing again
            // restarts the snooze.
            if (!Active && !Snoozed)
            {
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "ClockDaddy: nothing to snooze.", 0, null, false, true);
                return;
            }

            // Snoozes the night the current hour belongs to.
            _snoozedNight = NightOf(GameClock.LogicDay, GameClock.LogicHour);
            _snoozeUntil = Time.realtimeSinceStartup + Settings.SnoozeSeconds.Value;
            Active = false;

            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
                    "ClockDaddy: snoozed for " + Weather.Countdown(Settings.SnoozeSeconds.Value) + ".",
                    0, null, false, true);
            }
        }

        public void ToggleEnabled()
        {
            bool on = !Settings.ReminderEnabled.Value;
            Settings.ReminderEnabled.Value = on;
            _lastPing = Time.realtimeSinceStartup;

            if (MessageHud.instance != null && GameClock.Ready)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, on ? "ClockDaddy: alarm on" : "ClockDaddy: alarm off", 0, null, false, true);
        }
    }
}
