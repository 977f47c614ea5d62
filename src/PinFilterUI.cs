/*
 * Builds and refreshes a filter panel on the large map, driven by Tick being called repeatedly.
 * Tick creates the skeleton under the large map image, or under Jotunn's front GUI layer if that
 * image is missing. It shows the panel only in large-map mode and rebuilds its contents when the
 * map is reopened or PinBoard.Version changes. Populate groups the categories from
 * PinBoard.Snapshot by Names.GroupKeyForPin and builds a header per group in GroupOrder, with leaf
 * plates only for expanded groups. The build methods, the click handlers and Restyle share Leaves,
 * Groups and AllCats; a click changes Visibility, then AfterToggle reconciles PinBoard and
 * recolours the existing plates without rebuilding.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Huginn
{
    // A small panel at the top-left of the large map: one plate per pin type, expandable group headers, and show/hide-all buttons.
    internal static class PinFilterUI
    {
        private const float PanelWidth = 248f;
        private const float LeafSize   = 42f;
        private const float ButtonSize = 26f;
        /// <summary>
        /// Four 42-pixel cells with 6-pixel gaps span 4*42 + 3*6 = 186 pixels; with the grid's
        /// 24-pixel indent that is 210, inside the 232 pixels left after the panel's 8-pixel
        /// padding on each side.
        /// </summary>
        private const int   Columns    = 4;
        /// <summary>
        /// Applied as an offset from the parent's top-left corner; InsetY is negated when used
        /// because anchored Y grows upward.
        /// </summary>
        private const float InsetX = 38f;
        private const float InsetY = 38f;

        /// <summary>
        /// Null until Tick first builds the panel; destroyed and rebuilt whenever the chosen parent
        /// changes.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// Holds only the group blocks, so Populate can clear them without touching the Show all /
        /// Hide all row.
        /// </summary>
        private static GameObject _content;
        /// <summary>
        /// False while the panel is hidden, so the first large-map frame after reopening
        /// repopulates even if the board version is unchanged.
        /// </summary>
        private static bool _wasOpen;
        /// <summary>
        /// Board version the current contents were built for; it is set to -1 together with
        /// _wasOpen = false, so a fresh panel always populates on its next visible frame.
        /// </summary>
        private static int _uiVersion = -1;
        /// <summary>
        /// Created lazily by UiFont and not cleared by Reset, so one font object is reused across
        /// rebuilds.
        /// </summary>
        private static Font _font;

        /// <summary>
        /// On, off and mixed differ only in brightness and share 0.55 alpha; mixed marks a group
        /// where some but not all categories are visible.
        /// </summary>
        private static readonly Color PlateOn    = new Color(0.24f, 0.24f, 0.24f, 0.55f);
        private static readonly Color PlateOff   = new Color(0.04f, 0.04f, 0.04f, 0.55f);
        private static readonly Color PlateMixed = new Color(0.13f, 0.13f, 0.13f, 0.55f);
        private static readonly Color PanelBg    = new Color(0.05f, 0.05f, 0.05f, 0.92f);
        private static readonly Color TextCol    = new Color(0.92f, 0.90f, 0.85f, 1f);
        private static readonly Color IconOff    = new Color(0.55f, 0.55f, 0.55f, 0.45f);

        /// <summary>
        /// References kept for each leaf plate so Restyle can recolour it without rebuilding; Grey
        /// may be null, and Restyle handles that case.
        /// </summary>
        private sealed class LeafRef
        {
            public string Cat;
            public Image Plate;
            public Image Icon;
            public Sprite Colour;
            public Sprite Grey;
        }

        /// <summary>
        /// Holds its own copy of the group's categories, so the header colour is computed from the
        /// same list the toggle button acts on.
        /// </summary>
        private sealed class GroupRef
        {
            public List<string> Cats;
            public Image Plate;
        }

        private static readonly List<LeafRef>  Leaves  = new List<LeafRef>();
        private static readonly List<GroupRef> Groups  = new List<GroupRef>();
        /// <summary>
        /// Group keys the player has opened. Neither Reset nor Populate clears this set, so
        /// expansion survives rebuilds; groups start collapsed.
        /// </summary>
        private static readonly HashSet<string> Expanded = new HashSet<string>();
        /// <summary>
        /// Distinct non-empty categories, in first-seen order, from the last Populate, including
        /// those in collapsed groups; Show all and Hide all act on this list.
        /// </summary>
        private static readonly List<string> AllCats = new List<string>();

        /// <summary>
        /// Drops the panel and every cached reference so the next Tick rebuilds from scratch;
        /// Expanded and the font are kept.
        /// </summary>
        public static void Reset()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            _content = null;
            _wasOpen = false;
            _uiVersion = -1;
            Leaves.Clear();
            Groups.Clear();
            AllCats.Clear();
        }

        public static void Tick()
        {
            Minimap mp = Minimap.instance;
            if (mp == null) return;

            // Parenting to the large map image makes the panel move and hide with the map.
            Transform parent = mp.m_mapImageLarge != null ? mp.m_mapImageLarge.transform
                : (GUIManager.CustomGUIFront != null ? GUIManager.CustomGUIFront.transform : null);
            if (parent == null) return;

            // Also rebuilds when this frame's parent differs from the panel's current one, for
            // example when the map image becomes available after the fallback layer was used.
            if (_root == null || _root.transform.parent != parent)
            {
                if (_root != null) UnityEngine.Object.Destroy(_root);
                BuildSkeleton(parent);
                _uiVersion = -1;
                _wasOpen = false;
                if (_root == null) return;
            }

            // Show the panel on the full map only.
            bool shouldShow = mp.m_mode == Minimap.MapMode.Large;
            if (_root.activeSelf != shouldShow) _root.SetActive(shouldShow);
            // Clearing _wasOpen here makes reopening the map trigger a fresh Populate.
            if (!shouldShow) { _wasOpen = false; return; }

            // Keep the panel drawn on top of the map.
            if (_root.transform.GetSiblingIndex() != parent.childCount - 1) _root.transform.SetAsLastSibling();

            // Rebuild on the first open frame or when the board version moves; otherwise only
            // clicks change the panel, through Restyle.
            if (!_wasOpen || PinBoard.Version != _uiVersion)
            {
                Populate();
                _uiVersion = PinBoard.Version;
            }
            _wasOpen = true;
        }

        /// <summary>
        /// Creates the root anchored by its top-left corner at (38, -38), adds the master row, and
        /// adds an empty Content container that Populate fills later.
        /// </summary>
        private static void BuildSkeleton(Transform parent)
        {
            _root = NewUI("Huginn_Filter", parent);
            RectTransform parentRect = parent as RectTransform;
            HuginnPlugin.Log.LogInfo(
                "Map filter panel built under '" + parent.name + "'"
                + (parentRect != null ? $" (rect {parentRect.rect.size})." : "."));
            RectTransform rt = _root.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(InsetX, -InsetY);
            // The height of 100 is only initial; the ContentSizeFitter below sets height to the
            // stacked children's preferred size while the width stays 248.
            rt.sizeDelta = new Vector2(PanelWidth, 100f);
            _root.transform.SetAsLastSibling();

            Bg(_root, PanelBg);
            VerticalLayoutGroup layout = _root.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(8, 8, 8, 8);
            layout.spacing = 6f;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            ContentSizeFitter fitter = _root.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            GameObject master = Row(_root.transform, "Master");
            Plate show = MakePlate(master.transform, ButtonSize, "Show all");
            show.plate.color = PlateOn;
            // Both master buttons use AllCats as of the last Populate, so categories that appear
            // later are unaffected until the next rebuild.
            show.btn.onClick.AddListener(() => { Visibility.SetMany(AllCats, true); AfterToggle(); });
            Plate hide = MakePlate(master.transform, ButtonSize, "Hide all");
            hide.plate.color = PlateOff;
            hide.btn.onClick.AddListener(() => { Visibility.SetMany(AllCats, false); AfterToggle(); });

            _content = NewUI("Content", _root.transform);
            VerticalLayoutGroup cl = _content.AddComponent<VerticalLayoutGroup>();
            cl.spacing = 5f;
            cl.childControlWidth = true;
            cl.childControlHeight = true;
            cl.childForceExpandWidth = true;
            cl.childForceExpandHeight = false;
        }

        /// <summary>
        /// Clears all content and references, then rebuilds from a snapshot. Example: two pins of
        /// one category in the same group give one leaf; if GroupKeyForPin puts the same category
        /// in two groups by position, it appears once in AllCats but under both headers.
        /// </summary>
        private static void Populate()
        {
            if (_content == null) return;
            // Walked backwards over the children; Unity's Object.Destroy takes effect at the end
            // of the frame, not immediately.
            for (int i = _content.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_content.transform.GetChild(i).gameObject);
            Leaves.Clear();
            Groups.Clear();
            AllCats.Clear();

            Dictionary<string, List<string>> byGroup = new Dictionary<string, List<string>>();
            foreach (SharedPin pin in PinBoard.Snapshot())
            {
                if (string.IsNullOrEmpty(pin.Category)) continue;
                if (!AllCats.Contains(pin.Category)) AllCats.Add(pin.Category);
                // The group key depends on the pin's position as well as its category.
                string gk = Names.GroupKeyForPin(pin.Category, pin.Pos);
                if (!byGroup.TryGetValue(gk, out List<string> cats)) byGroup[gk] = cats = new List<string>();
                if (!cats.Contains(pin.Category)) cats.Add(pin.Category);
            }

            // Groups whose key is not in GroupOrder get no block, though their categories still
            // count in AllCats for Show all / Hide all.
            foreach (string gkey in GroupOrder)
            {
                if (!byGroup.TryGetValue(gkey, out List<string> cats) || cats.Count == 0) continue;
                // Sorted case-insensitively by the Names.Leaf label rather than by the raw
                // category string.
                cats.Sort((a, b) => string.Compare(Names.Leaf(a), Names.Leaf(b), StringComparison.OrdinalIgnoreCase));
                BuildGroup(gkey, cats);
            }

            if (Cfg.VerboseLogging != null && Cfg.VerboseLogging.Value)
                HuginnPlugin.Log.LogInfo($"Map filter: {AllCats.Count} discovered type(s), {byGroup.Count} group(s).");
            // New plates start as PlateOff, so Restyle must run once after building.
            Restyle();
        }

        /// <summary>
        /// The header, with its toggle plate and clickable title, is always built; the leaf grid is
        /// built only when the group is expanded.
        /// </summary>
        private static void BuildGroup(string gkey, List<string> cats)
        {
            GameObject block = NewUI("Group_" + gkey, _content.transform);
            VerticalLayoutGroup vg = block.AddComponent<VerticalLayoutGroup>();
            vg.spacing = 3f;
            vg.childControlWidth = true;
            vg.childControlHeight = true;
            vg.childForceExpandWidth = true;
            vg.childForceExpandHeight = false;

            bool expand = Expanded.Contains(gkey);
            GameObject header = Row(block.transform, "Header");
            Plate toggleAll = MakePlate(header.transform, ButtonSize, "Toggle all " + Names.GroupLabel(gkey));
            Groups.Add(new GroupRef { Cats = new List<string>(cats), Plate = toggleAll.plate });
            List<string> catsCopy = new List<string>(cats);
            // If every category in the group is visible this hides them all; otherwise it shows
            // them all. Example: with 2 of 3 visible, one click shows all 3, and a second click
            // hides all 3.
            toggleAll.btn.onClick.AddListener(() => { Visibility.SetMany(catsCopy, !AllOn(catsCopy)); AfterToggle(); });

            GameObject title = Label(header.transform, (expand ? "▼ " : "▶ ") + Names.GroupLabel(gkey));
            title.GetComponent<LayoutElement>().flexibleWidth = 1f;
            Button tb = title.AddComponent<Button>();
            tb.transition = Selectable.Transition.None;
            string keyCopy = gkey;
            // Remove returns false when the key was absent, so this single expression flips
            // expansion. Populate is called directly because expanding does not change the board
            // version that Tick watches.
            tb.onClick.AddListener(() => { if (!Expanded.Remove(keyCopy)) Expanded.Add(keyCopy); Populate(); });

            if (!expand) return;

            GameObject grid = NewUI("Leaves", block.transform);
            GridLayoutGroup gl = grid.AddComponent<GridLayoutGroup>();
            gl.cellSize = new Vector2(LeafSize, LeafSize);
            gl.spacing = new Vector2(6f, 6f);
            // The 24-pixel left padding indents the leaves under their header.
            gl.padding = new RectOffset(24, 0, 2, 4);
            gl.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            gl.constraintCount = Columns;
            gl.childAlignment = TextAnchor.UpperLeft;

            foreach (string cat in cats) BuildLeaf(grid.transform, cat);
        }

        private static void BuildLeaf(Transform parent, string cat)
        {
            // The tooltip shows Names.Leaf(cat), the same text the sort in Populate uses.
            Plate pl = MakePlate(parent, LeafSize, Names.Leaf(cat));
            GameObject iconGo = NewUI("Icon", pl.go.transform);
            RectTransform irt = iconGo.GetComponent<RectTransform>();
            irt.anchorMin = Vector2.zero;
            irt.anchorMax = Vector2.one;
            irt.offsetMin = new Vector2(4f, 4f);
            irt.offsetMax = new Vector2(-4f, -4f);
            Image icon = iconGo.AddComponent<Image>();
            // The icon ignores raycasts so clicks reach the plate's button underneath.
            icon.raycastTarget = false;
            icon.preserveAspect = true;

            LeafRef leaf = new LeafRef { Cat = cat, Plate = pl.plate, Icon = icon,
                                         Colour = Icons.SpriteFor(cat), Grey = Icons.GraySpriteFor(cat) };
            Leaves.Add(leaf);
            // A leaf click flips only its own category.
            pl.btn.onClick.AddListener(() => { Visibility.Set(cat, !Visibility.IsVisible(cat)); AfterToggle(); });
        }

        /// <summary>
        /// A visible leaf shows its colour sprite. A hidden one shows the grey sprite at 60% alpha,
        /// or the colour sprite tinted IconOff when no grey sprite exists. The icon is disabled
        /// when the chosen sprite is null.
        /// </summary>
        private static void Restyle()
        {
            foreach (LeafRef leaf in Leaves)
            {
                bool on = Visibility.IsVisible(leaf.Cat);
                leaf.Plate.color = on ? PlateOn : PlateOff;
                if (on)
                {
                    leaf.Icon.sprite = leaf.Colour;
                    leaf.Icon.color = Color.white;
                }
                else if (leaf.Grey != null)
                {
                    leaf.Icon.sprite = leaf.Grey;
                    leaf.Icon.color = new Color(1f, 1f, 1f, 0.6f);
                }
                else
                {
                    leaf.Icon.sprite = leaf.Colour;
                    leaf.Icon.color = IconOff;
                }
                leaf.Icon.enabled = leaf.Icon.sprite != null;
            }
            foreach (GroupRef gr in Groups)
            {
                bool all = AllOn(gr.Cats);
                bool any = AnyOn(gr.Cats);
                // A group with no visible categories, including an empty group, is shown as
                // PlateOff.
                gr.Plate.color = all ? PlateOn : (any ? PlateMixed : PlateOff);
            }
        }

        /// <summary>
        /// Reconcile failures are logged and swallowed so the plates still restyle after the click.
        /// </summary>
        private static void AfterToggle()
        {
            try { PinBoard.Reconcile(); }
            catch (Exception e) { HuginnPlugin.Log.LogWarning("Filter reconcile: " + e.Message); }
            Restyle();
        }

        private static bool AllOn(List<string> cats)
        {
            foreach (string c in cats) if (!Visibility.IsVisible(c)) return false;
            // Returns false for an empty list, so an empty group never counts as all on.
            return cats.Count > 0;
        }

        private static bool AnyOn(List<string> cats)
        {
            foreach (string c in cats) if (Visibility.IsVisible(c)) return true;
            return false;
        }

        // UI helpers.

        private static GameObject NewUI(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps local position and scale, so layout values are not distorted by
            // the parent's transform.
            go.transform.SetParent(parent, false);
            return go;
        }

        private static Image Bg(GameObject go, Color c)
        {
            // Reuses an existing Image, so calling this twice on the same object only changes its
            // colour.
            Image img = go.GetComponent<Image>();
            if (img == null) img = go.AddComponent<Image>();
            img.color = c;
            return img;
        }

        /// <summary>
        /// Children keep their own preferred widths and are centred vertically; nothing stretches
        /// to fill the row.
        /// </summary>
        private static GameObject Row(Transform parent, string name)
        {
            GameObject go = NewUI(name, parent);
            HorizontalLayoutGroup h = go.AddComponent<HorizontalLayoutGroup>();
            h.spacing = 6f;
            h.childAlignment = TextAnchor.MiddleLeft;
            h.childControlWidth = true;
            h.childControlHeight = true;
            h.childForceExpandWidth = false;
            h.childForceExpandHeight = false;
            return go;
        }

        private struct Plate
        {
            public GameObject go;
            public Image plate;
            public Button btn;
        }

        /// <summary>
        /// Equal min and preferred sizes keep the plate a fixed square inside layout groups.
        /// </summary>
        private static Plate MakePlate(Transform parent, float size, string tooltip)
        {
            GameObject go = NewUI("Plate", parent);
            LayoutElement le = go.AddComponent<LayoutElement>();
            le.preferredWidth = size;
            le.preferredHeight = size;
            le.minWidth = size;
            le.minHeight = size;
            Image img = go.AddComponent<Image>();
            img.color = PlateOff;
            Button btn = go.AddComponent<Button>();
            btn.targetGraphic = img;
            btn.transition = Selectable.Transition.ColorTint;
            ColorBlock cb = btn.colors;
            // ColorTint multiplies this with the plate's own colour, so hovering raises a plate's
            // 0.55 alpha to about 0.66.
            cb.highlightedColor = new Color(1.0f, 1.0f, 1.0f, 1.20f);
            cb.fadeDuration = 0.05f;
            btn.colors = cb;
            // Plates with an empty tooltip text get no tooltip component.
            if (!string.IsNullOrEmpty(tooltip)) AddTooltip(go, tooltip);
            return new Plate { go = go, plate = img, btn = btn };
        }

        private static GameObject Label(Transform parent, string text)
        {
            GameObject go = NewUI("Label", parent);
            go.AddComponent<LayoutElement>().minHeight = 28f;
            Text t = go.AddComponent<Text>();
            t.font = UiFont();
            t.fontSize = 18;
            t.color = TextCol;
            t.alignment = TextAnchor.MiddleLeft;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.text = text;
            return go;
        }

        /// <summary>
        /// Any exception from adding the game's UITooltip is swallowed, leaving the plate without a
        /// tooltip.
        /// </summary>
        private static void AddTooltip(GameObject go, string text)
        {
            try
            {
                UITooltip tt = go.AddComponent<UITooltip>();
                tt.m_text = text;
            }
            catch { }
        }

        private static Font UiFont()
        {
            // Asks the operating system for Arial at size 16.
            if (_font == null) _font = Font.CreateDynamicFontFromOSFont("Arial", 16);
            return _font;
        }

        /// <summary>
        /// Top-to-bottom order of groups; only keys listed here, matching Names.GroupKeyForPin
        /// output, are ever shown.
        /// </summary>
        private static readonly string[] GroupOrder =
        {
            "meadows", "blackforest", "swamp", "mountain", "plains",
            "mistlands", "ashlands", "deepnorth", "ocean",
            "anywhere", "other"
        };
    }
}
