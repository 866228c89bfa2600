/*
 * Sits beside a CommsUnit and, while that intercom transmits, copies nearby 3D world sounds into
 * flat AudioSources parented under the unit. Two paths feed it: OneShotRelayPatch hands every
 * PlayOneShot to RelayOneShot, and Update rescans playing sources every 0.2 seconds, mirroring
 * each one with its own synced output. Both measure distance to the unit's microphone through
 * CommsRules.PickupGain. Both also update the unit's AudibleUntil or AmbientAudible even when the
 * local player can't hear, while playback itself happens only for a living player inside the
 * facility.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ShipComms;

// Relays world sounds picked up near a transmitting intercom's microphone to
// local listeners inside the facility.
internal sealed class IntercomEnvironmentRelay : MonoBehaviour
{
    /// <summary>
    /// One relay output per mirrored world source, created on demand and destroyed when the source
    /// leaves the active set.
    /// </summary>
    private readonly Dictionary<AudioSource, AudioSource> outputs = new();
    /// <summary>
    /// Real-time end of each source's last relayed one-shot; until then the scan leaves that source
    /// alone.
    /// </summary>
    private readonly Dictionary<AudioSource, float> oneShotUntil = new();
    private AudioSource oneShots;
    private CommsUnit unit;
    private float nextScan;

    private void Awake()
    {
        unit = GetComponent<CommsUnit>();
    }

    private static bool LocalCanHear()
    {
        PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
        return local != null && local.isPlayerControlled && !local.isPlayerDead
            && local.isInsideFactory;
    }

    /// <summary>
    /// Excluding sources under a CommsUnit also excludes this relay's own outputs and the chime, so
    /// relayed audio never feeds back into itself. 2D sources, with spatialBlend at or below 0.01,
    /// are skipped as well.
    /// </summary>
    private static bool IsWorldSound(AudioSource source)
    {
        return source != null && source.isActiveAndEnabled && !source.mute
            && source.volume > 0f && source.spatialBlend > .01f
            && source.GetComponentInParent<CommsUnit>() == null
            && source.GetComponentInParent<WalkieTalkie>() == null
            && source.GetComponentInParent<PlayerVoiceIngameSettings>() == null
            && source.GetComponentInParent<Dissonance.Audio.Playback.VoicePlayback>() == null;
    }

    private float Pickup(AudioSource source)
    {
        return CommsRules.PickupGain(unit.Transmitting, true, false, false,
            Vector3.Distance(source.transform.position, unit.MicrophonePosition), CommsRuntime.PickupRange);
    }

    private AudioSource CreateOutput(string name)
    {
        GameObject child = new(name);
        child.transform.SetParent(transform, false);
        AudioSource result = child.AddComponent<AudioSource>();
        result.playOnAwake = false;
        result.spatialBlend = 0f;
        SignalProcessing.Configure(result, UnitKind.Intercom);
        return result;
    }

    // Relays a one-shot that has already started on its source.
    internal void RelayOneShot(AudioSource source, AudioClip clip, float volume)
    {
        if (unit == null || !unit.Transmitting || !IsWorldSound(source)
            || clip == null || volume <= 0f)
        {
            return;
        }

        // The pickup factor is scaled by both the source volume and the one-shot's scale, e.g. 0.5
        // × 0.8 × 1 = 0.4; anything at or below 0.001 is dropped.
        float gain = Pickup(source) * source.volume * volume;
        if (gain <= .001f)
        {
            return;
        }

        float until = Time.realtimeSinceStartup + clip.length;
        // Extends the unit's audible window without ever shortening it, and does so before the
        // hearing check.
        unit.AudibleUntil = Mathf.Max(unit.AudibleUntil, until);
        // The source is marked only when the one-shot is its own clip, since that is the sound the
        // scan could otherwise relay a second time.
        if (source.clip == clip)
        {
            oneShotUntil[source] = until;
        }
        if (!LocalCanHear())
        {
            return;
        }

        if (oneShots == null)
        {
            oneShots = CreateOutput("Intercom world one-shots");
        }
        // A single shared output carries all one-shots, so its mixer group follows whichever
        // source played most recently.
        oneShots.outputAudioMixerGroup = source.outputAudioMixerGroup;
        oneShots.volume = Plugin.IntercomVolume.Value * Plugin.IntercomEnvironmentVolume.Value;
        SignalProcessing.Configure(oneShots, UnitKind.Intercom);
        oneShots.PlayOneShot(clip, gain);
    }

    private void Update()
    {
        // Leaving transmission tears down every output and clears what the unit reports as
        // audible.
        if (unit == null || !unit.Transmitting)
        {
            StopPlayback();
            oneShotUntil.Clear();
            if (unit != null)
            {
                unit.AmbientAudible = false;
                unit.AudibleUntil = 0f;
            }
            return;
        }

        bool localCanHear = LocalCanHear();
        // Outputs are dropped for a listener who can't hear, but the scan still runs so
        // AmbientAudible stays correct.
        if (!localCanHear)
        {
            StopPlayback();
        }
        if (oneShots != null)
        {
            oneShots.volume = Plugin.IntercomVolume.Value * Plugin.IntercomEnvironmentVolume.Value;
            SignalProcessing.Configure(oneShots, UnitKind.Intercom);
        }

        if (Time.realtimeSinceStartup < nextScan)
        {
            return;
        }
        // Scans are throttled to once per 0.2 seconds of real time, while the one-shot output's
        // volume above is refreshed every frame.
        nextScan = Time.realtimeSinceStartup + .2f;
        // Collected first and removed afterwards, because a Dictionary can't be changed while it
        // is being enumerated.
        var expired = new List<AudioSource>();
        foreach (KeyValuePair<AudioSource, float> oneShot in oneShotUntil)
        {
            if (oneShot.Key == null || Time.realtimeSinceStartup >= oneShot.Value)
            {
                expired.Add(oneShot.Key);
            }
        }
        foreach (AudioSource source in expired)
        {
            oneShotUntil.Remove(source);
        }

        // Collect up to 16 loaded, playing world sounds within pickup range,
        // skipping sources already covered by a relayed one-shot.
        var active = new Dictionary<AudioSource, float>();
        foreach (AudioSource source in FindObjectsOfType<AudioSource>())
        {
            if (!IsWorldSound(source) || !source.isPlaying || source.clip == null
                || source.clip.loadState != AudioDataLoadState.Loaded
                || oneShotUntil.ContainsKey(source))
            {
                continue;
            }

            float gain = Pickup(source) * source.volume;
            // The cap keeps the first 16 qualifying sources in FindObjectsOfType order, not the
            // loudest ones.
            if (gain > .001f && active.Count < 16)
            {
                active[source] = gain;
            }
        }
        unit.AmbientAudible = active.Count > 0;

        if (localCanHear)
        {
            var stale = new List<AudioSource>();
            foreach (KeyValuePair<AudioSource, AudioSource> pair in outputs)
            {
                if (pair.Key == null || !active.ContainsKey(pair.Key))
                {
                    if (pair.Value != null)
                    {
                        Destroy(pair.Value.gameObject);
                    }
                    stale.Add(pair.Key);
                }
            }
            foreach (AudioSource source in stale)
            {
                outputs.Remove(source);
            }
            foreach (KeyValuePair<AudioSource, float> pair in active)
            {
                AudioSource source = pair.Key;
                if (!outputs.TryGetValue(source, out AudioSource output))
                {
                    output = CreateOutput("Intercom nearby world audio");
                    outputs.Add(source, output);
                }

                // A restart is needed when the output is new, its clip has changed or it has
                // stopped playing.
                bool restart = output.clip != source.clip || !output.isPlaying;
                output.clip = source.clip;
                output.loop = source.loop;
                output.pitch = source.pitch;
                output.outputAudioMixerGroup = source.outputAudioMixerGroup;
                output.volume = pair.Value * Plugin.IntercomVolume.Value
                    * Plugin.IntercomEnvironmentVolume.Value;
                SignalProcessing.Configure(output, UnitKind.Intercom);

                // Start at the source's position, then resync only when the
                // relayed output drifts by more than 0.2 seconds.
                float phase = Mathf.Clamp(source.time, 0f, Mathf.Max(0f, source.clip.length - .001f));
                // The clamp keeps the seek inside the clip: with a 2.0 s clip and source.time at
                // 2.0, the output seeks to 1.999.
                if (restart)
                {
                    output.time = phase;
                    output.Play();
                }
                else if (Mathf.Abs(output.time - phase) > .2f)
                {
                    output.time = phase;
                }
            }
        }
    }

    private void StopPlayback()
    {
        if (oneShots != null)
        {
            oneShots.Stop();
        }

        foreach (AudioSource output in outputs.Values)
        {
            if (output != null)
            {
                Destroy(output.gameObject);
            }
        }
        outputs.Clear();
    }

    private void OnDisable()
    {
        StopPlayback();
        if (unit != null)
        {
            unit.AmbientAudible = false;
            unit.AudibleUntil = 0f;
        }
    }
}

// Hands every one-shot the game plays to the relay of each intercom, which checks the rest itself.
[HarmonyPatch(typeof(AudioSource), nameof(AudioSource.PlayOneShot), typeof(AudioClip), typeof(float))]
internal static class OneShotRelayPatch
{
    /// <summary>
    /// Runs after every PlayOneShot(clip, volumeScale) call in the game, so its cost grows with the
    /// number of registered units.
    /// </summary>
    [HarmonyPostfix]
    internal static void Postfix(AudioSource __instance, AudioClip clip, float volumeScale)
    {
        foreach (CommsUnit unit in CommsRuntime.Units)
        {
            // Only intercom units are offered the sound, and units without an
            // IntercomEnvironmentRelay component are skipped.
            IntercomEnvironmentRelay relay = unit != null && unit.Kind == UnitKind.Intercom ? unit.GetComponent<IntercomEnvironmentRelay>() : null;
            if (relay != null)
            {
                relay.RelayOneShot(__instance, clip, volumeScale);
            }
        }
    }
}
