/*
 * Tests how pins are made from world objects: struck or destroyed deposits, the periodic scanner,
 * pickables, portals, boats and structures. Each test builds prefabs and network objects with the
 * WorldTest helpers. It then either calls the patched game methods directly or advances time with
 * After, so that a scan or sweep falls due. Results are read from PinBoard's snapshot or the
 * minimap's pins; Categories sorts the snapshot's categories so assertions do not depend on
 * insertion order.
 */
using System.Linq;
using HarmonyLib;
using Huginn;
using UnityEngine;
using Xunit;

public class WorldPinTests : WorldTest
{
    private static string[] Categories() => PinBoard.Snapshot().Select(p => p.Category).OrderBy(c => c).ToArray();

    [Fact]
    public void StruckDeposit_IsPinnedForTheLocalPlayersHits_AndUnpinnedWhenDestroyed()
    {
        // Only hits whose attacker is the local player count, so the wolf's hit below must leave
        // the board empty.
        var hit = new HitData { m_attacker = Player.m_localPlayer };
        var rock = Placed<MineRock5>("silvervein", 100f, 100f);
        // With m_areas at 2, the first Damage and DamageArea pair pins the rock and the second
        // pair removes the pin.
        rock.m_areas = 2;
        rock.Damage(new HitData { m_attacker = new GameObject("Wolf").AddComponent<Character>() });
        Assert.Empty(PinBoard.Snapshot());
        rock.Damage(hit);
        rock.DamageArea(hit);
        // silvervein maps to the SilverOre category, as in the HitPinPrefabs entry
        // silvervein=SilverOre=Ag.
        Assert.Equal(new[] { "ore:SilverOre" }, Categories());
        rock.Damage(hit);
        rock.DamageArea(hit);
        Assert.Empty(PinBoard.Snapshot());

        // RPC_Hit is not public, so it is invoked by reflection with a sender id of 0 and the hit.
        var rpcHit = AccessTools.Method(typeof(MineRock), "RPC_Hit");
        var vein = Placed<MineRock>("silvervein", 200f, 200f);
        // With two parts, the first RPC hit leaves the pin in place and the second removes it.
        vein.m_parts = 2;
        vein.Damage(hit);
        rpcHit.Invoke(vein, new object[] { 0L, hit });
        Assert.Single(PinBoard.Snapshot());
        rpcHit.Invoke(vein, new object[] { 0L, hit });
        Assert.Empty(PinBoard.Snapshot());

        // A deposit that leaves its fractured self behind keeps its pin; one that leaves nothing loses it.
        var whole = Placed<Destructible>("silvervein", 300f, 300f);
        whole.m_spawnWhenDestroyed = new GameObject("silvervein_frac");
        // The pin itself comes from a local player's hit on a MineRock at the same position; the
        // Destructible only decides whether the pin stays.
        Placed<MineRock>("silvervein", 300f, 300f).Damage(hit);
        whole.Destroy();
        Assert.Single(PinBoard.Snapshot());
        Placed<Destructible>("silvervein_frac", 300f, 300f).Destroy();
        Assert.Empty(PinBoard.Snapshot());
    }

    [Fact]
    public void Scanner_PinsNearbyOresLocationsLandmarksAndPickablesOnce()
    {
        // Logging is turned on so the scanner prints the prefab and location names it sees.
        Cfg.LogNearbyPrefabs.Value = true;
        Prefab("rock4_copper");
        Prefab("YggdrasilRoot");
        Prefab("Pickable_Thistle").AddComponent<Pickable>().m_itemPrefab = new GameObject("Thistle");
        Spawn("rock4_copper", 3f, 0f);
        Spawn("rock4_copper", 4f, 1f);
        // Three copper rocks end up as a single ore:CopperOre entry in the result below.
        Spawn("rock4_copper", 50f, 0f);
        Spawn("YggdrasilRoot", 20f, 0f);
        Spawn("Pickable_Thistle", -3f, 0f);
        // A Crypt4 location instance 25 units from the origin yields the poi:$tomb pin.
        ZoneSystem.instance.m_locationInstances[new Vector2i(0, 0)] = new ZoneSystem.LocationInstance
            { m_location = new ZoneSystem.ZoneLocation { m_prefabName = "Crypt4" }, m_position = new Vector3(0f, 0f, 25f) };
        After(2f);
        // The thistle's category is built from its item prefab's name, Thistle.
        Assert.Equal(new[] { "ore:CopperOre", "pick:Thistle", "poi:$root", "poi:$tomb" }, Categories());
        Assert.Contains("[NearbyPrefabs] Pickable_Thistle, YggdrasilRoot, rock4_copper", Out.ToString());
        Assert.Contains("[NearbyLocations] Crypt4", Out.ToString());

        // PinBoard.Version stays the same after a second scan, so rescanning the same objects adds
        // no new upserts.
        int version = PinBoard.Version;
        After(2f);
        Assert.Equal(version, PinBoard.Version);

        // A deposit pinned by the scanner goes when it is destroyed.
        Placed<Destructible>("rock4_copper", 3f, 0f).Destroy();
        Assert.DoesNotContain("ore:CopperOre", Categories());
    }

