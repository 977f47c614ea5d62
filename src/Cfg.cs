/*
 * Binds every setting of the mod to the BepInEx config file and keeps saved configs up to date
 * with new built-in list entries. Init binds all entries and then calls UpgradeDefaults.
 * UpgradeDefaults reads a stored batch number and adds, through AppendMissing, the default entries
 * that an older saved config lacks, or swaps an old entry through ReplaceEntry. Most settings pass
 * through Synced and so are marked admin-only. Visibility, pin cleanup and debug settings use a
 * plain description and stay local.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Huginn
{
    internal static class Cfg
    {
        /// <summary>
        /// These stay null until Init runs. HuginnRunner.Diag null-checks LogSlowTicks for that
        /// reason.
        /// </summary>
        public static ConfigEntry<bool> ShareMap;
        public static ConfigEntry<bool> AutoPinResources;
        public static ConfigEntry<bool> AutoPinPortals;
        public static ConfigEntry<bool> AutoPinBoats;
        public static ConfigEntry<bool> AutoPinPickables;
        public static ConfigEntry<float> ScanIntervalSec;
        public static ConfigEntry<float> ScanRadius;
        public static ConfigEntry<float> PoiScanRadius;
        public static ConfigEntry<string> OrePrefabs;
        public static ConfigEntry<string> HitPinPrefabs;
        public static ConfigEntry<string> PoiLocations;
        public static ConfigEntry<string> PoiPrefabs;
        public static ConfigEntry<string> PickablePrefabs;
        public static ConfigEntry<float> ClusterMerge;
        public static ConfigEntry<float> BoatStopSpeed;
        public static ConfigEntry<float> BoatStopSeconds;
        public static ConfigEntry<float> BoatSweepSec;
        public static ConfigEntry<float> PortalSweepSec;
        public static ConfigEntry<string> SweepPrefabs;
        public static ConfigEntry<float> MapFlushIntervalSec;
        public static ConfigEntry<bool> ShareVanillaPins;
        public static ConfigEntry<bool> RemoveImportedPinsOnLoad;
        public static ConfigEntry<string> PinVisibility;
        public static ConfigEntry<bool> DefaultPinVisible;
        public static ConfigEntry<bool> LogNearbyPrefabs;
        public static ConfigEntry<bool> VerboseLogging;
        public static ConfigEntry<bool> LogSlowTicks;

        private static ConfigDescription Synced(string desc)
        {
            // Jotunn treats entries with IsAdminOnly as server-controlled and syncs them from the
            // server to clients.
            return new ConfigDescription(desc, null, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        public static void Init(ConfigFile c)
        {
            ShareMap = c.Bind("General", "ShareMap", true,
                Synced("Synchronize explored map (fog of war) between all players on the server."));
            AutoPinResources = c.Bind("General", "AutoPinResources", true,
                Synced("Automatically place shared pins on detected ore deposits and dungeons."));
            AutoPinPortals = c.Bind("General", "AutoPinPortals", true,
                Synced("Automatically place a shared pin for every portal, named after its tag."));
            AutoPinBoats = c.Bind("General", "AutoPinBoats", true,
                Synced("Automatically pin a boat when it stops, and remove the pin when it moves again."));
            AutoPinPickables = c.Bind("General", "AutoPinPickables", true,
                Synced("Automatically pin nearby harvestable pickables (berries, mushrooms, thistle, dandelion, ...) as you explore. Uses the ore scan radius and cluster merge. Pins persist after harvesting (pickables regrow, so the spot stays marked for a return trip). Toggle individual kinds on/off from the map's filter column."));
            ScanIntervalSec = c.Bind("Scanner", "ScanIntervalSec", 2f,
                Synced("How often (seconds) to scan nearby objects for auto-pinning."));
            ScanRadius = c.Bind("Scanner", "ScanRadius", 10f,
                Synced("Detection radius (meters) for ore-deposit auto-pins — how close you must get to a deposit."));
            PoiScanRadius = c.Bind("Scanner", "PoiScanRadius", 30f,
                Synced("Detection radius (meters) for dungeon/POI Location auto-pins (separate from ore radius)."));
            // The list entries are comma-separated, and their fields are separated by '='. The
            // first field is the name that AppendMissing matches on when it merges new defaults.
            OrePrefabs = c.Bind("Scanner", "OrePrefabs",
                "rock4_copper=CopperOre=Cu,MineRock_Tin=TinOre=Sn,MineRock_Obsidian=Obsidian=Ob,LeviathanLava=FlametalOreNew=Fl,giant_brain=Softtissue=ST,TrollFrost_Dead=GoldOre=Au,TrollFrost_Frac=GoldOre=Au,TrollFrost_Frac_arm=GoldOre=Au,TrollFrost_Frac_legs=GoldOre=Au",
                Synced("Comma list of surface ore deposits to pin by proximity. Format: PrefabName=IconItemPrefab=Label. Use the 'LogNearbyPrefabs' debug option to discover exact prefab names in your game version. Note: buried deposits like silver are handled by HitPinPrefabs instead, so they are not revealed before the player digs them up. Swamp iron is intentionally omitted — the Sunken Crypts that hold it are already pinned as POIs."));
            PoiLocations = c.Bind("Scanner", "PoiLocations",
                "Crypt=Tomb=$tomb,SunkenCrypt=Crypt=$crypt,MountainCave=Cave=$cave,Hildir_cave=Cave=$cave,TrollCave=Troll=$trollcave,GoblinCamp=Camp=TrophyGoblinBrute,TarPit=Tar=Tar,Mistlands_DvergrTownEntrance=Mine=TrophySeeker,Mistlands_GuardTower=Dvergr=$dvergr,Mistlands_Excavation=Dvergr=$dvergr,DrakeNest=Nest=DragonEgg,CharredFortress=Fortress=CharredBone,MorgenHole=Morgen=$morgen,MorkBorg=Fortress=BloodGoldKey,TheHole=Hole=$cave,TheDarkestHole=Hole=$cave,FrozenShip=Wreck=Ice",
                Synced("Comma list of dungeon Locations to pin. Format: LocationPrefix=Label[=IconItem]. The prefix matches any Location whose name starts with it, so numbered variants (MountainCave01/02/...) are all covered. Icon (optional) is an item or build-piece prefab whose sprite to use, or $name for a built-in custom sprite. Enable 'LogNearbyPrefabs' and stand near a dungeon to see real Location names as '[NearbyLocations]'."));
            PoiPrefabs = c.Bind("Scanner", "PoiPrefabs",
                "YggdrasilRoot=Root=$root",
                Synced("Comma list of world objects (not Locations) to pin as POIs by proximity, using the POI scan radius. For landmarks that aren't placed as worldgen Locations — e.g. Mistlands Yggdrasil roots. Format: PrefabName=Label[=IconItem], same as PoiLocations but matched against the object's real prefab name (what 'huginn.lookingat' / the '[NearbyPrefabs]' debug line reports), not a Location name. Icon (optional) is an item or build-piece prefab whose sprite to use, or $name for a built-in custom sprite."));
            HitPinPrefabs = c.Bind("Scanner", "HitPinPrefabs",
                "silvervein=SilverOre=Ag,silvervein_frac=SilverOre=Ag,goldvein=GoldOre=Au,goldvein_frac=GoldOre=Au",
                Synced("Comma list of buried/hidden deposits that are pinned only when the player actually strikes them (not by proximity), so the Wishbone hunt isn't trivialized. Format: PrefabName=IconItemPrefab=Label. Default: silver veins."));
            PickablePrefabs = c.Bind("Scanner", "PickablePrefabs",
                "Pickable_Thistle=Thistle=Thistle,Pickable_Dandelion=Dandelion=Dandelion,Pickable_Mushroom=Mushroom=Mushroom,Pickable_Mushroom_blue=MushroomBlue=BlueMushroom,Pickable_Flint=Flint=Flint,RaspberryBush=Raspberry=Raspberry,BlueberryBush=Blueberries=Blueberry,CloudberryBush=Cloudberry=Cloudberry,Pickable_Mushroom_JotunPuffs=MushroomJotunPuffs=JotunPuffs,Pickable_Mushroom_Magecap=MushroomMagecap=Magecap,VineAsh=Vineberry=Vineberry,Pickable_Fiddlehead=Fiddlehead=Fiddlehead,Pickable_SmokePuff=SmokePuff=SmokePuff,Pickable_SulfurRock=Sulfur=Sulfur,Pickable_VoltureEgg=VoltureEgg=VoltureEgg,LingonberryBush=Lingonberry=Lingonberry",
                Synced("Comma list of harvestable pickables to pin by proximity (needs AutoPinPickables). Format: PrefabName=IconItemPrefab=Label. The icon/name are auto-detected from the item the plant actually drops; IconItemPrefab is only a fallback if that can't be read. Uses the ore scan radius and cluster merge. Enable the 'LogNearbyPrefabs' debug option and stand near a plant to find exact prefab names in your game version."));
            ClusterMerge = c.Bind("Scanner", "ClusterMerge", 8f,
                Synced("Resource pins within this distance (meters) collapse into a single pin."));
            BoatStopSpeed = c.Bind("Boats", "BoatStopSpeed", 0.5f,
                Synced("A boat counts as stopped when its average speed (m/s) between sweeps is below this. Tolerates a parked boat drifting on waves while still catching one under sail."));
            BoatStopSeconds = c.Bind("Boats", "BoatStopSeconds", 1f,
                Synced("A boat must stay stopped this long (seconds) before it gets pinned."));
            BoatSweepSec = c.Bind("Boats", "BoatSweepSec", 10f,
                Synced("How often (seconds) the server reconciles boat pins against every boat in the world. Parked boats stay pinned even after you sail away and their area unloads; the pin moves with the boat when it's relocated and clears when the boat is destroyed."));
            PortalSweepSec = c.Bind("Portals", "PortalSweepSec", 60f,
                Synced("How often (seconds) the server reconciles shared pins against every portal in the world. Backfills portals that pre-date the mod or were built by players without it, and removes pins for portals destroyed while no mod user was present. Covers wood, stone, and modded portals alike (detected by component, not prefab name)."));
            SweepPrefabs = c.Bind("Structures", "SweepPrefabs",
                "piece_sapcollector=Sap",
                Synced("Comma list of player-built objects pinned world-wide by a server sweep (like portals): found everywhere, the pin follows when relocated and clears when removed. Format: PrefabName=IconItem (icon = an item/build-piece prefab, or $name for a built-in sprite). Default: sap collectors. Uses the portal sweep interval."));
            MapFlushIntervalSec = c.Bind("Map", "MapFlushIntervalSec", 10f,
                Synced("Minimum interval (seconds) between map-exploration syncs to the server."));
            ShareVanillaPins = c.Bind("Map", "ShareVanillaPins", false,
                Synced("Allow Valheim's cartography table / shared-map feature to copy player pins between players. Off by default: Huginn manages shared pins itself, and vanilla pin-copying just creates overlapping duplicate pins. When off, the table still shares explored fog, only pins are skipped."));
            // Built without Synced, so each player keeps their own value.
            RemoveImportedPinsOnLoad = c.Bind("Map", "RemoveImportedPinsOnLoad", true,
                new ConfigDescription(
                    "On each world load, remove pins that were copied onto your map from other players via the cartography table (pins owned by a different player). Your own pins and Huginn's managed pins are never touched. On by default because Huginn shares pins itself, so the imported vanilla copies are just stale duplicates. This is a local, per-player setting; you can also run the console command 'huginn.purgeforeignpins' at any time."));
            // An empty default means no saved preferences yet. The value is rewritten from the map
            // filter rather than from this file.
            PinVisibility = c.Bind("MapFilter", "Visibility", "",
                new ConfigDescription(
                    "Internal: per-resource-type visibility for the on-map filter column. Managed automatically when you toggle types on the map; you normally won't edit this by hand."));
            DefaultPinVisible = c.Bind("MapFilter", "NewTypesVisible", true,
                new ConfigDescription(
                    "When you discover a brand-new resource type, start it visible on the map (true) or hidden until you turn it on in the map's filter column (false). Only affects types you haven't seen before — types you've already set a preference for keep your choice. Config-only; there is no in-game toggle for this."));
            LogNearbyPrefabs = c.Bind("Debug", "LogNearbyPrefabs", false,
                new ConfigDescription("Log distinct nearby prefab names (helps you fill in OrePrefabs/PoiPrefabs)."));
            VerboseLogging = c.Bind("Debug", "VerboseLogging", false,
                new ConfigDescription("Enable verbose debug logging."));
            LogSlowTicks = c.Bind("Debug", "LogSlowTicks", false,
                new ConfigDescription("Log a warning whenever one of Huginn's per-frame ticks (scanner, map share, pin reconcile, server sweeps, ...) takes longer than a few milliseconds. Local-only; use it to find what's causing a frame hitch."));

            // This runs after all the Binds, because it reads and rewrites the list values they
            // load.
            UpgradeDefaults(c);
        }

        /// <summary>
        /// Merges batches of new built-in default entries into configs saved by older versions, once
        /// per batch, and records the batch number so entries the user deletes later are not re-added.
        /// Bump CurrentDefaults and add entries when shipping a batch of new built-ins.
        /// </summary>
        private const int CurrentDefaults = 4;
        /// <summary>
        /// Each of these strings repeats entries already in its list's Bind default. A fresh config
        /// therefore already holds them, and AppendMissing adds nothing to it.
        /// </summary>
        private const string DeepNorthHitPins = "goldvein=GoldOre=Au,goldvein_frac=GoldOre=Au";
        private const string DeepNorthOre = "TrollFrost_Dead=GoldOre=Au,TrollFrost_Frac=GoldOre=Au,TrollFrost_Frac_arm=GoldOre=Au,TrollFrost_Frac_legs=GoldOre=Au";
        private const string DeepNorthPickables = "LingonberryBush=Lingonberry=Lingonberry";
        private const string DeepNorthPoiLocations = "MorkBorg=Fortress=BloodGoldKey,TheHole=Hole=$cave,TheDarkestHole=Hole=$cave,FrozenShip=Wreck=Ice";

        private static void UpgradeDefaults(ConfigFile c)
        {
            // A config without this key reads as 0, the oldest state, so every batch is merged. A
            // brand-new config also starts at 0, but its defaults already contain every entry, so
            // nothing changes before the number is set to 4.
            var v = c.Bind("Internal", "DefaultsVersion", 0,
                new ConfigDescription("Internal: which batches of new default pin entries have been merged into this config. Managed automatically; don't edit."));
            if (v.Value >= CurrentDefaults) return;

            // The checks are cumulative. Example: a config saved at 2 skips this block but still
            // gets the ore batch and the MorkBorg swap, while one saved at 3 gets only the swap.
            if (v.Value < 2)
            {
                AppendMissing(HitPinPrefabs, DeepNorthHitPins);
                AppendMissing(PickablePrefabs, DeepNorthPickables);
                AppendMissing(PoiLocations, DeepNorthPoiLocations);
            }
            if (v.Value < 3)
                AppendMissing(OrePrefabs, DeepNorthOre);
            if (v.Value < 4)
                ReplaceEntry(PoiLocations, "MorkBorg=Fortress=TrophyBlob_Morkhalla", "MorkBorg=Fortress=BloodGoldKey");

            // Setting the number ensures that entries a user later removes from a list are not
            // merged back on the next load.
            v.Value = CurrentDefaults;
        }

        private static void ReplaceEntry(ConfigEntry<string> list, string from, string to)
        {
            // A null value counts as empty. Splitting "" gives one blank element, which can never
            // match.
            var parts = (list.Value ?? "").Split(',');
            bool changed = false;
            for (int i = 0; i < parts.Length; i++)
                if (parts[i].Trim() == from) { parts[i] = to; changed = true; }
            // The value is written only on a match, so an unchanged list is not reassigned.
            if (changed) list.Value = string.Join(",", parts);
        }

        /// <summary>Append default entries whose prefab isn't already configured.</summary>
        private static void AppendMissing(ConfigEntry<string> list, string entries)
        {
            var seen = new HashSet<string>();
            // Collects the names already present, taken as the text before the first '=' in each
            // element. Blank elements are skipped.
            foreach (var p in (list.Value ?? "").Split(',')) { var n = p.Split('=')[0].Trim(); if (n.Length > 0) seen.Add(n); }

            // Trailing commas are dropped first, so appending cannot leave an empty element in the
            // middle.
            var merged = (list.Value ?? "").Trim().TrimEnd(',');
            foreach (var e in entries.Split(','))
            {
                var n = e.Split('=')[0].Trim();
                // A name already present is left as the user has it, even if its icon or label
                // differs from the default.
                if (n.Length == 0 || seen.Contains(n)) continue;
                merged = merged.Length == 0 ? e : merged + "," + e;
                // Adding each appended name also keeps duplicates within entries from being added
                // twice. Example: "a=X=1, b=Y=2," merged with "b=Z=3,c=W=4" gives "a=X=1,
                // b=Y=2,c=W=4".
                seen.Add(n);
            }
            // The list is written even when nothing was appended, which still strips surrounding
            // whitespace and trailing commas.
            list.Value = merged;
        }
    }
}
