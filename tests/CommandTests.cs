/*
 * Tests the mod's console commands by typing lines into the game console and checking the text
 * that the commands write to Out. The first test runs the pin report, two removal commands, the
 * hover report and the location listing in turn on one world. It then restarts that world to show
 * that a pin owned by another player is dropped on load. The second test slows down the shared-map
 * call to check that slow ticks are reported only while LogSlowTicks is on.
 */
using System.Threading;
using HarmonyLib;
using Huginn;
using UnityEngine;
using Xunit;

public class CommandTests : WorldTest
{
    /// <summary>
    /// Commands are reached through the game console, where the Jotunn stub registers each
    /// command's Run under its name.
    /// </summary>
    private static void Run(string line) => Console.instance.TryRunCommand(line);

    [Fact]
    public void ConsoleCommands_ReportAndRemovePins_AndForeignPinsGoOnLoad()
    {
        Upsert("managed", "ore:CopperOre", 5f, 5f);
        Host.Frame();
        Map.AddPin(new Vector3(30f, 0f, 40f), Minimap.PinType.Icon1, "mine", true, false, 0L, default);
        Map.AddPin(new Vector3(60f, 0f, 0f), Minimap.PinType.Icon1, "theirs", true, false, 9L, default);
        // There are three pins: the managed ore pin drawn after the frame and two Icon1 pins. Only
        // the pin with owner 9 counts as foreign, and both Icon1 pins were added with the save
        // flag, which gives saved=2.
        Run("huginn.dumppins");
        Assert.Contains("Huginn: 3 pins across 2 type(s):", Out.ToString());
        Assert.Contains("PinType 1: 2 pins (foreign=1, saved=2) e.g. [mine, theirs]", Out.ToString());

        Run("huginn.clearpins -5");
        Assert.Contains("Usage: huginn.clearpins <radius>", Out.ToString());
        Run("huginn.clearpins 50");
        Assert.Equal(2, Map.m_pins.Count);
        // The purge drops only the owner-9 pin, and the managed pin at (5, 5) survives it.
        Run("huginn.purgeforeignpins");
        Assert.Contains("removed 1 imported foreign pin(s)", Out.ToString());
        Assert.NotNull(MapPin(5f, 5f));

        Player.m_localPlayer.m_hovering = Placed<MineRock>("rock4_copper", 1f, 1f).gameObject;
        Run("huginn.lookingat");
        Assert.Contains("looking at 'rock4_copper' [MineRock, removeWhenDestroyed=True, allDestroyed=False]", Out.ToString());

        ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = "Crypt4", m_quantity = 10, m_biome = Heightmap.Biome.BlackForest });
        ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = "Crypt2", m_quantity = 0 });
        ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = "TrollCave02", m_quantity = 5 });
        // Crypt4 and Crypt2 both match "crypt", but only one location is logged, so the entry with
        // quantity 0 is left out and TrollCave02 fails the filter.
        Run("huginn.locations crypt");
        Assert.Contains("BlackForest                Crypt4 (q10)", Out.ToString());
        Assert.Contains("Huginn: logged 1 locations", Out.ToString());

        Stop();
        Start(setup: () => Map.AddPin(Vector3.zero, Minimap.PinType.Icon1, "copied", true, false, 9L, default));
        Assert.DoesNotContain(Map.m_pins, p => p.m_name == "copied");
    }

    /// <summary>
    /// This runs as a Harmony prefix, so each GetSharedMapData call takes at least 5 ms before the
    /// game's own code runs.
    /// </summary>
    private static void Sleep() => Thread.Sleep(5);

    [Fact]
    public void SlowTicks_AreLoggedOnlyWithLogSlowTicks()
    {
        var slow = new Harmony("tests.slow");
        slow.Patch(AccessTools.Method(typeof(Minimap), "GetSharedMapData"), new HarmonyMethod(typeof(CommandTests), nameof(Sleep)));
        // The unpatch sits in finally so that the delay stays out of later tests, because Harmony
        // patches apply to the whole process.
        try
        {
            Map.m_explored[1] = true;
            After(60f);
            Assert.DoesNotContain("[slow]", Out.ToString());
            Cfg.LogSlowTicks.Value = true;
            // A fresh explored cell gives the second tick a change to send.
            Map.m_explored[2] = true;
            After(60f);
            Assert.Contains("[slow] MapShare tick took", Out.ToString());
        }
        finally { slow.UnpatchAll("tests.slow"); }
    }
}
