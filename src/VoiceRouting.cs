using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ShipComms;

/// <summary>
/// Carries player voices through a Live intercom to local listeners inside the facility, and
/// through a powered receiver to local listeners near it outside. A routed voice keeps its
/// VoiceEffectState until routing ends, so its own settings come back.
/// </summary>
internal static class VoiceRouting
{
    private static readonly FieldInfo recordingRange = AccessTools.Field(typeof(WalkieTalkie), "recordingRange");
    private static readonly FieldInfo maxVolume = AccessTools.Field(typeof(WalkieTalkie), "maxVolume");
    private static readonly Dictionary<PlayerVoiceIngameSettings, Route> routes = new();

    private sealed class Route
    {
        internal VoiceEffectState Effect;
        internal CommsUnit Unit;
        internal PlayerControllerB Listener;
        internal bool Speaking;
    }

    internal static float RadioRange(WalkieTalkie walkie) => (float)recordingRange.GetValue(walkie);

    internal static float RadioVolume(WalkieTalkie walkie) => (float)maxVolume.GetValue(walkie);

    private static bool Alive(PlayerControllerB player) => player != null && player.isPlayerControlled && !player.isPlayerDead;

    /// <summary>
    /// Zero unless the intercom is Live and the talker is its operator or within pickup range of
    /// the microphone.
    /// </summary>
    private static float Pickup(CommsUnit unit, PlayerControllerB talker)
    {
        return CommsRules.PickupGain(unit.Transmitting, Alive(talker), talker.isInsideFactory,
            unit.State.Speaker == talker.actualClientId,
            Vector3.Distance(talker.transform.position, unit.MicrophonePosition), CommsRuntime.PickupRange);
    }

    private static bool Carries(CommsUnit unit, PlayerControllerB talker)
    {
        return unit.Kind == UnitKind.Receiver ? Alive(talker) && talker.speakingToWalkieTalkie : Pickup(unit, talker) > 0f;
    }

    internal static void Apply(PlayerVoiceIngameSettings settings)
    {
        PlayerControllerB listener = GameNetworkManager.Instance?.localPlayerController;
        PlayerControllerB talker = null;
        if (StartOfRound.Instance != null)
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
                if (player != null && player.currentVoiceChatIngameSettings == settings) talker = player;
        if (listener == null || talker == null || talker == listener || settings.voiceAudio == null)
        {
            Release(settings);
            return;
        }

        // The intercom with the best pickup of this voice, when the listener can hear it.
        CommsUnit intercom = null, receiver = null;
        float pickup = 0f, receiverDistance = 0f;
        foreach (CommsUnit unit in CommsRuntime.Units)
        {
            if (unit == null || !unit.Available) continue;
            if (unit.Kind == UnitKind.Intercom)
            {
                float gain = Pickup(unit, talker);
                if (gain > pickup && CommsRules.CanHearIntercom(Alive(listener), listener.isInsideFactory, true, true))
                {
                    intercom = unit;
                    pickup = gain;
                }
            }
            else if (unit.Kind == UnitKind.Receiver)
            {
                // The nearest powered receiver that the listener can hear plays the voice.
                float distance = Vector3.Distance(listener.gameplayCamera.transform.position, unit.SpeakerAudio.transform.position);
                if ((receiver == null || distance < receiverDistance) && CommsRules.CanHearReceiver(Alive(listener),
                    listener.isInsideFactory, unit.State.Powered, Alive(talker), talker.speakingToWalkieTalkie, distance))
                {
                    receiver = unit;
                    receiverDistance = distance;
                }
            }
        }
        CommsUnit routedUnit = intercom ?? receiver;
        if (routedUnit == null)
        {
            Release(settings);
            return;
        }

        if (!routes.TryGetValue(settings, out Route route))
            routes.Add(settings, route = new Route { Effect = new VoiceEffectState(settings, talker) });
        route.Unit = routedUnit;
        route.Listener = listener;
        route.Speaking = talker.voicePlayerState != null && talker.voicePlayerState.IsSpeaking;
        // The window stays open a moment past each frame of speech.
        if (route.Speaking) routedUnit.AudibleUntil = Mathf.Max(routedUnit.AudibleUntil, Time.realtimeSinceStartup + 0.1f);

        AudioSource audio = route.Effect.Audio;
        float interference = InterferenceEnvelope.Gain(CommsRuntime.ApparatusInterference, CommsRuntime.ServerClock, talker.actualClientId);
        float volume;
        if (intercom != null)
        {
            route.Effect.RestoreSpatial();
            settings.set2D = true;
            audio.spatialBlend = 0f;
            volume = Plugin.IntercomVolume.Value * pickup * interference;
        }
        else
        {
            // The listener's own walkie-talkie already plays this voice when both use one.
            var playback = new ReceiverPlayback(receiverDistance, Plugin.ReceiverVolume.Value,
                talker.speakingToWalkieTalkie && listener.holdingWalkieTalkie, receiver.SpeakerAudio != null);
            if (playback.Spatial)
            {
                AudioSource speaker = receiver.SpeakerAudio;
                route.Effect.SpatialChanged = true;
                settings.set2D = false;
                audio.transform.position = speaker.transform.position;
                audio.spatialBlend = 1f;
                audio.minDistance = speaker.minDistance;
                audio.maxDistance = speaker.maxDistance;
                audio.rolloffMode = speaker.rolloffMode;
            }
            else
            {
                route.Effect.RestoreSpatial();
                settings.set2D = true;
                audio.spatialBlend = 0f;
            }
            volume = playback.SourceGain * interference;
        }

        // The low-pass goes through the occlusion override, which would otherwise replace it.
        SignalProcessing.Configure(audio, routedUnit.Kind);
        OccludeAudio occlusion = audio.GetComponent<OccludeAudio>();
        if (occlusion != null)
        {
            occlusion.overridingLowPass = true;
            occlusion.lowPassOverride = audio.GetComponent<AudioLowPassFilter>().cutoffFrequency;
        }
        if (talker.voicePlayerState != null) talker.voicePlayerState.Volume = volume;
    }

