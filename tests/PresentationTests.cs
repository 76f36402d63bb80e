/*
 * Checks how the plugin dresses an open caravan screen: the enlarged card icon, a focus rim under
 * each card's frame, selection when pointer and gamepad meet, focus restored after minimising, the
 * keyword panel's lift versus grid padding, and the header portrait. Frame.Step follows most
 * events because the plugin applies these changes on a later frame.
 */
using System;
using System.Linq;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace DailyCaravan.Tests;

/// <summary>Jobs 10 to 13 on an open caravan screen of three cards, 150 by 164 and 160 apart.</summary>
public class PresentationTests : PluginTest
{
    UICardItem[] cards;
    static EventSystem Events => EventSystem.current;
    static GameObject Selected => Events.currentSelectedGameObject;
    /// <summary>
    /// Looked up by child name, so renaming the plugin's child makes this throw.
    /// </summary>
    static CaravanCardRim Rim(UICardItem card) => card.transform.Find("Caravan Card Focus Edge").GetComponent<CaravanCardRim>();
    static GridLayoutGroup Grid => Screen.transform.Find("Panel/ScrollArea/Viewport/Selection").GetComponent<GridLayoutGroup>();

    [Fact]
    public void Cards_get_a_larger_raised_icon_and_a_rim_only_while_hovered_and_grantable()
    {
        // The icon is already scaled by 1.5 and raised 24 before any hover.
        cards = OpenScreen();
        var icon = (RectTransform)cards[1].transform.Find("Icon");
        Assert.Equal(Vector3.one * 1.5f, icon.localScale);
        Assert.Equal(new Vector2(0, 24), icon.anchoredPosition);
        CaravanCardRim rim = Rim(cards[1]);
        // The rim sits directly before Frame among the card's children, so Unity UI draws it
        // beneath the frame.
        Assert.Equal(rim.transform.GetSiblingIndex() + 1, cards[1].transform.Find("Frame").GetSiblingIndex());
        Assert.False(rim.enabled);

        // Hovering enables the rim a frame later, as 162 quads of four vertices and six indices
        // each, spanning x -69 to 71 and y -80 to 84.
        Events.PointerEnter(cards[1].gameObject);
        Frame.Step();
        Assert.True(rim.enabled);
        Assert.Equal(162 * 4, rim.mesh.currentVertCount);
        Assert.Equal(162 * 6, rim.mesh.indices.Count);
        Assert.Equal((-69f, 71f), (rim.mesh.positions.Min(v => v.x), rim.mesh.positions.Max(v => v.x)));
        Assert.Equal((-80f, 84f), (rim.mesh.positions.Min(v => v.y), rim.mesh.positions.Max(v => v.y)));

        Events.PointerExit(cards[1].gameObject);
        Frame.Step();
        Assert.False(rim.enabled);
        // A button that is not interactable, as for an item that cannot be granted, keeps the rim
        // off even while hovered.
        cards[1].GetCardButton().interactable = false;
        Events.PointerEnter(cards[1].gameObject);
        Frame.Step();
        Assert.False(rim.enabled);
    }

    [Fact]
    public void With_a_gamepad_only_navigation_shows_the_rim()
    {
        cards = OpenScreen();
        // With the gamepad flag set, pointer hover no longer shows the rim; only selection does,
        // and only on the selected card.
        GamepadManager.Instance.gamepadInUse = true;

        Events.PointerEnter(cards[2].gameObject);
        Frame.Step();
        Assert.False(Rim(cards[2]).enabled);
        Events.SetSelectedGameObject(cards[2].gameObject);
        Frame.Step();
        Assert.True(Rim(cards[2]).enabled);
        Assert.False(Rim(cards[0]).enabled);
    }

