using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace ShipComms.Tests;

public class NetworkTests
{
    [Fact]
    public void TheHostAnswersASnapshotRequestAndBroadcastsChanges()
    {
        var scene = new Scene();
        var outbox = scene.Network.CustomMessagingManager.Outbox;
        // Clearing the outbox drops whatever was sent while the scene was built, so the counts
        // below start at zero.
        outbox.Clear();
        scene.Send(1, Command.Snapshot, 0);
        Assert.Equal((Scene.State, (ulong?)1), outbox.Select(m => (m.name, m.target)).Single());

        scene.Send(1, Command.Power, scene.Receiver.Id, true);
        Assert.True(scene.Receiver.State.Powered);
        // The change was broadcast to every client, which makes it the second message.
        Assert.Null(outbox.Last().target);
        // Unknown commands and senders that aren't connected are dropped.
        scene.Send(1, (Command)5, scene.Receiver.Id);
        scene.Send(7, Command.Power, scene.Receiver.Id, false);
        // Two messages and power still on show that both dropped commands had no effect.
        Assert.Equal(2, outbox.Count);
        Assert.True(scene.Receiver.State.Powered);

        Plugin.IntercomPickupRange.Value = 6f;
        Engine.Step();
        // A changed config value is picked up on the next frame and broadcast as a third message.
        Assert.Equal(6f, CommsRuntime.PickupRange);
        Assert.Equal(3, outbox.Count);
    }

    private static byte[] Snapshot(ulong unit, int count = 1, double readyAt = 0)
    {
        using var writer = new FastBufferWriter(128, Allocator.Temp);
        int intercomCost = 1234, receiverCost = 55, auxiliaryCost = 300;
        bool powered = true, cue = false, chime = false, interference = true, auxiliary = false;
        ulong speaker = CommsRules.Nobody;
        uint sequence = 1;
        float range = 6f;
        // The message is 53 bytes: four ints of 4, two ulongs and a double of 8, one uint and a
        // float of 4, and five bools of 1.
        writer.WriteValueSafe(in intercomCost); writer.WriteValueSafe(in receiverCost); writer.WriteValueSafe(in count);
        writer.WriteValueSafe(in unit); writer.WriteValueSafe(in powered); writer.WriteValueSafe(in speaker);
        writer.WriteValueSafe(in sequence); writer.WriteValueSafe(in readyAt); writer.WriteValueSafe(in cue);
        writer.WriteValueSafe(in chime); writer.WriteValueSafe(in range); writer.WriteValueSafe(in interference);
        writer.WriteValueSafe(in auxiliaryCost); writer.WriteValueSafe(in auxiliary);
        return writer.ToArray();
    }

    [Fact]
    public void AClientAsksUntilASnapshotArrivesAppliesItAndRestoresItsOwnPricesOnDisconnect()
    {
        var scene = new Scene(client: 1);
        var messaging = scene.Network.CustomMessagingManager;
        var node = Resources.FindObjectsOfTypeAll<TerminalNode>().Single(n => n.name == "ShipIntercomPurchased");
        Engine.Run(1.05f);
        // Two requests to the host within 1.05 s show the client keeps asking while no snapshot
        // has arrived.
        Assert.Equal(new[] { (Scene.Request, (ulong?)0), (Scene.Request, (ulong?)0) }, messaging.Outbox.Select(m => (m.name, m.target)));
        Assert.Equal((byte)Command.Snapshot, messaging.Outbox[0].data[0]);

        // Malformed snapshots, and one from a peer that isn't the host, change nothing.
        messaging.Receive(Scene.State, 0, Snapshot(scene.Receiver.Id, count: 65));
        messaging.Receive(Scene.State, 0, Snapshot(scene.Receiver.Id, readyAt: double.NaN));
        // Cutting at 20 bytes keeps the two costs, count and unit id (4+4+4+8), and loses
        // everything after them.
        messaging.Receive(Scene.State, 0, Snapshot(scene.Receiver.Id)[..20]);
        messaging.Receive(Scene.State, 3, Snapshot(scene.Receiver.Id));
        // The node still shows the client's own price of 400.
        Assert.Equal(400, node.itemCost);
        Assert.False(scene.Receiver.State.Powered);

        messaging.Receive(Scene.State, 0, Snapshot(scene.Receiver.Id));
        Assert.Equal(1234, node.itemCost);
        Assert.True(scene.Receiver.State.Powered);
        Assert.True(CommsRuntime.ApparatusInterference);
        Assert.False(CommsRuntime.StartChimeEnabled);
        Assert.Equal(6f, CommsRuntime.PickupRange);
        Engine.Run(2f);
        // No request has followed the applied snapshot, so only the earlier two are in the outbox.
        Assert.Equal(2, messaging.Outbox.Count);

        scene.Network.Shutdown();
        Engine.Step();
        // After Shutdown and one frame, the client's own price of 400 is back and the applied
        // state is cleared.
        Assert.Equal(400, node.itemCost);
        Assert.False(scene.Receiver.State.Powered);
        Assert.False(CommsRuntime.ApparatusInterference);
    }
}
