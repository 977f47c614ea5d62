/*
 * Adds a step after each map left-click: the click's screen point becomes a world point, and
 * PinBoard toggles a cleared mark within a zoom-scaled radius of it.
 */
using HarmonyLib;

namespace Huginn
{
    /// <summary>
    /// A left-click on the map toggles a "cleared" mark over that spot. Done as a Postfix of
    /// Minimap.OnMapLeftClick, using the map's remove radius scaled by the current zoom.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapLeftClick))]
    internal static class ClearedMark
    {
        private static int _warns;

        private static void Postfix(Minimap __instance)
        {
            try
            {
                var world = __instance.ScreenToWorldPoint(ZInput.pointerPosition);
                // The radius grows with zoom, as the remove radius times twice m_largeZoom, so a
                // zoomed-out click covers more ground.
                var worldRadius = __instance.m_removeRadius * (__instance.m_largeZoom * 2f);
                PinBoard.ToggleClearedAt(world, worldRadius);
            }
            catch (System.Exception ex)
            {
                // _warns is static and never reset, so at most five warnings are logged while the
                // game runs.
                if (_warns++ < 5) HuginnPlugin.Log.LogWarning("Cleared-mark click failed: " + ex.Message);
            }
        }
    }
}
