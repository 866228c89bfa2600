/*
 * Plays the intercom start chime on a unit's speaker when the local player can hear it, building
 * the clip once from ChimeWaveform. On the host it also raises game noise at players inside the
 * facility. CommsUnit triggers Play and calls StopOutsideFacility on each refresh.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace ShipComms;

// Decorative cue played on the unit's speaker when an intercom starts broadcasting.
internal static class IntercomChime
{
    /// <summary>
    /// Built on the first audible Play and then shared by every unit.
    /// </summary>
    private static AudioClip clip;

    private static bool LocalCanHear()
    {
        PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
        return local != null && CommsRules.CanHearIntercom(local.isPlayerControlled && !local.isPlayerDead,
            local.isInsideFactory, true, true);
    }

    internal static void StopOutsideFacility(CommsUnit unit)
    {
        if (unit.SpeakerAudio.isPlaying && !LocalCanHear())
        {
            unit.SpeakerAudio.Stop();
        }
    }

    internal static void Play(CommsUnit unit)
    {
        if (LocalCanHear())
        {
            if (clip == null)
            {
                float[] samples = ChimeWaveform.Create();
                clip = AudioClip.Create("Ship Comms transmission start", samples.Length, 1, ChimeWaveform.SampleRate, false);
                clip.SetData(samples, 0);
            }
            // Flat 2D playback from the start of the clip, at the intercom volume scaled by the
            // chime setting; for example 0.8 × 0.5 gives 0.4.
            unit.SpeakerAudio.spatialBlend = 0f;
            unit.SpeakerAudio.clip = clip;
            unit.SpeakerAudio.loop = false;
            unit.SpeakerAudio.pitch = 1f;
            unit.SpeakerAudio.volume = Plugin.IntercomVolume.Value * Plugin.StartChimeVolume.Value;
            unit.SpeakerAudio.time = 0f;
            unit.SpeakerAudio.Play();
        }

        // During a round the host raises an audible noise at every living player inside the facility.
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer
            || StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase
            || RoundManager.Instance == null)
        {
            // The local chime has already played by this point; the noise step needs the server, a
            // running round and a RoundManager.
            return;
        }

        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player != null && player.isPlayerControlled && !player.isPlayerDead
                && player.isInsideFactory)
            {
                RoundManager.Instance.PlayAudibleNoise(player.transform.position, 12f, 0.5f, 0, false, CommsRules.NoiseId);
            }
        }
    }
}
