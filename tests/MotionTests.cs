/*
 * Exercises FordMotion through its static packet helpers and small types. The tests cover input
 * packets written from a ring of axes and read back through an Inbox, and state packets made of a
 * header and pose rows. They also cover the Playout clock with Track sampling, and JsonUtility
 * reading a FordLobbyInfo record. Each test builds its own objects, so the tests share no state.
 */
using System.Collections.Generic;
using Actor.Presentation;
using UnityEngine;
using Xunit;

public sealed class MotionTests
{
    [Fact]
    public void InputsArriveOnceInOrderAndRepeatsRecoverALostPacket()
    {
        var ring = new FordMotion.Input[FordMotion.History];
        var inbox = new FordMotion.Inbox();
        var steps = new FordMotion.Axis[FordMotion.MaxStepsPerTick];
        var arrived = new List<int>();
        byte[] first = null;
        for (int seq = 1; seq <= 8; seq++)
        {
            // Input seq is stored at seq % History with x = seq and y = -seq, so the x values read
            // back show which inputs arrived.
            ring[seq % FordMotion.History].axis = new FordMotion.Axis((sbyte)seq, (sbyte)-seq);
            var packet = new byte[64];
            int length = FordMotion.WriteInputs(packet, ring, seq, 7);
            first = first ?? packet;
            // Offered with 8 where the packet was written with 7, or cut one byte short, the
            // packet is refused.
            Assert.False(inbox.Offer(packet, length, 8));
            Assert.False(inbox.Offer(packet, length - 1, 7));
            // Packets 3 and 4 are never offered, as if lost.
            if (seq != 3 && seq != 4) Assert.True(inbox.Offer(packet, length, 7));
            int used = inbox.ReadTick(steps, 1f, seq);
            for (int i = 0; i < used; i++) arrived.Add(steps[i].x);
        }
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7, 8 }, arrived);
        // The very first packet, offered again cut to InputHeader + 2 bytes, is refused.
        Assert.False(inbox.Offer(first, FordMotion.InputHeader + 2, 7));
    }

    [Fact]
    public void StateRowsComeBackAsSentAndBadPacketsAreRefused()
    {
        // BeginState(packet, 40, 2, 3) gives tick 40 and count 2, which ReadHeader reads back when
        // given the same 3. PutInt at offset 5 sets the ack that reads back as 39.
        var packet = new byte[FordMotion.Header + 2 * FordMotion.Row];
        var sent = new FordMotion.Pose { id = 5, tick = 40, at = new Vector2(10.5f, 3.25f), face = new Vector2(0, 1), moving = true };
        FordMotion.BeginState(packet, 40, 2, 3);
        FordMotion.PutInt(packet, 5, 39);
        FordMotion.WriteRow(packet, 0, sent);
        FordMotion.WriteRow(packet, 1, new FordMotion.Pose { id = 0, at = new Vector2(1, 2) });
        Assert.True(FordMotion.ReadHeader(packet, packet.Length, 3, out int tick, out int ack, out int count));
        Assert.Equal((40, 39, 2), (tick, ack, count));
        Assert.True(FordMotion.ReadRow(packet, 0, tick, out var pose));
        Assert.Equal(sent, pose);
        // A row with id 0 is refused, and so is a row with id 6 at x = -1.
        Assert.False(FordMotion.ReadRow(packet, 1, tick, out _));
        FordMotion.WriteRow(packet, 1, new FordMotion.Pose { id = 6, at = new Vector2(-1, 2) });
        Assert.False(FordMotion.ReadRow(packet, 1, tick, out _));
        // ReadHeader refuses a different third argument, a length one byte short, and a changed
        // first byte.
        Assert.False(FordMotion.ReadHeader(packet, packet.Length, 4, out _, out _, out _));
        Assert.False(FordMotion.ReadHeader(packet, packet.Length - 1, 3, out _, out _, out _));
        packet[0] = 1;
        Assert.False(FordMotion.ReadHeader(packet, packet.Length, 3, out _, out _, out _));
    }

    [Fact]
    public void RemoteActorsAreInterpolatedAndExtrapolatedOneTickAtMost()
    {
        var playout = new FordMotion.Playout();
        var track = new FordMotion.Track();
        for (int tick = 1; tick <= 3; tick++)
        {
            // Ticks 1 to 3 arrive at tick / Hz seconds, with the pose's x equal to its tick. A
            // repeated tick 2 is refused by Playout. The later tick-2 pose at x = 50 does not
            // change the samples, which still follow x = tick.
            Assert.True(playout.Receive(tick, tick / (double)FordMotion.Hz));
            track.Push(new FordMotion.Pose { id = 1, tick = tick, at = new Vector2(tick, 0), moving = true });
        }
        Assert.False(playout.Receive(2, 1));
        track.Push(new FordMotion.Pose { id = 1, tick = 2, at = new Vector2(50, 0) });
        // At the time of tick 3, the playout clock reads DelayTicks behind it.
        Assert.Equal(3 - playout.DelayTicks, playout.At(3 / (double)FordMotion.Hz), 3);
        // Sample times are in ticks. Between poses it interpolates (2.5 gives 2.5), past the last
        // moving pose it goes on for at most one tick (3.5 gives 3.5, 9.0 gives 4), and before the
        // first pose it holds that pose (0.5 gives 1).
        foreach (var (at, x) in new[] { (2.5, 2.5f), (3.5, 3.5f), (9.0, 4f), (0.5, 1f) })
        {
            Assert.True(track.Sample(at, out var pose));
            Assert.Equal(x, pose.at.x, 3);
        }
    }

    [Fact]
    public void LobbyRecordIsReadFromJson()
    {
        // JsonUtility maps the keys to FordLobbyInfo's fields of the same names, Cyrillic text
        // included.
        var lobby = JsonUtility.FromJson<FordLobbyInfo>(
            "{\"code\":\"BR7\",\"name\":\"Брод\",\"players\":3,\"capacity\":4,\"ready\":true,\"started\":false}");
        Assert.Equal(("BR7", "Брод", 3, 4, true, false),
            (lobby.code, lobby.name, lobby.players, lobby.capacity, lobby.ready, lobby.started));
    }
}
