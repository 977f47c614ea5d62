/*
 * Tests the plugin's load, shutdown and save behaviour end to end. Each test begins in the world
 * the WorldTest base has already entered, then uses Stop and Start to leave and re-enter. It then
 * checks the config file, the pins file on disk, the console output and the minimap's pins. Saved
 * pin files are read back with ZPackage: the first int is the format marker, and in these tests
 * the second matches the number of pins kept. Old-format pin files and configs are written by hand
 * before Start, so their migration runs on load.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Huginn;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

public class PluginTests : WorldTest
{
    [Fact]
    public void Load_BindsConfig_RegistersRpcAndCommands_PatchesAndStartsTheRunner()
    {
        // The config file is named after the plugin GUID inside the test's temporary folder, so
        // finding these entries shows the settings were bound and written on load.
        string cfg = File.ReadAllText(Path.Combine(Dir, HuginnPlugin.PluginGuid + ".cfg"));
        Assert.Contains("[MapFilter]", cfg);
        Assert.Contains("DefaultsVersion = 4", cfg);
        Assert.True(NetworkManager.Instance.Rpcs.ContainsKey("huginn_v1"));
        // Every console command is registered under the huginn. prefix.
        Assert.All(new[] { "purgeforeignpins", "dumppins", "clearpins", "lookingat", "locations" },
            c => Assert.True(Console.commands.ContainsKey("huginn." + c)));
        var patched = new[]
        {
            AccessTools.Method(typeof(Minimap), "OnMapLeftClick"), AccessTools.Method(typeof(Minimap), "AddSharedMapData"),
            AccessTools.Method(typeof(WearNTear), "Destroy"), AccessTools.Method(typeof(Player), "PlacePiece"),
            AccessTools.Method(typeof(TeleportWorld), "SetText"), AccessTools.Method(typeof(Piece), "DropResources"),
            AccessTools.Method(typeof(MineRock5), "Damage"), AccessTools.Method(typeof(MineRock5), "DamageArea"),
            AccessTools.Method(typeof(MineRock), "Damage"), AccessTools.Method(typeof(MineRock), "RPC_Hit"),
            AccessTools.Method(typeof(Destructible), "Destroy"),
        };
        // GetPatchInfo lists the owner ids of the Harmony patches on a method, so each of these
        // game methods must carry at least one patch made under the plugin's GUID.
        Assert.All(patched, m => Assert.Contains(HuginnPlugin.PluginGuid, Harmony.GetPatchInfo(m).Owners));
        Assert.Contains("Huginn active.", Out.ToString());
    }

    [Fact]
    public void WorldExit_SavesTheServerStore_AndTheNextEnterLoadsIt()
    {
        // An ore pin and a boat pin are both added, so the reload can show which categories
        // survive a save.
        Upsert("ore:Cu@1,1", "ore:CopperOre", 10f, 10f);
        Upsert("boat:1:9", "boat:Karve", 30f, 30f);
        Stop();
        // The saved file begins with the -2 marker, the same value the old-format test expects
        // after it resaves.
        Assert.Equal(-2, new ZPackage(File.ReadAllBytes(PinsFile())).ReadInt());

        Start();
        Assert.NotNull(MapPin(10f, 10f));
        Assert.Null(MapPin(30f, 30f)); // boats are never persisted
    }

    [Fact]
    public void HostPlayerDeath_KeepsTheServerRunningAndSaving_UntilRespawn()
    {
        // Destroying the host's player object and clearing m_localPlayer stands for death, so the
        // next frame runs with no local player.
        UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
        Player.m_localPlayer = null;
        Host.Frame();
        Upsert("ore:Cu@1,1", "ore:CopperOre", 10f, 10f);
        // A bit over five seconds later a save has happened even though no player exists: the int
        // after the marker is 1, for the single ore pin.
        After(5f);
        var saved = new ZPackage(File.ReadAllBytes(PinsFile()));
        saved.ReadInt();
        Assert.Equal(1, saved.ReadInt());

        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        Host.Frame();
        // Splitting the output on the activation message and skipping the first piece leaves one
        // piece per message, so a single piece means respawning did not start the plugin again.
        Assert.Single(Out.ToString().Split("Huginn active.").Skip(1));
    }

    [Fact]
    public void UnreadablePinsFile_IsKeptAside_BeforeTheNextSaveRewritesIt()
    {
        Upsert("ore:Cu@1,1", "ore:CopperOre", 10f, 10f);
        Stop();
        byte[] whole = File.ReadAllBytes(PinsFile());
        // Cutting the last four bytes leaves a file that cannot be read to its end.
        File.WriteAllBytes(PinsFile(), whole[..^4]);

        Start();
        Upsert("ore:Fe@2,2", "ore:IronScrap", 20f, 20f);
        Stop();
        // The truncated bytes are kept unchanged in a .bak file beside the pins file after the new
        // save replaces it.
        Assert.Equal(whole[..^4], File.ReadAllBytes(PinsFile() + ".bak"));
    }

    [Fact]
    public void OldPinsFile_LoadsWithoutRegrowTicks_DropsBoatsAndNames_AndIsSavedWithTheMarker()
    {
        Stop();
        var old = new ZPackage();
        // The hand-built file starts with the pin count 3, then holds per pin an id, category,
        // name, position and a bool, with no regrow ticks field.
        old.Write(3);
        foreach (var (id, cat, name) in new[] { ("portal@1,1", "portal", "Home"), ("ore:Cu@2,2", "ore:CopperOre", "stale"), ("boat:1:1", "boat", "") })
        {
            old.Write(id); old.Write(cat); old.Write(name); old.Write(new Vector3(1f, 0f, 1f)); old.Write(true);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(PinsFile()));
        File.WriteAllBytes(PinsFile(), old.GetArray());

        Start();
        // Of the three pins the boat is dropped, the portal keeps its name Home and the ore pin's
        // name is cleared; sorted descending, that gives Home and then an empty string.
        Assert.Equal(new[] { "Home", "" }, Map.m_pins.Select(p => p.m_name).OrderByDescending(n => n));
        // The bool written for each pin comes back as m_checked on every map pin.
        Assert.All(Map.m_pins, p => Assert.True(p.m_checked));
        Stop();
        var saved = new ZPackage(File.ReadAllBytes(PinsFile()));
        // Resaving writes the -2 marker followed by the count of the two remaining pins.
        Assert.Equal(-2, saved.ReadInt());
        Assert.Equal(2, saved.ReadInt());
    }

    [Fact]
    public void OlderConfig_GetsNewDefaultEntriesOnce_AndTheMorkBorgIconSwap()
    {
        Stop();
        string cfg = Path.Combine(Dir, HuginnPlugin.PluginGuid + ".cfg");
        // An older config at defaults version 1, holding a user's own HitPinPrefabs value and the
        // old PoiLocations entry.
        File.WriteAllText(cfg, "[Internal]\nDefaultsVersion = 1\n[Scanner]\nHitPinPrefabs = silvervein=SilverOre=Ag,\n"
            + "PoiLocations = MorkBorg=Fortress=TrophyBlob_Morkhalla\n");
        Start();
        // The new default entries are appended after the user's value; in PoiLocations the old
        // trophy on the fortress entry is swapped and more locations are added.
        Assert.Equal("silvervein=SilverOre=Ag,goldvein=GoldOre=Au,goldvein_frac=GoldOre=Au", Cfg.HitPinPrefabs.Value);
        Assert.Equal("MorkBorg=Fortress=BloodGoldKey,TheHole=Hole=$cave,TheDarkestHole=Hole=$cave,FrozenShip=Wreck=Ice", Cfg.PoiLocations.Value);

        // After the user removes the added entries and restarts, they stay gone, so the merge is
        // not repeated once the config has been upgraded.
        Cfg.HitPinPrefabs.Value = "silvervein=SilverOre=Ag";
        Stop();
        Start();
        Assert.Equal("silvervein=SilverOre=Ag", Cfg.HitPinPrefabs.Value);
    }
}
