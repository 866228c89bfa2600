/*
 * Checks what loading the plug-in leaves behind: bound config defaults, the config menu, three
 * ship-store unlockables, one CommsRuntime, and Harmony patches that go away when the plug-in's
 * object is destroyed. A second test follows prices from the config to the terminal's purchase
 * nodes and then through UpgradeCatalog.ReceivePrices. A third follows a bought unit from its
 * prefab into CommsRuntime.Units. Each test builds a fresh Scene, which resets shared static state
 * first, so no test depends on another having run.
 */
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using LethalConfig;
using LethalLib.Modules;
using TMPro;
using UnityEngine;
using Xunit;

namespace ShipComms.Tests;

public class PluginTests
{
    [Fact]
    public void LoadingBindsConfigRegistersTheStoreAndPatchesTheGameUntilDestroyed()
    {
        // Built without purchases, so the checks below see only what loading and the scene's
        // wake-up produced.
        var scene = new Scene(buy: false);
        Assert.Equal(400, Plugin.IntercomCost.Value);
        Assert.Equal(0.035f, Plugin.NormalStaticVolume.Value);
        Assert.True(Plugin.ApparatusInterferenceEnabled.Value);
        // The menu holds all 14 entries; only the three prices ask for a restart.
        Assert.Equal(14, LethalConfigManager.Items.Count);
        // Sequence equality also fixes the order, so the restart-flagged entries must come out as
        // intercom, receiver, then auxiliary power.
        Assert.Equal(new[] { Plugin.IntercomCost, Plugin.ReceiverCost, Plugin.AuxiliaryPowerCost },
            LethalConfigManager.Items.Where(i => i.Options.RequiresRestart).Select(i => i.Entry));
        // This order is also what makes 0, 1 and 2 the indices that Scene and the other tests buy
        // by.
        Assert.Equal(new[] { ("Ship Intercom", 400), ("Radio Receiver", 100), ("Auxiliary Power Unit", 200) },
            Unlockables.registeredUnlockables.Select(r => (r.unlockable.unlockableName, r.price)));
        Assert.All(Unlockables.registeredUnlockables, r => Assert.Equal(StoreType.ShipUpgrade, r.StoreType));
        Assert.Single(Object.FindObjectsOfType<CommsRuntime>());
        // The terminal woke with the scene; the mod's postfix gave the prefabs their ids.
        Assert.Equal(1, UpgradeCatalog.Items[1].prefabObject.GetComponent<AutoParentToShip>().unlockableID);

        // Both this plug-in and LethalLib patch Terminal.Awake, which makes it the place to check
        // that teardown removes only this plug-in's patches.
        var awake = AccessTools.Method(typeof(Terminal), "Awake");
        Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(awake).Owners);
        Object.Destroy(Chainloader.PluginInfos[Plugin.Guid].Instance.gameObject);
        // No method may keep a patch owned by Plugin.Guid, while the LethalLib owner on the same
        // method survives, so unpatching has to go by this plug-in's id rather than clearing the
        // method.
        Assert.DoesNotContain(Plugin.Guid, Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners));
        Assert.Contains("evaisa.lethallib", Harmony.GetPatchInfo(awake).Owners);
    }

    [Fact]
    public void TheTerminalGetsTheConfiguredPricesAndTheHostsOnes()
    {
        var scene = new Scene(buy: false);
        var nodes = Resources.FindObjectsOfTypeAll<TerminalNode>();
        var list = scene.Round.unlockablesList.unlockables;
        // Node names drop the spaces and add a suffix, so "Auxiliary Power Unit" becomes
        // "AuxiliaryPowerUnitPurchased"; Single fails if the node is missing or duplicated.
        TerminalNode Purchased(string name) => nodes.Single(n => n.name == name.Replace(" ", "") + "Purchased");
        // The node's shipUnlockableID has to match the item's index in the round's list, not a
        // fixed number.
        Assert.Equal(list.IndexOf(UpgradeCatalog.Items[2]), Purchased("Auxiliary Power Unit").shipUnlockableID);
        Assert.Equal(200, Purchased("Auxiliary Power Unit").itemCost);
        // The true argument also searches inactive children; the intercom's placeable part carries
        // 0, its index.
        Assert.Equal(0, UpgradeCatalog.Items[0].prefabObject.GetComponentInChildren<PlaceableShipObject>(true).unlockableID);

        // Out-of-range prices are clamped: 250 passes, -5 becomes 0 and 100001 becomes 100000, and
        // the new intercom price also reaches LethalLib's registration.
        UpgradeCatalog.ReceivePrices(250, -5, 100001);
        Assert.Equal(new[] { 250, 0, 100000 }, new[] { "Ship Intercom", "Radio Receiver", "Auxiliary Power Unit" }.Select(n => Purchased(n).itemCost));
        Assert.Equal(250, Unlockables.registeredUnlockables[0].price);
    }

    [Fact]
    public void ABoughtUnitIsSpawnedFromItsOwnPrefabAndJoinsTheRuntime()
    {
        var scene = new Scene();
        // Units are listed in purchase order, intercom then receiver.
        Assert.Equal(new[] { scene.Intercom, scene.Receiver }, CommsRuntime.Units);
        Assert.Equal("SHIP INTERCOM", scene.Intercom.GetComponentInChildren<TextMeshPro>().text);
        Assert.Equal("RADIO RECEIVER", scene.Receiver.GetComponentInChildren<TextMeshPro>().text);
        // References point into the spawned copy, not the prefab.
        Assert.Same(scene.Intercom.transform, scene.Intercom.Trigger.transform.parent);
        Assert.Same(scene.Intercom.transform, scene.Intercom.SpeakerAudio.transform.parent);
        // The prefab's trigger and the copy's trigger differ, so each spawned unit interacts
        // through its own trigger.
        Assert.NotSame(UpgradeCatalog.Items[0].prefabObject.GetComponent<CommsUnit>().Trigger, scene.Intercom.Trigger);
        Assert.Equal("Hold to broadcast : [E]", scene.Intercom.Trigger.hoverTip);
        var placement = UpgradeCatalog.Items[0];
        Assert.True(placement.IsPlaceable && placement.canBeStored && placement.spawnPrefab);
        Assert.Contains("Press B", Resources.FindObjectsOfTypeAll<TerminalNode>().Single(n => n.name == "ShipIntercomPurchased").displayText);

        // The unit leaves Units as soon as its object is destroyed, with no engine step in
        // between.
        Object.Destroy(scene.Intercom.gameObject);
        Assert.Equal(new[] { scene.Receiver }, CommsRuntime.Units);
    }
}
