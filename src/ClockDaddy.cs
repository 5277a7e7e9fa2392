/*
 * Hooks the mod into the game and draws its HUD. On load, Awake moves any settings file left under
 * the old id, binds the settings, applies the Harmony patches, builds the AudioSource that the
 * Reminder plays through and points the icon and custom-sound lookups at folders beside the DLL.
 * Each frame, Update reads the hotkeys and then advances the reminder, sleep sync and weather.
 * OnGUI draws the clock text and the weather icon and label on repaint only. The drawing methods
 * share one GUIStyle and one GUIContent, so each caller sets font size, alignment and colour after
 * GetStyle and before drawing.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ClockDaddy
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class ClockDaddyPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.braderix.clockdaddy";
        /// <summary>
        /// Used only to build the name of the leftover settings file that MigrateOldConfig looks
        /// for.
        /// </summary>
        private const string OldPluginGuid = "com.zallevel.clockdaddy";
        public const string PluginName = "ClockDaddy";
        public const string PluginVersion = "0.3.1";

        /// <summary>
        /// Set in Awake so static code elsewhere can reach the plugin and its Reminder.
        /// </summary>
        internal static ClockDaddyPlugin Instance { get; private set; }
        internal Reminder Reminder { get; private set; }

        private void Awake()
        {
            Instance = this;

            // The move and Config.Reload happen before Settings.Bind, so the entries are bound
            // against the moved file's contents.
            MigrateOldConfig();
            Settings.Bind(Config);
            new Harmony(PluginGuid).PatchAll(typeof(ClockDaddyPlugin).Assembly);

            AudioSource source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // A spatialBlend of 0 makes the source fully 2D, so the reminder plays at the same
            // level wherever the camera is.
            source.spatialBlend = 0f;
            source.ignoreListenerPause = true; // keep reminding while the game is paused
            Reminder = new Reminder(source);

            // Info.Location is the plugin DLL's path; the BepInEx plugins folder is the fallback
            // if it has no directory part.
            string pluginDir = Path.GetDirectoryName(Info.Location) ?? Paths.PluginPath;
            WeatherIcons.OverrideDir = Path.Combine(pluginDir, "icons");
            Chime.CustomDir = Path.Combine(pluginDir, "sounds");

            Logger.LogInfo(PluginName + " " + PluginVersion
                + " loaded. Press F1 (Configuration Manager) to set it up.");
        }

        // This plugin was renamed from an older id; a settings file left behind
        // under the old name would otherwise sit unused forever.
        private void MigrateOldConfig()
        {
            string oldFile = Path.Combine(Paths.ConfigPath, OldPluginGuid + ".cfg");
            // Nothing happens if there is no old file or a file under the new id already exists,
            // so current settings are never overwritten.
            if (!File.Exists(oldFile) || File.Exists(Config.ConfigFilePath))
            {
                return;
            }
            try
            {
                File.Move(oldFile, Config.ConfigFilePath);
                Config.Reload();
                Logger.LogInfo("Moved settings from " + OldPluginGuid + ".cfg to "
                    + PluginGuid + ".cfg.");
            }
            catch (IOException e)
            {
                Logger.LogWarning("Could not move old settings from " + oldFile + ": " + e.Message);
            }
        }

        // Hotkeys are read only while the player is not typing.
        private void Update()
        {
            // Only the hotkeys wait on typing; the reminder, sleep sync and weather below still
            // advance every frame.
            if (!IsTyping())
            {
                if (Settings.SilenceKey.Value.IsDown())
                {
                    Reminder.ToggleSilence();
                }
                if (Settings.SnoozeKey.Value.IsDown())
                {
                    Reminder.Snooze();
                }
                if (Settings.ToggleAlarmKey.Value.IsDown())
                {
                    Reminder.ToggleEnabled();
                }
                if (Settings.ToggleClockKey.Value.IsDown())
                {
                    // The toggle goes through the config entry, so OnGUI picks it up on the next
                    // repaint and Configuration Manager shows the new value.
                    Settings.ClockEnabled.Value = !Settings.ClockEnabled.Value;
                }
            }

            Reminder.Update();
            SleepSync.Update();

            // Weather is advanced only once the game clock is ready, the same point at which
            // HudAllowed starts drawing.
            if (Settings.WeatherEnabled.Value && GameClock.Ready)
            {
                Weather.Update();
            }
        }

        // Letters typed into chat or a console must not fire hotkeys.
        private static bool IsTyping()
        {
            // Chat.instance is null until a chat exists, so it is checked before HasFocus is
            // called.
            if ((Chat.instance != null && Chat.instance.HasFocus())
                || Console.IsVisible() || TextInput.IsVisible())
            {
                return true;
            }

            // Text boxes in Configuration Manager are not among the game's own
            // text inputs above.
            return InputGuard.TypingInConfigManager;
        }

        // Whether anything is drawn this frame.
        private static bool HudAllowed()
        {
            if (!GameClock.Ready)
            {
                return false;
            }
            if (Settings.HideWhenMapOpen.Value && Minimap.IsOpen())
            {
                return false;
            }
            if (Settings.HideWithHud.Value && Hud.IsUserHidden())
            {
                return false;
            }
            if (Settings.HideInMenus.Value && (InventoryGui.IsVisible() || Menu.IsVisible()
                || StoreGui.IsVisible() || TextInput.IsVisible() || Console.IsVisible()))
            {
                return false;
            }
            return true;
        }

        private readonly GUIContent _content = new GUIContent();
        private GUIStyle _style;
        private Font _font;          // the game's UI font, found lazily after load
        private float _nextFontSearch;

        private void OnGUI()
        {
            // OnGUI runs several times per frame, once per GUI event; drawing only on Repaint
            // draws each element once per frame.
            if (Event.current.type != EventType.Repaint || !HudAllowed())
            {
                return;
            }

            // Sizes are set for 1080 lines; at 1440 lines scale is 1.333, so a FontSize of 18
            // draws at 24.
            float scale = Settings.ScaleWithResolution.Value ? Screen.height / 1080f : 1f;

            if (Settings.ClockEnabled.Value)
            {
                DrawClock(scale);
            }
            if (Settings.WeatherEnabled.Value)
            {
                DrawWeather(scale);
            }
        }

        /// <summary>
        /// Strips colour tags for the outline copies, because a tag inside the text would override
        /// the outline colour.
        /// </summary>
        private static readonly Regex ColorTags =
            new Regex(@"</?color[^>]*>", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private void DrawClock(float scale)
        {
            string text = GameClock.Expand(Settings.ClockText.Value, Reminder);
            // The bedtime line is added only while the reminder is active, and the sleep line only
            // while someone is in bed or sleeping.
            if (Reminder.Active && !string.IsNullOrEmpty(Settings.BedtimeLine.Value))
            {
                text += "\n" + GameClock.Expand(Settings.BedtimeLine.Value, Reminder);
            }

            Player player = Player.m_localPlayer;
            if (player != null && !string.IsNullOrEmpty(Settings.SleepLine.Value)
                && (player.InBed() || player.IsSleeping() || GameClock.AnyoneInBed()))
            {
                text += "\n" + GameClock.Expand(Settings.SleepLine.Value, Reminder);
            }

            if (text.Length == 0)
            {
                return;
            }

            GUIStyle style = GetStyle();
            style.fontSize = Mathf.Max(6, Mathf.RoundToInt(Settings.FontSize.Value * scale));
            style.alignment = Settings.Alignment.Value == ClockAlign.Left
                ? TextAnchor.UpperLeft
                : Settings.Alignment.Value == ClockAlign.Right
                    ? TextAnchor.UpperRight
                    : TextAnchor.UpperCenter;

            _content.text = text;
            Vector2 size = style.CalcSize(_content);

            // Position is the text's top-left corner when left aligned, its top
            // centre when centred and its top right corner when right aligned.
            float x = Screen.width * Settings.PositionX.Value / 100f;
            float y = Screen.height * Settings.PositionY.Value / 100f;
            if (Settings.Alignment.Value == ClockAlign.Center)
            {
                x -= size.x / 2f;
            }
            else if (Settings.Alignment.Value == ClockAlign.Right)
            {
                x -= size.x;
            }

            Color color = BlinkOn() ? Settings.BlinkColor.Value : Settings.TextColor.Value;
            DrawText(ClampToScreen(new Rect(x, y, size.x, size.y)), text, style, color, scale);
        }

        private void DrawWeather(float scale)
        {
            // Nothing is drawn until Weather has a next environment to show.
            if (Weather.NextEnv == null)
            {
                return;
            }
            Texture2D icon = WeatherIcons.For(
                Weather.Classify(Weather.NextEnv), Weather.NextAtNight);

            float iconSize = Settings.WeatherIconSize.Value * scale;
            string label = GameClock.Expand(Settings.WeatherLabel.Value, Reminder);

            GUIStyle style = GetStyle();
            style.fontSize = Mathf.Max(6, Mathf.RoundToInt(Settings.WeatherLabelSize.Value * scale));
            style.alignment = TextAnchor.MiddleLeft;

            _content.text = label;
            Vector2 labelSize = label.Length > 0 ? style.CalcSize(_content) : Vector2.zero;
            // The 6 px gap (scaled) is kept only when both an icon and a label are drawn.
            float gap = icon != null && label.Length > 0 ? 6f * scale : 0f;

            float width = (icon != null ? iconSize : 0f) + gap + labelSize.x;
            float height = Mathf.Max(icon != null ? iconSize : 0f, labelSize.y);
            // Width is zero only when there is no icon and the label is empty.
            if (width <= 0f)
            {
                return;
            }

            Rect rect = ClampToScreen(new Rect(Screen.width * Settings.WeatherX.Value / 100f,
                Screen.height * Settings.WeatherY.Value / 100f, width, height));
            float cursor = rect.x;

            if (icon != null)
            {
                // The icon is centred vertically in the row: a 32 px icon beside a 40 px tall
                // label sits 4 px below the row's top.
                GUI.DrawTexture(new Rect(cursor, rect.y + (height - iconSize) / 2f, iconSize, iconSize),
                    icon, ScaleMode.ScaleToFit, true);
                cursor += iconSize + gap;
            }
            if (label.Length > 0)
            {
                DrawText(new Rect(cursor, rect.y, labelSize.x, height),
                    label, style, Settings.TextColor.Value, scale);
            }
        }

        // Keeps a HUD element fully on screen.
        private static Rect ClampToScreen(Rect r)
        {
            // Mathf.Max keeps the clamp range valid when the element is wider or taller than the
            // screen; it is then pinned to the left or top edge.
            r.x = Mathf.Clamp(r.x, 0f, Mathf.Max(0f, Screen.width - r.width));
            r.y = Mathf.Clamp(r.y, 0f, Mathf.Max(0f, Screen.height - r.height));
            return r;
        }

        private void DrawText(Rect rect, string text, GUIStyle style, Color color, float scale)
        {
            if (Settings.Outline.Value)
            {
                _content.text = ColorTags.Replace(text, "");
                style.normal.textColor = Settings.OutlineColor.Value;
                // The outline offset grows with scale but never drops below 1 px: Round(1.5) is 2
                // at scale 1, and at scale 0.5 Round(0.75) is 1.
                float d = Mathf.Max(1f, Mathf.Round(1.5f * scale));
                // Four copies shifted left, right, up and down are drawn first, so the coloured
                // text drawn last sits on top of them.
                GUI.Label(new Rect(rect.x - d, rect.y, rect.width, rect.height), _content, style);
                GUI.Label(new Rect(rect.x + d, rect.y, rect.width, rect.height), _content, style);
                GUI.Label(new Rect(rect.x, rect.y - d, rect.width, rect.height), _content, style);
                GUI.Label(new Rect(rect.x, rect.y + d, rect.width, rect.height), _content, style);
            }

            // The shared content is reset to the tagged text, since the outline pass left the
            // stripped copy in it.
            _content.text = text;
            style.normal.textColor = color;
            GUI.Label(rect, _content, style);
        }

        private bool BlinkOn()
        {
            // Mathf.Repeat gives the phase within each blink cycle; with BlinkSpeed 2 the blink
            // colour shows for 0.25 s of every 0.5 s.
            return Reminder.Active && Settings.BlinkEnabled.Value
                && Mathf.Repeat(Time.unscaledTime * Settings.BlinkSpeed.Value, 1f) < 0.5f;
        }

        private GUIStyle GetStyle()
        {
            if (_style == null)
            {
                // Built on the first draw rather than in Awake, because GUI.skin can only be read
                // from inside OnGUI.
                _style = new GUIStyle(GUI.skin.label)
                {
                    richText = true,
                    wordWrap = false,
                    clipping = TextClipping.Overflow
                };
            }

            // The game's own HUD text uses its UI font. Find it once the game
            // has loaded; use the default font until then.
            if (_font == null && Time.unscaledTime >= _nextFontSearch)
            {
                // Until the font is found, the search over every loaded Font runs at most once
                // every 5 s of real time.
                _nextFontSearch = Time.unscaledTime + 5f;
                foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
                {
                    if (f.name == "AveriaSerifLibre-Bold")
                    {
                        _font = f;
                        break;
                    }
                }
                if (_font != null)
                {
                    _style.font = _font;
                }
            }

            // Bold is applied on every call so a changed setting shows on the next repaint; size
            // and alignment are left for each caller to set.
            _style.fontStyle = Settings.BoldText.Value ? FontStyle.Bold : FontStyle.Normal;
            return _style;
        }
    }

    // Read by Configuration Manager when it lays out and draws the settings.
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Any field left null keeps Configuration Manager's default behaviour for that setting.
        /// </summary>
        public int? Order;
        public Action<ConfigEntryBase> CustomDrawer;
        public bool? HideDefaultButton;
        public bool? HideSettingName;
        public bool? IsAdvanced;
    }
}
