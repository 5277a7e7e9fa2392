using System;
using System.Globalization;
using System.Text;

namespace ClockDaddy
{
    /// <summary>Reads the game's own time and date. All times are game time, never real time.</summary>
    internal static class GameClock
    {
        /// <summary>
        /// Every member below reads EnvMan, ZNet or the local player without a null check, so
        /// callers test this first.
        /// </summary>
        public static bool Ready
        {
            get { return EnvMan.instance != null && ZNet.instance != null && Player.m_localPlayer != null; }
        }

        /// <summary>Time of day in hours, 0 to 24.</summary>
        public static float Hour
        {
            get { return EnvMan.instance.GetDayFraction() * 24f; }
        }

        /// <summary>The in-game day number.</summary>
        public static int LogicDay
        {
            get { return EnvMan.instance.GetCurrentDay(); }
        }

        /// <summary>Time of day in hours, 0 to 24, worked out from the total elapsed seconds.</summary>
        /// <remarks>
        /// The reminder's window and day increment are judged against this rather than <see cref="Hour"/>.
        /// </remarks>
        public static float LogicHour
        {
            get
            {
                EnvMan env = EnvMan.instance;
                double len = env.m_dayLengthSec;
                // The remainder of total seconds over the day length gives the fraction of the
                // current day; with a 1800-second day and 2700 seconds elapsed, t is 0.5 before
                // rescaling.
                float t = (float)(env.m_totalSeconds % len / len);
                return env.RescaleDayFraction(t) * 24f;
            }
        }

        public static int Day
        {
            get { return EnvMan.instance.GetDay(); }
        }

        /// <summary>Formats an hour-of-day value using the player's configured pattern.</summary>
        /// <param name="minuteStep">Round down to this many minutes.</param>
        public static string FormatTime(float hour, int minuteStep)
        {
            // Truncates rather than rounds: 17.99 hours gives 1079 minutes, and a step of 15 takes
            // that down to 1065, shown as 5:45 PM.
            var minutes = (int)(hour * 60f);
            if (minuteStep > 1) minutes -= minutes % minuteStep;

            // The modulo wraps an hour of exactly 24 back to midnight of the same date; only the
            // clock part of Today is ever shown.
            return Format(DateTime.Today.AddMinutes(minutes % (24 * 60)));
        }

