/*
 * Runs a BepInEx plugin that, in a graphical client, binds settings, applies Harmony patches and
 * owns the reminder with its audio source; each frame it reads hotkeys and advances the reminder,
 * the sleep sync and the weather forecast, while a batch-mode server advances only the sleep sync.
 * OnGUI lays out and paints the clock text and the weather icon with its label, each anchored by
 * screen-percentage settings and clamped onscreen. While the cursor is free, non-repaint events go
 * to Drag, which keeps a pixel anchor in fields shared with both draw methods and writes it back
 * to the settings on release. Every draw reuses one cached GUIStyle and one GUIContent.
 */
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
        // the plugin's former GUID: a settings file left under it is moved to the current name
        private const string OldPluginGuid = "com.zallevel.clockdaddy";
        public const string PluginName = "ClockDaddy";
        public const string PluginVersion = "0.4.0";

        /// <summary>
        /// Set before the batch-mode return in Awake, so it exists on servers too, where Reminder
        /// stays null.
        /// </summary>
        internal static ClockDaddyPlugin Instance { get; private set; }
        internal Reminder Reminder { get; private set; }

        /// <summary>
        /// Created on the first GetStyle call, which is reached only from OnGUI drawing.
        /// </summary>
        private GUIStyle _style;
        private Font _font;
        /// <summary>
        /// Unscaled time before which GetStyle will not scan the loaded fonts again; it starts at
        /// 0, so the first call scans.
        /// </summary>
        private float _nextFontSearch;

        // drag state: which display is mid-drag, where the cursor grabbed it
        // and its anchor point while dragging (the rect's x plus the alignment offset)
        private const int DragClock = 1;
        private const int DragWeather = 2;
        /// <summary>
        /// 0 when nothing is being dragged, otherwise DragClock or DragWeather, so only one display
        /// can move at a time.
        /// </summary>
        private int _dragging;
        /// <summary>
        /// Cursor offset from the rect's top-left at press time, so the display does not jump under
        /// the cursor: a rect at (100,50) grabbed at (130,60) gives (30,10), and the cursor at
        /// (200,90) then puts the rect at (170,80).
        /// </summary>
        private Vector2 _grab;
        /// <summary>
        /// Pixel anchor used instead of the position settings while a drag is in progress.
        /// </summary>
        private Vector2 _dragAnchor;

        private void Awake()
        {
            Instance = this;

            // a dedicated server is headless (-batchmode -nographics): load the plugin
            // there too, but only for the sleeping count - it has no screen to draw on
            if (Application.isBatchMode)
            {
                // Returning here skips settings binding, patches and the audio source, which is
                // why Update takes only the SleepSync path in batch mode.
                Logger.LogInfo(PluginName + " " + PluginVersion + " loaded on a dedicated server: sleeping count only.");
                return;
            }

            // renamed GUIDs orphan their cfg: carry the old settings over when the new one does not exist yet
            MigrateOldConfig();
            // Must follow MigrateOldConfig, so the entries bind against the moved and reloaded
            // file rather than fresh defaults.
            Settings.Bind(Config);

            // Applies every Harmony patch class in this assembly.
            new Harmony(PluginGuid).PatchAll(typeof(ClockDaddyPlugin).Assembly);

            var audio = gameObject.AddComponent<AudioSource>();
            audio.playOnAwake = false;
            audio.spatialBlend = 0f;
            // A 2D source that keeps playing when the listener is paused, so a reminder still
            // sounds during a pause.
            audio.ignoreListenerPause = true;
            Reminder = new Reminder(audio);

            // Info.Location is the plugin dll; the icons and sounds folders are expected beside
            // it, with the plugins folder as a fallback when no directory can be taken.
            string dir = Path.GetDirectoryName(Info.Location) ?? Paths.PluginPath;
            WeatherIcons.OverrideDir = Path.Combine(dir, "icons");
            Chime.CustomDir = Path.Combine(dir, "sounds");

            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded. Press F1 (Configuration Manager) to set it up.");
        }

        private void MigrateOldConfig()
        {
            string oldCfg = Path.Combine(Paths.ConfigPath, OldPluginGuid + ".cfg");
            // Moves only when the old file exists and the current one does not, so existing
            // current settings are never overwritten.
            if (!File.Exists(oldCfg) || File.Exists(Config.ConfigFilePath))
                return;
            try
            {
                // Config is already created at this point, so Reload makes it read the moved file;
                // an IOException leaves the files as they are and only logs.
                File.Move(oldCfg, Config.ConfigFilePath);
                Config.Reload();
                Logger.LogInfo("Moved settings from " + OldPluginGuid + ".cfg to " + PluginGuid + ".cfg.");
            }
            catch (IOException e)
            {
                Logger.LogWarning("Could not move old settings from " + oldCfg + ": " + e.Message);
            }
        }

        private void Update()
        {
            if (Application.isBatchMode)
            {
                SleepSync.Update();
                return;
            }

            // Hotkeys are ignored while text is being typed, so typing in chat or text fields does
            // not toggle anything.
            if (!IsTyping())
            {
                if (Settings.SilenceKey.Value.IsDown())
                    Reminder.ToggleSilence();
                if (Settings.SnoozeKey.Value.IsDown())
                    Reminder.Snooze();
                if (Settings.ToggleAlarmKey.Value.IsDown())
                    Reminder.ToggleEnabled();
                // Writing the entry persists the toggle to the config file.
                if (Settings.ToggleClockKey.Value.IsDown())
                    Settings.ClockEnabled.Value = !Settings.ClockEnabled.Value;
            }

            // These run whether or not the user is typing; the forecast also waits until the game
            // clock is ready.
            Reminder.Update();
            SleepSync.Update();
            if (Settings.WeatherEnabled.Value && GameClock.Ready)
                Weather.Update();
        }

        // global bind keys should not fire while typing in game or in Configuration Manager
        private static bool IsTyping()
        {
            if ((Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible())
                return true;
            // Outside the game's own text inputs, defers to InputGuard for the settings window.
            return InputGuard.TypingInConfigManager;
        }

        private static bool HudAllowed()
        {
            // Each enabled hide option can suppress both displays; without a ready game clock
            // nothing is drawn.
            if (!GameClock.Ready)
                return false;
            if (Settings.HideWhenMapOpen.Value && Minimap.IsOpen())
                return false;
            if (Settings.HideWithHud.Value && Hud.IsUserHidden())
                return false;
            if (Settings.HideInMenus.Value && (InventoryGui.IsVisible() || Menu.IsVisible() || StoreGui.IsVisible() || TextInput.IsVisible() || Console.IsVisible()))
                return false;
            return true;
        }

        private void OnGUI()
        {
            bool repaint = Event.current.type == EventType.Repaint;
            // OnGUI runs for several event types per frame; non-repaint events are only needed to
            // drag, so they are skipped unless the cursor is free.
            if (!repaint && !PointerFree)
                return;
            if (!HudAllowed())
                return;
            // Sizes are authored for 1080 rows: at 1440 rows the scale is 1.333, so a font size of
            // 20 becomes 27.
            float scale = Settings.ScaleWithResolution.Value ? Screen.height / 1080f : 1f;
            if (Settings.ClockEnabled.Value)
                DrawClock(scale, repaint);
            if (Settings.WeatherEnabled.Value)
                DrawWeather(scale, repaint);
        }

        private void DrawClock(float scale, bool repaint)
        {
            string text = GameClock.Expand(Settings.ClockText.Value, Reminder);
            if (Reminder.Active && !string.IsNullOrEmpty(Settings.BedtimeLine.Value))
                text += "\n" + GameClock.Expand(Settings.BedtimeLine.Value, Reminder);
            var player = Player.m_localPlayer;
            if (player != null && !string.IsNullOrEmpty(Settings.SleepLine.Value)
                && (player.InBed() || player.IsSleeping() || GameClock.AnyoneInBed()))
                text += "\n" + GameClock.Expand(Settings.SleepLine.Value, Reminder);
            // An empty result draws nothing and leaves no drag target.
            if (text.Length == 0)
                return;

            var style = GetStyle();
            style.fontSize = Mathf.Max(6, Mathf.RoundToInt(Settings.FontSize.Value * scale));
            style.alignment = Settings.Alignment.Value == ClockAlign.Left ? TextAnchor.UpperLeft
                : Settings.Alignment.Value == ClockAlign.Right ? TextAnchor.UpperRight : TextAnchor.UpperCenter;
            _content.text = text;
            var size = style.CalcSize(_content);

            // The anchor is where the alignment is measured from: at 1920 wide and PositionX 50 it
            // is 960; centered text 200 wide gets dx 100, so the rect starts at 860.
            float anchorX = _dragging == DragClock ? _dragAnchor.x : Screen.width * Settings.PositionX.Value / 100f;
            float anchorY = _dragging == DragClock ? _dragAnchor.y : Screen.height * Settings.PositionY.Value / 100f;
            float dx = Settings.Alignment.Value == ClockAlign.Center ? size.x / 2f
                : Settings.Alignment.Value == ClockAlign.Right ? size.x : 0f;
            var rect = ClampToScreen(new Rect(anchorX - dx, anchorY, size.x, size.y));

            // Layout and input passes build the same rect as the paint pass, so the hit-test
            // matches what is drawn.
            if (!repaint)
            {
                Drag(DragClock, rect, dx, Settings.PositionX, Settings.PositionY);
                return;
            }
            Color color = BlinkOn() ? Settings.BlinkColor.Value : Settings.TextColor.Value;
            DrawText(rect, text, style, color, scale);
            if (PointerFree) DrawDragFrame(rect, _dragging == DragClock);
        }

        private void DrawWeather(float scale, bool repaint)
        {
            // With no forecast environment there is nothing to show or drag.
            if (Weather.NextEnv == null)
                return;
            var icon = WeatherIcons.For(Weather.Classify(Weather.NextEnv), Weather.NextAtNight);
            float iconPx = Settings.WeatherIconSize.Value * scale;
            string label = GameClock.Expand(Settings.WeatherLabel.Value, Reminder);
            var style = GetStyle();
            style.fontSize = Mathf.Max(6, Mathf.RoundToInt(Settings.WeatherLabelSize.Value * scale));
            style.alignment = TextAnchor.MiddleLeft;
            _content.text = label;
            var labelSize = label.Length > 0 ? style.CalcSize(_content) : Vector2.zero;

            const float gap = 6f;
            // The gap appears only when both an icon and a label are present.
            float gapPx = icon != null && label.Length > 0 ? gap * scale : 0f;
            float width = (icon != null ? iconPx : 0f) + gapPx + labelSize.x;
            float height = Mathf.Max(icon != null ? iconPx : 0f, labelSize.y);
            // Width is zero when there is no icon and the label expands to nothing.
            if (width <= 0f)
                return;

            var rect = ClampToScreen(new Rect(
                _dragging == DragWeather ? _dragAnchor.x : Screen.width * Settings.WeatherX.Value / 100f,
                _dragging == DragWeather ? _dragAnchor.y : Screen.height * Settings.WeatherY.Value / 100f, width, height));

            if (!repaint)
            {
                // The weather rect is anchored at its left edge, hence no alignment offset.
                Drag(DragWeather, rect, 0f, Settings.WeatherX, Settings.WeatherY);
                return;
            }
            float ix = rect.x;
            if (icon != null)
            {
                // The icon is centered vertically within the taller of icon and label.
                GUI.DrawTexture(new Rect(ix, rect.y + (height - iconPx) / 2f, iconPx, iconPx), icon,
                    ScaleMode.ScaleToFit, true);
                ix += iconPx + gapPx;
            }
            if (label.Length > 0)
                DrawText(new Rect(ix, rect.y, labelSize.x, height), label, style, Settings.TextColor.Value, scale);
            if (PointerFree) DrawDragFrame(rect, _dragging == DragWeather);
        }

        private static bool PointerFree => Cursor.visible && Cursor.lockState != CursorLockMode.Locked;

        // drag handling for one display: call while laying out (repaint false) - it hit-tests
        // the rect, records the grab offset on left press, a middle click resets the position, and
        // on release writes the anchor back to the config as a percentage of the screen
        private void Drag(int id, Rect rect, float anchorDx, ConfigEntry<float> px, ConfigEntry<float> py)
        {
            var e = Event.current;
            var m = e.mousePosition;
            // Presses outside the rect are left for the game; the right button is ignored.
            if (e.type == EventType.MouseDown && rect.Contains(m))
            {
                if (e.button == 0)
                {
                    _dragging = id;
                    _grab = m - new Vector2(rect.x, rect.y);
                    // Includes the alignment offset, so the saved x is the anchor, not the rect's
                    // left edge.
                    _dragAnchor = new Vector2(rect.x + anchorDx, rect.y);
                    e.Use();
                }
                else if (e.button == 2)
                {
                    // A middle click puts the display back at its default position.
                    px.Value = (float)px.DefaultValue;
                    py.Value = (float)py.DefaultValue;
                    e.Use();
                }
            }
            else if (e.type == EventType.MouseDrag && _dragging == id)
            {
                _dragAnchor = new Vector2(m.x - _grab.x + anchorDx, m.y - _grab.y);
                e.Use();
            }
            else if (e.type == EventType.MouseUp && _dragging == id)
            {
                _dragging = 0;
                // Stored as a percentage clamped to 0..100; the Max(1) avoids dividing by a
                // zero-sized screen. An anchor x of 480 on a 1920-wide screen saves 25.
                px.Value = Mathf.Clamp(_dragAnchor.x / Mathf.Max(1f, Screen.width) * 100f, 0f, 100f);
                py.Value = Mathf.Clamp(_dragAnchor.y / Mathf.Max(1f, Screen.height) * 100f, 0f, 100f);
                e.Use();
            }
        }

        private static void DrawDragFrame(Rect r, bool active)
        {
            var prev = GUI.color;
            // Gold while this display is being dragged, faint white otherwise.
            GUI.color = active ? new Color(1f, 0.85f, 0.4f, 0.9f) : new Color(1f, 1f, 1f, 0.35f);
            var t = Texture2D.whiteTexture;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, 1.5f), t);
            GUI.DrawTexture(new Rect(r.x, r.yMax - 1.5f, r.width, 1.5f), t);
            GUI.DrawTexture(new Rect(r.x, r.y, 1.5f, r.height), t);
            GUI.DrawTexture(new Rect(r.xMax - 1.5f, r.y, 1.5f, r.height), t);
            GUI.color = prev;
        }

        // pulled fully onscreen after scale or resolution changes
        private static Rect ClampToScreen(Rect r)
        {
            // A rect wider or taller than the screen is pinned to 0 instead of being clamped into
            // a negative range.
            r.x = Mathf.Clamp(r.x, 0f, Mathf.Max(0f, Screen.width - r.width));
            r.y = Mathf.Clamp(r.y, 0f, Mathf.Max(0f, Screen.height - r.height));
            return r;
        }

        /// <summary>
        /// Strips color tags from the outline copies so rich-text colors cannot override the
        /// outline color.
        /// </summary>
        private static readonly Regex ColorTags =
            new Regex("</?color[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private void DrawText(Rect rect, string text, GUIStyle style, Color color, float scale)
        {
            if (Settings.Outline.Value)
            {
                _content.text = ColorTags.Replace(text, "");
                style.normal.textColor = Settings.OutlineColor.Value;
                // Outline offset in pixels: at scale 1, 1.5 rounds to 2; at scale 0.5, 0.75 rounds
                // to 1, and it never drops below 1.
                float d = Mathf.Max(1f, Mathf.Round(1.5f * scale));
                GUI.Label(new Rect(rect.x - d, rect.y, rect.width, rect.height), _content, style);
                GUI.Label(new Rect(rect.x + d, rect.y, rect.width, rect.height), _content, style);
                GUI.Label(new Rect(rect.x, rect.y - d, rect.width, rect.height), _content, style);
                GUI.Label(new Rect(rect.x, rect.y + d, rect.width, rect.height), _content, style);
            }
            // Restores the unstripped text, since the outline pass overwrote the shared content.
            _content.text = text;
            style.normal.textColor = color;
            GUI.Label(rect, _content, style);
        }

        private bool BlinkOn()
        {
            // The fractional part of time times speed picks the phase: at speed 2 the text
            // alternates every quarter second, blink color first.
            return Reminder.Active && Settings.BlinkEnabled.Value
                && Mathf.Repeat(Time.unscaledTime * Settings.BlinkSpeed.Value, 1f) < 0.5f;
        }

        /// <summary>
        /// Shared by measuring and drawing; every user sets its text right before use.
        /// </summary>
        private readonly GUIContent _content = new GUIContent();

        private GUIStyle GetStyle()
        {
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label)
                {
                    richText = true,
                    wordWrap = false,
                    clipping = TextClipping.Overflow
                };
            }
            // the game's UI font is Averia Serif Libre Bold: use it for the clock/weather labels
            // once it is loaded, searching again every few seconds until it is found
            if (_font == null && Time.unscaledTime >= _nextFontSearch)
            {
                // Until the font is found, the loaded fonts are scanned at most once every five
                // seconds; once found, no further scans happen.
                _nextFontSearch = Time.unscaledTime + 5f;
                foreach (var f in Resources.FindObjectsOfTypeAll<Font>())
                {
                    if (f.name == "AveriaSerifLibre-Bold") { _font = f; break; }
                }
                if (_font != null) _style.font = _font;
            }
            // Reapplied on every call because the bold setting can change at any time.
            _style.fontStyle = Settings.BoldText.Value ? FontStyle.Bold : FontStyle.Normal;
            return _style;
        }
    }
}
