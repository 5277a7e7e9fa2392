// Stand-in for Configuration Manager, the plug-in whose window (F1) shows every loaded plug-in's
// settings, which cannot be had here. While its window is displayed, its OnGUI draws the entries
// that have a CustomDrawer (read from the description's tag by field name), in Order; Set edits an
// entry's value as the window's fields would.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace ConfigurationManager
{
    [BepInPlugin(GUID, "Configuration Manager", "1.0")]
    public class ConfigurationManager : BaseUnityPlugin
    {
        public const string GUID = "com.bepis.bepinex.configurationmanager";

        public bool DisplayingWindow { get; set; }

        private void OnGUI()
        {
            if (!DisplayingWindow) return;
            foreach (var entry in Plugins().SelectMany(p => p.Config.Entries
                         .OrderBy(e => e.Section).ThenByDescending(e => Tag<int?>(e, "Order") ?? 0)))
                Tag<Action<ConfigEntryBase>>(entry, "CustomDrawer")?.Invoke(entry);
        }

        /// <summary>Sets SECTION/KEY to the typed text; false when there is no such setting or the text does not fit it.</summary>
        public bool Set(string section, string key, string text)
        {
            var entry = Plugins().SelectMany(p => p.Config.Entries).FirstOrDefault(e => e.Section == section && e.Key == key);
            if (entry == null) return false;
            try
            {
                // A text box takes the text as typed, so a string keeps its \n as two characters.
                entry.BoxedValue = entry.SettingType == typeof(string) ? text : Text.Parse(text, entry.SettingType);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static BaseUnityPlugin[] Plugins() =>
            Chainloader.PluginInfos.Values.Select(i => i.Instance).OfType<BaseUnityPlugin>().ToArray();

        private static T Tag<T>(ConfigEntryBase entry, string field)
        {
            foreach (var tag in entry.Description.Tags)
            {
                var f = tag?.GetType().GetField(field);
                if (f != null) return (T)f.GetValue(tag);
            }
            return default;
        }
    }
}
