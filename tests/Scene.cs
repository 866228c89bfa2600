/*
 * Builds the host or client world each test starts from and offers helpers that drive it. The
 * constructor resets the engine and the catalog, loads the plug-in and starts networking before it
 * creates the round, the players and the game singletons. That order puts the plug-in's patches in
 * place when those objects wake. The helpers give a player a voice, press Interact, inject request
 * messages as a peer would send them, take the intercom live through a remote operator, and place
 * looping sounds. All of this sits on static state that every test shares, which is why the
 * assembly turns off test parallelization.
 */
using BepInEx.Bootstrap;
using Dissonance;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShipComms.Tests;

/// <summary>
/// The host's part, as the example does it: the plug-in loaded by the stand-in chainloader, the
/// game's scene objects, the network started, and the furniture bought.
/// </summary>
internal sealed class Scene
{
    /// <summary>
    /// These are the message names the custom messaging manager routes by; Send delivers on Request
    /// as if the message came from another peer.
    /// </summary>
    internal const string Request = "torvilix.shipcomms.request.v2", State = "torvilix.shipcomms.state.v2";
    internal readonly StartOfRound Round;
    internal readonly PlayerControllerB Local, Remote;
    internal readonly NetworkManager Network;
    internal CommsUnit Intercom, Receiver;

    /// <param name="client">Null starts the host with client 1; otherwise this client id.</param>
    internal Scene(ulong? client = null, bool buy = true)
    {
        // Resetting and clearing before the load keeps items and state from an earlier test out of
        // this one; loading the plug-in fills the catalog again, and the tests read
        // UpgradeCatalog.Items afterwards.
        Engine.Reset();
        UpgradeCatalog.Items.Clear();
        Chainloader.Start(typeof(Plugin));
        Network = client == null ? NetworkManager.StartHost(1) : NetworkManager.StartClient(client.Value);
        Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        Round.voiceChatModule = Round.gameObject.AddComponent<DissonanceComms>();
        // As host, the local player is client 0 and the remote player is 1; as client k, the local
        // player is k and the remote player is the host, 0.
        Local = Player("Local", client ?? 0, new Vector3(-1.6f, 0f, -5f));
        Remote = Player("Remote", client == null ? 1UL : 0UL, new Vector3(-1.2f, 0f, -5f));
        Round.allPlayerScripts = new[] { Local, Remote };
        // The Terminal is created after the plug-in loads, so the plug-in's Terminal.Awake postfix
        // runs on it and assigns the prefabs' unlockable ids.
        new GameObject("Terminal").AddComponent<Terminal>();
        new GameObject("HUD").AddComponent<HUDManager>();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = Local;
        new GameObject("RoundManager").AddComponent<RoundManager>();
        new GameObject("Settings").AddComponent<IngamePlayerSettings>();
        if (buy)
        {
            // Indices follow the catalog, with 0 the intercom and 1 the receiver; the auxiliary
            // unit, index 2, is left for tests to buy and gets no spawned object.
            Round.BuyShipUnlockable(0);
            Round.BuyShipUnlockable(1);
            Intercom = Round.SpawnedShipUnlockables[0].GetComponent<CommsUnit>();
            Receiver = Round.SpawnedShipUnlockables[1].GetComponent<CommsUnit>();
        }
        // One step runs before any test code, so each test starts from a scene that has already
        // been updated once.
        Engine.Step();
    }

    internal static PlayerControllerB Player(string name, ulong client, Vector3 position)
    {
        var player = new GameObject(name).AddComponent<PlayerControllerB>();
        player.transform.position = position;
        // Both client ids get the same value, so a lookup by either id finds this player.
        player.actualClientId = player.playerClientId = client;
        player.isPlayerControlled = player.isInHangarShipRoom = true;
        player.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
        // With worldPositionStays false the camera keeps its zero local offset, which puts it at
        // the player's position.
        player.gameplayCamera.transform.SetParent(player.transform, false);
        return player;
    }

    /// <summary>Gives the player a voice, as Dissonance and the game set one up.</summary>
    internal static RemoteVoicePlayerState Voice(PlayerControllerB player)
    {
        var source = new GameObject(player.name + " voice").AddComponent<AudioSource>();
        source.transform.position = player.transform.position;
        // A fully 3D blend and an open 20 kHz low-pass are the values a released voice is expected
        // to return to.
        source.spatialBlend = 1f;
        source.gameObject.AddComponent<AudioLowPassFilter>().cutoffFrequency = 20000f;
        source.gameObject.AddComponent<OccludeAudio>();
        var settings = source.gameObject.AddComponent<PlayerVoiceIngameSettings>();
        settings.voiceAudio = source;
        // The voice speaks at amplitude 0.2 and tracks the player's transform, so moving the
        // player moves the voice the mod works with.
        var state = new RemoteVoicePlayerState { speaking = true, amplitude = 0.2f, tracker = new TransformTracker(player.transform) };
        player.voicePlayerState = state;
        player.currentVoiceChatAudioSource = source;
        player.currentVoiceChatIngameSettings = settings;
        return state;
    }

    internal static void Interact(bool pressed) => InputSystem.actions.FindAction("Interact").SetPressed(pressed);

    /// <summary>A request from another peer, built as a client's CommsRuntime.Send builds it.</summary>
    internal void Send(ulong sender, Command command, ulong id, bool power = false)
    {
        // The fields go in the order byte command, ulong id, bool power, which the receiving side
        // must read in the same order; 1 + 8 + 1 = 10 bytes fits the 16-byte buffer.
        using var writer = new FastBufferWriter(16, Allocator.Temp);
        byte value = (byte)command;
        writer.WriteValueSafe(in value); writer.WriteValueSafe(in id); writer.WriteValueSafe(in power);
        Network.CustomMessagingManager.Receive(Request, sender, writer.ToArray());
    }

    /// <summary>Sends the intercom to Live through the remote operator, as the host sees it.</summary>
    internal void RemoteLive(bool chime = true)
    {
        // The chime setting is applied before Begin, so the broadcast starts with the chime on or
        // off.
        Plugin.StartChimeEnabled.Value = chime;
        Send(1, Command.Begin, Intercom.Id);
        // Eight heartbeats follow the Begin, one after each 0.2 s step, for 1.6 s of engine time
        // in all.
        for (int i = 0; i < 8; i++)
        {
            Engine.Run(0.2f);
            Send(1, Command.Heartbeat, Intercom.Id);
        }
    }

    internal static AudioSource Sound(Vector3 position, bool play = true)
    {
        var source = new GameObject("Sound").AddComponent<AudioSource>();
        source.transform.position = position;
        source.spatialBlend = 1f;
        source.loop = true;
        // 48000 samples at 48000 Hz make a one-second mono clip. With loop set, the source keeps
        // playing; play false leaves it idle for PlayOneShot.
        source.clip = AudioClip.Create("sound", 48000, 1, 48000, false);
        if (play) source.Play();
        return source;
    }
}
