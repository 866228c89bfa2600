/*
 * Keeps each comms unit's state in step across the network with two named Netcode messages.
 * Clients send small command requests to the host; the host owns the per-unit states, applies the
 * rules and broadcasts a full snapshot. Update registers handlers when a session appears and
 * requests a snapshot until one arrives. It also sends heartbeats while the local player holds
 * Interact at a unit. On the host it expires stale leases, republishes when settings change and
 * emits world noise every quarter second. Leaving the session returns shared state to local
 * config.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Netcode;

namespace ShipComms
{
    /// <summary>
    /// Requests a client sends the host; sent as a byte, so the values must stay 0 to 4.
    /// </summary>
    internal enum Command : byte
    {
        Snapshot = 0,
        Begin = 1,
        Heartbeat = 2,
        End = 3,
        Power = 4
    }

    public sealed class CommsRuntime : MonoBehaviour
    {
        /// <summary>
        /// Handlers are registered under these names, so a peer using other names exchanges nothing
        /// with this code.
        /// </summary>
        const string RequestMessage = "torvilix.shipcomms.request.v2";
        const string StateMessage = "torvilix.shipcomms.state.v2";
        /// <summary>
        /// Entries may be null or unavailable, and every loop here skips those.
        /// </summary>
        internal static readonly List<CommsUnit> Units = new List<CommsUnit>();
        /// <summary>
        /// Keyed by unit id; on the host MutableState fills it lazily, and on a client each
        /// snapshot replaces it wholesale.
        /// </summary>
        static readonly Dictionary<ulong, UnitState> states = new Dictionary<ulong, UnitState>();
        internal static CommsUnit HeldUnit;
        internal static bool StartChimeEnabled = true;
        static NetworkManager network;
        internal static float PickupRange = 4f;
        static readonly ApparatusState apparatus = new ApparatusState();
        internal static bool ApparatusInterference;
        internal static bool AuxiliaryPowerOnline;
        /// <summary>
        /// The lastHost fields keep the settings from the last broadcast, so the host republishes
        /// only when one of them changes.
        /// </summary>
        bool connected, receivedState, lastHostChimeEnabled = true, lastHostInterference, lastHostAuxiliaryPower;
        float nextRequest, lastHostPickupRange = 4f, nextNoise;
        static float nextHeartbeat;
        /// <summary>
        /// StateFor returns this shared idle state for any unknown id, so changing it would change
        /// the state seen for every unknown id.
        /// </summary>
        static readonly UnitState inactive = new UnitState();

        internal static UnitState StateFor(ulong id)
        {
            return states.TryGetValue(id, out var state) ? state : inactive;
        }

        /// <summary>
        /// Returns 0 outside a session; leases and startup times are measured on the Netcode server
        /// timeline.
        /// </summary>
        internal static double ServerClock => network != null && network.IsListening
            ? network.ServerTime.Time : 0.0;

        /// <summary>
        /// Only a controlled player script matches, so a departed client yields null and then fails
        /// CanUse.
        /// </summary>
        internal static PlayerControllerB Player(ulong clientId)
        {
            if (StartOfRound.Instance == null) return null;
            foreach (var player in StartOfRound.Instance.allPlayerScripts)
                if (player != null && player.actualClientId == clientId && player.isPlayerControlled)
                    return player;
            return null;
        }

        internal static bool CanUse(PlayerControllerB player, CommsUnit unit)
        {
            // The stored flag is passed as !Available, so an unavailable unit fails on two counts;
            // the player must also be within 3.5.
            return player != null && unit != null && CommsRules.CanUse(
                !player.isPlayerDead && player.isPlayerControlled,
                player.isInHangarShipRoom,
                unit.Available,
                !unit.Available,
                Vector3.Distance(player.transform.position, unit.transform.position));
        }

        /// <summary>
        /// This is true only while the local player holds the mic on the held unit, can still use
        /// it and is pressing Interact.
        /// </summary>
        internal static bool LocalIsBroadcasting
        {
            get
            {
                if (network == null || HeldUnit == null
                    || !HeldUnit.Transmitting || HeldUnit.State.Speaker != network.LocalClientId
                    || !CanUse(GameNetworkManager.Instance?.localPlayerController, HeldUnit)
                    || InputSystem.actions == null) return false;
                var action = InputSystem.actions.FindAction("Interact", false);
                return action != null && action.IsPressed();
            }
        }

        void Update()
        {
            var instance = NetworkManager.Singleton;
            if (instance == null || !instance.IsListening || instance.CustomMessagingManager == null)
            {
                if (connected) Disconnect();
                return;
            }
            // Handlers are registered again whenever the NetworkManager instance changes. The host
            // counts as already having state because it is the source.
            if (!connected || network != instance)
            {
                Disconnect();
                network = instance;
                network.CustomMessagingManager.RegisterNamedMessageHandler(RequestMessage, OnRequest);
                network.CustomMessagingManager.RegisterNamedMessageHandler(StateMessage, OnState);
                connected = true;
                receivedState = instance.IsServer;
                nextRequest = 0f;
            }
            // Clients ask for a snapshot once a second until the first OnState arrives.
            if (!receivedState && Time.realtimeSinceStartup >= nextRequest)
            {
                Send(Command.Snapshot, 0);
                nextRequest = Time.realtimeSinceStartup + 1f;
            }
            if (HeldUnit != null)
            {
                var player = GameNetworkManager.Instance?.localPlayerController;
                // Releasing Interact, moving out of range, or opening the terminal, chat or a menu
                // releases the mic. Otherwise a heartbeat every 0.25 s renews the 1.2 s lease,
                // which gives about four heartbeats per lease.
                if (!CanUse(player, HeldUnit) || player.inTerminalMenu || player.isTypingChat || player.inSpecialMenu
                    || InputSystem.actions == null || InputSystem.actions.FindAction("Interact", false)?.IsPressed() != true) StopLocalTalk();
                else if (Time.realtimeSinceStartup >= nextHeartbeat)
                {
                    Send(Command.Heartbeat, HeldUnit.Id);
                    nextHeartbeat = Time.realtimeSinceStartup + 0.25f;
                }
            }
            if (instance.IsServer)
            {
                StartChimeEnabled = Plugin.StartChimeEnabled.Value;
                PickupRange = CommsRules.ClampPickupRange(Plugin.IntercomPickupRange.Value);
                AuxiliaryPowerOnline = AuxiliaryPowerUpgrade.IsPurchased;
                ApparatusInterference = CommsRules.HasApparatusInterference(
                    apparatus.Removed, Plugin.ApparatusInterferenceEnabled.Value, AuxiliaryPowerOnline);
                // The host re-reads its settings every frame, and any difference from the last
                // broadcast values sets off a Broadcast.
                var changed = lastHostChimeEnabled != StartChimeEnabled
                    || lastHostPickupRange != PickupRange
                    || lastHostInterference != ApparatusInterference
                    || lastHostAuxiliaryPower != AuxiliaryPowerOnline;
                lastHostChimeEnabled = StartChimeEnabled;
                lastHostPickupRange = PickupRange;
                lastHostInterference = ApparatusInterference;
                lastHostAuxiliaryPower = AuxiliaryPowerOnline;
                foreach (var unit in Units)
                {
                    if (unit == null || !unit.Available) continue;
                    var state = MutableState(unit.Id);
                    // Only intercoms hold leases here; a lease ends when time runs out or the
                    // speaker can no longer use the unit.
                    if (unit.Kind == UnitKind.Intercom && state.Expire(ServerClock, CanUse(Player(state.Speaker), unit)))
                        changed = true;
                }
                // States of units that vanished or became unavailable are released, so no speaker
                // stays stuck on them.
                foreach (var pair in states)
                {
                    if (FindUnit(pair.Key) == null && pair.Value.Expire(ServerClock, false)) changed = true;
                }
                if (changed) Broadcast();
                if (Time.realtimeSinceStartup >= nextNoise)
                {
                    VoiceRouting.EmitWorldNoise();
                    nextNoise = Time.realtimeSinceStartup + 0.25f;
                }
            }
        }

        /// <summary>
        /// Runs on leaving a session, on switching instances and on destroy. It drops the held mic
        /// without sending End and returns settings, prices and routing to local defaults.
        /// </summary>
        void Disconnect()
        {
            if (network != null && network.CustomMessagingManager != null)
            {
                network.CustomMessagingManager.UnregisterNamedMessageHandler(RequestMessage);
                network.CustomMessagingManager.UnregisterNamedMessageHandler(StateMessage);
            }
            HeldUnit = null;
            states.Clear();
            foreach (var unit in Units) if (unit != null) unit.ResetStartup();
            connected = false;
            receivedState = false;
            network = null;
            StartChimeEnabled = Plugin.StartChimeEnabled.Value;
            PickupRange = CommsRules.ClampPickupRange(Plugin.IntercomPickupRange.Value);
            apparatus.Reset();
            ApparatusInterference = false;
            AuxiliaryPowerOnline = false;
            VoiceRouting.Reset();
            UpgradeCatalog.RestoreLocalPrices();
        }

        void OnDestroy() => Disconnect();

        /// <summary>
        /// Only the host tracks the apparatus, and a pickup that counts as a removal is published
        /// at once.
        /// </summary>
        internal static void ObserveApparatusPickup(bool wasDocked, bool isDocked, bool duringMoon, bool inShip)
        {
            if (network == null || !network.IsServer) return;
            if (apparatus.ObservePickup(wasDocked, isDocked, duringMoon, inShip)) Broadcast();
        }

        internal static void ResetApparatusInterference()
        {
            if (network == null || !network.IsServer) return;
            apparatus.Reset();
            Broadcast();
        }

        /// <summary>
        /// Unlike StateFor, this creates and stores a blank state for a new id, and it is used only
        /// on host paths.
        /// </summary>
        static UnitState MutableState(ulong id)
        {
            if (!states.TryGetValue(id, out var state)) states.Add(id, state = new UnitState());
            return state;
        }

        /// <summary>
        /// Unavailable units are treated as missing, so commands sent to them are ignored.
        /// </summary>
        static CommsUnit FindUnit(ulong id)
        {
            for (var i = 0; i < Units.Count; i++)
                if (Units[i] != null && Units[i].Available && Units[i].Id == id) return Units[i];
            return null;
        }

        /// <summary>
        /// Switching units first releases the old one, and the first heartbeat is due 0.25 s after
        /// Begin.
        /// </summary>
        internal static void BeginLocalTalk(CommsUnit unit)
        {
            if (HeldUnit != null && HeldUnit != unit) StopLocalTalk();
            HeldUnit = unit;
            nextHeartbeat = Time.realtimeSinceStartup + 0.25f;
            Send(Command.Begin, unit.Id);
        }

        internal static void StopLocalTalk()
        {
            if (HeldUnit != null) Send(Command.End, HeldUnit.Id);
            HeldUnit = null;
        }

        internal static void Send(Command command, ulong id, bool power = false)
        {
            if (network == null || !network.IsListening) return;
            // The host handles its own commands directly instead of messaging itself.
            if (network.IsServer) { Handle(network.LocalClientId, command, id, power); return; }
            using (var writer = new FastBufferWriter(16, Allocator.Temp))
            {
                var value = (byte)command;
                // A request is 10 bytes: a command byte, an 8-byte id and a power bool.
                writer.WriteValueSafe(in value); writer.WriteValueSafe(in id); writer.WriteValueSafe(in power);
                network.CustomMessagingManager.SendNamedMessage(RequestMessage, NetworkManager.ServerClientId, writer);
            }
        }

        static void OnRequest(ulong sender, FastBufferReader reader)
        {
            // The full 10 bytes must be readable, and command values above 4 are dropped.
            if (network == null || !network.IsServer || !reader.TryBeginRead(10)) return;
            reader.ReadValueSafe(out byte commandValue);
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out bool power);
            if (commandValue <= 4) Handle(sender, (Command)commandValue, id, power);
        }

        static void Handle(ulong sender, Command command, ulong id, bool power)
        {
            // Senders missing from the connected clients are rejected; a snapshot request needs no
            // unit or distance check.
            if (network == null || !network.IsServer || !network.ConnectedClients.ContainsKey(sender)) return;
            if (command == Command.Snapshot) { Broadcast(sender); return; }
            var unit = FindUnit(id);
            if (unit == null) return;
            var state = MutableState(id);
            if (command == Command.End)
            {
                // End skips the use check, so a player who walked away can still release, but only
                // the holder's End succeeds.
                if (unit.Kind == UnitKind.Intercom && state.End(sender))
                    Broadcast();
                return;
            }
            if (!CanUse(Player(sender), unit)) return;
            if (command == Command.Power && unit.Kind == UnitKind.Receiver)
            {
                state.Powered = power;
                Broadcast();
                return;
            }
            if (unit.Kind != UnitKind.Intercom || command != Command.Begin && command != Command.Heartbeat) return;
            // Heartbeats only renew an existing hold.
            if (command == Command.Heartbeat && state.Speaker != sender) return;
            var startedBySender = state.Speaker != sender;
            // Broadcasts only when the speaker changes or on an explicit Begin. Plain heartbeats
            // extend Expires silently, since Expires is not part of the snapshot.
            if (state.Begin(sender, ServerClock, Plugin.StartChimeEnabled.Value) && (startedBySender || command == Command.Begin)) Broadcast();
        }

        /// <summary>
        /// Re-reads the host settings so the snapshot is current. Then it writes the costs, up to
        /// 64 available units of 30 bytes each (8 id, 1 power, 8 speaker, 4 sequence, 8 readyAt, 1
        /// cue) and the trailing settings. The largest case is 12 + 1920 + 11 = 1943 bytes, which
        /// fits the 2048-byte buffer.
        /// </summary>
        static void Broadcast(ulong? target = null)
        {
            if (network == null || !network.IsServer) return;
            StartChimeEnabled = Plugin.StartChimeEnabled.Value;
            PickupRange = CommsRules.ClampPickupRange(Plugin.IntercomPickupRange.Value);
            AuxiliaryPowerOnline = AuxiliaryPowerUpgrade.IsPurchased;
            ApparatusInterference = CommsRules.HasApparatusInterference(
                apparatus.Removed, Plugin.ApparatusInterferenceEnabled.Value, AuxiliaryPowerOnline);
            using (var writer = new FastBufferWriter(2048, Allocator.Temp))
            {
                writer.WriteValueSafe(in UpgradeCatalog.HostIntercomCost);
                writer.WriteValueSafe(in UpgradeCatalog.HostReceiverCost);
                var available = new List<CommsUnit>();
                foreach (var unit in Units) if (unit != null && unit.Available) available.Add(unit);
                var count = Mathf.Min(available.Count, 64);
                writer.WriteValueSafe(in count);
                for (var i = 0; i < count; i++)
                {
                    var unit = available[i]; var state = MutableState(unit.Id); var unitId = unit.Id;
                    writer.WriteValueSafe(in unitId); writer.WriteValueSafe(in state.Powered); writer.WriteValueSafe(in state.Speaker); writer.WriteValueSafe(in state.Sequence); writer.WriteValueSafe(in state.ReadyAt); writer.WriteValueSafe(in state.StartupCue);
                }
                writer.WriteValueSafe(in StartChimeEnabled);
                writer.WriteValueSafe(in PickupRange);
                writer.WriteValueSafe(in ApparatusInterference);
                writer.WriteValueSafe(in UpgradeCatalog.HostAuxiliaryPowerCost);
                writer.WriteValueSafe(in AuxiliaryPowerOnline);
                // A target sends a single reply to one snapshot request; otherwise every client
                // receives it, and the host ignores its own copy in OnState.
                if (target.HasValue) network.CustomMessagingManager.SendNamedMessage(StateMessage, target.Value, writer);
                else network.CustomMessagingManager.SendNamedMessageToAll(StateMessage, writer);
            }
        }

        void OnState(ulong sender, FastBufferReader reader)
        {
            // Only messages from the server are accepted, and the 12-byte header must be readable.
            if (network == null || network.IsServer || sender != NetworkManager.ServerClientId || !reader.TryBeginRead(12)) return;
            reader.ReadValueSafe(out int intercomCost);
            reader.ReadValueSafe(out int receiverCost);
            reader.ReadValueSafe(out int count);
            // Counts outside 0..64, or a message too short for count × 30 bytes, are rejected
            // before anything is parsed.
            if (count < 0 || count > 64 || !reader.TryBeginRead(count * 30)) return;
            var parsed = new Dictionary<ulong, UnitState>();
            for (var i = 0; i < count; i++)
            {
                reader.ReadValueSafe(out ulong id); reader.ReadValueSafe(out bool powered); reader.ReadValueSafe(out ulong speaker); reader.ReadValueSafe(out uint sequence); reader.ReadValueSafe(out double readyAt); reader.ReadValueSafe(out bool startupCue);
                // A non-finite ReadyAt abandons the whole message and leaves the previous states
                // in place.
                if (double.IsNaN(readyAt) || double.IsInfinity(readyAt)) return;
                parsed[id] = new UnitState { Powered = powered, Speaker = speaker, Sequence = sequence, ReadyAt = readyAt, StartupCue = startupCue };
            }
            // Trailing fields are optional; a shorter message leaves the defaults of chime on,
            // range 4, no interference, auxiliary cost 200 and no auxiliary power.
            var startChimeEnabled = true;
            if (reader.TryBeginRead(1)) reader.ReadValueSafe(out startChimeEnabled);
            var receivedPickupRange = 4f;
            if (reader.TryBeginRead(4)) reader.ReadValueSafe(out receivedPickupRange);
            PickupRange = CommsRules.ClampPickupRange(receivedPickupRange);
            var receivedInterference = false;
            if (reader.TryBeginRead(1)) reader.ReadValueSafe(out receivedInterference);
            ApparatusInterference = receivedInterference;
            var receivedAuxiliaryCost = CommsRules.DefaultAuxiliaryPowerCost;
            if (reader.TryBeginRead(4)) reader.ReadValueSafe(out receivedAuxiliaryCost);
            var receivedAuxiliaryPower = false;
            if (reader.TryBeginRead(1)) reader.ReadValueSafe(out receivedAuxiliaryPower);
            AuxiliaryPowerOnline = receivedAuxiliaryPower;
            // States are replaced only after every entry has parsed, so a bad entry cannot leave a
            // partial set.
            states.Clear();
            foreach (var pair in parsed) states.Add(pair.Key, pair.Value);
            StartChimeEnabled = startChimeEnabled;
            UpgradeCatalog.ReceivePrices(intercomCost, receiverCost, receivedAuxiliaryCost);
            receivedState = true;
        }
    }
}
