// The host's part, and no more: the stand-in chainloader loads the plug-in, the game's scene
// objects are made, the upgrades are bought, and a remote player holds the intercom button while
// the local player is inside the facility.
using System;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using ShipComms;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

// The plug-ins load before any scene object exists. LethalLib's prefix on Terminal.Awake is
// patched in here, so it is already in place when the Terminal below is created.
Chainloader.Start(typeof(Plugin));
var network = NetworkManager.StartHost(1);

// StartOfRound comes before the Terminal because that prefix reads StartOfRound.Instance and adds
// nothing while it is null.
var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
PlayerControllerB Player(string name, ulong client, Vector3 position)
{
    var player = new GameObject(name).AddComponent<PlayerControllerB>();
    player.transform.position = position;
    player.actualClientId = player.playerClientId = client;
    player.isPlayerControlled = true;
    player.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
    player.gameplayCamera.transform.SetParent(player.transform, false);
    return player;
}
// The local player is client 0, at (40, -100, 0) and inside the facility. The remote player is
// client 1, at (-1.6, 0, -5) in the ship room.
var local = Player("Local player", 0, new Vector3(40f, -100f, 0f));
local.isInsideFactory = true;
var remote = Player("Remote player", 1, new Vector3(-1.6f, 0f, -5f));
remote.isInHangarShipRoom = true;
round.allPlayerScripts = new[] { local, remote };
new GameObject("Terminal").AddComponent<Terminal>();
new GameObject("HUDManager").AddComponent<HUDManager>();
new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = local;
new GameObject("RoundManager").AddComponent<RoundManager>();
new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
new GameObject("ShipBuildModeManager").AddComponent<ShipBuildModeManager>();

// BuyShipUnlockable spawns each item's prefab and keys it by list index in SpawnedShipUnlockables.
// The lookup of index 0 below relies on that.
for (int i = 0; i < round.unlockablesList.unlockables.Count; i++) round.BuyShipUnlockable(i);
round.StartGame();
Engine.Step();

var intercom = round.SpawnedShipUnlockables[0].GetComponent<CommsUnit>();
void Request(Command command)
{
    // Built as a client's CommsRuntime.Send builds it: command, unit id, power.
    using var writer = new FastBufferWriter(16, Allocator.Temp);
    // A capacity of 16 holds the 10 bytes written: 1 for the command, 8 for the id and 1 for the
    // power flag.
    byte value = (byte)command;
    ulong id = intercom.Id;
    bool power = false;
    writer.WriteValueSafe(in value); writer.WriteValueSafe(in id); writer.WriteValueSafe(in power);
    // Sender 1 is the remote player's client id, so the request arrives as that player's.
    network.CustomMessagingManager.Receive("torvilix.shipcomms.request.v2", 1, writer.ToArray());
}

Console.WriteLine("Remote player holds the intercom button; the local player is inside the facility.");
Request(Command.Begin);
string last = null;
for (int frame = 0; frame < 200; frame++)
{
    // Heartbeats go out on frames 0, 12 and so on up to 108, ten in all, and none are sent from
    // frame 120. The last 80 frames therefore show the unit after they stop.
    if (frame % 12 == 0 && frame < 120) Request(Command.Heartbeat);
    Engine.Step();
    string seen = $"light: {intercom.Indicator.sharedMaterial.name}; tip: {intercom.Trigger.hoverTip}; "
        + $"chime: {(intercom.SpeakerAudio.isPlaying ? "playing" : "silent")}; phase: {intercom.Phase}";
    // A line is printed only when the light, tip, chime or phase has changed since the previous
    // frame.
    if (seen != last) Console.WriteLine($"t={Time.realtimeSinceStartup:F2}s {seen}");
    last = seen;
}
Console.WriteLine($"Enemy noises raised: {RoundManager.Instance.noises.Count}");
