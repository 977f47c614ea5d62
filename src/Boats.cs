/*
 * Runs on the server, in sweeps spaced by BoatSweepSec, to keep shared boat pins in step with the
 * boats in the world. Tick builds the hull lookup once, pins parked boats outside the active area
 * on the first sweep, then compares each active boat with its last Track to add, move or remove
 * its pin through Net. _tracks and _seen carry state between sweeps, and Reset clears both. A
 * Harmony prefix on WearNTear.Destroy removes a pin as soon as a hull piece is destroyed.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Huginn
{
    /// <summary>
    /// Auto-pins boats. The server tracks boat ZDOs and measures speed as the distance between ZDO
    /// snapshots, so a parked boat drifting on waves stays under the stop speed while one under sail
    /// goes over it. When a boat has stayed slow for BoatStopSeconds it's pinned and kept in sync
    /// (moved when relocated); while it moves the pin is removed. Any prefab with a Ship component
    /// counts as a boat, modded boats included.
    /// </summary>
    internal static class Boats
    {
        /// <summary>
        /// Maps the stable hash of each scene prefab that has a Ship component to that prefab's
        /// name. BoatPrefabs fills it, and Reset clears it.
        /// </summary>
        private static Dictionary<int, string> _boatPrefabs;
        /// <summary>
        /// Time of the last sweep that ran. It is 0 after Reset, so the first sweep waits until
        /// Time.time reaches BoatSweepSec.
        /// </summary>
        private static float _lastSweep;
        /// <summary>
        /// Set once Seed has run. It is cleared by Reset, so each world session seeds once.
        /// </summary>
        private static bool _seeded;

        /// <summary>
        /// Clearing the prefab table and _seeded makes the next sweep rebuild the lookup and seed
        /// again, so no state from a previous world is left behind.
        /// </summary>
        public static void Reset()
        {
            _tracks.Clear();
            _seen.Clear();
            _boatPrefabs = null;
            _lastSweep = 0;
            _seeded = false;
        }

        private static string PrefabName(GameObject go)
        {
            var n = go.name;
            var i = n.IndexOf("(Clone)", System.StringComparison.Ordinal);
            return i < 0 ? n : n.Substring(0, i);
        }

        /// <summary>Pin category for a boat, one per hull prefab.</summary>
        private static string BoatCategory(string prefab)
        {
            // Example: prefab "Raft" gives "boat:Raft", while a null or empty name gives plain
            // "boat".
            return string.IsNullOrEmpty(prefab) ? "boat" : "boat:" + prefab;
        }

        public static void Tick(float now)
        {
            if (!Cfg.AutoPinBoats.Value) return;
            // Example: with the default 10 s interval and a last sweep at 100, calls up to 109.9
            // return at once, and the call at 110 or later runs.
            if (now - _lastSweep < Cfg.BoatSweepSec.Value) return;
            _lastSweep = now;

            var scene = ZNetScene.instance;
            if (ZDOMan.instance == null || scene == null) return;
            var prefabs = BoatPrefabs(scene);
            // An empty table skips the sweep. Because BoatPrefabs only caches a non-empty table,
            // the scan is tried again on the next sweep.
            if (prefabs.Count == 0) return;

            var active = WorldScan.ActiveZdos(now);
            // The active set is fetched first. Seed then pins only the boats that IsActive rules
            // out, so each boat is handled either by seeding or by the speed checks below.
            if (!_seeded) { Seed(prefabs, now); _seeded = true; }
            var stopSpeed = Cfg.BoatStopSpeed.Value;
            var stopSeconds = Cfg.BoatStopSeconds.Value;

            // _seen is rebuilt every sweep from the active boats, so the cleanup pass can tell
            // which tracks were not seen this time.
            _seen.Clear();
            foreach (var z in active)
            {
                if (z == null) continue;
                string prefab;
                if (!prefabs.TryGetValue(z.GetPrefab(), out prefab)) continue;
                // The id comes from the ZDO uid, so a boat keeps one pin id across sweeps. The
                // Destroy patch builds the same string to remove it.
                var id = "boat:" + z.m_uid;
                var pos = z.GetPosition();
                _seen.Add(id);
                Track t;
                // On first sight a track is created with no pin. Speed can only be measured from
                // the next sweep on.
                if (!_tracks.TryGetValue(id, out t))
                    _tracks[id] = new Track { Uid = z.m_uid, Pos = pos, Time = now, StableSince = now };
                else
                {
                    var dt = now - t.Time;
                    // Speed is the distance moved since the last sample divided by the elapsed
                    // time, or 0 when dt is 0. Example: 3 m over 10 s gives 0.3 m/s, under the
                    // default 0.5 stop speed, while 20 m gives 2 m/s.
                    var speed = dt > 0 ? (pos - t.Pos).magnitude / dt : 0f;
                    t.Pos = pos; t.Time = now;
                    if (speed > stopSpeed)
                    {
                        // Fast movement restarts the slow spell and clears any pin.
                        t.StableSince = now;
                        if (t.Pinned) { Net.Remove(id); t.Pinned = false; }
                    }
                    else if (!t.Pinned && now - t.StableSince >= stopSeconds)
                    {
                        // The slow time is checked only once per sweep. With the default 1 s stop
                        // time and 10 s sweeps, a boat first seen at t=0 and still slow at t=10
                        // has been slow for 10 s, so it is pinned at t=10.
                        Net.Upsert(new SharedPin { Id = id, Category = BoatCategory(prefab), Name = string.Empty, Pos = pos });
                        t.Pinned = true; t.PinnedPos = pos;
                    }
                    else if (t.Pinned && (pos - t.PinnedPos).sqrMagnitude > 16f)
                    {
                        // 16 is a squared distance, so a pinned boat is re-sent only after it
                        // drifts more than 4 m from where its pin was last placed. Smaller drift
                        // sends nothing.
                        Net.Upsert(new SharedPin { Id = id, Category = BoatCategory(prefab), Name = string.Empty, Pos = pos });
                        t.PinnedPos = pos;
                    }
                }
            }

            // A tracked boat that is no longer among the active ZDOs and whose ZDO is gone has been
            // destroyed, so its pin is cleared. A boat that is merely unloaded keeps its pin.
            var zdoMan = ZDOMan.instance;
            // Ids are gathered first and removed afterwards, because _tracks cannot be changed
            // while it is being enumerated.
            List<string> gone = null;
            foreach (var kv in _tracks)
                if (!_seen.Contains(kv.Key))
                {
                    var z = zdoMan.GetZDO(kv.Value.Uid);
                    // A ZDO that no longer resolves, or is invalid, means the boat is gone. The
                    // list is created only when the first such boat is found.
                    if (z == null || !z.IsValid()) (gone ?? (gone = new List<string>())).Add(kv.Key);
                }
            if (gone != null)
                foreach (var id in gone)
                {
                    // Only pinned tracks have a pin to withdraw. Unpinned ones are simply
                    // forgotten.
                    if (_tracks[id].Pinned) Net.Remove(id);
                    _tracks.Remove(id);
                }
        }

        /// <summary>Pin boats that are already parked when the world loads. Only boats outside the
        /// active area are pinned from their ZDO data; boats in the active area go through the normal
        /// slow/moving detection.</summary>
        private static void Seed(Dictionary<int, string> prefabs, float now)
        {
            foreach (var z in WorldScan.AllZdos())
            {
                if (z == null) continue;
                string prefab;
                if (!prefabs.TryGetValue(z.GetPrefab(), out prefab)) continue;
                var pos = z.GetPosition();
                // Boats in the active area are left to the slow/moving detection.
                if (WorldScan.IsActive(pos)) continue;
                var id = "boat:" + z.m_uid;
                Net.Upsert(new SharedPin { Id = id, Category = BoatCategory(prefab), Name = string.Empty, Pos = pos });
                // A seeded track starts out pinned with PinnedPos set. If the boat later enters
                // the active area, it goes through the same speed and 4 m drift checks as any
                // other pinned boat.
                _tracks[id] = new Track { Uid = z.m_uid, Pos = pos, Time = now, StableSince = now, Pinned = true, PinnedPos = pos };
            }
        }

        private static Dictionary<int, string> BoatPrefabs(ZNetScene scene)
        {
            // Only a non-empty cached table is reused. An empty result is rebuilt on every call
            // until some Ship prefab shows up.
            if (_boatPrefabs != null && _boatPrefabs.Count > 0) return _boatPrefabs;
            _boatPrefabs = new Dictionary<int, string>();
            foreach (var go in scene.m_prefabs)
            {
                if (go == null || go.GetComponent<Ship>() == null) continue;
                // The key uses the same stable hash that Tick and Seed look up with z.GetPrefab().
                _boatPrefabs[go.name.GetStableHashCode()] = go.name;
            }
            if (_boatPrefabs.Count > 0)
                HuginnPlugin.Log.LogInfo(string.Format("Boat sweep tracking {0} boat prefab(s): ", _boatPrefabs.Count) + string.Join(", ", _boatPrefabs.Values));
            return _boatPrefabs;
        }

        /// <summary>
        /// Holds one Track per boat id. An entry lives until its ZDO is gone or Reset runs.
        /// </summary>
        private static readonly Dictionary<string, Track> _tracks
            = new Dictionary<string, Track>();
        private static readonly HashSet<string> _seen = new HashSet<string>();

        /// <summary>
        /// Pos and Time hold the last sample, StableSince marks the start of the current slow
        /// spell, and PinnedPos is where the pin was last sent.
        /// </summary>
        private sealed class Track
        {
            public ZDOID Uid;
            public Vector3 Pos;
            public float Time;
            public float StableSince;
            public bool Pinned;
            public Vector3 PinnedPos;
        }

        // Remove a boat's pin when the boat is destroyed.
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Destroy))]
        private static class WearNTear_Destroy_Patch
        {
            /// <summary>
            /// The prefix runs before Destroy, while the view can still give the ZDO uid. The Track
            /// is left for the sweep's cleanup pass, which may remove the same id again.
            /// </summary>
            private static void Prefix(WearNTear __instance)
            {
                if (__instance == null || __instance.GetComponent<Ship>() == null) return;
                var nv = __instance.m_nview;
                if (nv == null || !nv.IsValid()) return;
                Net.Remove("boat:" + nv.GetZDO().m_uid);
            }
        }
    }
}
