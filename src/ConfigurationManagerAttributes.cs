using System;
using BepInEx.Configuration;

namespace ClockDaddy
{
    // Subset of the ConfigurationManagerAttributes fields that Configuration Manager reads.
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Custom setting editor.
        /// </summary>
        public Action<ConfigEntryBase> CustomDrawer;
        /// <summary>
        /// Hide the Default button.
        /// </summary>
        public bool? HideDefaultButton;
        /// <summary>
        /// Hide the setting name, so only your custom drawer remains.
        /// </summary>
        public bool? HideSettingName;
        /// <summary>
        /// Controls the order shown in the UI.
        /// </summary>
        public int? Order;
        /// <summary>
        /// Show the setting only when Advanced settings is ticked
        /// </summary>
        public bool? IsAdvanced;
    }
}