    [Fact]
    public void PickedPickables_SleepUntilTheyRegrow_UnlessOneNearbyIsUnpicked()
    {
        // A respawn time of 100 minutes puts the picked bush's RegrowTicks in the future, so the
        // pin stays on the board but not on the map.
        Prefab("RaspberryBush").AddComponent<Pickable>().m_respawnTimeMinutes = 100f;
        var picked = Spawn("RaspberryBush", 2f, 2f);
        picked.Set(ZDOVars.s_picked, true);
        picked.Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
        After(2f);
        SharedPin pin = PinBoard.Snapshot().Single();
        Assert.Equal("pick:Raspberry", pin.Category);
        Assert.True(pin.RegrowTicks > ZNet.instance.GetTime().Ticks);
        Assert.Empty(Map.m_pins);

        // An unpicked bush of the same kind nearby resets RegrowTicks to 0, and the pin shows
        // again.
        Spawn("RaspberryBush", 3f, 3f);
        After(2f);
        Assert.Equal(0L, PinBoard.Snapshot().Single().RegrowTicks);
        Assert.Single(Map.m_pins);
    }

    [Fact]
    public void Portals_ArePinnedBySweepAndPatches_NamedByTag_AndRemovedWhenGone()
    {
        GameObject prefab = Prefab("portal_wood", typeof(TeleportWorld), typeof(Piece));
        // The sweep pins portals from their network data and names each one by its tag, or Portal
        // when it has none.
        Spawn("portal_wood", 1000f, 1000f).Set(ZDOVars.s_tag, "Far");
        ZDO near = Spawn("portal_wood", 40f, 0f);
        After(Cfg.PortalSweepSec.Value);
        Assert.Equal("Far", MapPin(1000f, 1000f).m_name);
        Assert.Equal("Portal", MapPin(40f, 0f).m_name);
        // Destroying the near portal's ZDO removes its pin on the next sweep, while the far one
        // stays.
        ZDOMan.instance.DestroyZDO(near);
        After(Cfg.PortalSweepSec.Value);
        Assert.Null(MapPin(40f, 0f));
        Assert.NotNull(MapPin(1000f, 1000f));

        // Pins made through PlacePiece and SetText appear within a frame, without waiting for a
        // sweep.
        Player.m_localPlayer.PlacePiece(prefab.GetComponent<Piece>(), new Vector3(-20f, 0f, 0f));
        var built = Placed<TeleportWorld>("portal_wood", 60f, 0f);
        built.SetText("Mine");
        Host.Frame();
        Assert.Equal("Portal", MapPin(-20f, 0f).m_name);
        Assert.Equal("Mine", MapPin(60f, 0f).m_name);
        // Calling DropResources on a Piece added to the portal's object removes its pin, as taking
        // the portal down would.
        built.gameObject.AddComponent<Piece>().DropResources();
        Host.Frame();
        Assert.Null(MapPin(60f, 0f));
    }

    [Fact]
    public void Boats_ArePinnedWhenStopped_UnpinnedWhileMoving_AndWhenDestroyed()
    {
        Prefab("Karve", typeof(Ship));
        // The far boat is pinned on the first sweep, while the nearby one needs a second sweep at
        // the same position before it counts as stopped.
        ZDO parked = Spawn("Karve", 2000f, 0f);
        ZDO boat = Spawn("Karve", 20f, 0f);
        After(Cfg.BoatSweepSec.Value);
        Assert.NotNull(MapPin(2000f, 0f));
        Assert.Null(MapPin(20f, 0f));
        After(Cfg.BoatSweepSec.Value);
        Assert.NotNull(MapPin(20f, 0f));

        // After a move of 40 units there is no pin at either spot; the later 2-unit move still
        // counts as stopped, so the boat is pinned at 62 after one sweep.
        boat.SetPosition(new Vector3(60f, 0f, 0f));
        After(Cfg.BoatSweepSec.Value);
        Assert.Null(MapPin(20f, 0f));
        Assert.Null(MapPin(60f, 0f));
        boat.SetPosition(new Vector3(62f, 0f, 0f));
        After(Cfg.BoatSweepSec.Value);
        Assert.NotNull(MapPin(62f, 0f));

        ZDOMan.instance.DestroyZDO(parked);
        After(Cfg.BoatSweepSec.Value);
        Assert.Null(MapPin(2000f, 0f));

        // A boat built as a WearNTear piece loses its pin within a frame when Destroy is called,
        // again without a sweep.
        var hull = Placed<WearNTear>("Karve", 30f, 30f);
        hull.gameObject.AddComponent<Ship>();
        After(Cfg.BoatSweepSec.Value);
        After(Cfg.BoatSweepSec.Value);
        Assert.NotNull(MapPin(30f, 30f));
        hull.Destroy();
        Host.Frame();
        Assert.Null(MapPin(30f, 30f));
    }

    [Fact]
    public void Structures_ArePinnedEverywhere_FollowTheirObject_AndGoWithIt()
    {
        ZDO near = null;
        Stop();
        // Both sap collectors are spawned in setup before the first frame, and both are pinned,
        // including the one 3000 units away.
        Start(setup: () => { Spawn("piece_sapcollector", 3000f, 0f); near = Spawn("piece_sapcollector", 10f, 10f); });
        Assert.Equal(new[] { "poi:Sap", "poi:Sap" }, Categories());

        near.SetPosition(new Vector3(12f, 0f, 10f));
        // One portal sweep interval is enough for the pin to follow the moved collector from 10,10
        // to 12,10.
        After(Cfg.PortalSweepSec.Value);
        Assert.Null(MapPin(10f, 10f));
        Assert.NotNull(MapPin(12f, 10f));

        ZDOMan.instance.DestroyZDO(near);
        After(Cfg.PortalSweepSec.Value);
        Assert.Null(MapPin(12f, 10f));
        Assert.NotNull(MapPin(3000f, 0f));
    }
}
