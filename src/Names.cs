/*
 * Builds display text for pin categories: a group key, a readable label for each group key, and a
 * leaf name. Portals and boats are grouped as "anywhere", and other pins by the biome at their
 * position. Leaf names use localized item or piece names when ObjectDB or ZNetScene can supply
 * them, and otherwise the raw key with its first letter capitalized.
 */
using UnityEngine;

namespace Huginn
{
    internal static class Names
    {
        /// <summary>
        /// Example: an "ore:" pin standing in the Swamp gives "swamp". An empty category, or a
        /// missing WorldGenerator, gives "other".
        /// </summary>
        public static string GroupKeyForPin(string category, Vector3 pos)
        {
            if (string.IsNullOrEmpty(category)) return "other";
            if (category == "portal" || category.StartsWith("portal:")) return "anywhere";
            if (category == "boat" || category.StartsWith("boat:")) return "anywhere";
            var wg = WorldGenerator.instance;
            if (wg == null) return "other";
            return BiomeKey(wg.GetBiome(pos));
        }

        /// <summary>
        /// Any biome value not listed here, including one that matches no case exactly, maps to
        /// "other".
        /// </summary>
        private static string BiomeKey(Heightmap.Biome b)
        {
            switch (b)
            {
                case Heightmap.Biome.Meadows: return "meadows";
                case Heightmap.Biome.BlackForest: return "blackforest";
                case Heightmap.Biome.Swamp: return "swamp";
                case Heightmap.Biome.Mountain: return "mountain";
                case Heightmap.Biome.Plains: return "plains";
                case Heightmap.Biome.Mistlands: return "mistlands";
                case Heightmap.Biome.AshLands: return "ashlands";
                case Heightmap.Biome.DeepNorth: return "deepnorth";
                case Heightmap.Biome.Ocean: return "ocean";
                default: return "other";
            }
        }

        /// <summary>
        /// Turns the keys produced above into display labels. Any unknown key becomes "Other".
        /// </summary>
        public static string GroupLabel(string groupKey)
        {
            switch (groupKey)
            {
                case "meadows": return "Meadows";
                case "blackforest": return "Black Forest";
                case "swamp": return "Swamp";
                case "mountain": return "Mountain";
                case "plains": return "Plains";
                case "mistlands": return "Mistlands";
                case "ashlands": return "Ashlands";
                case "deepnorth": return "Deep North";
                case "ocean": return "Ocean";
                case "anywhere": return "Anywhere";
                default: return "Other";
            }
        }

        /// <summary>
        /// Example: "pick:Foo" gives the localized name of item prefab Foo if it exists, and "Foo"
        /// otherwise. Portal and boat variants fall back to the generic word when the piece is
        /// unknown.
        /// </summary>
        public static string Leaf(string category)
        {
            if (string.IsNullOrEmpty(category)) return "Unknown";
            if (category.StartsWith("ore:")) return ItemName(category.Substring(4)) ?? Pretty(category.Substring(4));
            if (category.StartsWith("pick:")) return ItemName(category.Substring(5)) ?? Pretty(category.Substring(5));
            if (category == "portal") return "Portal";
            if (category.StartsWith("portal:")) return PieceName(category.Substring(7)) ?? "Portal";
            if (category == "boat") return "Boat";
            if (category.StartsWith("boat:")) return PieceName(category.Substring(5)) ?? "Boat";
            if (category == "poi") return "Location";
            if (category.StartsWith("poi:"))
            {
                var key = category.Substring(4);
                // Keys starting with "$" lose the "$" and are only capitalized. For example,
                // "$bar" becomes "Bar".
                if (key.StartsWith("$")) return Pretty(key.Substring(1));
                return ItemName(key) ?? PieceName(key) ?? Pretty(key);
            }
            return Pretty(category);
        }

        private static string ItemName(string prefab)
        {
            var odb = ObjectDB.instance;
            if (odb == null) return null;
            var go = odb.GetItemPrefab(prefab);
            var item = go != null ? go.GetComponent<ItemDrop>() : null;
            var n = item?.m_itemData?.m_shared?.m_name;
            // An empty name counts as missing, so the ?? chains in Leaf move on to the next
            // source.
            return string.IsNullOrEmpty(n) ? null : Loc(n);
        }

        private static string PieceName(string prefab)
        {
            var zns = ZNetScene.instance;
            if (zns == null) return null;
            var go = zns.GetPrefab(prefab);
            var piece = go != null ? go.GetComponent<Piece>() : null;
            var n = piece != null ? piece.m_name : null;
            return string.IsNullOrEmpty(n) ? null : Loc(n);
        }

        private static string Loc(string token)
        {
            var loc = Localization.instance;
            // Without a Localization instance, leading "$" characters are stripped instead.
            return loc == null ? token.TrimStart('$') : loc.Localize(token);
        }

        private static string Pretty(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "Unknown";
            // Only the first character changes. For example, "silver" becomes "Silver" and
            // "copperOre" becomes "CopperOre".
            return char.ToUpperInvariant(raw[0]) + (raw.Length > 1 ? raw.Substring(1) : "");
        }
    }
}
