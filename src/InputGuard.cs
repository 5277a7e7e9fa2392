using BepInEx.Bootstrap;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ClockDaddy
{
    /// <summary>
    /// Stops the game's hotkeys, and with them the clock's, firing while typing into a
    /// ConfigurationManager text field.
    /// </summary>
    internal static class InputGuard
    {
        private const string ConfigManagerGuid = "com.bepis.bepinex.configurationmanager";

        private static object _cm;
        private static PropertyInfo _displaying;
        private static bool _looked;

        /// <summary>True while a configuration window is open <i>and</i> a GUI control has keyboard focus.</summary>
        /// <remarks>
        /// The window is found once, through the plugin list, and its <c>DisplayingWindow</c> property is
        /// read by reflection. Without ConfigurationManager installed this is always false.
        /// </remarks>
        public static bool TypingInConfigManager
        {
            get
            {
                // Focus first: it is a cheap field read, and everything below it is reflection.
                if (GUIUtility.keyboardControl == 0) return false;

                // The plugin lookup happens once per session; a ConfigurationManager that loads
                // later than the first check is never found.
                if (!_looked)
                {
                    _looked = true;
                    if (Chainloader.PluginInfos.TryGetValue(ConfigManagerGuid, out var info)
                        && info.Instance != null)
                    {
                        _cm = info.Instance;
                        _displaying = _cm.GetType().GetProperty(
                            "DisplayingWindow", BindingFlags.Instance | BindingFlags.Public);
                    }
                }

                // Without the plugin or its DisplayingWindow property, this getter returns false
                // and never throws.
                if (_cm == null || _displaying == null) return false;

                // Any reflection failure, or a value that is not a bool, counts as not typing, so
                // hotkeys keep working.
                try { return (bool)_displaying.GetValue(_cm, null); }
                catch { return false; }
            }
        }

        // Makes the game treat a focused ConfigurationManager text field like its own text input,
        // so keys typed into it do not trigger hotkeys.
        [HarmonyPatch(typeof(TextInput), "IsVisible")]
        private static class TextInputIsVisible
        {
            private static void Postfix(ref bool __result)
            {
                // Only ever raises the result to true; the game's own text input keeps its answer
                // untouched.
                if (!__result && TypingInConfigManager) __result = true;
            }
        }
    }
}
