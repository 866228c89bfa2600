/*
 * Checks how the mod reroutes other players' voice audio. A listener inside the facility hears it
 * flat and filtered through the intercom, walkie-talkie speech comes from the receiver speaker,
 * and each voice gets its own settings back when the route ends. RadioScene sets up the walkie
 * case: a remote speaker deep in the facility and a receiver that the local player switches on.
 * Other tests cover voice pickup near the intercom microphone, static and enemy noise while a
 * voice is carried, ambience replayed around a transmitting walkie, and the immediate release when
 * a voice's settings are disabled.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ShipComms.Tests;

public class VoiceTests
{
    [Fact]
    public void TheOperatorIsHeardInsideTheFacilityAndGetsTheirOwnSettingsBackOutside()
    {
        var scene = new Scene();
        var voice = Scene.Voice(scene.Remote);
        var audio = scene.Remote.currentVoiceChatAudioSource;
        scene.Local.isInsideFactory = true;
        scene.RemoteLive(chime: false);
        // Live and inside, the remote voice plays flat with set2D on at gain 0.9, and its
        // occlusion low-pass is overridden with the intercom's 3510 Hz.
        Assert.Equal(0f, audio.spatialBlend);
        Assert.True(scene.Remote.currentVoiceChatIngameSettings.set2D);
        Assert.Equal(0.9f, voice.volume, 4);
        var occlusion = audio.GetComponent<OccludeAudio>();
        Assert.True(occlusion.overridingLowPass);
        Assert.Equal(3510f, occlusion.lowPassOverride, 1);
        Assert.Equal(3510f, audio.GetComponent<AudioLowPassFilter>().cutoffFrequency, 1);
        Assert.Equal(440f, audio.GetComponent<AudioHighPassFilter>().cutoffFrequency, 1);

        scene.Local.isInsideFactory = false;
        Engine.Step();
        // One step after the listener leaves the facility, the source is back to the 3D blend and
        // full gain that Scene.Voice gave it.
        Assert.Equal(1f, audio.spatialBlend);
        Assert.Equal(1f, voice.volume);
        Assert.False(scene.Remote.currentVoiceChatIngameSettings.set2D || occlusion.overridingLowPass);
        // The high-pass filter stays on the source but disabled, and no distortion filter is left
        // on it.
        Assert.False(audio.GetComponent<AudioHighPassFilter>().enabled);
        Assert.Null(audio.GetComponent<AudioDistortionFilter>());
    }

    [Fact]
    public void AVoiceNearTheMicrophoneIsCarriedAtItsPickupGainWithStaticAndEnemyNoiseInside()
    {
        var scene = new Scene();
        scene.Round.StartGame();
        scene.Local.isInsideFactory = true;
        // The listener is moved far from the ship while still inside, so the crew's voice has to
        // reach them through the intercom.
        scene.Local.transform.position = new Vector3(40f, -100f, 0f);
        var crew = Scene.Player("Crew", 2, scene.Intercom.MicrophonePosition + Vector3.forward * 2.5f);
        // The crew member joins the round's players alongside the two that Scene created.
        scene.Round.allPlayerScripts = new[] { scene.Local, scene.Remote, crew };
        var voice = Scene.Voice(crew);
        scene.RemoteLive(chime: false);
        // Pickup 0.5 at 2.5 m of the 4 m range.
        Assert.Equal(0.9f * 0.5f, voice.volume, 4);
        // The enemy noise is made at the listener's position inside the facility, not at the ship.
        Assert.Contains((scene.Local.transform.position, CommsRules.NoiseId), RoundManager.Instance.noises.Select(n => (n.position, n.noiseID)));
        var noise = Object.FindObjectsOfType<AudioSource>().Single(s => s.name == "Communication static");
        Assert.True(noise.isPlaying);
        Assert.Equal(0f, noise.spatialBlend);

        // Moving 2 m further puts the crew member at 4.5 m, past the 4 m range; within 0.04 s the
        // voice is back at full gain and the static stops.
        crew.transform.position += Vector3.forward * 2f;
        Engine.Run(0.04f);
        Assert.Equal(1f, voice.volume);
        Assert.False(noise.isPlaying);
    }

    private static Scene RadioScene(out Dissonance.RemoteVoicePlayerState voice)
    {
        var scene = new Scene();
        voice = Scene.Voice(scene.Remote);
        // The player and their voice source both start at (0, -100, 80), so any later move of the
        // source comes from the routing.
        scene.Remote.transform.position = scene.Remote.currentVoiceChatAudioSource.transform.position = new Vector3(0f, -100f, 80f);
        scene.Remote.isInsideFactory = scene.Remote.holdingWalkieTalkie = scene.Remote.speakingToWalkieTalkie = true;
        // One interaction switches the receiver on; the same call again switches it off.
        scene.Receiver.Trigger.Interact(scene.Local.transform);
        Engine.Step();
        return scene;
    }

    [Fact]
    public void AWalkieTalkerIsHeardFromAPoweredReceiverNearby()
    {
        var scene = RadioScene(out var voice);
        var audio = scene.Remote.currentVoiceChatAudioSource;
        var speaker = scene.Receiver.SpeakerAudio;
        Assert.True(scene.Receiver.State.Powered);
        Assert.Equal("Receiver ON - switch off : [E]", scene.Receiver.Trigger.hoverTip);
        Assert.Equal(speaker.transform.position, audio.transform.position);
        // Routed to the speaker, the voice is 3D with linear falloff from 2 m to 16 m.
        Assert.Equal((1f, 2f, 16f, AudioRolloffMode.Linear), (audio.spatialBlend, audio.minDistance, audio.maxDistance, audio.rolloffMode));
        Assert.Equal(0.9f, voice.volume, 4);
        // 2640 Hz is the receiver's low-pass, the same value its speaker profile uses.
        Assert.Equal(2640f, audio.GetComponent<OccludeAudio>().lowPassOverride, 1);

        // The listener's own walkie already plays the voice: flat, at full gain.
        scene.Local.holdingWalkieTalkie = true;
        Engine.Step();
        Assert.Equal((0f, 1f), (audio.spatialBlend, voice.volume));
        Assert.Equal(new Vector3(0f, -100f, 80f), audio.transform.position);

        scene.Local.holdingWalkieTalkie = false;
        // At 16.5 m the listener is past the speaker's 16 m range, so the voice is released back
        // to its own position at full gain.
        scene.Local.transform.position = speaker.transform.position + Vector3.forward * 16.5f;
        Engine.Step();
        Assert.Equal((1f, 1f), (audio.spatialBlend, voice.volume));
        Assert.Equal(new Vector3(0f, -100f, 80f), audio.transform.position);
        // Back within range at 5 m, the route returns at gain 0.9.
        scene.Local.transform.position = speaker.transform.position + Vector3.forward * 5f;
        Engine.Step();
        Assert.Equal(0.9f, voice.volume, 4);

        // The listener steps to the receiver before switching it.
        scene.Local.transform.position = scene.Receiver.transform.position;
        scene.Receiver.Trigger.Interact(scene.Local.transform);
        Engine.Step();
        Assert.False(scene.Receiver.State.Powered);
        Assert.Equal(1f, voice.volume);
    }

    [Fact]
    public void StaticPlaysOnlyWhileAVoiceIsHeardAndIsHeavyUnderInterference()
    {
        var scene = RadioScene(out var voice);
        Engine.Run(0.2f);
        var noise = Object.FindObjectsOfType<AudioSource>().Single(s => s.name == "Communication static");
        Assert.True(noise.isPlaying);
        // 0.035 is the default NormalStaticVolume, scaled by 0.9 to 0.0315.
        Assert.Equal(0.035f * 0.9f, noise.volume, 4);
        voice.speaking = false;
        // Static stops within 0.1 s of the voice going quiet.
        Engine.Run(0.1f);
        Assert.False(noise.isPlaying);

        voice.speaking = true;
        scene.Round.StartGame();
        new GameObject("Apparatus").AddComponent<LungProp>().EquipItem();
        Engine.Run(0.3f);
        Assert.True(noise.isPlaying);
        // Under interference the static rises to 0.32 × 0.9 = 0.288.
        Assert.Equal(0.32f * 0.9f, noise.volume, 4);
    }

    [Fact]
    public void EnemiesHearAPlayingReceiverButNotOneThatIsOff()
    {
        var scene = RadioScene(out var voice);
        scene.Round.StartGame();
        // After 0.5 s, a noise with the mod's id has been registered at the speaker.
        Engine.Run(0.5f);
        Assert.Contains((scene.Receiver.SpeakerAudio.transform.position, CommsRules.NoiseId), RoundManager.Instance.noises.Select(n => (n.position, n.noiseID)));

        scene.Receiver.Trigger.Interact(scene.Local.transform);
        Engine.Step();
        // Old noises are cleared first, so an empty list shows that the switched-off receiver
        // added none.
        RoundManager.Instance.noises.Clear();
        Engine.Run(0.5f);
        Assert.Empty(RoundManager.Instance.noises);
    }

    [Fact]
    public void SoundsNearATransmittingWalkieAreReplayedFromTheReceiver()
    {
        var scene = RadioScene(out _);
        var walkie = new GameObject("Walkie").AddComponent<WalkieTalkie>();
        walkie.transform.position = scene.Remote.transform.position;
        walkie.playerHeldBy = scene.Remote;
        walkie.isBeingUsed = walkie.clientIsHoldingAndSpeakingIntoThis = true;
        // The sound plays 4.5 m from the transmitting walkie.
        var sound = Scene.Sound(walkie.transform.position + Vector3.forward * 4.5f);
        Engine.Run(0.2f);
        var output = Object.FindObjectsOfType<AudioSource>().Single(s => s.name == "Radio ambience");
        Assert.Same(sound.clip, output.clip);
        // Fades to zero at the 6 m range plus 3, scaled by the walkie's 0.6 and the receiver volume.
        Assert.Equal(0.5f * 0.6f * 0.9f, output.volume, 4);
        Assert.True(output.isPlaying && scene.Receiver.AmbientAudible);
    }

    [Fact]
    public void DisablingAVoiceReleasesItsRouting()
    {
        var scene = RadioScene(out var voice);
        var settings = scene.Remote.currentVoiceChatIngameSettings;
        var audio = settings.voiceAudio;
        Assert.Equal(0.9f, voice.volume, 4);
        // Disabling the settings component releases the route at once, with no engine step: a 3D
        // blend, full gain, the original position and no low-pass override.
        settings.enabled = false;
        Assert.Equal((1f, 1f), (audio.spatialBlend, voice.volume));
        Assert.Equal(new Vector3(0f, -100f, 80f), audio.transform.position);
        Assert.False(audio.GetComponent<OccludeAudio>().overridingLowPass);
    }
}
