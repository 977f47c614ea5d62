/*
 * Tests how explored map data moves between players. OthersMap builds shared map data as another
 * player with id 9 would send it. The first test saves one session's exploration through the
 * server and then restarts as a different player to see it merged. The second test calls
 * AddSharedMapData directly to show that pins come across only when vanilla pin sharing is on.
 */
using System.IO;
using Huginn;
using UnityEngine;
using Xunit;

public class MapTests : WorldTest
{
    /// <summary>Shared map data of another player who has explored the given cells and saved one pin.</summary>
    private static byte[] OthersMap(params int[] cells)
    {
        var other = new Minimap();
        foreach (int c in cells) other.m_explored[c] = true;
        other.AddPin(new Vector3(7f, 0f, 7f), Minimap.PinType.Icon0, "theirs", true, false, 0L, default);
        // The local player is swapped for one with id 9 while the data is built and is restored
        // afterwards, so the data carries that owner, as the pin check in the second test expects.
        Player me = Player.m_localPlayer;
        Player.m_localPlayer = new GameObject("Other").AddComponent<Player>();
        Player.m_localPlayer.m_playerID = 9L;
        byte[] data = other.GetSharedMapData(null);
        Player.m_localPlayer = me;
        return data;
    }

    [Fact]
    public void ExploredMap_IsSentToTheServer_SavedAndMergedIntoOtherPlayersMaps()
    {
        Map.m_explored[5] = true;
        After(60f); // a small change is held back up to a minute
        Stop();
        Assert.True(File.Exists(Path.Combine(Dir, "Huginn", "test.map.dat")));

        // After the restart as player 2, cell 5 from the saved file shows up as another player's
        // exploration.
        Start(playerId: 2L);
        Assert.True(Map.m_exploredOthers[5]);
        Net.SendMap(9L, OthersMap(6));
        Assert.True(Map.m_exploredOthers[6]);
    }

    [Fact]
    public void SharedMapData_MergesOnlyExploration_UnlessVanillaPinSharingIsOn()
    {
        Map.m_explored[3] = true;
        Assert.True(Map.AddSharedMapData(OthersMap(3, 4)));
        // Cell 3 is already the local player's own, so only cell 4 is added to the others'
        // exploration; merging cell 4 a second time reports no change.
        Assert.False(Map.m_exploredOthers[3]);
        Assert.True(Map.m_exploredOthers[4]);
        Assert.Empty(Map.m_pins);
        Assert.False(Map.AddSharedMapData(OthersMap(4)));

        Cfg.ShareVanillaPins.Value = true;
        Assert.True(Map.AddSharedMapData(OthersMap(4)));
        Assert.Equal(9L, Map.m_pins[0].m_ownerID);
    }
}
