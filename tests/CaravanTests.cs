/*
 * Drives the caravan plugin through the host's frame loop and save system and checks what players
 * would see. Each test starts the plugin, sometimes with a config text or an offer pool, advances
 * the calendar with Day, opens the caravan screen, and steps frames so that deferred work can run.
 * Results are read back from the world's guest, the plugin's visit record, the screen's header and
 * cards, the dropped drag items and the faith total. Save and LoadFrom replay the same day, so
 * tests can check what happens after loading a save.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using Xunit;

namespace DailyCaravan.Tests;

/// <summary>Jobs 2 to 9 through the plugin as the host loads it.</summary>
public class CaravanTests : PluginTest
{
    /// <summary>
    /// FirstDay lies beyond every day these tests reach, so any caravan that shows up must come
    /// from a native trigger or a booking rather than the daily schedule.
    /// </summary>
    const string NoDaily = "[Schedule]\nFirstDay = 99\n";
    /// <summary>
    /// The header shows the visiting kingdom's race name, which the tests parse back into Races to
    /// compare with Visit.VisitingKingdom.
    /// </summary>
    static string Kingdom => Screen.transform.Find("HeaderContainer/Header").GetComponent<TextMeshProUGUI>().text;
    /// <summary>
    /// Writes the current game state into the test's Config folder and returns the file path, so
    /// that LoadFrom can reload exactly this state.
    /// </summary>
    string Save(string name)
    {
        string path = Path.Combine(Config, name + ".json");
        GameDataManager.Instance.SaveTo(path);
        return path;
    }

    [Fact]
    public void Daily_caravan_comes_from_FirstDay_once_a_day_never_from_home()
    {
        Start();
        RaceManager.Instance.race = Races.Elf;

        // Day 15 must bring no caravan and days 16 to 18 each bring one, so the default first day
        // is 16; the kingdom depends on the day and the home race and is never the home race
        // itself.
        Assert.False(Day(15));
        foreach (int day in new[] { 16, 17, 18 })
        {
            Assert.True(Day(day));
            Open();
            Assert.Equal(Visit.VisitingKingdom(7, day, (int)Races.Elf), (int)Enum.Parse<Races>(Kingdom));
            Assert.NotEqual("Elf", Kingdom);
            Caravan.Cancel();
            Frame.Step(2);
            Assert.Null(WorldManager.Instance.GetGuest());
        }
    }

    [Fact]
    public void Launch_waits_while_an_overlay_is_open()
    {
        Start();
        OverlayManager.Instance.Open(Screen);

        // With an overlay open the launch is held back; closing it and stepping a single frame is
        // enough to bring the caravan in as guest.
        Assert.False(Day(16));
        OverlayManager.Instance.Close();
        Frame.Step();
        Assert.Equal(Caravan, WorldManager.Instance.GetGuest());
    }

    [Theory]
    [InlineData("TriggerCaravan")]
    [InlineData("TriggerManually(race)")]
    [InlineData("TriggerManually()")]
    public void Native_triggers_become_invitations_that_fix_the_kingdom(string trigger)
    {
        Start(NoDaily);
        Assert.False(Day(16));
        // The kingdom field is set to Orc beforehand, so every trigger form, including the
        // parameterless one, must end up with Orc shown in the header.
        Traverse.Create(Caravan).Field("m_Kingdom").SetValue(Races.Orc);

        if (trigger == "TriggerCaravan") WorldManager.Instance.TriggerCaravan(Races.Orc);
        else if (trigger == "TriggerManually()") Caravan.TriggerManually();
        else Caravan.TriggerManually(Races.Orc);

        Assert.Null(WorldManager.Instance.GetGuest());
        Assert.Equal(VisitOrigin.Invitation, Record.origin);
        Frame.Step();
        Assert.True(Plugin.Owns(Caravan));
        Open();
        Assert.Equal("Orc", Kingdom);
    }

    [Fact]
    public void Booked_caravan_of_a_loaded_save_comes_as_the_plugins_visit()
    {
        Start(NoDaily);
        Day(16);
        Caravan.bookedDay = 16;
        string save = Save("booked");

        GameDataManager.Instance.LoadFrom(save);
        Assert.Null(WorldManager.Instance.GetGuest());
        Frame.Step();

        Assert.True(Plugin.Owns(Caravan));
        Assert.Equal(VisitOrigin.Booking, Plugin.Visit.origin);
    }

    [Fact]
    public void Draw_offers_only_resolvable_distinct_ids_up_to_ChoicesPerOffer()
    {
        Start("[Offers]\nChoicesPerOffer = 2\n", pool: new[] { "a", "a", "ghost", "b", "c", "d", "d" });
        // Twenty rerolls make it unlikely that a lucky draw hides a duplicate or the unresolvable
        // "ghost" id; each draw must hold exactly two distinct, resolvable ids.
        for (int draw = 0; draw < 20; draw++)
        {
            Caravan.Reroll();
            var chosen = Traverse.Create(Caravan).Field<System.Collections.Generic.List<string>>("m_Chosen").Value;
            Assert.Equal(2, chosen.Distinct().Count(id => id != "ghost"));
            Assert.Equal(2, chosen.Count);
        }
    }

    [Fact]
    public void Draw_from_a_pool_of_two_distinct_ids_ends_with_two_cards()
    {
        Start(pool: new[] { "a", "ghost", "b", "a" });
        Assert.True(Day(16));

        // The pool holds only two distinct resolvable ids, so a draw that keeps looking for a
        // third one would hang; the five-second wait turns that hang into a failure.
        Assert.True(Task.Run(Open).Wait(5000), "the draw did not end");
        Assert.Equal(2, Screen.GetComponentsInChildren<UICardItem>().Length);
    }

    [Fact]
    public void Choosing_a_card_records_it_blocks_more_choices_and_the_screen()
    {
        UICardItem[] cards = OpenScreen();
        string id = Id(cards[1]);

        cards[1].Select();
        cards[2].Select();

        // Only the first selection spawns an item, and opening again must not bring the overlay
        // back.
        Assert.Equal(new[] { id }, DragItems);
        Assert.Equal(id, Record.selected);
        Assert.False(Record.providerGrant);
        Open();
        Assert.False(OverlayManager.Instance.IsOpen());
    }

    [Fact]
    public void Leaving_before_choosing_declines_the_visit()
    {
        Start();
        Day(16);
        Open();
        Caravan.Cancel();

        Assert.True(Record.declined);
        Assert.Null(Record.selected);
    }

    [Fact]
    public void Faith_reward_comes_once_for_the_plugins_caravan_and_as_before_for_others()
    {
        Start(NoDaily);
        Day(16);
        Open();
        // The screen is opened twice, so a reward paid on each opening would make faith exceed 10.
        Open();
        Assert.Equal(10, Faith);

        OverlayManager.Instance.Close();
        Caravan.TriggerManually(Races.Orc);
        Frame.Step();
        Open();
        Open();
        Assert.Equal(15, Faith);
        Assert.Equal(5, Record.bonus.amount);
    }

    [Fact]
    public void Lost_faith_reward_is_delivered_by_Update_when_idle()
    {
        Start();
        Day(16);
        Open();
        Caravan.Cancel();
        // The pending bonus is replaced with 7; while the overlay is open, Update must hold it
        // back, and after the overlay closes faith goes from 5 to 12.
        Plugin.Visit.bonus = new FaithBonus { amount = 7, resource = (int)ResourceType.Faith };
        OverlayManager.Instance.Open(Screen);
        Frame.Step();
        Assert.Equal(5, Faith);

        OverlayManager.Instance.Close();
        Frame.Step(2);
        Assert.Equal(12, Faith);
    }

    [Fact]
    public void Save_after_the_choice_replays_no_screen_and_no_second_item()
    {
        UICardItem[] cards = OpenScreen();
        cards[0].Select();
        string save = Save("chosen");

        GameDataManager.Instance.LoadFrom(save);
        Frame.Step(2);

        Assert.Null(WorldManager.Instance.GetGuest());
        Assert.Single(DragItems);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Save_before_the_choice_gives_the_item_back_once_unless_granting_is_hooked(bool hooked)
    {
        Start();
        Day(16);
        string save = Save("before");
        GameDataManager.Instance.LoadFrom(save);
        Frame.Step();
        UICardItem[] cards = Open();
        string kingdom = Kingdom;
        Frame.Step();
        cards[0].Select();
        string id = DragItems.Single();
        // UnpatchAll is limited to this id, so the plugin's own patches stay in place for later
        // tests.
        var foreign = new Harmony("another.mod");
        if (hooked) foreign.Patch(AccessTools.Method(typeof(ItemManager), "SpawnDragItem"), postfix: new HarmonyMethod(typeof(CaravanTests), nameof(Hook)));

        GameDataManager.Instance.LoadFrom(save);
        Frame.Step(2);
        foreign.UnpatchAll("another.mod");

        // Race 0 is the home race here, because these tests never set RaceManager's race.
        Assert.Equal(Visit.VisitingKingdom(7, 16, 0), (int)Enum.Parse<Races>(kingdom));
        // Without a foreign hook, the second load hands back the item chosen before; with a hook
        // on SpawnDragItem, no item is given and the caravan stays as guest instead.
        Assert.Equal(hooked ? new string[0] : new[] { id }, DragItems);
        Assert.Equal(hooked, WorldManager.Instance.GetGuest() == Caravan);
    }
    static void Hook() { }

    [Fact]
    public void Declined_day_stays_declined_after_loading_and_legacy_records_are_read()
    {
        Start();
        Day(16);
        Open();
        Caravan.Cancel();
        GameDataManager.Instance.LoadFrom(Save("declined"));
        Frame.Step(2);
        Assert.Null(WorldManager.Instance.GetGuest());
        Assert.True(Plugin.Visit.declined);

        var paths = new RecordPaths(Config, 0, Helper.GenerateHash("run"), 17);
        Directory.CreateDirectory(Path.GetDirectoryName(paths.Legacy("new")));
        File.WriteAllText(paths.Legacy("new"), "{\"kingdom\":3,\"declined\":true}");
        // The legacy file marks day 17 as declined; clearing dawnHash makes Day(17) read the
        // records again, so the caravan must stay away.
        Traverse.Create(Plugin).Field("dawnHash").SetValue(null);
        Assert.False(Day(17));
        Assert.True(Plugin.Visit.declined);
    }

    [Fact]
    public void Provider_grant_is_recorded_once_and_refused_otherwise()
    {
        Start();
        Day(16);
        UICardItem[] cards = Open();
        // A grant is refused right after opening, before a frame has passed, and also for a card
        // from another merchant and when the callback reports failure.
        Assert.False(DailyCaravanPlugin.TryGrantProviderReward(cards[0], () => true));
        Frame.Step();
        var other = new GameObject("Other", typeof(RectTransform), typeof(UIOverlayMerchant)).GetComponent<UIOverlayMerchant>();
        other.Init((index, cost) => { }, "Other");
        Assert.False(DailyCaravanPlugin.TryGrantProviderReward(other.AddItem("a").GetComponent<UICardItem>(), () => true));
        Assert.False(DailyCaravanPlugin.TryGrantProviderReward(cards[0], () => false));

        int grants = 0;
        Assert.True(DailyCaravanPlugin.TryGrantProviderReward(cards[1], () => ++grants > 0));
        Assert.False(DailyCaravanPlugin.TryGrantProviderReward(cards[2], () => ++grants > 0));

        // The refused second card never calls the callback, so the counter stays at 1 and the
        // first card stays the recorded choice.
        Assert.Equal(1, grants);
        Assert.Equal(Id(cards[1]), Record.selected);
        Assert.True(Record.providerGrant);
    }
}
