// Stand-in for UnityEngine's audio (not Unity): sources keep their settings and play on the
// simulated clock; nothing is heard. Filters keep their values.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed class AudioClip : Object
    {
        private float[] data;
        private int samples, channels, frequency;
        public float length => (float)samples / frequency;
        /// <summary>
        /// Every clip reports Loaded here, whereas a Unity clip can also report Unloaded or
        /// Loading.
        /// </summary>
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, spread, dopplerLevel = 1f, panStereo;
        public bool loop, mute, playOnAwake = true, bypassEffects, bypassListenerEffects;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;
        [NonSerialized] private bool playing;
        [NonSerialized] private double startedAt;
        [NonSerialized] private float pausedTime;
        /// <summary>What PlayOneShot was given, for a run to see.</summary>
        public readonly List<(AudioClip clip, float volume)> oneShots = new();

        public bool isPlaying
        {
            get
            {
                // A clip that is not looping stops by itself once its length has passed.
                if (playing && (clip == null || !loop && AudioSettings.dspTime - startedAt >= clip.length)) playing = false;
                return playing;
            }
        }

        public float time
        {
            get => isPlaying ? (float)((AudioSettings.dspTime - startedAt) % clip.length) : pausedTime;
            set { pausedTime = value; startedAt = AudioSettings.dspTime - value; }
        }

        public void Play()
        {
            startedAt = AudioSettings.dspTime - pausedTime;
            playing = clip != null;
        }

        public void Stop()
        {
            playing = false;
            pausedTime = 0f;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            // Here PlayOneShot only records the clip and its scale and plays nothing, while Unity
            // plays the clip at that volume scale.
            if (clip != null) oneShots.Add((clip, volumeScale));
        }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f, lowpassResonanceQ = 1f;
    }

    public sealed class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
    }

    public sealed class AudioDistortionFilter : Behaviour
    {
        public float distortionLevel = 0.5f;
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}
