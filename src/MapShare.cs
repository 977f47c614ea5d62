using System;

namespace Huginn
{
    static class MapShare
    {
        // Number of newly-explored map cells needed before re-sharing, and the
        // longest a smaller change is held back before it is shared anyway.
        const int MinExploredDelta = 4096;      // 64x64 - about one patch
        const float MaxCoalesceSec = 60f;       // force a share even below threshold after this long

        static float _lastSentTime;
        static float _lastFlush;

        public static void Reset()
        {
            _lastSentCount = -1;
            _lastSentTime = 0f;
            _lastFlush = 0f;
        }

        public static void ApplyRemote(byte[] blob)
        {
            if (blob == null || blob.Length == 0) return;
            var map = Minimap.instance;
            if (map == null) return;
            try { map.AddSharedMapData(blob); }
            catch (Exception e) { HuginnPlugin.Log.LogWarning("AddSharedMapData failed: " + e.Message); }
        }

        public static void Tick(float now)
        {
            if (!Cfg.ShareMap.Value) return;
            var map = Minimap.instance;
            if (map == null || !Env.InWorld) return;
            if (now - _lastFlush < Cfg.MapFlushIntervalSec.Value) return;
            _lastFlush = now;

            int explored = CountExplored(map);
            if (explored < 0) return;

            if (_lastSentCount >= 0)
            {
                int delta = explored - _lastSentCount;
                if (delta <= 0) return;
                if (delta < MinExploredDelta && now - _lastSentTime < MaxCoalesceSec) return;
            }
            _lastSentCount = explored;
            _lastSentTime = now;

            byte[] blob;
            try { blob = map.GetSharedMapData(null); }
            catch (Exception e) { HuginnPlugin.Log.LogWarning("GetSharedMapData failed: " + e.Message); return; }
            if (blob == null || blob.Length == 0) return;
            Net.SendMap(Env.LocalPlayerId, blob);
        }

        static int _lastSentCount = -1;

        // Snapshot the explored mask into a reusable buffer and count bits there.
        static int[] _bits;

        static int CountExplored(Minimap map)
        {
            var ba = map.m_explored;
            if (ba == null) return -1;                  // array exists once the map GUI is up
            int words = (ba.Length + 31) / 32;
            if (_bits == null || _bits.Length < words) _bits = new int[words];
            ba.CopyTo(_bits, 0);

            // Mask off bits past the real length - those would make the count
            // depend on whatever trailing state the buffer has.
            int tail = ba.Length & 31;
            if (tail != 0) _bits[words - 1] &= (1 << tail) - 1;

            int n = 0;
            for (int i = 0; i < words; i++)
            {
                uint v = (uint)_bits[i];
                while (v != 0) { v &= v - 1; n++; }
            }
            return n;
        }
    }
}