        /// <summary>Formats a game or real time of day using the player's configured pattern.</summary>
        public static string Format(DateTime time)
        {
            try
            {
                return time.ToString(Settings.TimeFormat.Value, CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                // A half-typed pattern would tear through every frame the message stays up.
                return time.ToString("h:mm tt", CultureInfo.InvariantCulture);
            }
        }

        public static string TimeOfDay(float hour)
        {
            // Half-open ranges, so 12:00 is Afternoon and anything from 21:00 to before 5:00,
            // negatives included, is Night.
            if (hour >= 5f && hour < 12f) return "Morning";
            if (hour >= 12f && hour < 17f) return "Afternoon";
            if (hour >= 17f && hour < 21f) return "Evening";
            return "Night";
        }

        /// <summary>"45m" or "3h 20m".</summary>
        public static string Duration(float hours)
        {
            var minutes = (int)(hours * 60f);
            // Anything under one minute, or negative, reads "now" rather than "0m".
            if (minutes <= 0) return "now";
            if (minutes < 60) return $"{minutes}m";

            // Minutes are padded to two digits past the hour mark, so 3.5 hours reads "3h 30m".
            return $"{minutes / 60}h {minutes % 60:00}m";
        }

        /// <summary>
        /// Fills a message template. <c>{0}</c> to <c>{3}</c> are accepted as positional aliases for
        /// older templates.
        /// </summary>
        public static string Expand(string template, Reminder reminder)
        {
            if (string.IsNullOrEmpty(template)) return string.Empty;

            var sb = new StringBuilder(template);
            // BepInEx stores a string with its backslashes doubled.
            sb.Replace(@"\n", "\n");

            // Templates without braces have nothing to fill in, so none of the providers below run for them.
            if (template.IndexOf('{') < 0) return sb.ToString();

            // Read once so every token in one message agrees on the same hour.
            float hour = Hour;
            int step = Settings.MinuteStep.Value;

            // Positional aliases are rewritten to named tokens first, so the named pass below
            // fills both forms.
            sb.Replace("{0}", "{gametime}")
              .Replace("{1}", "{tod}")
              .Replace("{2}", "{day}")
              .Replace("{3}", "{realtime}");

            Replace(sb, "{gametime}", () => FormatTime(hour, step));
            Replace(sb, "{day}", () => Day.ToString());
            Replace(sb, "{tod}", () => TimeOfDay(hour));
            Replace(sb, "{realtime}", () => Format(DateTime.Now));
            Replace(sb, "{bedtime}", () => FormatTime(Reminder.StartHour, 1));
            Replace(sb, "{bedtimein}", () => Duration(reminder.HoursUntilBedtime(hour)));
            Replace(sb, "{biome}", () => BiomeName(Player.m_localPlayer.GetCurrentBiome()));
            Replace(sb, "{weather}", () => Weather.DisplayName(Weather.CurrentEnv));
            Replace(sb, "{nextweather}", () => Weather.NextEnv != null ? Weather.DisplayName(Weather.NextEnv) : "?");
            Replace(sb, "{weatherin}", () => Weather.Countdown(Weather.SecondsUntilChange));

            // Counts every connected player, so only worked out when the template asks for it.
            Replace(sb, "{sleeping}", SleepText);
            Replace(sb, "{silencekey}", () => Settings.SilenceKey.Value.ToString());
            Replace(sb, "{snoozekey}", () => Settings.SnoozeKey.Value.ToString());

            return sb.ToString();
        }

        /// <summary>How many of the players currently connected are in a bed.</summary>
        internal static void SleepCounts(out int inBed, out int total)
        {
            SleepCounts(out inBed, out total, out _);
        }

        /// <summary>As above, also counting players whose state has not reached this client yet.</summary>
        /// <remarks>
        /// When the server's player list holds more players than are loaded here, the count is taken from
        /// each connected player's ZDO instead.
        /// </remarks>
        internal static void SleepCounts(out int inBed, out int total, out int unknown)
        {
            inBed = 0;
            total = 0;
            unknown = 0;

            // First pass counts only players whose objects are loaded on this client.
            foreach (Player player in Player.GetAllPlayers())
            {
                total++;
                if (player.InBed()) inBed++;
            }

            // ZNet.GetPlayerList holds everyone connected, including players whose ZDO has not reached
            // this client yet, so those show up in `total` but not above.
            var connected = ZNet.instance != null ? ZNet.instance.GetPlayerList() : null;
            // When the server list is no longer than the local one, the local count stands as it
            // is.
            if (connected == null || connected.Count <= total) return;

            total = connected.Count;
            // The local counts are thrown away here so no player is counted twice across the two
            // passes.
            inBed = 0;
            unknown = 0;

            foreach (ZNet.PlayerInfo p in connected)
            {
                ZDO zdo = ZDOMan.instance != null && !p.m_characterID.IsNone()
                    ? ZDOMan.instance.GetZDO(p.m_characterID)
                    : null;

                // A player with no character yet, or whose ZDO is absent here, is counted as
                // unknown, never as awake.
                if (zdo == null) { unknown++; continue; }

                if (zdo.GetBool(ZDOVars.s_inBed, false)) inBed++;
            }
        }

        /// <summary>Whether the reminder should treat the bed as already taken by someone.</summary>
        internal static bool AnyoneInBed()
        {
            // A synced count, when available, is preferred over the local count; unknown players
            // do not count as in bed.
            if (SleepSync.TryGet(out int inBed, out _)) return inBed > 0;

            SleepCounts(out inBed, out _);
            return inBed > 0;
        }

        private static string SleepText()
        {
            if (SleepSync.TryGet(out int synced, out int connected))
                return synced + "/" + connected;

            SleepCounts(out int inBed, out int total, out int unknown);
            // A "+" after the in-bed count marks it as a lower bound, for example "2+/5" when some
            // players are unknown.
            return (unknown > 0 ? inBed + "+" : inBed.ToString()) + "/" + total;
        }

        private static void Replace(StringBuilder sb, string token, Func<string> value)
        {
            // Ordinal, so the search does not depend on the current culture.
            if (sb.ToString().IndexOf(token, StringComparison.Ordinal) >= 0)
                sb.Replace(token, value());
        }

        private static string BiomeName(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.BlackForest: return "Black Forest";
                case Heightmap.Biome.AshLands: return "Ashlands";
                case Heightmap.Biome.DeepNorth: return "Deep North";
                case Heightmap.Biome.Mistlands: return "Mistlands";
                // No biome gives an empty string so the template leaves no text there.
                case Heightmap.Biome.None: return "";
                default: return biome.ToString();
            }
        }
    }
}
