/*
 * Keeps shared pins on the player-built objects of SweepPrefabs (PrefabName=IconItem), the way
 * Portals does for portals: a server sweep every PortalSweepSec that pins every known object on
 * its first run, then syncs the active ones and removes tracked objects whose area is active but
 * which it no longer finds. Ids come from the object's ZDO uid, so a relocated object moves its pin.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Huginn
{
    internal static class Structures
    {
        /// <summary>
        /// Pinned objects by id, with the position last sent, so unmoved objects are not sent again.
        /// </summary>
        private static readonly Dictionary<string, Vector3> _swept = new Dictionary<string, Vector3>();
        private static readonly HashSet<string> _current = new HashSet<string>();
        private static float _lastSweep;
        private static bool _seeded;

        public static void Reset()
        {
            _swept.Clear();
            _current.Clear();
            _lastSweep = 0f;
            _seeded = false;
        }

        public static void Tick(float now)
        {
            if (now - _lastSweep < Cfg.PortalSweepSec.Value) return;
            _lastSweep = now;
            if (ZDOMan.instance == null) return;
            // Stable prefab hash to icon item, as the sweeps look prefabs up by ZDO.GetPrefab().
            var icons = new Dictionary<int, string>();
            foreach (string[] e in Scanner.Entries(Cfg.SweepPrefabs)) icons[e[0].GetStableHashCode()] = e[1];
            if (icons.Count == 0) return;

            List<ZDO> active = WorldScan.ActiveZdos(now);
            if (!_seeded)
            {
                foreach (ZDO zdo in WorldScan.AllZdos()) Sync(zdo, icons);
                _seeded = true;
            }

            _current.Clear();
            foreach (ZDO zdo in active)
            {
                string id = Sync(zdo, icons);
                if (id != null) _current.Add(id);
            }

            List<string> gone = null;
            foreach (var kv in _swept)
                if (!_current.Contains(kv.Key) && WorldScan.IsActive(kv.Value)) (gone ??= new List<string>()).Add(kv.Key);
            if (gone != null)
                foreach (var id in gone) { Net.Remove(id); _swept.Remove(id); }
        }

        /// <summary>
        /// Sends a pin on first sight of an object or when it has moved; null for other objects.
        /// </summary>
        private static string Sync(ZDO zdo, Dictionary<int, string> icons)
        {
            string icon;
            if (zdo == null || !icons.TryGetValue(zdo.GetPrefab(), out icon)) return null;
            string id = "struct:" + zdo.m_uid;
            Vector3 pos = zdo.GetPosition();
            Vector3 last;
            if (!_swept.TryGetValue(id, out last) || last != pos)
                Net.Upsert(new SharedPin { Id = id, Category = "poi:" + icon, Name = string.Empty, Pos = pos });
            _swept[id] = pos;
            return id;
        }
    }
}
