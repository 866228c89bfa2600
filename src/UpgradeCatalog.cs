/*
 * Registers the intercom, receiver and auxiliary power unit as ship-upgrade unlockables. It keeps
 * their prices in step across the local config, values received through ReceivePrices, LethalLib's
 * registration and the game's terminal nodes. Register must run first, because it fills Items in
 * intercom, receiver, auxiliary order and ApplyPrices maps list index to cost by that order. Once
 * a StartOfRound exists, FinishSetup writes each furniture prefab's unlockable index into its
 * parenting and placement components and then reapplies prices.
 */
using System.Collections.Generic;
using LethalLib.Modules;
using UnityEngine;

namespace ShipComms;

internal static class UpgradeCatalog
{
    /// <summary>
    /// Current prices, always stored after ClampCost; they are set from config by Register and
    /// RestoreLocalPrices, or overwritten by ReceivePrices.
    /// </summary>
    internal static int HostIntercomCost;
    internal static int HostReceiverCost;
    internal static int HostAuxiliaryPowerCost;

    internal static void Register()
    {
        HostIntercomCost = CommsRules.ClampCost(Plugin.IntercomCost.Value);
        HostReceiverCost = CommsRules.ClampCost(Plugin.ReceiverCost.Value);
        HostAuxiliaryPowerCost = CommsRules.ClampCost(Plugin.AuxiliaryPowerCost.Value);
        Add(UnitKind.Intercom, "Ship Intercom", HostIntercomCost,
            "Hold the microphone button to broadcast your voice, nearby voices, and local sounds to everyone " +
            "inside the facility. No walkie required at the receiving end. Release to stop. One-way broadcast; " +
            "your microphone setting must be enabled.");
        Add(UnitKind.Receiver, "Radio Receiver", HostReceiverCost,
            "A receive-only ship radio. Press its power button to hear players transmitting on walkie-talkies. " +
            "It cannot transmit. Eyeless Dogs can hear the speaker; switch OFF to silence it. Starts OFF.");
        Add(UnitKind.AuxiliaryPower, "Auxiliary Power Unit", HostAuxiliaryPowerCost,
            "An automatic ship upgrade that protects every ship intercom and radio receiver from interference " +
            "caused by removing the facility apparatus. Buy once to activate it for this save. No furniture, " +
            "placement, or controls are required.");
    }

    /// <summary>
    /// Only AuxiliaryPower gets no prefab and is neither placeable, storable nor spawned; every
    /// item is limited to one and is always in stock. Node names drop spaces, so "Radio Receiver"
    /// yields RadioReceiverInfo and RadioReceiverPurchased.
    /// </summary>
    private static void Add(UnitKind kind, string name, int price, string description)
    {
        bool hasFurniture = kind != UnitKind.AuxiliaryPower;
        UnlockableItem item = new UnlockableItem
        {
            unlockableName = name,
            unlockableType = 1,
            prefabObject = hasFurniture ? UnitModel.Create(kind) : null,
            alwaysInStock = true,
            IsPlaceable = hasFurniture, canBeStored = hasFurniture, spawnPrefab = hasFurniture,
            maxNumber = 1, alreadyUnlocked = false, hasBeenUnlockedByPlayer = false
        };
        TerminalNode info = ScriptableObject.CreateInstance<TerminalNode>();
        info.name = name.Replace(" ", "") + "Info";
        info.displayText = description + "\n\n";
        info.clearPreviousText = true;
        TerminalNode purchased = ScriptableObject.CreateInstance<TerminalNode>();
        purchased.name = name.Replace(" ", "") + "Purchased";
        purchased.displayText = name + " installed in the ship. Balance: [playerCredits].\n" +
            (hasFurniture
                ? "Press B while looking at the cabinet to move it."
                : "Auxiliary power is online. Both communication channels are protected from apparatus interference.") +
            "\n\n";
        purchased.clearPreviousText = true;
        purchased.maxCharactersToType = 35;
        // The item is appended to Items after registration, which fixes its index for ApplyPrices.
        Unlockables.RegisterUnlockable(item, StoreType.ShipUpgrade, null, purchased, info, price);
        Items.Add(item);
    }

    internal static readonly List<UnlockableItem> Items = new List<UnlockableItem>();

    internal static void FinishSetup()
    {
        if (StartOfRound.Instance == null) return;
        foreach (UnlockableItem item in Items)
        {
            // The game's list index serves as the unlockable ID. Items missing from the list, and
            // the auxiliary unit with no prefab, are skipped. The true argument lets
            // GetComponentInChildren find the placement component even on an inactive child.
            int id = StartOfRound.Instance.unlockablesList.unlockables.IndexOf(item);
            if (id < 0 || item.prefabObject == null) continue;
            item.prefabObject.GetComponent<AutoParentToShip>().unlockableID = id;
            item.prefabObject.GetComponentInChildren<PlaceableShipObject>(true).unlockableID = id;
        }
        ApplyPrices();
    }

    internal static void ApplyPrices()
    {
        TerminalNode[] terminalNodes = StartOfRound.Instance == null
            ? new TerminalNode[0]
            : Resources.FindObjectsOfTypeAll<TerminalNode>();
        // Index 0 is the intercom and index 1 the receiver; every later index takes the auxiliary
        // cost. LethalLib's stored price is updated even before a round exists, while terminal
        // nodes are only touched once StartOfRound is present and the item has an index in its
        // list.
        for (int index = 0; index < Items.Count; index++)
        {
            int cost = index == 0 ? HostIntercomCost
                : index == 1 ? HostReceiverCost
                : HostAuxiliaryPowerCost;
            foreach (Unlockables.RegisteredUnlockable registered in
                Unlockables.registeredUnlockables)
            {
                if (ReferenceEquals(registered.unlockable, Items[index]))
                    registered.price = cost;
            }
            if (StartOfRound.Instance == null) continue;
            int current = StartOfRound.Instance.unlockablesList.unlockables.IndexOf(Items[index]);
            if (current < 0) continue;
            // Every loaded TerminalNode whose shipUnlockableID matches gets the new cost.
            // FindObjectsOfTypeAll also returns loaded assets, so this includes nodes that are not
            // in the scene.
            foreach (TerminalNode terminalNode in terminalNodes)
            {
                if (terminalNode.shipUnlockableID == current)
                    terminalNode.itemCost = cost;
            }
        }
    }

    /// <summary>
    /// Clamps the incoming values first; when all three already match, it returns without scanning
    /// terminal nodes.
    /// </summary>
    internal static void ReceivePrices(int intercom, int receiver, int auxiliary)
    {
        intercom = CommsRules.ClampCost(intercom);
        receiver = CommsRules.ClampCost(receiver);
        auxiliary = CommsRules.ClampCost(auxiliary);
        if (HostIntercomCost == intercom && HostReceiverCost == receiver && HostAuxiliaryPowerCost == auxiliary) return;
        HostIntercomCost = intercom;
        HostReceiverCost = receiver;
        HostAuxiliaryPowerCost = auxiliary;
        ApplyPrices();
    }

    internal static void RestoreLocalPrices()
    {
        HostIntercomCost = CommsRules.ClampCost(Plugin.IntercomCost.Value);
        HostReceiverCost = CommsRules.ClampCost(Plugin.ReceiverCost.Value);
        HostAuxiliaryPowerCost = CommsRules.ClampCost(Plugin.AuxiliaryPowerCost.Value);
        ApplyPrices();
    }
}
