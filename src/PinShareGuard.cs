/*
 * Replaces the game's shared-map merge with an exploration-only merge when Cfg.ShareVanillaPins is
 * off; otherwise the original method runs unchanged.
 */
using HarmonyLib;

namespace Huginn
{
    // When vanilla pin sharing is off, merge only the explored area from shared map data.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.AddSharedMapData))]
    internal static class PinShareGuard
    {
        /// <summary>
        /// Counts failures so only the first five are logged; later failures still fall back
        /// without a message.
        /// </summary>
        private static int _warns;

        /// <summary>
        /// Returning false skips the original method and its pin import, and __result reports
        /// whether anything new was revealed; after an exception, returning true lets the original
        /// run.
        /// </summary>
        static bool Prefix(Minimap __instance, byte[] dataArray, ref bool __result)
        {
            if (Cfg.ShareVanillaPins.Value) return true;
            try
            {
                __result = MergeExplorationOnly(__instance, dataArray);
                return false;
            }
            catch (System.Exception e)
            {
                if (_warns++ < 5) HuginnPlugin.Log.LogWarning("Shared-map merge failed, falling back to vanilla: " + e.Message);
                return true;
            }
        }

        // Reads the explored area from the shared data and reveals it as explored by others; shared pins are not read.
        private static bool MergeExplorationOnly(Minimap m, byte[] dataArray)
        {
            ZPackage pkg = new ZPackage(dataArray);
            // The version is read first because it comes first in the data and decides how
            // ReadExploredArray parses the rest.
            Version.SharedMap version = (Version.SharedMap)pkg.ReadInt();
            var incoming = m.ReadExploredArray(pkg, version);
            if (incoming == null) return false;

            int size = m.m_textureSize;
            bool dirty = false;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int i = x + y * size;
                    bool sharerSees = incoming[i];
                    // Cells already explored by the player or by others are skipped; whether
                    // ExploreOthers returns true decides if the fog texture needs uploading.
                    bool alreadyKnown = m.m_exploredOthers[i] || m.m_explored[i];
                    if (sharerSees && !alreadyKnown) { if (m.ExploreOthers(x, y)) dirty = true; }
                }
            }
            // The fog texture is uploaded once after the loop rather than once per cell.
            if (dirty) m.m_fogTexture.Apply();
            return dirty;
        }
    }
}
