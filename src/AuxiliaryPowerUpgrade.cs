/*
 * Finds the unlockable whose name matches the Auxiliary Power Unit entry in the round's
 * unlockables list, reports whether it is owned, and wipes its furniture placement fields. Two
 * Harmony postfixes repeat that wipe after the round loads unlockables and after the game resets
 * unlockable values. The reset postfix also clears the player-unlocked flag when only prefab items
 * are reset.
 */
using HarmonyLib;
using UnityEngine;

namespace ShipComms;

internal static class AuxiliaryPowerUpgrade
{
    internal const string Name = "Auxiliary Power Unit";

    internal static UnlockableItem Item => StartOfRound.Instance == null
        ? null
        : StartOfRound.Instance.unlockablesList.unlockables.Find(item => item.unlockableName == Name);

    internal static bool IsPurchased
    {
        get
        {
            var item = Item;
            // It counts as purchased whether a player bought it or it was unlocked from the start.
            return item != null && (item.hasBeenUnlockedByPlayer || item.alreadyUnlocked);
        }
    }

    internal static void ClearFurnitureState()
    {
        var item = Item;
        if (item == null) return;
        item.inStorage = false;
        item.hasBeenMoved = false;
        item.placedPosition = Vector3.zero;
        item.placedRotation = Vector3.zero;
    }
}

[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.LoadUnlockables))]
internal static class AuxiliaryPowerLoadPatch
{
    [HarmonyPostfix]
    internal static void Postfix()
    {
        AuxiliaryPowerUpgrade.ClearFurnitureState();
    }
}

[HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ResetUnlockablesListValues))]
internal static class AuxiliaryPowerResetPatch
{
    [HarmonyPostfix]
    internal static void Postfix(bool onlyResetPrefabItems)
    {
        var item = AuxiliaryPowerUpgrade.Item;
        if (item != null && onlyResetPrefabItems) item.hasBeenUnlockedByPlayer = false;
        AuxiliaryPowerUpgrade.ClearFurnitureState();
    }
}
