/*
 * Captures, at construction, one player's voice AudioSource with its high-pass, low-pass and
 * occlusion settings, the 2D flag, the voice volume and a distortion filter, so later changes can
 * be undone. RestoreSpatial puts back only the 3D placement values and, when SpatialChanged is
 * set, the source's position. Restore does the same and then returns everything else to its
 * captured state. If the voice had no distortion filter, the constructor adds one that this object
 * owns and Restore destroys.
 */
using Dissonance;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ShipComms;

internal sealed class VoiceEffectState
{
    private readonly PlayerVoiceIngameSettings settings;
    internal readonly AudioSource Audio;
    internal readonly PlayerControllerB Player;
    private readonly VoicePlayerState voice;
    private readonly float voiceVolume;
    /// <summary>
    /// Last known world position of the voice source; it is refreshed from the Dissonance tracker
    /// while tracking is active and is used to move the source back.
    /// </summary>
    private Vector3 nativePosition;
    internal bool SpatialChanged;
    private readonly float spatialBlend, minDistance, maxDistance, spread, doppler, pan;
    private readonly AudioRolloffMode rolloff;
    private readonly bool set2D, bypassEffects, bypassListenerEffects;
    private readonly bool highEnabled, lowEnabled, overridingLowPass;
    private readonly float highCutoff, lowCutoff, lowResonance, lowPassOverride;
    internal readonly AudioDistortionFilter Distortion;
    private readonly bool ownsDistortion, distortionEnabled;
    private readonly float distortionLevel;

    internal VoiceEffectState(PlayerVoiceIngameSettings settings, PlayerControllerB player)
    {
        this.settings = settings;
        Audio = settings.voiceAudio;
        Player = player;
        voice = player.voicePlayerState;
        voiceVolume = voice == null ? 1f : voice.Volume;
        nativePosition = Audio.transform.position;
        spatialBlend = Audio.spatialBlend;
        minDistance = Audio.minDistance;
        maxDistance = Audio.maxDistance;
        spread = Audio.spread;
        doppler = Audio.dopplerLevel;
        rolloff = Audio.rolloffMode;
        pan = Audio.panStereo;
        set2D = settings.set2D;
        bypassEffects = Audio.bypassEffects;
        bypassListenerEffects = Audio.bypassListenerEffects;
        AudioHighPassFilter high = Audio.GetComponent<AudioHighPassFilter>();
        AudioLowPassFilter low = Audio.GetComponent<AudioLowPassFilter>();
        OccludeAudio occlusion = Audio.GetComponent<OccludeAudio>();
        highEnabled = high != null && high.enabled;
        lowEnabled = low != null && low.enabled;
        // Defaults used when a filter is absent. They only matter if a filter exists when Restore
        // runs; that filter is then set to these values, for example a disabled low-pass with a
        // 22000 Hz cutoff and a Q of 1.
        highCutoff = high != null ? high.cutoffFrequency : 300f;
        lowCutoff = low != null ? low.cutoffFrequency : 22000f;
        lowResonance = low != null ? low.lowpassResonanceQ : 1f;
        overridingLowPass = occlusion != null && occlusion.overridingLowPass;
        lowPassOverride = occlusion != null ? occlusion.lowPassOverride : 0f;
        AudioDistortionFilter existing = Audio.GetComponent<AudioDistortionFilter>();
        // When the filter is created here, distortionEnabled is recorded as false, so Restore
        // disables it before destroying it; distortionLevel is then the new filter's default.
        ownsDistortion = existing == null;
        Distortion = existing != null ? existing : Audio.gameObject.AddComponent<AudioDistortionFilter>();
        distortionEnabled = !ownsDistortion && Distortion.enabled;
        distortionLevel = Distortion.distortionLevel;
    }

    internal void TrackNativePosition()
    {
        // Does nothing without a player or voice state, which keeps the previous position.
        if (Player == null || Player.voicePlayerState == null) return;
        IDissonancePlayer tracker = Player.voicePlayerState.Tracker;
        if (tracker != null && tracker.IsTracking)
            nativePosition = tracker.Position;
    }

    internal void RestoreSpatial()
    {
        if (Audio == null) return;
        // The transform is moved back only when SpatialChanged is true, and the flag is cleared
        // afterwards, so a second call leaves the position alone.
        if (SpatialChanged)
        {
            TrackNativePosition();
            Audio.transform.position = nativePosition;
        }
        Audio.spatialBlend = spatialBlend;
        Audio.minDistance = minDistance;
        Audio.maxDistance = maxDistance;
        Audio.rolloffMode = rolloff;
        Audio.spread = spread;
        Audio.dopplerLevel = doppler;
        SpatialChanged = false;
    }

    internal void Restore()
    {
        if (Audio != null)
        {
            RestoreSpatial();
            Audio.panStereo = pan;
            Audio.bypassEffects = bypassEffects;
            Audio.bypassListenerEffects = bypassListenerEffects;
            AudioHighPassFilter high = Audio.GetComponent<AudioHighPassFilter>();
            AudioLowPassFilter low = Audio.GetComponent<AudioLowPassFilter>();
            OccludeAudio occlusion = Audio.GetComponent<OccludeAudio>();
            if (high != null) { high.enabled = highEnabled; high.cutoffFrequency = highCutoff; }
            if (low != null) { low.enabled = lowEnabled; low.cutoffFrequency = lowCutoff; low.lowpassResonanceQ = lowResonance; }
            if (occlusion != null) { occlusion.overridingLowPass = overridingLowPass; occlusion.lowPassOverride = lowPassOverride; }
        }
        // The 2D flag is written back only while the settings object still uses the captured
        // source or has no source.
        if (settings != null && (settings.voiceAudio == null || settings.voiceAudio == Audio))
            settings.set2D = set2D;
        // The volume is restored only if the player still has the same voice state that was
        // captured at construction.
        if (voice != null && Player != null && Player.voicePlayerState == voice) voice.Volume = voiceVolume;
        if (Distortion != null)
        {
            Distortion.enabled = distortionEnabled;
            Distortion.distortionLevel = distortionLevel;
            if (ownsDistortion) Object.Destroy(Distortion);
        }
    }
}
