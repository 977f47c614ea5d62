/*
 * Drives the large map's filter panel and pin icons through their real buttons and the minimap's
 * pin list. Click finds a button under the large map image by its tooltip text and invokes it as a
 * player's click would. The pin list is checked after clicks, after config changes and after a
 * Stop and Start. This shows that visibility choices are stored in the config's Visibility entry.
 */
using System.IO;
using System.Linq;
using Huginn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class UiTests : WorldTest
{
    /// <summary>
    /// Inactive children are searched too, so hidden buttons are found; First throws if no button
    /// has that tooltip.
    /// </summary>
    private static void Click(string tooltip) => Map.m_mapImageLarge.gameObject.GetComponentsInChildren<Button>(true)
        .First(b => b.GetComponent<UITooltip>()?.m_text == tooltip).onClick.Invoke();

    [Fact]
    public void FilterPanel_HidesAndShowsTypes_AndTheChoiceOutlastsTheGame()
    {
        Upsert("a", "ore:CopperOre", 1f, 1f);
        Upsert("b", "ore:TinOre", 2f, 2f);
        Map.m_mode = Minimap.MapMode.Large;
        Host.Frame();
        // The button whose text ends with Meadows is clicked before the type buttons and the
        // Toggle all Meadows button are used.
        Map.m_mapImageLarge.gameObject.GetComponentsInChildren<Text>(true).First(t => t.text.EndsWith("Meadows"))
            .GetComponent<Button>().onClick.Invoke();

        Click("CopperOre");
        Assert.Null(MapPin(1f, 1f));
        Assert.NotNull(MapPin(2f, 2f));
        Click("Show all");
        Assert.Equal(2, Map.m_pins.Count);
        // Toggling the whole biome hides both types; clicking TinOre afterwards shows that type
        // alone again.
        Click("Toggle all Meadows");
        Assert.Empty(Map.m_pins);
        Click("TinOre");
        Assert.NotNull(MapPin(2f, 2f));

        Stop();
        // Choices are written as category=0 or category=1 pairs, so after the restart copper stays
        // hidden and tin is shown.
        Assert.Contains("Visibility = ore:CopperOre=0,ore:TinOre=1", File.ReadAllText(Path.Combine(Dir, HuginnPlugin.PluginGuid + ".cfg")));
        Start();
        Assert.Null(MapPin(1f, 1f));
        Assert.NotNull(MapPin(2f, 2f));
    }

    [Fact]
    public void NewTypes_StartAsNewTypesVisibleSays_AndKeepThatChoice()
    {
        // With new types hidden, copper arrives unseen; turning the setting back on affects only
        // types first seen afterwards, so copper stays hidden and tin shows.
        Cfg.DefaultPinVisible.Value = false;
        Upsert("a", "ore:CopperOre", 1f, 1f);
        Host.Frame();
        Assert.Empty(Map.m_pins);
        Cfg.DefaultPinVisible.Value = true;
        Upsert("b", "ore:TinOre", 2f, 2f);
        Host.Frame();
        Assert.Null(MapPin(1f, 1f));
        Assert.NotNull(MapPin(2f, 2f));
    }

    [Fact]
    public void Icons_ComeFromItemsAndBundledImages_WithGreyCopies_ElseAFallbackType()
    {
        // A one-pixel opaque red texture makes the grey copy's colour easy to check.
        var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        tex.SetPixels(new[] { new Color(1f, 0f, 0f, 1f) });
        Sprite red = Sprite.Create(tex, new Rect(0f, 0f, 1f, 1f), Vector2.zero);
        var ore = new GameObject("CopperOre");
        ore.AddComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { red };
        ObjectDB.instance.m_items.Add(ore);
        Upsert("a", "ore:CopperOre", 1f, 1f);
        Upsert("b", "poi:$tomb", 2f, 2f);
        Upsert("c", "poi:$nothing", 3f, 3f);
        Host.Frame();

        // An item whose prefab name matches the ore category supplies its own icon sprite, which
        // is used as it is.
        Assert.Same(red, MapPin(1f, 1f).m_icon);
        Assert.Equal(1, MapPin(2f, 2f).m_icon.texture.width);
        // A location with no known icon falls back to the game's Icon3 pin type.
        Assert.Equal(Minimap.PinType.Icon3, MapPin(3f, 3f).m_type);
        Assert.Equal(2, Map.m_icons.Count);
        // The grey copy weights red by 0.299, as in the usual luminance formula, so pure red
        // becomes 0.299 in each channel and alpha stays 1.
        Assert.Equal(new Color(0.299f, 0.299f, 0.299f, 1f), Icons.GraySpriteFor("ore:CopperOre").texture.GetPixels()[0]);
    }
}
