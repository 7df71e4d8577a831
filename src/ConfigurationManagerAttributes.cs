using System;
#pragma warning disable CS8632, CS0414, CS8625

namespace SpearCombo;

/// <summary>Settings that ConfigurationManager reads from a config entry's tags.</summary>
internal sealed class ConfigurationManagerAttributes
{
    /// <summary>
    /// ConfigurationManager matches these fields by name; keep the names unchanged.
    /// </summary>
    public Action<BepInEx.Configuration.ConfigEntryBase> CustomDrawer;
    public int? Order;
}
