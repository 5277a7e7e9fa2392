/*
 * Declares the mod's settings plus helpers for sleep counts and weather. Settings.Bind must run
 * once with the plugin's ConfigFile before any entry is read; it fills every public ConfigEntry
 * field across six sections. SleepSync and Weather keep static state that is refreshed by Update
 * methods the caller invokes repeatedly, each throttled by unscaled time. On the server, SleepSync
 * counts players in bed and broadcasts the count, and each client caches it with an expiry.
 * Weather predicts the next environment and its countdown, Classify maps the name to a
 * WeatherKind, and WeatherIcons turns that kind into a cached texture.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ClockDaddy
{
    /// <summary>
    /// Which side of the clock text sits on its configured position, as used by the Alignment
    /// setting.
    /// </summary>
    public enum ClockAlign { Left, Center, Right }

    /// <summary>
    /// Choices for Message Style; per that setting's description, None keeps only the sound and the
    /// blinking.
    /// </summary>
    public enum ReminderMessage { None, Center, TopLeft }

    /// <summary>
    /// Choices for Ping Sound, which is bound with Chime as its default.
    /// </summary>
    public enum PingSound { None, Chime, Bell, Beeps, Cuckoo, MusicBox, Marimba, WindChimes, Triangle, Gong, Custom }

    /// <summary>
    /// Settings panel uses BepInEx.ConfigurationManager
    /// and its ConfigurationManagerAttributes hooks (order / hide / drawer).
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// Section names are shared by the config file and the settings panel. The leading digits
        /// keep the six sections in a fixed order wherever they are sorted by name.
        /// </summary>
        private const string SClock = "1 - Clock";
        private const string SLook = "2 - Clock Look";
        private const string SBed = "3 - Bedtime Reminder";
        private const string SBlink = "4 - Blink";
        private const string SWeather = "5 - Weather Icon";
        private const string SKeys = "6 - Hotkeys";

        /// <summary>
        /// Every ConfigEntry below stays null until Bind assigns it, so nothing may read these
        /// before the plugin binds its config.
        /// </summary>
        public static ConfigEntry<bool> ClockEnabled;
        public static ConfigEntry<string> ClockText;
        public static ConfigEntry<string> TimeFormat;
        public static ConfigEntry<int> MinuteStep;
        public static ConfigEntry<bool> HideWhenMapOpen;
        public static ConfigEntry<bool> HideInMenus;
        public static ConfigEntry<bool> HideWithHud;

        public static ConfigEntry<float> PositionX;
        public static ConfigEntry<float> PositionY;
        public static ConfigEntry<ClockAlign> Alignment;
        public static ConfigEntry<int> FontSize;
        public static ConfigEntry<bool> ScaleWithResolution;
        public static ConfigEntry<Color> TextColor;
        public static ConfigEntry<bool> BoldText;
        public static ConfigEntry<bool> Outline;
        public static ConfigEntry<Color> OutlineColor;

        public static ConfigEntry<bool> ReminderEnabled;
        public static ConfigEntry<string> BedTime;
        public static ConfigEntry<string> GiveUpTime;
        public static ConfigEntry<bool> HeadsUpEnabled;
        public static ConfigEntry<string> HeadsUpTime;
        public static ConfigEntry<string> HeadsUpMessage;
        public static ConfigEntry<ReminderMessage> MessageStyle;
        public static ConfigEntry<string> MessageText;
        public static ConfigEntry<PingSound> Sound;
        public static ConfigEntry<float> Volume;
        public static ConfigEntry<int> RepeatSeconds;
        public static ConfigEntry<int> MaxRepeats;
        public static ConfigEntry<int> SnoozeSeconds;
        public static ConfigEntry<bool> OnlyWhenBedUsable;
        public static ConfigEntry<bool> TestButtons;

        public static ConfigEntry<bool> BlinkEnabled;
        public static ConfigEntry<Color> BlinkColor;
        public static ConfigEntry<float> BlinkSpeed;
        public static ConfigEntry<string> BedtimeLine;
        public static ConfigEntry<string> SleepLine;

        public static ConfigEntry<bool> WeatherEnabled;
        public static ConfigEntry<float> WeatherX;
        public static ConfigEntry<float> WeatherY;
        public static ConfigEntry<int> WeatherIconSize;
        public static ConfigEntry<string> WeatherLabel;
        public static ConfigEntry<int> WeatherLabelSize;

        public static ConfigEntry<KeyboardShortcut> SilenceKey;
        public static ConfigEntry<KeyboardShortcut> SnoozeKey;
        public static ConfigEntry<KeyboardShortcut> ToggleClockKey;
        public static ConfigEntry<KeyboardShortcut> ToggleAlarmKey;

        /// <summary>
        /// Set by Bind and read by B, so B only works during or after Bind.
        /// </summary>
        private static ConfigFile _cfg;
        /// <summary>
        /// Panel order for the next entry bound through B. Bind resets it to 1000 at each section,
        /// and B counts it down by one per entry.
        /// </summary>
        private static int _order;

        /// <summary>
        /// Every quarter hour of the day, e.g. 6:00 PM.
        /// </summary>
        private static string[] BuildTimeChoices()
        {
            // 96 quarter hours make 24 hours, so the last entry is 11:45 PM.
            var times = new string[ChoiceCount];
            // Entry n is n*15 minutes past midnight. For example, n = 66 gives 990 minutes, which
            // formats as 4:30 PM.
            for (var n = 0; n < ChoiceCount; n++)
                times[n] = DateTime.Today.AddMinutes(n * 15).ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
            return times;
        }

        /// <summary>
        /// Serves as the allowed-values list for the heads-up, bedtime and give-up settings, so the
        /// panel offers only these 96 strings.
        /// </summary>
        internal static readonly string[] TimeChoices = BuildTimeChoices();
        private const int ChoiceCount = 96;

        /// <summary>
        /// "8:15 PM" as a game hour. Values off the quarter hour still work.
        /// </summary>
        internal static float ToHour(string time, float fallback)
        {
            // Parses with the same pattern as TimeChoices and returns the hour plus a minute
            // fraction: 8:15 PM gives 20 + 15/60 = 20.25. A null or unparseable string, or one in
            // another format such as 24-hour time, returns fallback instead.
            return DateTime.TryParseExact(
                       time?.Trim(), "h:mm tt", System.Globalization.CultureInfo.InvariantCulture,
                       System.Globalization.DateTimeStyles.None, out var d)
                ? d.Hour + d.Minute / 60f
                : fallback;
        }

        /// <summary>
        /// Binds every setting in display order. The call sequence inside each section is the order
        /// shown in the panel, since each call to B takes the next lower Order value.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            _cfg = cfg;
            // Each section restarts at 1000, because Order values only rank entries within their
            // own section.
            _order = 1000;

            ClockEnabled = B(SClock, "Show Clock", true,
                "Show the clock on screen. The bedtime reminder still works when the clock is hidden.");
            ClockText = B(SClock, "Clock Text",
                "<size=28><color=#FFD700>Game Time:</color></size> {gametime}" +
                "<size=24><color=#ADFF2F>  Current Day:</color></size> {day}" +
                "<size=28><color=#FF69B4>  Real Time:</color></size> {realtime}",
                "What the clock shows. Use \\n for a new line; <b>, <i>, <color=#hex> and <size=N> work.\n" +
                "Tokens: {gametime} {day} {tod} (Morning/Afternoon/Evening/Night) {realtime} {bedtime} " +
                "(the reminder time) {bedtimein} (game time until the reminder) {biome} {weather} " +
                "{nextweather} {weatherin}. AzuClock's {0} {1} {2} {3} work too.");
            TimeFormat = B(SClock, "Time Format", "hh:mm tt",
                "How {gametime} and {realtime} are written. hh:mm tt = 05:00 PM, h:mm tt = 5:00 PM, HH:mm = 17:00.");
            // AcceptableValueList limits the step to these six values, each of which divides 60
            // evenly.
            MinuteStep = B(SClock, "Minute Step", 1,
                "Round the displayed game minutes down to this step. A game minute passes in about a real second.",
                new AcceptableValueList<int>(1, 5, 10, 15, 30, 60));
            HideWhenMapOpen = B(SClock, "Hide When Map Open", false,
                "Hide the clock and weather icon while the big map is open.");
            HideInMenus = B(SClock, "Hide In Menus", false,
                "Hide the clock and weather icon in the inventory, the Esc menu, stores and text boxes.");
            HideWithHud = B(SClock, "Hide With HUD", true,
                "Hide the clock and weather icon when you hide the HUD (Ctrl+F3).");

            _order = 1000;
            // Positions are percentages of the screen, kept between 0 and 100 by the range.
            PositionX = B(SLook, "Position X (%)", 48f, "Horizontal position, 0 = left edge, 100 = right edge.",
                new AcceptableValueRange<float>(0f, 100f));
            PositionY = B(SLook, "Position Y (%)", 0f, "Vertical position, 0 = top edge, 100 = bottom edge.",
                new AcceptableValueRange<float>(0f, 100f));
            Alignment = B(SLook, "Alignment", ClockAlign.Center, "Which side of the text sits on the position above.");
            FontSize = B(SLook, "Font Size", 24, "Text size (sizes set with <size=N> in the text are fixed).",
                new AcceptableValueRange<int>(10, 72));
            ScaleWithResolution = B(SLook, "Scale With Resolution", false,
                "Treat Font Size as 1080p and grow or shrink it with the screen height.");
            TextColor = B(SLook, "Text Color", Color.white, "Normal clock color (text without its own <color>).");
            BoldText = B(SLook, "Bold Text", true, "Draw the clock, the bedtime line and the weather label in bold.");
            Outline = B(SLook, "Outline", false, "Draw a dark outline so the clock is readable over snow and sky.");
            // An alpha of 0.85 leaves the default outline slightly see-through.
            OutlineColor = B(SLook, "Outline Color", new Color(0f, 0f, 0f, 0.85f), "Outline color.");

            _order = 1000;
            ReminderEnabled = B(SBed, "Reminder Enabled", true,
                "Ping everyone who has ClockDaddy installed when it is time for bed.");
            // The heads-up settings are bound before Bedtime, so they appear above it in the
            // panel, matching their earlier time of day.
            HeadsUpEnabled = B(SBed, "Heads-Up Ping", true,
                "One ping before bedtime to get people heading home. Plays once, no blinking, no repeats.");
            // HeadsUpTime, BedTime and GiveUpTime are stored as strings from TimeChoices; ToHour
            // can turn them into game hours.
            HeadsUpTime = B(SBed, "Heads-Up Time", "4:00 PM", "Game time of the heads-up ping. Must be before Bedtime.",
                new AcceptableValueList<string>(TimeChoices));
            HeadsUpMessage = B(SBed, "Heads-Up Message", "Head for bed soon.",
                "Text shown with the heads-up ping. Empty = sound only. Tokens from Clock Text work here too.");
            BedTime = B(SBed, "Bedtime", "5:00 PM", "Game time the bedtime reminder starts: ping, message, blinking clock. Beds work from 12:00 PM onward.",
                new AcceptableValueList<string>(TimeChoices));
            MessageText = B(SBed, "Message Text", "Time for bed.",
                "The bedtime text. Use \\n for a new line. Tokens from Clock Text work here too.");
            GiveUpTime = B(SBed, "Give Up At", "6:00 AM", "Game time the reminder stops nagging if nobody slept.",
                new AcceptableValueList<string>(TimeChoices));
            MessageStyle = B(SBed, "Message Style", ReminderMessage.Center,
                "Where the messages pop up, or None for sound and blink only.");
            Sound = B(SBed, "Ping Sound", PingSound.Chime,
                "Sound played with each reminder. Press Test Ping to hear it. Custom plays BepInEx/plugins/ClockDaddy/sounds/custom.wav (uncompressed WAV), or Chime if that file is missing.");
            Volume = B(SBed, "Ping Volume", 0.7f, "Reminder volume.", new AcceptableValueRange<float>(0f, 1f));
            // A value of 0 is allowed here, and the description gives it the meaning of a single
            // ping per night.
            RepeatSeconds = B(SBed, "Repeat Every (seconds)", 120,
                "Real seconds between repeat pings while you are still awake. 0 = ping once per night.",
                new AcceptableValueRange<int>(0, 900));
            MaxRepeats = B(SBed, "Max Repeats", 3, "Repeat pings after the first one. 0 = keep going until you sleep or silence it.",
                new AcceptableValueRange<int>(0, 50));
            // Snooze has a 15-second floor, unlike Repeat Every, which may be 0.
            SnoozeSeconds = B(SBed, "Snooze Length (seconds)", 180,
                "Real seconds the Snooze hotkey hushes the reminder before it pings again. A game hour is about 75 real seconds.",
                new AcceptableValueRange<int>(15, 900));
            OnlyWhenBedUsable = B(SBed, "Only When Bed Is Usable", true,
                "Hold the reminder while the game would refuse to let you sleep (e.g. the cooldown right after waking).");
            // This entry exists to host the custom drawer. DrawTestButtons replaces the value
            // editor, the default-value button is hidden, and hideName drops the label so the
            // buttons take the full row. The bool itself is not read by the drawer.
            TestButtons = B(SBed, "Test", false, "Try the reminder without waiting for 5 PM.", null,
                drawer: DrawTestButtons, hideName: true);

            _order = 1000;
            BlinkEnabled = B(SBlink, "Blink Clock At Bedtime", true,
                "Flash the clock from reminder time until you sleep or silence it.");
            BlinkColor = B(SBlink, "Blink Color", new Color(1f, 0.35f, 0.2f, 1f), "Color the clock flashes to.");
            // The range keeps the blink speed between 0.25 and 5 flashes per second.
            BlinkSpeed = B(SBlink, "Blink Speed", 1.5f, "Flashes per second.",
                new AcceptableValueRange<float>(0.25f, 5f));
            BedtimeLine = B(SBlink, "Bedtime Clock Line", "BEDTIME  ({snoozekey} snooze, {silencekey} silence)",
                "Extra line added under the clock while the reminder is active. Empty = none. {snoozekey} and {silencekey} show those hotkeys.");
            SleepLine = B(SBlink, "Sleeping Clock Line", "{sleeping} sleeping",
                "Extra line added under the clock while anyone is in bed. {sleeping} is players in bed out of players " +
                "online, e.g. 5/10. Exact for players far apart only when ClockDaddy is also on the server. " +
                "Empty = none.");

            _order = 1000;
            WeatherEnabled = B(SWeather, "Show Next Weather Icon", true,
                "Show an icon of the weather that is coming next. Hidden where the weather is fixed (crypts, raids, caves).");
            WeatherX = B(SWeather, "Position X (%)", 70f, "Horizontal position of the icon, 0 = left edge, 100 = right edge.",
                new AcceptableValueRange<float>(0f, 100f));
            WeatherY = B(SWeather, "Position Y (%)", 0f, "Vertical position of the icon, 0 = top edge, 100 = bottom edge.",
                new AcceptableValueRange<float>(0f, 100f));
            WeatherIconSize = B(SWeather, "Icon Size", 36, "Icon size in pixels.", new AcceptableValueRange<int>(16, 128));
            WeatherLabel = B(SWeather, "Label", "{nextweather} in {weatherin}",
                "Text to the right of the icon. Empty = icon only. Tokens: {nextweather} {weatherin} {weather} and the clock tokens.");
            WeatherLabelSize = B(SWeather, "Label Font Size", 20, "Label text size.", new AcceptableValueRange<int>(10, 48));

            _order = 1000;
            SilenceKey = B(SKeys, "Silence Tonight", new KeyboardShortcut(KeyCode.End),
                "Stop the pings and blinking until tomorrow night. Press again to undo.");
            SnoozeKey = B(SKeys, "Snooze", new KeyboardShortcut(KeyCode.PageDown),
                "Hush the bedtime reminder for Snooze Length, then it pings again. Press again while snoozed to restart the snooze.");
            // KeyboardShortcut takes the main key first and modifiers after it. Toggle Alarm is
            // therefore End held with Left Control, sharing its main key with Silence Tonight.
            ToggleAlarmKey = B(SKeys, "Toggle Alarm", new KeyboardShortcut(KeyCode.End, KeyCode.LeftControl),
                "Turn the whole alarm (heads-up, bedtime ping, blink) off or on. Stays that way until pressed again.");
            ToggleClockKey = B(SKeys, "Toggle Clock", new KeyboardShortcut(KeyCode.Home), "Show or hide the clock.");
        }

        /// <summary>
        /// Binds one entry with the panel attributes that ConfigurationManager reads from the
        /// description's tags. acceptable may be null for unrestricted values. drawer, when given,
        /// replaces the default editor; hideName only takes effect together with a drawer.
        /// </summary>
        private static ConfigEntry<T> B<T>(string section, string key, T value, string description,
            AcceptableValueBase acceptable = null, Action<ConfigEntryBase> drawer = null, bool hideName = false)
        {
            // Post-decrement: the first entry of a section gets 1000, the next 999, and so on, so
            // earlier-bound entries rank higher in the panel.
            var attr = new ConfigurationManagerAttributes { Order = _order-- };
            if (drawer != null)
            {
                attr.CustomDrawer = drawer;
                attr.HideDefaultButton = true;
                attr.HideSettingName = hideName;
            }
            // The value passed in becomes the default; BepInEx keeps any value already saved in
            // the config file.
            return _cfg.Bind(section, key, value, new ConfigDescription(description, acceptable, attr));
        }

        /// <summary>The Test button sits where the value box would be, so it takes the whole row.</summary>
        private static void DrawTestButtons(ConfigEntryBase _)
        {
            // All four buttons share one horizontal row and stretch equally. Each one acts through
            // the running plugin's reminder and does nothing when no plugin instance exists.
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Test Ping", GUILayout.ExpandWidth(true)))
                ClockDaddyPlugin.Instance?.Reminder.TestPing();
            if (GUILayout.Button("Snooze", GUILayout.ExpandWidth(true)))
                ClockDaddyPlugin.Instance?.Reminder.Snooze();
            // The label is read each time the panel draws, so it shows the action the next click
            // will take. Without a plugin instance it reads Silence Tonight.
            if (GUILayout.Button(ClockDaddyPlugin.Instance != null && ClockDaddyPlugin.Instance.Reminder.SilencedTonight
                    ? "Un-silence Tonight" : "Silence Tonight", GUILayout.ExpandWidth(true)))
                ClockDaddyPlugin.Instance?.Reminder.ToggleSilence();
            // This label reads the config value directly, so it reflects the setting even before a
            // plugin instance exists.
            if (GUILayout.Button(ReminderEnabled.Value ? "Alarm: ON" : "Alarm: OFF", GUILayout.ExpandWidth(true)))
                ClockDaddyPlugin.Instance?.Reminder.ToggleEnabled();
            GUILayout.EndHorizontal();
        }
    }

    /// <summary>
    /// How many of the online players are asleep. Each player only follows their own bed, so the
    /// server counts them and tells every ClockDaddy client. Without ClockDaddy on the server
    /// nothing arrives and the count stays hidden.
    /// </summary>
    internal static class SleepSync
    {
        /// <summary>
        /// Routed RPC name. The server and the clients must use the same string for the broadcast
        /// to arrive.
        /// </summary>
        private const string Rpc = "CD_Sleep";
        /// <summary>
        /// Timing is in unscaled seconds. The server recounts every 1 s and resends an unchanged
        /// count every 5 s. A client treats the last count as expired after 15 s, which spans three
        /// resends.
        /// </summary>
        private const float SendEvery = 1f;
        private const float ResendEvery = 5f;
        private const float StaleAfter = 15f;

        /// <summary>
        /// The routed RPC object the handler is registered on. A different instance means a new
        /// session that needs registering again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Starts far in the past, so TryGet reports nothing until a first count arrives.
        /// </summary>
        private static float _receivedAt = -1000f;
        private static int _inBed;
        private static int _total;
        private static float _lastSent = -1000f;
        /// <summary>
        /// -1 cannot equal a real count, so the next counted value is always sent.
        /// </summary>
        private static int _sentInBed = -1;
        private static int _sentTotal = -1;
        /// <summary>
        /// Unscaled time of the next server recount.
        /// </summary>
        private static float _nextCheck;

        /// <summary>
        /// Returns the last received counts and whether they are fresh, which is true only while
        /// the last message is under 15 s old. The out values are filled even when stale, so
        /// callers must check the result.
        /// </summary>
        internal static bool TryGet(out int inBed, out int total)
        {
            inBed = _inBed;
            total = _total;
            return Time.unscaledTime - _receivedAt < StaleAfter;
        }

        /// <summary>
        /// Called repeatedly on every machine. Each call first makes sure the receive handler
        /// exists on the current ZRoutedRpc; only the server goes on to count and send.
        /// </summary>
        internal static void Update()
        {
            var rpc = ZRoutedRpc.instance;
            // Outside a network session there is nothing to register or count.
            if (rpc == null || ZNet.instance == null) return;
            if (!ReferenceEquals(rpc, _registeredOn))
            {
                // The handler ignores the sender, stores the two ints, and stamps the arrival time
                // for TryGet.
                rpc.Register<int, int>(Rpc, (_, n, all) =>
                {
                    _inBed = n;
                    _total = all;
                    _receivedAt = Time.unscaledTime;
                });
                _registeredOn = rpc;
                // Clearing the arrival time hides counts left from an earlier session. Setting -1
                // forces the server's first count on the new instance out immediately.
                _receivedAt = -1000f;
                _sentInBed = -1;
            }
            // Clients stop here, and the server proceeds at most once per SendEvery.
            if (!ZNet.instance.IsServer() || Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + SendEvery;

            int inBed = 0, total = 0;
            // Each character ZDO counts toward the total, and its in-bed flag marks it asleep. For
            // example, 2 of 5 in bed gives inBed 2 and total 5.
            foreach (var zdo in ZNet.instance.GetAllCharacterZDOS())
            {
                total++;
                if (zdo.GetBool(ZDOVars.s_inBed)) inBed++;
            }
            // Nobody logged in yet: stay hidden rather than announce an empty count.
            if (total == 0) return;
            // An unchanged count is sent again only after ResendEvery, which keeps the clients'
            // copies from expiring. Any change goes out at the next check.
            if (inBed == _sentInBed && total == _sentTotal && Time.unscaledTime - _lastSent < ResendEvery)
                return;
            _sentInBed = inBed;
            _sentTotal = total;
            _lastSent = Time.unscaledTime;
            // Target 0 addresses everybody in the routed RPC system, so each connected peer with
            // the handler registered receives the count.
            rpc.InvokeRoutedRPC(0, Rpc, inBed, total);
        }
    }

    /// <summary>The next weather, read off the environment system.</summary>
    internal static class Weather
    {
        /// <summary>
        /// Unscaled time of the next refresh, so Update recomputes at most every half second.
        /// </summary>
        private static float _nextRefresh;

        /// <summary>Environment name the game expects next, or null right now (transition, crypt, ...).</summary>
        public static string NextEnv { get; private set; }
        /// <summary>True if the next environment starts at night.</summary>
        public static bool NextAtNight { get; private set; }
        /// <summary>Game seconds until the next environment starts.</summary>
        public static float SecondsUntilChange { get; private set; }

        /// <summary>
        /// Recomputes the next-weather prediction. NextEnv is cleared first, so every early return
        /// leaves it null, while SecondsUntilChange keeps its latest value or its initial 0.
        /// </summary>
        public static void Update()
        {
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + 0.5f;
            NextEnv = null;
            var env = EnvMan.instance;
            // A non-positive duration would make the modulo below divide by zero.
            if (env == null || env.m_environmentDuration <= 0) return;

            long duration = env.m_environmentDuration;
            long total = (long)env.m_totalSeconds;
            // Time left in the current period. With duration 666 and total 1000, 1000 % 666 = 334,
            // which leaves 332 game seconds.
            SecondsUntilChange = duration - total % duration;
            // A negative period stops here with the countdown set but no prediction made.
            if (env.m_environmentPeriod < 0) return;

            // The biome override checks use the main camera's position.
            var cam = global::Utils.GetMainCamera();
            if (cam == null) return;
            var pos = cam.transform.position;
            bool ashlands = WorldGenerator.IsAshlands(pos.x, pos.z);
            bool deepNorth = WorldGenerator.IsDeepnorth(pos.x, pos.z);

            // Integer division gives the index of the current period; the period after it is the
            // one being predicted.
            long nextPeriod = total / duration + 1;
            EnvSetup next;
            // Seeding Unity's global generator with the period index reproduces the game's pick
            // for that period. The prior state is saved and restored in finally, including on the
            // early return, so the game's own random sequence is not disturbed.
            var state = UnityEngine.Random.state;
            try
            {
                // Exactly what EnvMan.UpdateEnvironment does for the next period.
                UnityEngine.Random.InitState((int)nextPeriod);
                var biomeEnvs = env.GetAvailableEnvironments(env.m_currentBiome);
                // No candidate environments means no prediction, so NextEnv stays null.
                if (biomeEnvs == null || biomeEnvs.Count == 0) return;
                next = env.SelectWeightedEnvironment(biomeEnvs);
                // Ashlands and Deep North overrides would replace the pick at the border,
                // but checking against where we stand is close enough.
                foreach (var e in biomeEnvs)
                {
                    // A later matching override replaces an earlier one, so the last match in the
                    // list wins.
                    if (e.m_ashlandsOverride && ashlands) next = e.m_env;
                    if (e.m_deepnorthOverride && deepNorth) next = e.m_env;
                }
            }
            finally
            {
                UnityEngine.Random.state = state;
            }
            if (next == null) return;

            NextEnv = next.m_name;

            // Day or night of the game: night is before sunrise or after sunset.
            float time = (float)(nextPeriod * duration % env.m_dayLengthSec) / env.m_dayLengthSec;
            float rescaled = env.RescaleDayFraction(time);
            // After the game's rescaling, a quarter and three quarters of the day bound daytime;
            // anything outside that counts as night.
            NextAtNight = rescaled < 0.25f || rescaled > 0.75f;
        }

        /// <summary>Whatever is happening now, for reference.</summary>
        public static string CurrentEnv =>
            EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment()?.m_name : null;

        /// <summary>
        /// Maps an environment name to an icon category by lowercase substrings, so it also covers
        /// names missing from the table. Order matters: Twilight_SnowStorm becomes
        /// twilight_snowstorm and stops at Snowstorm before the plain snow test, and
        /// Ashlands_ashrain stops at AshRain before rain. Null, empty or unmatched names, such as
        /// the crypt and cave names, give Unknown.
        /// </summary>
        public static WeatherKind Classify(string env)
        {
            if (string.IsNullOrEmpty(env)) return WeatherKind.Unknown;
            var e = env.ToLowerInvariant();
            // Storm names are checked before the snow and rain names they may contain.
            if (e.Contains("thunder") || e.Contains("seastorm")) return WeatherKind.Storm;
            if (e.Contains("snowstorm")) return WeatherKind.Snowstorm;
            if (e.Contains("snow")) return WeatherKind.Snow;
            if (e.Contains("ashrain")) return WeatherKind.AshRain;
            if (e.Contains("lightrain")) return WeatherKind.LightRain;
            if (e.Contains("rain")) return WeatherKind.Rain;
            // GDKing contains neither mist nor fog, so it is matched by name to land in Mist.
            if (e.Contains("mist") || e.Contains("gdking") || e.Contains("fog")) return WeatherKind.Mist;
            if (e.Contains("dark")) return WeatherKind.Dark;
            if (e.Contains("clear")) return WeatherKind.Clear;
            return WeatherKind.Unknown;
        }

        /// <summary>
        /// Friendly names for known environments, matched case-sensitively on the exact name. Any
        /// other name goes through the word splitter in DisplayName.
        /// </summary>
        private static readonly Dictionary<string, string> Names =
            new Dictionary<string, string>
            {
                { "Clear", "Clear" }, { "Misty", "Misty" }, { "Rain", "Rain" }, { "LightRain", "Light Rain" },
                { "ThunderStorm", "Thunderstorm" }, { "Snow", "Snow" }, { "SnowStorm", "Snowstorm" },
                { "Twilight_Clear", "Clear" }, { "Twilight_Snow", "Snow" }, { "Twilight_SnowStorm", "Snowstorm" },
                { "Heath_clear", "Clear" },
                { "DeepForest_Mist", "Misty" }, { "Darklands_dark", "Dark" }, { "GDKing", "Elder's Fog" },
                { "Mistlands_clear", "Clear" }, { "Mistlands_rain", "Rain" }, { "Mistlands_thunder", "Thunderstorm" },
                { "Ashlands_ashrain", "Ash Rain" }, { "Ashlands_misty", "Ash Mist" }, { "Ashlands_darklands", "Dark" },
                { "Ashlands_SeaStorm", "Sea Storm" },
                { "SunkenCrypt", "Crypt" }, { "Caves", "Caves" }, { "Crypt", "Crypt" }, { "InfectedMine", "Infested Mine" },
            };

        /// <summary>Friendly name from the table above, or the raw name split into capitalised words.</summary>
        public static string DisplayName(string env)
        {
            // Null or empty input gives a question mark rather than an empty label.
            if (string.IsNullOrEmpty(env)) return "?";
            if (Names.TryGetValue(env, out var name)) return name;
            // Unknown names are split into words. Underscores become spaces, a capital after a
            // lowercase letter starts a new word, and the first letter of each word is
            // capitalised. For example, my_envName gives My Env Name.
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < env.Length; i++)
            {
                char c = env[i];
                if (c == '_') { sb.Append(' '); continue; }
                if (i > 0 && char.IsUpper(c) && char.IsLower(env[i - 1])) sb.Append(' ');
                sb.Append(sb.Length == 0 || sb[sb.Length - 1] == ' ' ? char.ToUpperInvariant(c) : c);
            }
            return sb.ToString();
        }

        /// <summary>Seconds as "14m 07s" or "47s".</summary>
        public static string Countdown(float seconds)
        {
            // Rounds up so the countdown never shows 0s while time remains, and negative values
            // clamp to 0. For example, 847.2 rounds to 848, which is 14 minutes and 8 seconds,
            // shown as 14m 08s; 47 stays 47s.
            int s = Mathf.Max(0, Mathf.CeilToInt(seconds));
            return s < 60 ? $"{s}s" : $"{s / 60}m {s % 60:00}s";
        }
    }

    /// <summary>Small PNG icons for each weather kind, bundled in the mod, easy to swap out.</summary>
    internal static class WeatherIcons
    {
        /// <summary>
        /// Keyed by icon file name. Failed loads are stored as null too, so a missing or broken
        /// icon is looked up only once.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Cache =
            new Dictionary<string, Texture2D>();

        /// <summary>
        /// Folder searched first for &lt;name&gt;.png. A missing file falls back to the bundled icon.
        /// Null or empty uses the bundled icons only.
        /// </summary>
        public static string OverrideDir { get; set; }

        /// <summary>
        /// Clear has separate day and night pictures, while every other known kind has one. Unknown
        /// returns null, so the caller can skip the icon.
        /// </summary>
        public static Texture2D For(WeatherKind kind, bool night)
        {
            switch (kind)
            {
                case WeatherKind.Clear: return Load(night ? "clear_night" : "clear_day");
                case WeatherKind.Mist: return Load("mist");
                case WeatherKind.LightRain: return Load("light_rain");
                case WeatherKind.Rain: return Load("rain");
                case WeatherKind.Storm: return Load("storm");
                case WeatherKind.Snow: return Load("snow");
                case WeatherKind.Snowstorm: return Load("snowstorm");
                case WeatherKind.AshRain: return Load("ash_rain");
                case WeatherKind.Dark: return Load("dark");
                default: return null;
            }
        }

        private static Texture2D Load(string name)
        {
            // Because results are cached by name, changing OverrideDir later does not affect icons
            // already loaded.
            if (Cache.TryGetValue(name, out var tex)) return tex;
            byte[] bytes = null;
            // An override file replaces the bundled icon of the same name. Without one, the
            // embedded resource ClockDaddy.Icons.<name>.png is used.
            if (!string.IsNullOrEmpty(OverrideDir))
            {
                var file = System.IO.Path.Combine(OverrideDir, name + ".png");
                if (System.IO.File.Exists(file)) bytes = System.IO.File.ReadAllBytes(file);
            }
            if (bytes == null)
            {
                using (var stream = typeof(WeatherIcons).Assembly.GetManifestResourceStream("ClockDaddy.Icons." + name + ".png"))
                {
                    if (stream != null)
                    {
                        bytes = new byte[stream.Length];
                        // Stream.Read may return fewer bytes than asked for, so it is called until
                        // the buffer is full.
                        for (int done = 0; done < bytes.Length;)
                            done += stream.Read(bytes, done, bytes.Length - done);
                    }
                }
            }
            tex = null;
            if (bytes != null)
            {
                // The 2x2 size is only a placeholder, since LoadImage resizes the texture to the
                // PNG's dimensions.
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "ClockDaddy_" + name };
                tex.filterMode = FilterMode.Bilinear;
                // A failed decode destroys the texture and leaves null to be cached.
                if (!ImageConversion.LoadImage(tex, bytes))
                {
                    UnityEngine.Object.Destroy(tex);
                    tex = null;
                }
            }
            Cache[name] = tex;
            return tex;
        }
    }
}
