/*
 * Keeps shared portal pins in step with the portals in the world while Cfg.AutoPinPortals is on.
 * Pin ids come from the portal's position, so placement, renaming and sweeps of one portal all
 * update the same pin. Tick sweeps at most once every PortalSweepSec seconds. The first sweep
 * syncs every known portal object; each sweep syncs the active ones and removes tracked portals
 * whose area is active but which it no longer finds. Harmony postfixes on placement, tag change
 * and resource drop upsert or remove pins immediately between sweeps.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Huginn
{
    internal static class Portals
    {
        private struct Tracked
        {
            public string Name;
            public Vector3 Pos;
        }

        /// <summary>
        /// Portals pinned by sweeps, by id, with the last name sent, so unchanged portals are not
        /// sent again.
        /// </summary>
        private static readonly Dictionary<string, Tracked> _swept = new Dictionary<string, Tracked>();
        /// <summary>
        /// Reused by each sweep to hold the ids seen in that sweep.
        /// </summary>
        private static readonly HashSet<string> _current = new HashSet<string>();
        /// <summary>
        /// Stable hash of each portal prefab name mapped to the name, built once from the scene's
        /// prefab list.
        /// </summary>
        private static Dictionary<int, string> _portalPrefabs;
        private static float _lastSweep;
        private static bool _seeded;

        /// <summary>
        /// The id comes from SharedPin.Cell(pos, 1f), so portals mapping to the same cell share one
        /// pin id and overwrite each other.
        /// </summary>
        private static string PortalId(Vector3 pos) { return "portal@" + SharedPin.Cell(pos, 1f); }

        private static string ResolveName(string tag) { return string.IsNullOrEmpty(tag) ? "Portal" : tag; }

        private static string PrefabName(GameObject go)
        {
            string n = go.name;
            int i = n.IndexOf("(Clone)", System.StringComparison.Ordinal);
            return i < 0 ? n : n.Substring(0, i);
        }

        private static string PortalCategory(string prefab)
        {
            // portal_wood, or an unknown prefab, gives plain "portal"; any other prefab gets its
            // own category, e.g. portal_x gives "portal:portal_x".
            return string.IsNullOrEmpty(prefab) || prefab == "portal_wood" ? "portal" : "portal:" + prefab;
        }

        /// <summary>
        /// Used by the patches; it sends the pin directly without updating _swept.
        /// </summary>
        private static void Upsert(Vector3 pos, string name, string prefab)
        {
            if (!Cfg.AutoPinPortals.Value) return;
            Net.Upsert(new SharedPin { Id = PortalId(pos), Category = PortalCategory(prefab), Name = ResolveName(name), Pos = pos });
        }

        // Only TeleportWorld prefabs (portals)
        public static void Tick(float now)
        {
            if (!Cfg.AutoPinPortals.Value) return;
            // _lastSweep starts at 0, so the first sweep runs once now reaches PortalSweepSec.
            if (now - _lastSweep < Cfg.PortalSweepSec.Value) return;
            _lastSweep = now;

            ZNetScene scene = ZNetScene.instance;
            if (ZDOMan.instance == null || scene == null) return;
            Dictionary<int, string> prefabs = PortalPrefabs(scene);
            // With no portal prefabs in the scene there is nothing to track, and the sweep stops
            // here.
            if (prefabs.Count == 0) return;

            List<ZDO> active = WorldScan.ActiveZdos(now);
            if (!_seeded) { Seed(prefabs); _seeded = true; }

            _current.Clear();
            foreach (ZDO zdo in active)
            {
                if (zdo == null || !prefabs.TryGetValue(zdo.GetPrefab(), out var prefab)) continue;
                Sync(zdo, prefab);
                _current.Add(PortalId(zdo.GetPosition()));
            }

            List<string> gone = null;
            foreach (var kv in _swept)
            {
                // A tracked portal is removed only if its position lies in an active area and this
                // sweep did not see it; portals in inactive areas keep their pins.
                if (_current.Contains(kv.Key) || !WorldScan.IsActive(kv.Value.Pos)) continue;
                (gone ??= new List<string>()).Add(kv.Key);
            }
            // Ids are collected first because _swept cannot be changed while it is being
            // enumerated.
            if (gone != null)
                foreach (var id in gone) { Net.Remove(id); _swept.Remove(id); }
        }

        // First pass: sync every known portal object.
        private static void Seed(Dictionary<int, string> prefabs)
        {
            foreach (ZDO zdo in WorldScan.AllZdos())
                if (zdo != null && prefabs.TryGetValue(zdo.GetPrefab(), out var prefab)) Sync(zdo, prefab);
        }

        /// <summary>
        /// Sends a pin only on first sight of an id or when the portal's tag-derived name changed,
        /// then records the current name and position.
        /// </summary>
        private static void Sync(ZDO zdo, string prefab)
        {
            Vector3 pos = zdo.GetPosition();
            string id = PortalId(pos);
            string name = ResolveName(zdo.GetString(ZDOVars.s_tag, ""));
            if (!_swept.TryGetValue(id, out var tracked) || tracked.Name != name)
                Net.Upsert(new SharedPin { Id = id, Category = PortalCategory(prefab), Name = name, Pos = pos });
            _swept[id] = new Tracked { Name = name, Pos = pos };
        }

        private static Dictionary<int, string> PortalPrefabs(ZNetScene scene)
        {
            // An empty result is not treated as cached, so the lookup is retried on later sweeps
            // until the scene lists a TeleportWorld prefab.
            if (_portalPrefabs != null && _portalPrefabs.Count > 0) return _portalPrefabs;
            _portalPrefabs = new Dictionary<int, string>();
            foreach (GameObject prefab in scene.m_prefabs)
                if (prefab != null && prefab.GetComponent<TeleportWorld>() != null)
                    _portalPrefabs[prefab.name.GetStableHashCode()] = prefab.name;
            if (_portalPrefabs.Count > 0)
                HuginnPlugin.Log.LogInfo($"Portal sweep tracking {_portalPrefabs.Count} portal prefab(s): " + string.Join(", ", _portalPrefabs.Values));
            return _portalPrefabs;
        }

        /// <summary>
        /// Clears tracking and the prefab cache, so the next Tick re-seeds from all known portal
        /// objects.
        /// </summary>
        public static void Reset()
        {
            _swept.Clear();
            _current.Clear();
            _portalPrefabs = null;
            _lastSweep = 0f;
            _seeded = false;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        private static class PlacePiece_Patch
        {
            static void Postfix(Piece piece, Vector3 pos)
            {
                if (piece == null || piece.GetComponent<TeleportWorld>() == null) return;
                // Pinned as "Portal" at placement; a later SetText upserts the real tag under the
                // same id.
                Upsert(pos, "Portal", Portals.PrefabName(piece.gameObject));
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.SetText))]
        private static class SetText_Patch
        {
            static void Postfix(TeleportWorld __instance, string text)
            {
                if (__instance == null) return;
                // An empty text becomes "Portal" through ResolveName.
                Upsert(__instance.transform.position, text, Portals.PrefabName(__instance.gameObject));
            }
        }

        [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
        private static class DropResources_Patch
        {
            static void Postfix(Piece __instance)
            {
                if (!Cfg.AutoPinPortals.Value) return;
                if (__instance == null || __instance.GetComponent<TeleportWorld>() == null) return;
                // The id is rebuilt from the piece's current position, so it matches the pin
                // created for that spot.
                Net.Remove(Portals.PortalId(__instance.transform.position));
            }
        }
    }
}