    /// <summary>
    /// Static follows a voice that this unit plays for this listener, and stops between voices.
    /// </summary>
    internal static bool HasAudibleVoice(CommsUnit unit, PlayerControllerB listener)
    {
        foreach (Route route in routes.Values)
            if (route.Unit == unit && route.Listener == listener && route.Speaking) return true;
        return false;
    }

    /// <summary>
    /// Host only, during a round: enemies hear a powered receiver at its speaker, and a Live
    /// intercom at every living player inside the facility, whatever the local volumes.
    /// </summary>
    internal static void EmitWorldNoise()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.inShipPhase || RoundManager.Instance == null) return;
        foreach (CommsUnit unit in CommsRuntime.Units)
        {
            if (unit == null || !unit.Available) continue;
            bool active = unit.ChannelActive, voice = false;
            foreach (PlayerControllerB player in round.allPlayerScripts)
                if (player != null && player.voicePlayerState != null && CommsRules.EmitNoise(active, Carries(unit, player),
                    player.voicePlayerState.IsSpeaking, player.voicePlayerState.Amplitude)) voice = true;
            if (unit.Kind == UnitKind.Receiver && (voice || active && unit.AmbientAudible))
                RoundManager.Instance.PlayAudibleNoise(unit.SpeakerAudio.transform.position, CommsRules.ReceiverRange, 0.5f, 0, false, CommsRules.NoiseId);
            else if (unit.Kind == UnitKind.Intercom && voice)
                foreach (PlayerControllerB player in round.allPlayerScripts)
                    if (Alive(player) && player.isInsideFactory)
                        RoundManager.Instance.PlayAudibleNoise(player.transform.position, 12f, 0.5f, 0, false, CommsRules.NoiseId);
        }
    }

    internal static void Release(PlayerVoiceIngameSettings settings)
    {
        if (settings is not null && routes.Remove(settings, out Route route)) route.Effect.Restore();
    }

    internal static void Reset()
    {
        foreach (Route route in routes.Values) route.Effect.Restore();
        routes.Clear();
    }
}
