/*
 * Tests the life of shared pins from the moment they are sent to the moment they appear as drawn
 * map pins. Pins go to the server through Upsert or Net, and a Host.Frame or a wait then brings
 * the map in line with them. The tests cover the host, a client that goes through the RPC, moves,
 * renames, rebuilds, pins hidden until they regrow, and the cleared mark that a map click sets and
 * that survives a restart.
 */
using System;
using Huginn;
using UnityEngine;
using Xunit;

public class PinTests : WorldTest
{
    [Fact]
    public void HostPins_GoThroughTheServerToTheBoardAndTheMap()
    {
        Upsert("portal@1,1", "portal", 1f, 1f, "Home");
        Host.Frame();
        Assert.Equal("Home", MapPin(1f, 1f).m_name);

        Net.SetChecked("portal@1,1", true);
        Host.Frame();
        Assert.True(MapPin(1f, 1f).m_checked);
        Upsert("portal@1,1", "portal", 1f, 1f, "Home"); // a re-sent pin keeps the server's check
        Host.Frame();
        Assert.True(MapPin(1f, 1f).m_checked);

        Net.Remove("portal@1,1");
        Host.Frame();
        Assert.Empty(Map.m_pins);
    }

    [Fact]
    public void ClientPins_TravelThroughTheRpc_AndTheSnapshotReturnsToTheSender()
    {
        // This makes the game a client. Its peer id 5 differs from the server id 1, so the Jotunn
        // stub's RPC hands packages for id 1 to the server handler and packages for any other peer
        // to the client handler.
        ZNet.instance.m_isServer = false;
        ZRoutedRpc.instance.m_id = 5L;
        ZRoutedRpc.instance.m_serverPeerID = 1L;
        // m_isServer is restored in finally so that a failed assert does not leave the game
        // running as a client.
        try
        {
            Upsert("a", "portal", 1f, 1f, "A");
            // The local wish for "a" is dropped, so the pin asserted below can only come back in
            // the server's snapshot.
            PinBoard.RemoveDesired("a");
            Net.RequestSnapshot();
            Host.Frame();
            Assert.Equal("A", MapPin(1f, 1f).m_name);
        }
        finally { ZNet.instance.m_isServer = true; }
    }

    [Fact]
    public void Reconcile_MovesRenamesRebuildsAndHidesDormantPins()
    {
        Upsert("p", "portal", 1f, 1f, "A");
        Host.Frame();
        var drawn = MapPin(1f, 1f);
        Upsert("p", "portal", 2f, 2f, "B");
        Host.Frame();
        // A move and a rename update the same drawn pin object in place.
        Assert.Same(drawn, MapPin(2f, 2f));
        Assert.Equal("B", drawn.m_name);

        // A change of category replaces the drawn pin instead of editing it, and no duplicate is
        // left behind.
        Upsert("p", "portal:portal_stone", 2f, 2f, "B");
        Host.Frame();
        Assert.Single(Map.m_pins);
        Assert.NotSame(drawn, MapPin(2f, 2f));

        // RegrowTicks is one minute ahead: 600,000,000 ticks of 100 ns. The pin stays hidden until
        // that time has passed, which After(61f) covers.
        Net.Upsert(new SharedPin { Id = "pick", Category = "pick:Thistle", Name = "", Pos = new Vector3(5f, 0f, 5f),
            RegrowTicks = ZNet.instance.GetTime().Ticks + TimeSpan.FromMinutes(1).Ticks });
        Host.Frame();
        Assert.Null(MapPin(5f, 5f));
        After(61f);
        Assert.NotNull(MapPin(5f, 5f));
    }

    [Fact]
    public void MapClick_TogglesTheClearedMarkOfTheNearestPin_ForEveryone()
    {
        Upsert("near", "ore:CopperOre", 10f, 20f);
        Upsert("far", "ore:CopperOre", 30f, 20f);
        Host.Frame();
        // The pointer at (11, 21) lies about 1.41 from the pin at (10, 20) and about 19.03 from
        // the pin at (30, 20), so the nearer pin gets the mark.
        ZInput.pointerPosition = new Vector3(11f, 21f, 0f);
        Map.OnMapLeftClick();
        Assert.True(MapPin(10f, 20f).m_checked);
        Assert.False(MapPin(30f, 20f).m_checked);

        // A click this far from both pins changes neither of them, and after the restart the marks
        // match the state before it.
        ZInput.pointerPosition = new Vector3(500f, 500f, 0f);
        Map.OnMapLeftClick();
        Stop();
        Start();
        Assert.True(MapPin(10f, 20f).m_checked);
        Assert.False(MapPin(30f, 20f).m_checked);
    }
}
