// Stand-ins for the plug-ins the mod builds on (not LethalLib, LethalConfig or DawnLib): each is a
// plug-in the chainloader loads, doing the plain part of its work.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib
{
    /// <summary>When the terminal wakes, before other plug-ins' postfixes, the registered
    /// unlockables join the game's list and their buy nodes get price and id.</summary>
    [BepInPlugin("evaisa.lethallib", "LethalLib", "1.2.0")]
    public sealed class LethalLibPlugin : BaseUnityPlugin
    {
        private readonly Harmony harmony = new("evaisa.lethallib");

        private void Awake() => harmony.Patch(AccessTools.Method(typeof(Terminal), "Awake"), prefix: new HarmonyMethod(typeof(LethalLibPlugin), nameof(TerminalAwake)));
        private void OnDestroy() => harmony.UnpatchAll(harmony.Id);

        private static void TerminalAwake()
        {
            var list = StartOfRound.Instance?.unlockablesList.unlockables;
            if (list == null) return;
            foreach (var registered in Unlockables.registeredUnlockables)
            {
                if (!list.Contains(registered.unlockable)) list.Add(registered.unlockable);
                int id = list.IndexOf(registered.unlockable);
                foreach (var node in new[] { registered.buyNode1, registered.buyNode2 })
                    if (node != null) { node.itemCost = registered.price; node.shipUnlockableID = id; node.buyUnlockable = true; }
            }
        }
    }
}

namespace LethalLib.Modules
{
    public enum StoreType { None, ShipUpgrade, Decor }

    public static class NetworkPrefabs
    {
        private static GameObject holder;

        /// <summary>A prefab with a NetworkObject under an inactive holder, so it never runs.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            if (holder == null) { holder = new GameObject("LethalLib prefabs"); holder.SetActive(false); }
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform, false);
            prefab.AddComponent<NetworkObject>();
            return prefab;
        }
    }

    public static class Unlockables
    {
        public static List<RegisteredUnlockable> registeredUnlockables = new();

        public class RegisteredUnlockable
        {
            public UnlockableItem unlockable;
            public StoreType StoreType;
            public TerminalNode buyNode1, buyNode2, itemInfo;
            public int price;
        }

        public static void RegisterUnlockable(UnlockableItem unlockable, StoreType storeType = StoreType.None, TerminalNode buyNode1 = null, TerminalNode buyNode2 = null, TerminalNode itemInfo = null, int price = -1)
            => registeredUnlockables.Add(new RegisteredUnlockable { unlockable = unlockable, StoreType = storeType, buyNode1 = buyNode1, buyNode2 = buyNode2, itemInfo = itemInfo, price = price });
    }
}

namespace LethalConfig
{
    using LethalConfig.ConfigItems;

    /// <summary>
    /// Loading this plug-in sets up nothing beyond its Logger and Config, unlike LethalConfig's own
    /// plug-in, which sets up its in-game config menu.
    /// </summary>
    [BepInPlugin("ainavt.lc.lethalconfig", "LethalConfig", "1.4.0")]
    public sealed class LethalConfigPlugin : BaseUnityPlugin { }

    /// <summary>Keeps the items; no menu is drawn.</summary>
    public static class LethalConfigManager
    {
        public static readonly List<BaseConfigItem> Items = new();
        public static void AddConfigItem(BaseConfigItem configItem) => Items.Add(configItem);
    }
}

namespace LethalConfig.ConfigItems
{
    using LethalConfig.ConfigItems.Options;

    public abstract class BaseConfigItem
    {
        public ConfigEntryBase Entry { get; }
        public BaseOptions Options { get; }
        protected BaseConfigItem(ConfigEntryBase entry, bool requiresRestart) { Entry = entry; Options = new BaseOptions { RequiresRestart = requiresRestart }; }
    }

    public sealed class IntInputFieldConfigItem : BaseConfigItem
    {
        public IntInputFieldConfigItem(ConfigEntry<int> configEntry, bool requiresRestart) : base(configEntry, requiresRestart) { }
    }

    public sealed class FloatSliderConfigItem : BaseConfigItem
    {
        public FloatSliderConfigItem(ConfigEntry<float> configEntry, bool requiresRestart) : base(configEntry, requiresRestart) { }
    }

    public sealed class BoolCheckBoxConfigItem : BaseConfigItem
    {
        public BoolCheckBoxConfigItem(ConfigEntry<bool> configEntry, bool requiresRestart) : base(configEntry, requiresRestart) { }
    }
}

namespace LethalConfig.ConfigItems.Options
{
    public class BaseOptions
    {
        public bool RequiresRestart { get; set; }
    }
}

namespace Dawn
{
    [BepInPlugin("com.github.teamxiaolan.dawnlib", "DawnLib", "0.1.0")]
    public sealed class DawnLibPlugin : BaseUnityPlugin { }
}

namespace Dawn.Internal
{
    internal static class UnlockableSaveDataHandler
    {
        /// <summary>A row for each saved unlockable: its name, then "stored" or where it stands.</summary>
        internal static List<string> SaveAllUnlockables()
        {
            var rows = new List<string>();
            var round = StartOfRound.Instance;
            for (int i = 0; i < round.unlockablesList.unlockables.Count; i++)
            {
                var item = round.unlockablesList.unlockables[i];
                if (!item.hasBeenUnlockedByPlayer && !item.alreadyUnlocked) continue;
                // A bought item that is not stored must have a spawned object.
                rows.Add(item.inStorage || !item.hasBeenUnlockedByPlayer ? item.unlockableName + " stored"
                    : item.unlockableName + " at " + round.SpawnedShipUnlockables[i].transform.position);
            }
            return rows;
        }
    }
}
