/*
 * Gives the server sweeps and the scanner the world's network objects: every ZDO the ZDOMan
 * knows, and those in the active area, the zones the game keeps loaded within
 * ZoneSystem.m_activeArea of a player (the local one and each peer). The active list is built
 * once per frame time and shared by every caller in that frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Huginn
{
    internal static class WorldScan
    {
        private static readonly List<ZDO> _active = new List<ZDO>();
        private static float _activeAt = -1f;

        public static void Reset()
        {
            _active.Clear();
            _activeAt = -1f;
        }

        public static List<ZDO> ActiveZdos(float now)
        {
            if (now == _activeAt) return _active;
            _activeAt = now;
            _active.Clear();
            foreach (ZDO zdo in AllZdos())
                if (IsActive(zdo.GetPosition())) _active.Add(zdo);
            return _active;
        }

        public static IEnumerable<ZDO> AllZdos()
        {
            return ZDOMan.instance != null ? ZDOMan.instance.m_objectsByID.Values : Array.Empty<ZDO>();
        }

        public static bool IsActive(Vector3 pos)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return false;
            Vector2i zone = ZoneSystem.GetZone(pos);
            if (Player.m_localPlayer != null && Near(zone, Player.m_localPlayer.transform.position, zs.m_activeArea)) return true;
            if (ZNet.instance != null)
                foreach (ZNetPeer peer in ZNet.instance.m_peers)
                    if (Near(zone, peer.m_refPos, zs.m_activeArea)) return true;
            return false;
        }

        private static bool Near(Vector2i zone, Vector3 player, int area)
        {
            Vector2i p = ZoneSystem.GetZone(player);
            return Math.Abs(p.x - zone.x) <= area && Math.Abs(p.y - zone.y) <= area;
        }
    }
}
