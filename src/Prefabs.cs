/*
 * Gives a prefab name for a network view: the scene prefab found by the ZDO's prefab hash when the
 * view is valid and a scene exists, otherwise the object name cut at "(Clone)".
 */
using UnityEngine;

namespace Huginn
{
    // Resolves a network object's prefab name, falling back to its object name without the "(Clone)" suffix.
    internal static class Prefabs
    {
        public static string Name(ZNetView nview)
        {
            if (nview == null) return null;
            ZNetScene scene = ZNetScene.instance;
            ZDO zdo = nview.IsValid() ? nview.GetZDO() : null;
            if (scene != null && zdo != null)
            {
                GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
                if (prefab != null) return prefab.name;
            }
            return Strip(nview.gameObject.name);
        }

        public static string Strip(string name)
        {
            if (name == null) return null;
            // Example: "Chest(Clone) 3" becomes "Chest"; a name without the marker is returned
            // whole.
            int i = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
            return i < 0 ? name : name.Substring(0, i);
        }
    }
}
