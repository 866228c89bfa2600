/*
 * Feeds apparatus events into the comms runtime through Harmony patches. Equipping the apparatus
 * compares its docked flag before and after, to detect a removal during a moon outside the ship.
 * Starting a game in the ship phase and the ship getting ready to land both clear the interference
 * latch.
 */
using HarmonyLib;

namespace ShipComms;

[HarmonyPatch(typeof(LungProp), nameof(LungProp.EquipItem))]
internal static class ApparatusRemovalPatch
{
    [HarmonyPrefix]
    internal static void Prefix(LungProp __instance, out bool __state)
    {
        __state = __instance.isLungDocked;
    }

    [HarmonyPostfix]
    internal static void Postfix(LungProp __instance, bool __state)
    {
        var round = StartOfRound.Instance;
        if (round == null) return;
        // The apparatus counts as inside the ship by its own flag or by the inner room bounds.
        var inShip = __instance.isInShipRoom
            || round.shipInnerRoomBounds != null && round.shipInnerRoomBounds.bounds.Contains(__instance.transform.position);
        CommsRuntime.ObserveApparatusPickup(__state, __instance.isLungDocked, !round.inShipPhase, inShip);
    }
}

[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGame))]
internal static class InterferenceNewMoonPatch
{
    [HarmonyPrefix]
    internal static void Prefix(StartOfRound __instance)
    {
        if (__instance.IsServer && __instance.inShipPhase) CommsRuntime.ResetApparatusInterference();
    }
}

[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SetShipReadyToLand))]
internal static class InterferenceOrbitPatch
{
    [HarmonyPostfix]
    internal static void Postfix()
    {
        CommsRuntime.ResetApparatusInterference();
    }
}