    [Fact]
    public void Hovering_a_card_clears_a_stale_selection_on_another_card()
    {
        cards = OpenScreen();
        // The first card starts selected; pointer entry on another card clears that at once,
        // without waiting a frame.
        Assert.Equal(cards[0].gameObject, Selected);

        Events.PointerEnter(cards[1].gameObject);

        Assert.Null(Selected);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Gamepad_focus_comes_back_after_restore_unless_the_screen_was_initialised(bool initialised)
    {
        cards = OpenScreen();
        GamepadManager.Instance.gamepadInUse = true;
        // Card 1 is registered to be selected, then the overlay is minimised and the selection
        // cleared, so only restoring can bring card 1 back.
        GamepadManager.Instance.SetGameObjectToSelect(cards[1].gameObject, true);
        OverlayManager.Instance.Minimize();
        Events.SetSelectedGameObject(null);
        if (initialised)
        {
            // Re-initialising with the same callback and the same items still counts as a new
            // screen, so restoring must not bring back the old focus.
            Screen.Init(Traverse.Create(Screen).Field<Action<int, ResourceAmount[]>>("m_Callback").Value, "again");
            foreach (UICardItem card in cards) Screen.AddItem(Id(card));
        }
        Frame.Step();
        Assert.Null(Selected);

        OverlayManager.Instance.Restore();
        Frame.Step();

        Assert.Equal(initialised ? null : cards[1].gameObject, Selected);
    }

    [Fact]
    public void Keyword_panel_is_lifted_clear_of_the_cards_when_it_fits_else_the_grid_is_padded()
    {
        cards = OpenScreen();
        var panel = (RectTransform)cards[1].transform.Find("Keywords");

        // The lifted height is the rest height 20 plus 82, half the 164 card height, plus 4, less
        // 20.
        cards[1].DisplayKeywords();
        Frame.Step();
        Assert.Equal(20 + 82 + 4 - 20, panel.anchoredPosition.y);
        cards[1].HideKeywords();
        Assert.Equal(20, panel.anchoredPosition.y);

        // A child placed 400 up makes the panel too tall to lift, so it stays at 20 and the grid's
        // right padding grows instead, settling after two frames; a new Init clears that padding.
        var tall = (RectTransform)new GameObject("Line", typeof(RectTransform)).transform;
        tall.SetParent(panel, false);
        tall.sizeDelta = new Vector2(140, 20);
        tall.anchoredPosition = new Vector2(0, 400);
        cards[1].DisplayKeywords();
        Frame.Step(2);
        Assert.Equal(20, panel.anchoredPosition.y);
        Assert.Equal(2 * (75 + 4 + 70), Grid.padding.right);

        Screen.Init(null, "");
        Assert.Equal(0, Grid.padding.right);
    }

    [Fact]
    public void Header_shows_the_portrait_left_of_its_label_once_the_first_card_can_be_clicked()
    {
        // The portrait only appears a frame after opening, once the first card is clickable and
        // selected.
        Start();
        Day(16);
        cards = Open();
        Transform header = Screen.transform.Find("HeaderContainer/Header");
        Assert.Null(header.Find("Daily Caravan Portrait"));

        Frame.Step();
        var portrait = (RectTransform)header.Find("Daily Caravan Portrait");
        Assert.True(portrait.gameObject.activeSelf);
        Assert.Equal("EmadiVoyager", portrait.GetComponent<Image>().sprite.name);
        // labelLeft counts 5 units left per character of the header text; the portrait must be 16
        // wide and end 4 left of that, corners 0 and 2 being its bottom-left and top-right.
        float labelLeft = -5f * header.GetComponent<TMPro.TextMeshProUGUI>().text.Length;
        var corners = new Vector3[4];
        portrait.GetWorldCorners(corners);
        Assert.Equal((labelLeft - 4 - 16, labelLeft - 4), (corners[0].x, corners[2].x));
        Assert.Equal((284f, 316f), (corners[0].y, corners[2].y));
        Assert.Equal(cards[0].gameObject, Selected);

        Screen.Init(null, "");
        Assert.False(portrait.gameObject.activeSelf);
    }

    [Fact]
    public void Rim_Map_keeps_border_pixels_and_stretches_the_middle()
    {
        // Map is static and reached by reflection; the arguments 75, 10 and 1 stay fixed across
        // these cases.
        float Map(float coordinate, float size, float low, float high) => (float)AccessTools.Method(typeof(CaravanCardRim), "Map")
            .Invoke(null, new object[] { coordinate, 75f, 10f, size, low, high, 1f });
        Assert.Equal(28f, Map(9, 150, 0, 0));
        Assert.Equal(85f, Map(37.5f, 150, 10, 10));
        Assert.Equal(16f, Map(6, 150, 10, 10));
        Assert.Equal(155f, Map(70, 150, 10, 10));
        // The same coordinate 6 maps to 16 on a size of 150 but to 13 on a size of 10.
        Assert.Equal(13f, Map(6, 10, 10, 10));
    }

    [Fact]
    public void CaravanCardSpacing_pads_once_by_twice_the_distance_until_reset()
    {
        var grid = new GameObject("Grid", typeof(RectTransform), typeof(GridLayoutGroup)).GetComponent<GridLayoutGroup>();
        var spacing = grid.gameObject.AddComponent<CaravanCardSpacing>();
        // The first call pads by twice 10.2, rounded up to 21, and the second call is ignored;
        // after ResetSpacing a zero distance leaves zero padding, which must still read zero once
        // the grid is deactivated.
        spacing.MakeRoom(grid, 10.2f);
        spacing.MakeRoom(grid, 40f);
        Assert.Equal(21, grid.padding.right);
        spacing.ResetSpacing();
        spacing.MakeRoom(grid, 0);
        Assert.Equal(0, grid.padding.right);
        spacing.MakeRoom(grid, 1f);
        grid.gameObject.SetActive(false);
        Assert.Equal(0, grid.padding.right);
    }
}
