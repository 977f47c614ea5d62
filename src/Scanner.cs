/*
 * Pins what the local player comes near, every ScanIntervalSec. With AutoPinResources it pins the
 * ores of OrePrefabs within ScanRadius and, within PoiScanRadius, the dungeon Locations whose name
 * starts with a PoiLocations prefix and the objects of PoiPrefabs; with AutoPinPickables it pins
 * the pickables of PickablePrefabs within ScanRadius, with the time a picked one grows back. Ids
 * are the label plus the ClusterMerge cell, so near finds of one kind share a pin, and a pin is
 * sent only when the board lacks it or holds it with another category or regrow time.
 * LogNearbyPrefabs logs the names found nearby whenever they change.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Huginn
{
    internal static class Scanner
    {
        private static float _lastScan;
        private static readonly Dictionary<string, List<string[]>> Lists = new Dictionary<string, List<string[]>>();
        private static string _loggedPrefabs, _loggedLocations;

        public static void Tick(float now)
        {
            if (now - _lastScan < Cfg.ScanIntervalSec.Value) return;
            _lastScan = now;
            Player me = Player.m_localPlayer;
            ZNetScene scene = ZNetScene.instance;
            if (me == null || scene == null) return;
            Vector3 at = me.transform.position;
            float radius = Cfg.ScanRadius.Value, poiRadius = Cfg.PoiScanRadius.Value;
            bool resources = Cfg.AutoPinResources.Value, pickables = Cfg.AutoPinPickables.Value;

            var prefabs = new SortedSet<string>(StringComparer.Ordinal);
            var picks = new Dictionary<string, SharedPin>();
            foreach (ZDO zdo in WorldScan.ActiveZdos(now))
            {
                Vector3 pos = zdo.GetPosition();
                float d = Utils.DistanceXZ(at, pos);
                if (d > radius && d > poiRadius) continue;
                GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
                if (prefab == null) continue;
                prefabs.Add(prefab.name);
                string[] e;
                if (d <= radius)
                {
                    if (resources && (e = Find(Cfg.OrePrefabs, prefab.name, 3)) != null)
                        Pin(Id("ore:", e[2], pos), "ore:" + e[1], pos);
                    if (pickables && (e = Find(Cfg.PickablePrefabs, prefab.name, 3)) != null)
                        AddPickable(picks, zdo, prefab, e, pos);
                }
                if (resources && d <= poiRadius && (e = Find(Cfg.PoiPrefabs, prefab.name, 2)) != null)
                    Pin(Id("poi:", e[1], pos), PoiCategory(e), pos);
            }
            foreach (SharedPin pin in picks.Values)
                if (!PinBoard.Matches(pin.Id, pin.Category, pin.RegrowTicks)) Net.Upsert(pin);

            var locations = new SortedSet<string>(StringComparer.Ordinal);
            if (ZoneSystem.instance != null)
                foreach (ZoneSystem.LocationInstance loc in ZoneSystem.instance.m_locationInstances.Values)
                {
                    if (loc.m_location == null || Utils.DistanceXZ(at, loc.m_position) > poiRadius) continue;
                    string name = loc.m_location.m_prefabName;
                    locations.Add(name);
                    string[] e = resources ? Entries(Cfg.PoiLocations).Find(p => name.StartsWith(p[0], StringComparison.Ordinal)) : null;
                    if (e != null) Pin(Id("poi:", e[1], loc.m_position), PoiCategory(e), loc.m_position);
                }

            if (Cfg.LogNearbyPrefabs.Value)
            {
                LogChanged("[NearbyPrefabs] ", prefabs, ref _loggedPrefabs);
                LogChanged("[NearbyLocations] ", locations, ref _loggedLocations);
            }
        }

        /// <summary>
        /// The id a proximity pin of this configured ore prefab has at pos, or null for a prefab
        /// not in OrePrefabs.
        /// </summary>
        public static string OrePinId(string prefab, Vector3 pos)
        {
            string[] e = prefab != null ? Find(Cfg.OrePrefabs, prefab, 3) : null;
            return e != null ? Id("ore:", e[2], pos) : null;
        }

        /// <summary>
        /// The entries of a comma list, each split at '=' into trimmed fields, parsed once per
        /// distinct value. Entries with fewer than two fields or no name are skipped.
        /// </summary>
        internal static List<string[]> Entries(ConfigEntry<string> list)
        {
            string raw = list.Value ?? "";
            List<string[]> parsed;
            if (Lists.TryGetValue(raw, out parsed)) return parsed;
            parsed = new List<string[]>();
            foreach (string entry in raw.Split(','))
            {
                string[] p = entry.Split('=');
                for (int i = 0; i < p.Length; i++) p[i] = p[i].Trim();
                if (p.Length >= 2 && p[0].Length > 0) parsed.Add(p);
            }
            Lists[raw] = parsed;
            return parsed;
        }

        private static string[] Find(ConfigEntry<string> list, string prefab, int fields)
        {
            return Entries(list).Find(p => p.Length >= fields && p[0] == prefab);
        }

        private static string Id(string kind, string label, Vector3 pos)
        {
            return kind + label + "@" + SharedPin.Cell(pos, Cfg.ClusterMerge.Value);
        }

        // The optional third field is the icon; without it the pin is a plain "poi".
        private static string PoiCategory(string[] e)
        {
            return e.Length > 2 && e[2].Length > 0 ? "poi:" + e[2] : "poi";
        }

        private static void Pin(string id, string category, Vector3 pos)
        {
            if (!PinBoard.HasSameCategory(id, category))
                Net.Upsert(new SharedPin { Id = id, Category = category, Name = string.Empty, Pos = pos });
        }

        /// <summary>
        /// Gathers a pickable into its cluster's pin. The item the plant drops names the category,
        /// with the configured icon item as the fallback. An unpicked plant keeps the pin awake
        /// (RegrowTicks 0); otherwise the pin wakes when the first picked plant grows back.
        /// </summary>
        private static void AddPickable(Dictionary<string, SharedPin> picks, ZDO zdo, GameObject prefab, string[] e, Vector3 pos)
        {
            Pickable pickable = prefab.GetComponent<Pickable>();
            GameObject item = pickable != null ? pickable.m_itemPrefab : null;
            long regrow = pickable != null && zdo.GetBool(ZDOVars.s_picked, false)
                ? zdo.GetLong(ZDOVars.s_pickedTime, 0L) + TimeSpan.FromMinutes(pickable.m_respawnTimeMinutes).Ticks
                : 0L;
            string id = Id("pick:", e[2], pos);
            SharedPin pin;
            if (!picks.TryGetValue(id, out pin))
                picks[id] = new SharedPin { Id = id, Category = "pick:" + (item != null ? item.name : e[1]), Name = string.Empty, Pos = pos, RegrowTicks = regrow };
            else if (regrow < pin.RegrowTicks) pin.RegrowTicks = regrow;
        }

        private static void LogChanged(string tag, SortedSet<string> names, ref string last)
        {
            string line = tag + string.Join(", ", names);
            if (names.Count == 0 || line == last) return;
            last = line;
            HuginnPlugin.Log.LogInfo(line);
        }
    }
}
