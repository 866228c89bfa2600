using System.Linq;
using UnityEngine;
using Xunit;

namespace ShipComms.Tests;

public class IntercomTests
{
    [Fact]
    public void HoldingTheButtonBroadcastsUntilReleaseAndKeepsTheMicOpen()
    {
        var scene = new Scene();
        var unit = scene.Intercom;
        Scene.Interact(true);
        unit.Trigger.Interact(scene.Local.transform);
        Engine.Step();
        // The host is client 0, so after one frame the local player already holds the mic, while
        // the light and tip still show the starting stage.
        Assert.Equal(0UL, unit.State.Speaker);
        Assert.Same(unit.LightStarting, unit.Indicator.sharedMaterial);
        Assert.Equal("Wait for green (hold) : [E]", unit.Trigger.hoverTip);
        // Heartbeats renew the 1.2 s lease while the button is held.
        Engine.Run(2f);
        // Two seconds are 100 frames of 0.02 s, well past the 1.2 s lease, so staying Live shows
        // that the held button kept renewing it.
        Assert.Equal(IntercomPhase.Live, unit.Phase);
        Assert.Same(unit.LightOn, unit.Indicator.sharedMaterial);
        Assert.Equal("Broadcasting (hold) : [E]", unit.Trigger.hoverTip);
        // Muting while live is undone by the next frame, so a held broadcast keeps the local mic
        // open.
        scene.Round.voiceChatModule.IsMuted = true;
        Engine.Step();
        Assert.False(scene.Round.voiceChatModule.IsMuted);
        // Another player can't take a held mic.
        scene.Send(1, Command.Begin, unit.Id);
        Assert.Equal(0UL, unit.State.Speaker);

        // Releasing the control, not a timeout, is what frees the mic within one frame.
        Scene.Interact(false);
        Engine.Step();
        Assert.Equal(CommsRules.Nobody, unit.State.Speaker);
        Assert.Same(unit.LightOff, unit.Indicator.sharedMaterial);
        Assert.Equal("Hold to broadcast : [E]", unit.Trigger.hoverTip);
    }

    [Fact]
    public void OpeningTheTerminalOrWalkingOffEndsTalk()
    {
        var scene = new Scene();
        Scene.Interact(true);
        scene.Intercom.Trigger.Interact(scene.Local.transform);
        // Entering the terminal while holding ends the session by the next frame.
        scene.Local.inTerminalMenu = true;
        Engine.Step();
        Assert.Equal(CommsRules.Nobody, scene.Intercom.State.Speaker);

        scene.Local.inTerminalMenu = false;
        scene.Intercom.Trigger.Interact(scene.Local.transform);
        // Moving 5 units away while the control is still held also frees the mic within one frame.
        scene.Local.transform.position += Vector3.forward * 5f;
        Engine.Step();
        Assert.Equal(CommsRules.Nobody, scene.Intercom.State.Speaker);
    }

    [Fact]
    public void WithTheMicDisabledATipIsShownInsteadOfTalking()
    {
        var scene = new Scene();
        // The check runs inside the Interact call itself, so no frame passes before the single HUD
        // tip is shown and no speaker is set.
        IngamePlayerSettings.Instance.settings.micEnabled = false;
        scene.Intercom.Trigger.Interact(scene.Local.transform);
        Assert.Equal("Microphone disabled", HUDManager.Instance.tips.Single().header);
        Assert.Equal(CommsRules.Nobody, scene.Intercom.State.Speaker);
    }

    [Fact]
    public void ARemoteSessionEndsWhenItsLeaseRunsOut()
    {
        var scene = new Scene();
        scene.Send(1, Command.Begin, scene.Intercom.Id);
        Assert.Equal(1UL, scene.Intercom.State.Speaker);
        // With a 1.2 s lease, a heartbeat at 1.1 s renews it. At 2.2 s, 1.1 s after that renewal,
        // the lease still holds. Another 0.2 s makes 1.3 s since the last heartbeat, so the mic is
        // freed.
        Engine.Run(1.1f);
        scene.Send(1, Command.Heartbeat, scene.Intercom.Id);
        Engine.Run(1.1f);
        Assert.Equal(1UL, scene.Intercom.State.Speaker);
        Engine.Run(0.2f);
        Assert.Equal(CommsRules.Nobody, scene.Intercom.State.Speaker);
        // A heartbeat never takes a free mic.
        scene.Send(1, Command.Heartbeat, scene.Intercom.Id);
        Assert.Equal(CommsRules.Nobody, scene.Intercom.State.Speaker);
    }

    [Fact]
    public void TheChimeHoldsVoiceUntilItEndsAndRaisesNoiseInsideDuringARound()
    {
        var scene = new Scene();
        scene.Local.isInsideFactory = true;
        // The noise is expected at exactly this position, with CommsRules.NoiseId.
        scene.Local.transform.position = new Vector3(40f, -100f, 0f);
        scene.Round.StartGame();
        scene.Send(1, Command.Begin, scene.Intercom.Id);
        Engine.Step();
        Assert.Equal(IntercomPhase.Starting, scene.Intercom.Phase);
        Assert.Equal("Ship Comms transmission start", scene.Intercom.SpeakerAudio.clip.name);
        Assert.True(scene.Intercom.SpeakerAudio.isPlaying);
        // A spatialBlend of 0 is fully 2D in Unity's AudioSource, so the chime sounds the same
        // wherever the listener stands.
        Assert.Equal(0f, scene.Intercom.SpeakerAudio.spatialBlend);
        var noise = RoundManager.Instance.noises.Single();
        Assert.Equal((scene.Local.transform.position, CommsRules.NoiseId), (noise.position, noise.noiseID));
        // The phase becomes Live only when the chime ends, between 1 s and 1.3 s after Begin. The
        // heartbeat at 1 s keeps the 1.2 s lease from lapsing first.
        Engine.Run(1f);
        scene.Send(1, Command.Heartbeat, scene.Intercom.Id);
        Assert.Equal(IntercomPhase.Starting, scene.Intercom.Phase);
        Engine.Run(0.3f);
        Assert.Equal(IntercomPhase.Live, scene.Intercom.Phase);
    }

    [Fact]
    public void WithTheChimeOffTheIntercomGoesLiveAtOnce()
    {
        var scene = new Scene();
        scene.Local.isInsideFactory = true;
        Plugin.StartChimeEnabled.Value = false;
        // With the chime off, Begin reaches Live on the first frame and no clip plays.
        scene.Send(1, Command.Begin, scene.Intercom.Id);
        Engine.Step();
        Assert.Equal(IntercomPhase.Live, scene.Intercom.Phase);
        Assert.False(scene.Intercom.SpeakerAudio.isPlaying);
    }
}
