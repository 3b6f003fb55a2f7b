using System;
using BepInEx.Configuration;

namespace MistPractice
{
    /// <summary>
    /// The class every BepInEx plug-in carries for the configuration manager, which reads these fields by name. Null
    /// leaves the manager's own default.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
        public bool? HideDefaultButton;
        public Action<ConfigEntryBase> CustomDrawer;
        public string DispName;
        public string Description;
        public bool? Browsable;
    }
}
