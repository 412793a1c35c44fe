namespace Dismemberment
{
    // The shape BepInEx.ConfigurationManager looks for in a ConfigEntry's tags: it reflects a tag
    // instance's fields by name (the F9 settings window then draws the entry in Order position,
    // grayed out while ReadOnly, with the slider style ShowRangeAsPercent asks for). No reference
    // to the manager's own assembly is needed; absent tags leave its defaults in place.
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Fields are matched by name, so renaming one silently drops it; a null leaves that
        /// setting at its default.
        /// </summary>
        public int? Order;
        public bool? IsAdvanced;
        public bool? Browsable;
        public string DispName;
        public bool? ShowRangeAsPercent;
        public bool? ReadOnly;
    }
}
