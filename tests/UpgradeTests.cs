/*
 * Checks apparatus interference and the auxiliary power unit. Equipping a LungProp from the
 * Apparatus helper raises CommsRuntime.ApparatusInterference only when four things hold: the round
 * has started, the apparatus is outside the ship room, there is no auxiliary power, and the
 * setting is on. Getting ready to land clears it. The other tests follow the auxiliary unit, which
 * is bought but not spawned, through the game's unlockable loading and resetting, and through
 * DawnLib's save handler, which needs the mod's patch to save it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using Dawn.Internal;
using UnityEngine;
using Xunit;

namespace ShipComms.Tests;

public class UpgradeTests
{
    private static LungProp Apparatus(Vector3 position)
    {
        var lung = new GameObject("Apparatus").AddComponent<LungProp>();
        lung.transform.position = position;
        return lung;
    }

    [Fact]
    public void PullingTheApparatusOnAMoonInterferesUntilOrbit()
    {
        var scene = new Scene();
        // Equipped before the round starts, the apparatus leaves interference off.
        Apparatus(Vector3.zero).EquipItem();
        Assert.False(CommsRuntime.ApparatusInterference);
        scene.Round.StartGame();
        var lung = Apparatus(new Vector3(0f, -100f, 60f));
        lung.EquipItem();
        Assert.True(CommsRuntime.ApparatusInterference);
        // Getting the ship ready to land clears the flag.
        scene.Round.SetShipReadyToLand();
        Assert.False(CommsRuntime.ApparatusInterference);

        // Taken inside the ship, it adds nothing.
        scene.Round.StartGame();
        var inShip = Apparatus(Vector3.zero);
        inShip.isInShipRoom = true;
        inShip.EquipItem();
        Assert.False(CommsRuntime.ApparatusInterference);
    }

    [Fact]
    public void AuxiliaryPowerOrTheSettingPreventInterference()
    {
        var scene = new Scene();
        scene.Round.StartGame();
        // Index 2 is the auxiliary unit; bought before the apparatus is equipped, it keeps
        // interference off.
        scene.Round.BuyShipUnlockable(2);
        Apparatus(Vector3.zero).EquipItem();
        Assert.True(CommsRuntime.AuxiliaryPowerOnline);
        Assert.False(CommsRuntime.ApparatusInterference);

        // A fresh Scene drops the purchase, so only the setting is left to block interference.
        scene = new Scene();
        scene.Round.StartGame();
        Plugin.ApparatusInterferenceEnabled.Value = false;
        Apparatus(Vector3.zero).EquipItem();
        Assert.False(CommsRuntime.ApparatusInterference);
    }

    [Fact]
    public void LoadsAndResetsClearTheAuxiliaryUnitsFurnitureFlags()
    {
        var scene = new Scene();
        scene.Round.BuyShipUnlockable(2);
        var item = AuxiliaryPowerUpgrade.Item;
        Assert.False(scene.Round.SpawnedShipUnlockables.ContainsKey(2));
        item.inStorage = item.hasBeenMoved = true;
        item.placedPosition = Vector3.one;
        // Loading puts the unit back as unmoved and unstored at the origin, whatever flags it had,
        // and keeps it purchased.
        scene.Round.LoadUnlockables();
        Assert.False(item.inStorage || item.hasBeenMoved);
        Assert.Equal(Vector3.zero, item.placedPosition);
        Assert.True(AuxiliaryPowerUpgrade.IsPurchased);

        item.inStorage = true;
        // A reset limited to prefab items still reaches this unit, clearing both its storage flag
        // and the purchase.
        GameNetworkManager.Instance.ResetUnlockablesListValues(onlyResetPrefabItems: true);
        Assert.False(item.inStorage);
        Assert.False(AuxiliaryPowerUpgrade.IsPurchased);
    }

    [Fact]
    public void DawnLibsSaveKeepsTheAuxiliaryUnlock()
    {
        var scene = new Scene();
        scene.Round.BuyShipUnlockable(2);
        List<string> rows = UnlockableSaveDataHandler.SaveAllUnlockables();
        // The unspawned auxiliary unit is saved as a stored row, while the spawned intercom is
        // saved with its position.
        Assert.Contains("Auxiliary Power Unit stored", rows);
        Assert.Contains(rows, r => r.StartsWith("Ship Intercom at "));
        // Without the mod's patch the passive unit has no spawned object to save.
        UnityEngine.Object.Destroy(Chainloader.PluginInfos[Plugin.Guid].Instance.gameObject);
        Assert.Throws<KeyNotFoundException>(() => UnlockableSaveDataHandler.SaveAllUnlockables());
    }
}
