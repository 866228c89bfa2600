/*
 * Checks how the mod colors relayed sound with low-pass, high-pass and distortion filters, and how
 * it picks up world audio near the intercom microphone. Filters reads a source's three filter
 * settings as one rounded tuple, so an expected profile compares exactly. One test follows the
 * receiver speaker through its default profile, the processing setting at zero, and apparatus
 * interference. The others take the intercom live with the local player inside the facility and
 * check which looping sounds and one-shots are relayed, and at what gain.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ShipComms.Tests;

public class SignalTests
{
    /// <summary>
    /// Cutoffs are rounded to 2 places and distortion to 3, and a disabled distortion filter reads
    /// as 0, so profiles without distortion compare equal.
    /// </summary>
    private static (float low, float high, float distortion) Filters(AudioSource source)
    {
        var distortion = source.GetComponent<AudioDistortionFilter>();
        return (MathF.Round(source.GetComponent<AudioLowPassFilter>().cutoffFrequency, 2), MathF.Round(source.GetComponent<AudioHighPassFilter>().cutoffFrequency, 2),
            distortion.enabled ? MathF.Round(distortion.distortionLevel, 3) : 0f);
    }

    [Fact]
    public void TheReceiverSpeakerCarriesItsProfileAndInterferenceMakesItWorse()
    {
        var scene = new Scene();
        Assert.Equal((2640f, 620f, 0.288f), Filters(scene.Receiver.SpeakerAudio));
        // With processing at 0 the speaker falls back to 4000 Hz and 300 Hz with no distortion,
        // but the change shows only after a step.
        Plugin.ReceiverProcessing.Value = 0f;
        Engine.Step();
        Assert.Equal((4000f, 300f, 0f), Filters(scene.Receiver.SpeakerAudio));

        // Interference needs a started round, and it overrides the zero processing with a harsher
        // profile of 1800 Hz, 700 Hz and 0.45.
        scene.Round.StartGame();
        new GameObject("Apparatus").AddComponent<LungProp>().EquipItem();
        Engine.Step();
        Assert.Equal((1800f, 700f, 0.45f), Filters(scene.Receiver.SpeakerAudio));
    }

    [Fact]
    public void AWorldSoundNearTheMicrophoneIsRelayedInsideWithTheIntercomProfile()
    {
        var scene = new Scene();
        scene.Local.isInsideFactory = true;
        // near sits 1 m from the microphone and far sits 5 m away, outside the 4 m range, so only
        // near's clip should reach the output.
        var near = Scene.Sound(scene.Intercom.MicrophonePosition + Vector3.forward);
        var far = Scene.Sound(scene.Intercom.MicrophonePosition + Vector3.forward * 5f);
        near.volume = 0.8f;
        scene.RemoteLive(chime: false);
        // Single fails if the relay created more than one output source.
        var output = Object.FindObjectsOfType<AudioSource>().Single(s => s.name == "Intercom nearby world audio");
        Assert.Same(near.clip, output.clip);
        Assert.True(output.isPlaying);
        // A spatial blend of 0 plays the relay flat, whatever the listener's position.
        Assert.Equal(0f, output.spatialBlend);
        // Pickup 1 at a quarter of the 4 m range, times 0.8, 0.9 and 0.65.
        Assert.Equal(0.8f * 0.9f * 0.65f, output.volume, 4);
        // The intercom profile is a 3510 Hz low-pass, a 440 Hz high-pass and 0.14 distortion, the
        // same cutoffs it puts on a relayed voice.
        Assert.Equal((3510f, 440f, 0.14f), Filters(output));
        Assert.True(scene.Intercom.AmbientAudible);

        scene.Local.isInsideFactory = false;
        // Within 0.25 s of the listener leaving the facility, the relay source is destroyed, not
        // just stopped.
        Engine.Run(0.25f);
        Assert.Null(Object.FindObjectsOfType<AudioSource>().FirstOrDefault(s => s.name == "Intercom nearby world audio"));
    }

    [Fact]
    public void AOneShotNearTheMicrophoneIsRelayedInsideAndOneFarAwayIsNot()
    {
        var scene = new Scene();
        scene.Local.isInsideFactory = true;
        scene.RemoteLive(chime: false);
        var near = Scene.Sound(scene.Intercom.MicrophonePosition + Vector3.forward * 2.5f, play: false);
        var far = Scene.Sound(scene.Intercom.MicrophonePosition + Vector3.forward * 5f, play: false);
        // A one-shot at 5 m is outside the 4 m range and creates no output source at all.
        far.PlayOneShot(far.clip);
        Assert.DoesNotContain(Object.FindObjectsOfType<AudioSource>(), s => s.name == "Intercom world one-shots");
        near.PlayOneShot(near.clip, 0.8f);
        var output = Object.FindObjectsOfType<AudioSource>().Single(s => s.name == "Intercom world one-shots");
        // Pickup 0.5 at 2.5 m of the 4 m range, times the one-shot's 0.8.
        Assert.Equal((near.clip, 0.4f), output.oneShots.Single());
        // The source's own volume carries 0.9 × 0.65 = 0.585, while pickup times volume scale is
        // stored with the one-shot itself.
        Assert.Equal(0.9f * 0.65f, output.volume, 4);
        Assert.Equal(3510f, output.GetComponent<AudioLowPassFilter>().cutoffFrequency, 1);
    }
}
