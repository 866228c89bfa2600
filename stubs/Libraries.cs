// Stand-ins for Dissonance, TextMeshPro and HarmonyX's UnpatchSelf (not the real libraries):
// voice state that the host sets, text that keeps what is set, and one call handed on to the
// served Lib.Harmony.
using UnityEngine;

namespace Dissonance
{
    public interface IDissonancePlayer
    {
        Vector3 Position { get; }
        bool IsTracking { get; }
    }

    public abstract class VoicePlayerState
    {
        public abstract bool IsSpeaking { get; }
        public abstract float Amplitude { get; }
        public abstract float Volume { get; set; }
        public abstract IDissonancePlayer Tracker { get; }
    }

    /// <summary>A remote player's voice as Dissonance reports it; the host sets what it says.</summary>
    public sealed class RemoteVoicePlayerState : VoicePlayerState
    {
        public bool speaking;
        public float amplitude, volume = 1f;
        public IDissonancePlayer tracker;
        public override bool IsSpeaking => speaking;
        public override float Amplitude => amplitude;
        public override float Volume { get => volume; set => volume = value; }
        public override IDissonancePlayer Tracker => tracker;
    }

    /// <summary>Tracks a player by the position of its transform.</summary>
    public sealed class TransformTracker : IDissonancePlayer
    {
        private readonly Transform target;
        public TransformTracker(Transform target) { this.target = target; }
        public Vector3 Position => target.position;
        public bool IsTracking => target != null;
    }

    public class DissonanceComms : MonoBehaviour
    {
        public bool IsMuted { get; set; }
    }
}

namespace Dissonance.Audio.Playback
{
    public class VoicePlayback : MonoBehaviour { }
}

namespace TMPro
{
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum TextAlignmentOptions { Left, Center }

    public sealed class TMP_FontAsset : Object { }

    public abstract class TMP_Text : MonoBehaviour
    {
        private RectTransform rect;
        public string text;
        public float fontSize, fontSizeMin, fontSizeMax;
        public bool enableAutoSizing, enableWordWrapping;
        public TextOverflowModes overflowMode;
        public TextAlignmentOptions alignment;
        public Color color;
        public TMP_FontAsset font;
        public RectTransform rectTransform => rect ??= new RectTransform();
    }

    public sealed class TextMeshPro : TMP_Text { }
    public sealed class TextMeshProUGUI : TMP_Text { }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>HarmonyX's UnpatchSelf: removes the patches made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
