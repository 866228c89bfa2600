/*
 * Drives one intercom or receiver piece of ship furniture on each client: Start caches its
 * components, labels it and adds it to CommsRuntime.Units. Use turns the local player's press into
 * a talk request or a power command, and Update mirrors the shared UnitState onto the light,
 * button, hover tip and receiver speaker. Reading Phase is not passive, because it runs
 * RefreshStartup first, which can stop the speaker or start the chime. OnDisable and OnDestroy
 * undo the startup state and end local talk if this unit is the one held.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace ShipComms;

public sealed class CommsUnit : MonoBehaviour
{
    [SerializeField]
    internal UnitKind Kind;
    [SerializeField]
    internal InteractTrigger Trigger;
    [SerializeField]
    internal Transform Button;
    [SerializeField]
    internal Renderer Indicator;
    [SerializeField]
    internal Material LightOn;
    [SerializeField]
    internal Material LightStarting;
    [SerializeField]
    internal Material LightOff;
    [SerializeField]
    internal AudioSource SpeakerAudio;

    /// <summary>
    /// Rest position of the button, captured in Start so Update offsets from it each frame without
    /// the press depth piling up.
    /// </summary>
    private Vector3 buttonPosition;
    private AutoParentToShip parent;
    private PlaceableShipObject placeable;
    private NetworkObject netObject;
    private bool wasPowered;
    private readonly StartupGate startup = new();
    /// <summary>
    /// Deadline in Time.realtimeSinceStartup seconds, as the relay sets it, until which relayed
    /// sound keeps the unit audible; every reset sets it back to zero.
    /// </summary>
    internal float AudibleUntil;
    internal bool AmbientAudible;

    /// <summary>
    /// Before Start caches the NetworkObject this yields ulong.MaxValue, and that is the id
    /// CommsRuntime.StateFor is asked for in that window.
    /// </summary>
    internal ulong Id => netObject != null ? netObject.NetworkObjectId : ulong.MaxValue;
    /// <summary>
    /// False while the object is unspawned or disabled, marked disabled by its AutoParentToShip, or
    /// while furniture is being pulled out of the ship; Update then only resets the startup state.
    /// </summary>
    internal bool Available => netObject != null && netObject.IsSpawned && isActiveAndEnabled
        && parent != null && !parent.disableObject
        && StartOfRound.Instance != null && !StartOfRound.Instance.suckingFurnitureOutOfShip;
    internal UnitState State => CommsRuntime.StateFor(Id);
    internal bool ChannelActive => Available && (Kind == UnitKind.Receiver
        ? State.Powered
        : Kind == UnitKind.Intercom && Transmitting);
    internal bool Transmitting => Phase == IntercomPhase.Live;
    internal IntercomPhase Phase
    {
        get
        {
            if (!Available || Kind != UnitKind.Intercom)
            {
                return IntercomPhase.Off;
            }

            // Refreshing before asking the gate means that, by the time the phase is reported, a
            // changed UnitState has already stopped stale audio and a newly observed start has
            // played the chime.
            RefreshStartup();
            return startup.Phase(State, CommsRuntime.ServerClock,
                AudioSettings.dspTime, SpeakerAudio.isPlaying);
        }
    }
    internal Vector3 MicrophonePosition => transform.TransformPoint(new Vector3(-0.14f, 1.39f, 0.045f) * UnitModel.ModelScale);

    private void Awake()
    {
        gameObject.hideFlags = HideFlags.None;
    }

    private void Start()
    {
        netObject = GetComponent<NetworkObject>();
        parent = GetComponent<AutoParentToShip>();
        placeable = GetComponentInChildren<PlaceableShipObject>();
        buttonPosition = Button.localPosition;

        Trigger.onInteract.AddListener(Use);
        // Borrows the hover icon of the first other trigger found that has one; if none does, the
        // prefab's own icon stays.
        foreach (InteractTrigger other in FindObjectsOfType<InteractTrigger>())
        {
            if (other != Trigger && other.hoverIcon != null)
            {
                Trigger.hoverIcon = other.hoverIcon;
                break;
            }
        }

        GameObject nameplate = new("Nameplate");
        nameplate.transform.SetParent(transform, false);
        nameplate.transform.localPosition = new Vector3(0f, 0.69f, -0.232f) * UnitModel.ModelScale;
        nameplate.transform.localScale = Vector3.one * UnitModel.ModelScale;
        var text = nameplate.AddComponent<TextMeshPro>();
        text.fontSize = 0.65f;
        text.enableAutoSizing = true;
        text.fontSizeMin = 0.3f;
        text.fontSizeMax = 0.65f;
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.alignment = TextAlignmentOptions.Center;
        text.color = new Color(0.88f, 0.89f, 0.77f);
        text.rectTransform.sizeDelta = new Vector2(0.49f, 0.09f);
        if (HUDManager.Instance != null && HUDManager.Instance.controlTipLines.Length > 0)
        {
            text.font = HUDManager.Instance.controlTipLines[0].font;
        }

        text.text = Kind == UnitKind.Intercom ? "SHIP INTERCOM" : "RADIO RECEIVER";

        if (ShipBuildModeManager.Instance != null)
        {
            placeable.placeObjectSFX = ShipBuildModeManager.Instance.beginPlacementSFX;
        }

        CommsRuntime.Units.Add(this);
        Plugin.Log.LogInfo($"Spawned {Kind} upgrade (network object {Id}).");
    }

    private void Use(PlayerControllerB player)
    {
        if (GameNetworkManager.Instance == null || player != GameNetworkManager.Instance.localPlayerController
            || !CommsRuntime.CanUse(player, this))
        {
            return;
        }

        if (Kind == UnitKind.Intercom)
        {
            if (IngamePlayerSettings.Instance == null || !IngamePlayerSettings.Instance.settings.micEnabled)
            {
                HUDManager.Instance!.DisplayTip("Microphone disabled",
                    "Enable your microphone in the game settings to use the intercom.",
                    isWarning: false, useSave: false, prefsKey: "LC_Tip1");
            }
            else
            {
                CommsRuntime.BeginLocalTalk(this);
            }
        }
        else
        {
            // Sends the inverse of the current shared power flag rather than changing anything
            // locally, so the light only changes once State reflects the command.
            CommsRuntime.Send(Command.Power, Id, !State.Powered);
        }
    }

    private void Update()
    {
        if (!Available)
        {
            ResetStartup();
            return;
        }
        // For an intercom, the light and button count as on while anyone holds the channel, even
        // before the phase reaches Live.
        bool on = Kind == UnitKind.Receiver ? State.Powered : State.Speaker != CommsRules.Nobody;
        IntercomPhase phase = Kind == UnitKind.Intercom ? Phase : IntercomPhase.Off;

        Indicator.sharedMaterial = !on ? LightOff : phase == IntercomPhase.Starting ? LightStarting : LightOn;
        Button.localPosition = buttonPosition + (on ? Vector3.down * 0.018f : Vector3.zero);
        Trigger.hoverTip = Kind == UnitKind.Intercom
            ? (phase == IntercomPhase.Starting ? "Wait for green (hold) : [E]" : on ? "Broadcasting (hold) : [E]" : "Hold to broadcast : [E]")
            : (on ? "Receiver ON - switch off : [E]" : "Receiver OFF - switch on : [E]");

        if (Kind == UnitKind.Receiver)
        {
            SignalProcessing.Configure(SpeakerAudio, UnitKind.Receiver);
            SpeakerAudio.volume = on ? Plugin.ReceiverVolume.Value : 0f;
            // Only the powered-to-off edge stops playback and clears AudibleUntil; later off
            // frames just keep the volume at zero.
            if (wasPowered && !on)
            {
                SpeakerAudio.Stop();
                AudibleUntil = 0f;
            }
            wasPowered = on;
        }

        placeable.inUse = Kind == UnitKind.Intercom && on;
    }

    private void RefreshStartup()
    {
        UnitState state = State;
        // A state that no longer matches what the gate last saw drops any chime or relayed audio
        // left over from the previous one.
        if (!startup.Matches(state))
        {
            SpeakerAudio.Stop();
            AudibleUntil = 0f;
            AmbientAudible = false;
        }

        if (startup.Observe(state, CommsRuntime.ServerClock, AudioSettings.dspTime))
        {
            IntercomChime.Play(this);
        }

        // Runs on every refresh, so a chime that is already playing is cut off once the local
        // player can no longer hear it.
        IntercomChime.StopOutsideFacility(this);
    }

    internal void ResetStartup()
    {
        startup.Reset();
        if (Kind == UnitKind.Intercom && SpeakerAudio != null)
        {
            SpeakerAudio.Stop();
        }
        AudibleUntil = 0f;
        AmbientAudible = false;
    }

    private void OnDisable()
    {
        ResetStartup();
        if (CommsRuntime.HeldUnit == this)
        {
            CommsRuntime.StopLocalTalk();
        }
    }

    private void OnDestroy()
    {
        ResetStartup();
        CommsRuntime.Units.Remove(this);
        if (CommsRuntime.HeldUnit == this)
        {
            CommsRuntime.StopLocalTalk();
        }
    }
}

/// <summary>
/// The device a unit or store item stands for; only the intercom and the receiver have furniture.
/// </summary>
internal enum UnitKind
{
    Intercom,
    Receiver,
    AuxiliaryPower
}
