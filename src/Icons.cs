/*
 * Turns a pin category string into a minimap pin type and sprite, and caches the result per
 * category. Each sprite that is found gets a fresh custom pin type id and is appended to the
 * minimap's icon list. Sprites are looked up by category prefix from bundled RGBA resources, item
 * prefabs in ObjectDB or piece prefabs in ZNetScene. A category with no sprite falls back to a
 * vanilla pin type. The caches and the id counter belong to one Minimap instance and are cleared
 * when that instance changes or Reset runs. MakePin places pins with these results, while
 * SpriteFor and GraySpriteFor give the same icon to UI code, the grey copy being built once by GPU
 * readback.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Huginn
{
    internal static class Icons
    {
        // Huginn claims icon slots starting here so it never collides with
        // either vanilla PinType values or another mod's custom pins (both
        // start anywhere below this). Matching works by type, so the id
        // itself is arbitrary - only uniqueness matters.
        private const int CustomBase = 100;
        /// <summary>
        /// Next id that Resolve hands out. It goes up only when a sprite loads, so ids 100, 101, …
        /// follow the order in which categories are first resolved.
        /// </summary>
        private static int _next = CustomBase;

        /// <summary>
        /// Holds misses too, stored as a fallback type with a null Sprite, so a category without a
        /// sprite is searched only once per minimap.
        /// </summary>
        private static readonly Dictionary<string, Resolved> Cache = new Dictionary<string, Resolved>();

        // The minimap is torn down and rebuilt per session (Awake -> InitiateMapGui
        // -> ResetMapGui), so anything cached across that boundary points at a
        // discarded sprite.
        private static Minimap _injectedInto;

        /// <summary>
        /// After this, _injectedInto is null, so the next EnsureCurrentMinimap adopts whatever
        /// minimap exists at that point.
        /// </summary>
        public static void Reset()
        {
            Cache.Clear();
            GrayCache.Clear();
            _next = CustomBase;
            _injectedInto = null;
        }

        /// <summary>
        /// Compares by reference. The cached types were registered in the old instance's m_icons,
        /// so they mean nothing to a new minimap and must be handed out again from CustomBase.
        /// </summary>
        private static void EnsureCurrentMinimap()
        {
            if (_injectedInto != Minimap.instance)
            {
                Cache.Clear();
                GrayCache.Clear();
                _next = CustomBase;
                _injectedInto = Minimap.instance;
            }
        }

        /// <summary>
        /// Sprite is null when only a vanilla fallback type was found. In that case the pin shows
        /// the vanilla icon for Type.
        /// </summary>
        private struct Resolved
        {
            public Minimap.PinType Type;
            public Sprite Sprite;
        }

        // A category's icon, for use outside a pin (colour swatches, lists).
        // Same sprite the pin itself shows.
        public static Sprite SpriteFor(string category)
        {
            // Without a minimap there is nowhere to register a sprite, so null is returned and
            // nothing is cached.
            if (Minimap.instance == null) return null;
            EnsureCurrentMinimap();
            return Resolve(category).Sprite;
        }

        private static readonly Dictionary<string, Sprite> GrayCache =
            new Dictionary<string, Sprite>();

        // The same icon, desaturated. Cached per category, since each
        // conversion is a GPU readback.
        public static Sprite GraySpriteFor(string category)
        {
            // A stored null is returned as well, so a category whose conversion failed or had no
            // source sprite is not retried.
            if (GrayCache.TryGetValue(category, out var g)) return g;

            var src = SpriteFor(category);
            Sprite gray = null;
            if (src != null)
            {
                try { gray = MakeGray(src); }
                catch (Exception e)
                {
                    HuginnPlugin.Log.LogWarning("Greyscale icon for '" + category + "' failed: " + e.Message);
                }
            }
            GrayCache[category] = gray;
            return gray;
        }

        /// <summary>
        /// Copies the whole source texture into a temporary render texture so that its pixels can
        /// be read even if the texture itself is not readable. It then reads back only the sprite's
        /// rect and converts each pixel to grey.
        /// </summary>
        private static Sprite MakeGray(Sprite src)
        {
            var srcTex = src.texture;
            var rt = RenderTexture.GetTemporary(srcTex.width, srcTex.height,
                0, RenderTextureFormat.ARGB32);
            // Restored in finally so later rendering does not keep targeting the temporary
            // texture, which is released there as well.
            var prev = RenderTexture.active;
            try
            {
                Graphics.Blit(srcTex, rt);
                RenderTexture.active = rt;

                var r = src.textureRect;
                // Truncated to ints and clamped to at least 1, so a sub-pixel rect still yields a
                // valid 1x1 texture.
                int w = Mathf.Max(1, (int)r.width), h = Mathf.Max(1, (int)r.height);
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                var px = tex.GetPixels();
                for (int i = 0; i < px.Length; i++)
                {
                    var c = px[i];
                    // The weights sum to 1, so white stays white and alpha is kept. For example,
                    // pure red (1,0,0) becomes grey 0.299.
                    float y = c.r * 0.299f + c.g * 0.587f + c.b * 0.114f;
                    px[i] = new Color(y, y, y, c.a);
                }
                tex.SetPixels(px);
                tex.Apply();
                return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        private static Resolved Resolve(string category)
        {
            if (Cache.TryGetValue(category, out var hit)) return hit;

            var sprite = LoadSprite(category);
            if (sprite != null)
            {
                // The type and sprite are added to m_icons together so the map draws this sprite
                // for every pin of the new type.
                var r = new Resolved { Type = (Minimap.PinType)_next++, Sprite = sprite };
                Minimap.instance.m_icons.Add(new Minimap.SpriteData { m_name = r.Type, m_icon = sprite });
                Cache[category] = r;
                return r;
            }

            var fb = new Resolved { Type = FallbackType(category), Sprite = null };
            Cache[category] = fb;
            return fb;
        }

        // When a sprite can't be found, still pick a vanilla *type* per kind of pin.
        private static Minimap.PinType FallbackType(string category)
        {
            // A bare word and a word with a ":" suffix count as the same kind. For example,
            // "portal:portal_stone" gives Icon4, and any unmatched category gives Icon0.
            if (category == "portal" || category.StartsWith("portal:")) return Minimap.PinType.Icon4;
            if (category == "boat" || category.StartsWith("boat:")) return Minimap.PinType.Icon1;
            if (category == "poi" || category.StartsWith("poi:")) return Minimap.PinType.Icon3;
            return Minimap.PinType.Icon0;
        }

        /// <summary>
        /// Chooses the source by prefix. "ore:" and "pick:" use item icons, portals try a bundled
        /// image before the piece icon, and boats fall back through a chain of piece prefabs.
        /// Example: "boat:VikingShip" tries PieceIcon("VikingShip") first, then "Karve". Bare "poi"
        /// and unknown prefixes return null.
        /// </summary>
        private static Sprite LoadSprite(string category)
        {
            if (category.StartsWith("ore:")) return ItemIcon(category.Substring(4));
            if (category.StartsWith("pick:")) return ItemIcon(category.Substring(5));
            if (category.StartsWith("portal:")) return EmbeddedSprite(category.Substring(7)) ?? PieceIcon(category.Substring(7));
            if (category == "portal") return EmbeddedSprite("portal") ?? PieceIcon("portal_wood");
            if (category.StartsWith("boat:")) return PieceIcon(category.Substring(5)) ?? PieceIcon("Karve");
            if (category == "boat") return PieceIcon("Karve") ?? PieceIcon("VikingShip") ?? PieceIcon("Raft");
            if (category.StartsWith("poi:"))
            {
                var key = category.Substring(4);
                // $location_* tokens have no item behind them; a small bundled image
                // (e.g. $location_dvergrtown) stands in for a simple icon. Names with
                // no resource fall through to the fallback type.
                if (key.StartsWith("$")) return EmbeddedSprite(key.Substring(1));
                // A key without "$" is tried as an item before a piece.
                return ItemIcon(key) ?? PieceIcon(key);
            }
            return null;
        }

        // A bundled image stored as raw RGBA: an 8-byte little-endian width/height
        // header followed by the pixel data.
        private static Sprite EmbeddedSprite(string name)
        {
            try
            {
                // A missing resource gives a null stream and a null result, so callers can chain
                // other sources with ??.
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Huginn." + name + ".rgba"))
                {
                    if (s == null) return null;
                    var buf = new byte[s.Length];
                    // Read may return fewer bytes than requested, so the loop continues until the
                    // buffer is full.
                    for (int off = 0; off < buf.Length;)
                        off += s.Read(buf, off, buf.Length - off);
                    // Bytes 0–3 hold the width and bytes 4–7 the height, least significant byte
                    // first. Example: 20 00 00 00 gives 32.
                    int w = buf[0] | buf[1] << 8 | buf[2] << 16 | buf[3] << 24;
                    int h = buf[4] | buf[5] << 8 | buf[6] << 16 | buf[7] << 24;
                    var px = new byte[buf.Length - 8];
                    Array.Copy(buf, 8, px, 0, px.Length);
                    var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                    // The remaining bytes are taken as RGBA32 pixels, so there must be w*h*4 of
                    // them.
                    tex.LoadRawTextureData(px);
                    tex.Apply();
                    return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception e)
            {
                HuginnPlugin.Log.LogWarning("Failed to load embedded sprite '" + name + "': " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the item's first icon. It returns null if ObjectDB is not up yet, the prefab is
        /// unknown or the item has no icons.
        /// </summary>
        private static Sprite ItemIcon(string itemPrefab)
        {
            var odb = ObjectDB.instance;
            if (odb == null) return null;
            var go = odb.GetItemPrefab(itemPrefab);
            var item = go != null ? go.GetComponent<ItemDrop>() : null;
            var icons = item?.m_itemData?.m_shared?.m_icons;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        /// <summary>
        /// Returns null if ZNetScene is not up, the prefab is unknown or the prefab has no Piece
        /// component.
        /// </summary>
        private static Sprite PieceIcon(string prefab)
        {
            var zns = ZNetScene.instance;
            if (zns == null) return null;
            var go = zns.GetPrefab(prefab);
            var piece = go != null ? go.GetComponent<Piece>() : null;
            return piece != null ? piece.m_icon : null;
        }

        /// <summary>
        /// Syncs with the current minimap before resolving, so the pin type is one registered in
        /// this minimap's icon list. A null name becomes "".
        /// </summary>
        public static Minimap.PinData MakePin(SharedPin pin)
        {
            EnsureCurrentMinimap();
            var entry = Resolve(pin.Category);
            var p = Minimap.instance.AddPin(pin.Pos, entry.Type, pin.Name ?? "", false, false, 0L, default(Splatform.PlatformUserID));
            // Only custom sprites are assigned. Fallback pins keep the vanilla icon for their
            // type.
            if (entry.Sprite != null) p.m_icon = entry.Sprite; // belt and braces
            return p;
        }
    }
}
