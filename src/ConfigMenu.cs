/*
 * Exposes the plugin's BepInEx config entries in LethalConfig's in-game menu, with a field type
 * chosen per entry: integer inputs for the three store costs, checkboxes for the two toggles and
 * sliders for the rest.
 */
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;

namespace ShipComms;

internal static class ConfigMenu
{
    /// <summary>
    /// NoInlining keeps the LethalConfig type references inside this method's own body, so they are
    /// resolved only when Register runs and not when a caller is compiled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    internal static void Register()
    {
        // The true argument marks the cost entries as needing a restart in LethalConfig; every
        // other item passes false and applies without one.
        LethalConfigManager.AddConfigItem(new IntInputFieldConfigItem(Plugin.IntercomCost, true));
        LethalConfigManager.AddConfigItem(new IntInputFieldConfigItem(Plugin.ReceiverCost, true));
        LethalConfigManager.AddConfigItem(new IntInputFieldConfigItem(Plugin.AuxiliaryPowerCost, true));
        LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(Plugin.IntercomVolume, false));
        LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(Plugin.ReceiverVolume, false));
        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.StartChimeEnabled, false));
        LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(Plugin.StartChimeVolume, false));
        LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(Plugin.IntercomPickupRange, false));
        LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(Plugin.IntercomEnvironmentVolume, false));
        LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(Plugin.IntercomProcessing, false));
        LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(Plugin.ReceiverProcessing, false));
        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.ApparatusInterferenceEnabled, false));
        LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(Plugin.NormalStaticVolume, false));
        LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(Plugin.ApparatusStaticVolume, false));
    }
}
