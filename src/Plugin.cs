/*
 * Sets up a BepInEx plugin that adds ship communication devices to the game: Awake binds every
 * config entry, registers the optional LethalConfig menu and the upgrade catalog, applies all
 * Harmony patches in the assembly and attaches CommsRuntime. The patches finish catalog setup when
 * a Terminal wakes, keep the local microphone open during a broadcast, and hand each voice source
 * to VoiceRouting after its LateUpdate and when it is disabled. RadioEnvironmentRelay mirrors
 * world sounds near a transmitting walkie-talkie onto the receiver speaker, using SignalProcessing
 * for filtering. TransmissionStatic plays a looping noise clip that StaticWaveform generates once
 * and all units share, fading it in only while CommsRules.CanHearStatic allows.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using GameNetcodeStuff;
using UnityEngine;

namespace ShipComms
{
    /// <summary>
    /// LethalLib is a hard dependency with a minimum version; the other two are soft, so the plugin
    /// still loads without them.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("evaisa.lethallib", "1.2.0")]
    [BepInDependency("ainavt.lc.lethalconfig", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "torvilix.shipcomms";
        public const string Name = "Ship Comms";
        public const string Version = "1.1.8";

        /// <summary>
        /// Assigned at the start of Awake so other classes can log through the plugin's source.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// These static entries are filled in Awake and read by the other classes at run time, so
        /// nothing may read them before Awake has run.
        /// </summary>
        internal static ConfigEntry<int> IntercomCost, ReceiverCost, AuxiliaryPowerCost;
        internal static ConfigEntry<float> IntercomVolume, ReceiverVolume, StartChimeVolume;
        internal static ConfigEntry<bool> StartChimeEnabled;
        internal static ConfigEntry<float> IntercomPickupRange, IntercomEnvironmentVolume, IntercomProcessing, ReceiverProcessing;
        internal static ConfigEntry<bool> ApparatusInterferenceEnabled;
        internal static ConfigEntry<float> NormalStaticVolume, ApparatusStaticVolume;

        /// <summary>
        /// Kept so OnDestroy can remove exactly the patches this instance applied.
        /// </summary>
        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            // Bind creates the entry in the config file or reads its saved value, and
            // AcceptableValueRange clamps values outside the range.
            IntercomCost = Config.Bind("Prices", "IntercomCost", CommsRules.DefaultIntercomCost, new ConfigDescription("Ship Intercom price in credits. Host value is used by the lobby. Restart after editing.", new AcceptableValueRange<int>(0, 100000)));
            ReceiverCost = Config.Bind("Prices", "ReceiverCost", CommsRules.DefaultReceiverCost, new ConfigDescription("Radio Receiver price in credits. Host value is used by the lobby. Restart after editing.", new AcceptableValueRange<int>(0, 100000)));
            AuxiliaryPowerCost = Config.Bind("Prices", "AuxiliaryPowerCost", CommsRules.DefaultAuxiliaryPowerCost, new ConfigDescription("Auxiliary Power Unit price in credits. Buying this passive upgrade protects both communication channels from apparatus interference; no model or placement is required. Host value is used by the lobby. Restart after editing.", new AcceptableValueRange<int>(0, 100000)));
            IntercomVolume = Config.Bind("Audio", "IntercomVolume", 0.9f, new ConfigDescription("Local listening volume for facility broadcasts. Does not change enemy hearing.", new AcceptableValueRange<float>(0, 1)));
            ReceiverVolume = Config.Bind("Audio", "ReceiverVolume", 0.9f, new ConfigDescription("Local listening volume for the receiver. Use its physical OFF button to silence it for enemies.", new AcceptableValueRange<float>(0, 1)));
            StartChimeEnabled = Config.Bind("Sound Effects", "IntercomStartChimeEnabled", true, "Host setting: play the 1.2-second PA startup tone before opening the intercom. Yellow means wait; green means live. The tone and its enemy noise occur only inside the facility. Disabling skips the tone and wait on the next press.");
            StartChimeVolume = Config.Bind("Sound Effects", "IntercomStartChimeVolume", 0.8f, new ConfigDescription("Local volume of the PA startup tone in the facility, multiplied by IntercomVolume. Muting it does not skip the transmission delay or change enemy hearing.", new AcceptableValueRange<float>(0, 1)));
            IntercomPickupRange = Config.Bind("Intercom", "PickupRange", 4f, new ConfigDescription("Host setting: microphone pickup radius in metres for nearby voices and world sounds while the button is held. The button operator is always heard. Takes effect immediately.", new AcceptableValueRange<float>(1, 12)));
            IntercomEnvironmentVolume = Config.Bind("Audio", "IntercomEnvironmentVolume", 0.65f, new ConfigDescription("Local volume for world sounds picked up by the microphone, multiplied by IntercomVolume. Does not change voices or enemy hearing.", new AcceptableValueRange<float>(0, 1)));
            IntercomProcessing = Config.Bind("Sound Effects", "IntercomProcessing", 0.7f, new ConfigDescription("Local PA filtering and mild distortion. Zero restores the original clean transmission effect; one is strongest.", new AcceptableValueRange<float>(0, 1)));
            ReceiverProcessing = Config.Bind("Sound Effects", "ReceiverProcessing", 0.8f, new ConfigDescription("Local narrow-band radio filtering and distortion. Zero restores the original clean transmission effect; one is strongest.", new AcceptableValueRange<float>(0, 1)));
            ApparatusInterferenceEnabled = Config.Bind("Sound Effects", "ApparatusInterferenceEnabled", true, "Host setting: removing the docked apparatus causes quieter voices, short cutouts, stronger processing, and heavy static during received speech until returning to orbit, unless auxiliary power is purchased. No idle hiss. Intercom static is heard only inside the facility.");
            NormalStaticVolume = Config.Bind("Sound Effects", "NormalStaticVolume", 0.035f, new ConfigDescription("Local background static during received speech, multiplied by the device volume. Silent between voices; intercom static is facility-only. Does not change enemy hearing.", new AcceptableValueRange<float>(0, 1)));
            ApparatusStaticVolume = Config.Bind("Sound Effects", "ApparatusStaticVolume", 0.32f, new ConfigDescription("Local heavy static during received speech after apparatus removal, multiplied by the device volume. Silent between voices and for ambient sounds alone. Intercom static is facility-only. Does not change enemy hearing; use the receiver OFF button or release the intercom.", new AcceptableValueRange<float>(0, 1)));

            // The soft dependency is checked first so the config menu code runs only when
            // LethalConfig is loaded; a failure there only logs a warning and does not stop
            // loading.
            if (Chainloader.PluginInfos.ContainsKey("ainavt.lc.lethalconfig"))
            {
                try { ConfigMenu.Register(); }
                catch (Exception ex) { Log.LogWarning("Optional config menu unavailable: " + ex.Message); }
            }
            UpgradeCatalog.Register();
            harmony = new Harmony(Guid);
            // PatchAll applies every [HarmonyPatch] class in this assembly, including the patch
            // classes below.
            harmony.PatchAll(typeof(Plugin).Assembly);
            // CommsRuntime lives on the plugin's own GameObject, so it shares that object's
            // lifetime.
            gameObject.AddComponent<CommsRuntime>();
            Log.LogInfo($"{Name} {Version} loaded: Ship Intercom, Radio Receiver, and Auxiliary Power Unit. All players need this mod.");
        }

        private void OnDestroy()
        {
            // The null check covers an Awake that threw before the Harmony instance was created.
            if (harmony != null) harmony.UnpatchSelf();
        }
    }

    [HarmonyPatch(typeof(Terminal), "Awake")]
    internal static class TerminalSetupPatch
    {
        /// <summary>
        /// Runs after every Terminal.Awake, so FinishSetup runs again each time a terminal is
        /// created.
        /// </summary>
        [HarmonyPostfix]
        internal static void Postfix() { UpgradeCatalog.FinishSetup(); }
    }

    // Keeps the local microphone open while the local player is broadcasting.
    [HarmonyPatch(typeof(StartOfRound), "Update")]
    internal static class IntercomPushToTalkPatch
    {
        [HarmonyPostfix]
        internal static void Postfix(StartOfRound __instance)
        {
            // As a postfix this runs after StartOfRound.Update, so it overrides that frame's mute
            // state; it unmutes only when the player has the microphone enabled in settings.
            if (CommsRuntime.LocalIsBroadcasting &&
                IngamePlayerSettings.Instance != null &&
                IngamePlayerSettings.Instance.settings.micEnabled &&
                __instance.voiceChatModule != null)
                __instance.voiceChatModule.IsMuted = false;
        }
    }

    [HarmonyPatch(typeof(PlayerVoiceIngameSettings), "LateUpdate")]
    internal static class VoiceOutputPatch
    {
        /// <summary>
        /// Priority.Last makes this postfix run after the others on LateUpdate, so VoiceRouting
        /// gets the final say over voice output.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        internal static void Postfix(PlayerVoiceIngameSettings __instance)
        {
            VoiceRouting.Apply(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayerVoiceIngameSettings), "OnDisable")]
    internal static class VoiceOutputReleasePatch
    {
        [HarmonyPostfix]
        internal static void Postfix(PlayerVoiceIngameSettings __instance)
        {
            // Lets VoiceRouting undo its changes when the voice object is disabled.
            VoiceRouting.Release(__instance);
        }
    }

    // Replays world sounds near a transmitting walkie-talkie through the receiver speaker.
    internal sealed class RadioEnvironmentRelay : MonoBehaviour
    {
        /// <summary>
        /// Private list on WalkieTalkie of the world sounds it relays, read by reflection.
        /// </summary>
        private static readonly FieldInfo replaySources = AccessTools.Field(typeof(WalkieTalkie), "audioSourcesToReplay");
        /// <summary>
        /// Maps each mirrored world source to the child AudioSource that replays it at the receiver
        /// speaker.
        /// </summary>
        private readonly Dictionary<AudioSource, AudioSource> outputs = new Dictionary<AudioSource, AudioSource>();
        private CommsUnit unit;
        /// <summary>
        /// Real time of the next refresh; the scan below runs at most ten times a second.
        /// </summary>
        private float nextUpdate;

        private void Start() { unit = GetComponent<CommsUnit>(); }

        private void Update()
        {
            if (unit == null) return;
            // When unavailable or unpowered, mirrors are stopped but kept, so they can restart
            // when power returns.
            if (!unit.Available || !unit.State.Powered)
            {
                foreach (AudioSource source in outputs.Values) if (source != null) source.Stop();
                unit.AmbientAudible = false;
                return;
            }
            if (Time.realtimeSinceStartup < nextUpdate) return;
            nextUpdate = Time.realtimeSinceStartup + 0.1f;

            var active = new Dictionary<AudioSource, float>();
            foreach (var walkie in WalkieTalkie.allWalkieTalkies)
            {
                // Only walkie-talkies currently held and spoken into contribute.
                if (walkie == null || !walkie.isBeingUsed || !walkie.clientIsHoldingAndSpeakingIntoThis || walkie.playerHeldBy == null) continue;
                var sources = replaySources.GetValue(walkie) as List<AudioSource>;
                if (sources == null) continue;
                foreach (var source in sources)
                {
                    // Voice sources are skipped because voices take a separate path, and sources
                    // under any CommsUnit are skipped so the receiver never re-broadcasts itself.
                    if (source == null || !source.isPlaying || source.clip == null || source.GetComponent<PlayerVoiceIngameSettings>() != null || source.GetComponentInParent<CommsUnit>() != null) continue;
                    float distance = Vector3.Distance(source.transform.position, walkie.transform.position);
                    // The mix falls linearly to zero at the walkie's range plus 3 m: with a range
                    // of 7, a source 4 m away gives 1 - 4/10 = 0.6 times the walkie's volume.
                    float mix = Mathf.Clamp01(1f - distance / (VoiceRouting.RadioRange(walkie) + 3f)) * VoiceRouting.RadioVolume(walkie);
                    // Once 16 sources are collected, later entries are skipped, including louder
                    // mixes for sources already collected.
                    if (mix <= 0f || active.Count >= 16) continue;
                    float existing;
                    // A source heard by several walkie-talkies keeps its loudest mix.
                    if (!active.TryGetValue(source, out existing) || existing < mix) active[source] = mix;
                }
            }

            unit.AmbientAudible = active.Count > 0;
            var remove = new List<AudioSource>();
            // Mirrors whose source was destroyed or is no longer active are destroyed; keys are
            // gathered first because the dictionary cannot change while it is being enumerated.
            foreach (var pair in outputs)
                if (pair.Key == null || !active.ContainsKey(pair.Key))
                {
                    if (pair.Value != null) Destroy(pair.Value.gameObject);
                    remove.Add(pair.Key);
                }
            foreach (var source in remove) outputs.Remove(source);

            foreach (var pair in active)
            {
                AudioSource output;
                if (!outputs.TryGetValue(pair.Key, out output))
                {
                    // Parented to the speaker so the sound comes from the receiver, 3D with linear
                    // rolloff from 2 m to 16 m.
                    var child = new GameObject("Radio ambience");
                    child.transform.SetParent(unit.SpeakerAudio.transform, false);
                    child.transform.localPosition = Vector3.zero;
                    output = child.AddComponent<AudioSource>();
                    output.playOnAwake = false;
                    output.spatialBlend = 1f;
                    output.minDistance = 2f;
                    output.maxDistance = 16f;
                    output.rolloffMode = AudioRolloffMode.Linear;
                    outputs.Add(pair.Key, output);
                }
                // Reapplied on every refresh so changes to processing settings and interference
                // take effect on existing mirrors.
                SignalProcessing.Configure(output, UnitKind.Receiver);
                // Playback restarts only on a new clip or a stopped output; otherwise the time is
                // resynced only when it drifts by more than 0.2 s, which avoids seeking on every
                // refresh.
                bool restart = output.clip != pair.Key.clip || !output.isPlaying;
                output.clip = pair.Key.clip;
                output.loop = pair.Key.loop;
                output.pitch = pair.Key.pitch;
                // For example, a mix of 0.6 with ReceiverVolume 0.9 gives 0.54.
                output.volume = pair.Value * Plugin.ReceiverVolume.Value;
                if (restart) { output.time = pair.Key.time; output.Play(); }
                else if (Mathf.Abs(output.time - pair.Key.time) > 0.2f) output.time = pair.Key.time;
            }
        }
    }

    internal static class SignalProcessing
    {
        internal static SignalProfile Profile(UnitKind kind, bool allowApparatusInterference = true)
        {
            // Intercom and receiver use their own processing strength, and interference applies
            // only when it is active globally and the caller allows it.
            return new SignalProfile(kind, kind == UnitKind.Intercom ? Plugin.IntercomProcessing.Value : Plugin.ReceiverProcessing.Value, CommsRuntime.ApparatusInterference && allowApparatusInterference);
        }

        /// <summary>
        /// Existing filters on the source are reused and missing ones are added, so repeated calls
        /// do not stack components; distortion is turned off entirely at level zero.
        /// </summary>
        internal static void Configure(AudioSource audio, UnitKind kind)
        {
            SignalProfile profile = Profile(kind);
            var lowPass = audio.GetComponent<AudioLowPassFilter>() ?? audio.gameObject.AddComponent<AudioLowPassFilter>();
            var highPass = audio.GetComponent<AudioHighPassFilter>() ?? audio.gameObject.AddComponent<AudioHighPassFilter>();
            var distortion = audio.GetComponent<AudioDistortionFilter>() ?? audio.gameObject.AddComponent<AudioDistortionFilter>();
            lowPass.enabled = highPass.enabled = true;
            lowPass.cutoffFrequency = profile.LowPass;
            lowPass.lowpassResonanceQ = 1f;
            highPass.cutoffFrequency = profile.HighPass;
            distortion.distortionLevel = profile.Distortion;
            distortion.enabled = profile.Distortion > 0f;
        }
    }

    internal static class StaticWaveform
    {
        internal const int SampleRate = 48000;

        internal static float[] Create()
        {
            // Two seconds of mono samples at 48 kHz, used as a loop.
            var data = new float[SampleRate * 2];
            // A fixed seed makes the waveform the same on every run and every client.
            uint random = 0x0A99_51A7u;
            double low = 0d, drift = 0d;
            for (int i = 0; i < data.Length; i++)
            {
                // Linear congruential step; uint arithmetic wraps modulo 2^32.
                random = random * 1664525u + 1013904223u;
                // The top 24 bits (0 to 16777215) divided by 8388607.5 give 0 to 2, shifted to -1
                // to 1.
                double raw = (random >> 8) / 8388607.5d - 1d;
                // A fast one-pole smoother takes the harshest top off the noise, while drift
                // follows it much more slowly; subtracting drift below removes the slow wander and
                // keeps the signal centred.
                low += (raw - low) * 0.45d;
                drift += (low - drift) * 0.01d;
                // Rare samples beyond ±0.995 add a ±0.12 click for crackle.
                double pop = raw > 0.995d ? 0.12d : raw < -0.995d ? -0.12d : 0d;
                // Fades the first and last 384 samples (8 ms) in from zero so the loop seam does
                // not click.
                double edgeFade = Math.Min(1d, Math.Min(i, data.Length - 1 - i) / 384d);
                data[i] = (float)(Math.Max(-0.85d, Math.Min(0.85d, (low - drift) * 0.95d + pop)) * edgeFade);
            }
            return data;
        }
    }

    internal sealed class TransmissionStatic : MonoBehaviour
    {
        /// <summary>
        /// One clip shared by all instances, built lazily on first use.
        /// </summary>
        private static AudioClip clip;
        private CommsUnit unit;
        private AudioSource noise;

        private void Awake() { unit = GetComponent<CommsUnit>(); }

        private void Update()
        {
            var player = GameNetworkManager.Instance?.localPlayerController;
            if (unit == null || player == null) { Silence(); return; }
            // Distance matters only for the receiver; intercom static is non-spatial, so 0 is
            // passed.
            float distance = unit.Kind == UnitKind.Receiver ? Vector3.Distance(player.gameplayCamera.transform.position, unit.SpeakerAudio.transform.position) : 0f;
            if (!CommsRules.CanHearStatic(unit.Kind, player.isPlayerControlled && !player.isPlayerDead, player.isInsideFactory, unit.ChannelActive, VoiceRouting.HasAudibleVoice(unit, player), distance)) { Silence(); return; }
            // For example, normal static 0.035 times a device volume of 0.9 gives 0.0315, and
            // apparatus static 0.32 times 0.9 gives 0.288.
            float target = (CommsRuntime.ApparatusInterference ? Plugin.ApparatusStaticVolume.Value : Plugin.NormalStaticVolume.Value) * (unit.Kind == UnitKind.Intercom ? Plugin.IntercomVolume.Value : Plugin.ReceiverVolume.Value);
            if (target <= 0f) { Silence(); return; }
            if (noise == null)
            {
                if (clip == null) { var data = StaticWaveform.Create(); clip = AudioClip.Create("Ship Comms carrier static", data.Length, 1, StaticWaveform.SampleRate, false); clip.SetData(data, 0); }
                var child = new GameObject("Communication static");
                // Receiver static sits on the speaker; intercom static sits 1.32 m above the unit.
                child.transform.SetParent(unit.Kind == UnitKind.Receiver ? unit.SpeakerAudio.transform : transform, false);
                child.transform.localPosition = unit.Kind == UnitKind.Receiver ? Vector3.zero : Vector3.up * 1.32f;
                noise = child.AddComponent<AudioSource>();
                noise.playOnAwake = false; noise.loop = true; noise.clip = clip;
                noise.volume = 0f; noise.minDistance = 2f; noise.maxDistance = 16f;
                noise.rolloffMode = AudioRolloffMode.Linear; noise.dopplerLevel = 0f;
                child.AddComponent<AudioHighPassFilter>().cutoffFrequency = 450f;
                child.AddComponent<AudioLowPassFilter>().cutoffFrequency = unit.Kind == UnitKind.Intercom ? 6500f : 5500f;
            }
            noise.spatialBlend = unit.Kind == UnitKind.Intercom ? 0f : 1f;
            // The volume moves 2 units per second, so reaching 0.288 from silence takes about 0.14
            // s.
            noise.volume = Mathf.MoveTowards(noise.volume, target, Time.deltaTime * 2f);
            if (!noise.isPlaying) noise.Play();
        }

        private void Silence()
        {
            // Resetting the volume to zero makes the next start fade in again rather than jump.
            if (noise != null) { noise.Stop(); noise.volume = 0f; }
        }

        /// <summary>
        /// Disabling the unit stops its static at once.
        /// </summary>
        private void OnDisable() { Silence(); }
    }
}
