/*
 * Exercises the plugin's pure rule types without loading the game: the visit schedule, the seeded
 * choice of kingdom, the Arrival hand-off, one-shot Faith delivery, reward recording, offer pool
 * filtering and record file naming. Each test builds its own objects, so none share state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace DailyCaravan.Tests;

/// <summary>The plain rules that the caravan jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void AddsVisit_needs_every_condition_and_keeps_the_interval_from_FirstDay()
    {
        // Of days 14 to 19, with first day 16 and interval 2, only 16 and 18 qualify; each later
        // call turns off one condition on day 16 and must fail.
        Assert.Equal(new[] { 16, 18 }, Enumerable.Range(14, 6).Where(day => Visit.AddsVisit(day, 16, true, true, false, 2)));
        Assert.False(Visit.AddsVisit(16, 16, true, true, false, 1, supplementalEnabled: false));
        Assert.False(Visit.AddsVisit(16, 16, true, true, challenge: true));
        Assert.False(Visit.AddsVisit(16, 16, gateAllowed: false, true, false));
        Assert.False(Visit.AddsVisit(16, 16, true, caravansUnlocked: false, false));
    }

    [Fact]
    public void VisitingKingdom_is_fixed_for_seed_and_day_and_skips_home()
    {
        // For seed 5, every home from 0 to 8 and days 1 to 39, the pick repeats, lies in 0 to 8
        // and skips the home; with no home, -1, it stays in 0 to 7.
        for (int home = 0; home < 9; home++)
            for (int day = 1; day < 40; day++)
            {
                int kingdom = Visit.VisitingKingdom(5, day, home);
                Assert.NotEqual(home, kingdom);
                Assert.InRange(kingdom, 0, 8);
                Assert.Equal(kingdom, Visit.VisitingKingdom(5, day, home));
            }
        Assert.InRange(Visit.VisitingKingdom(5, 3, -1), 0, 7);
    }

    [Fact]
    public void Arrival_dispatches_once_and_an_invitation_replaces_a_scheduled_kingdom()
    {
        var visit = new Visit();
        var arrival = new Arrival();
        // A booking does not replace the daily kingdom 2, but an invitation replaces it with 6 and
        // sets its origin; a later daily request with a null kingdom changes nothing.
        arrival.Request(visit, 2, VisitOrigin.Daily);
        arrival.Request(visit, 4, VisitOrigin.Booking);
        Assert.Equal(2, visit.kingdom);
        arrival.Request(visit, 6, VisitOrigin.Invitation);
        arrival.Request(visit, null, VisitOrigin.Daily);
        Assert.Equal((6, VisitOrigin.Invitation), (visit.kingdom, visit.origin));

        // Take waits while busy; once it has started the visit, later requests leave nothing
        // pending.
        Assert.Equal(ArrivalAction.Wait, arrival.Take(visit, busy: true));
        Assert.Equal(ArrivalAction.StartVisit, arrival.Take(visit, busy: false));
        arrival.Request(visit, 1, VisitOrigin.Invitation);
        Assert.False(arrival.Pending);
    }

    [Fact]
    public void Arrival_of_a_finished_visit_completes_or_restores_its_item()
    {
        // An invitation on an already finished visit leaves its kingdom at -1; Take then says how
        // to settle the old visit.
        ArrivalAction Take(Visit visit)
        {
            var arrival = new Arrival();
            arrival.Request(visit, 3, VisitOrigin.Invitation);
            Assert.Equal(-1, visit.kingdom);
            return arrival.Take(visit, false);
        }
        Assert.Equal(ArrivalAction.Complete, Take(new Visit { declined = true }));
        Assert.Equal(ArrivalAction.Complete, Take(new Visit { selected = "a", rewardInSave = true }));
        Assert.Equal(ArrivalAction.RestoreItem, Take(new Visit { selected = "a" }));
    }

    [Fact]
    public void FaithBonus_delivers_once_stays_pending_when_spawn_throws_and_skips_a_saved_reward()
    {
        var bonus = new FaithBonus { amount = 3 };
        // A throwing spawn lets the exception out and keeps the bonus pending. The next Deliver
        // spawns 3 and the nested call inside it returns false without spawning, so the total
        // stays 3, not 104; a second delivery, a bonus already in the save and a zero amount all
        // return false.
        Assert.Throws<InvalidOperationException>(() => bonus.Deliver(_ => throw new InvalidOperationException()));
        Assert.True(bonus.NeedsRestore);
        int spawned = 0;
        Assert.True(bonus.Deliver(b => spawned += b.amount + (b.Deliver(_ => spawned += 100) ? 1 : 0)));
        Assert.False(bonus.Deliver(b => spawned += b.amount));
        Assert.Equal(3, spawned);
        Assert.False(new FaithBonus { amount = 3, inSave = true }.Deliver(_ => spawned++));
        Assert.False(new FaithBonus().Deliver(_ => spawned++));
        Assert.Equal(3, spawned);
    }

    [Fact]
    public void RecordDrops_records_one_drop_by_id_and_several_by_card_never_twice()
    {
        var visit = new Visit();
        // Zero drops record nothing; one drop matching the card id is a plain selection, and a
        // second record returns false and keeps x.
        Assert.False(visit.RecordDrops("x", 0, null, false));
        Assert.True(visit.RecordDrops("x", 1, "x", false));
        Assert.Equal(("x", false), (visit.selected, visit.providerGrant));
        Assert.False(visit.RecordDrops("y", 1, "y", false));

        visit = new Visit();
        // Several drops, a differing card id, whose id z then becomes the selection, or a true
        // last argument each mark a provider grant.
        visit.RecordDrops("x", 2, null, false);
        Assert.Equal(("x", true), (visit.selected, visit.providerGrant));
        visit = new Visit();
        visit.RecordDrops("x", 1, "z", false);
        Assert.Equal(("z", true), (visit.selected, visit.providerGrant));
        visit = new Visit();
        visit.RecordDrops("x", 1, "x", true);
        Assert.True(visit.providerGrant);
    }

    [Fact]
    public void GrantProviderReward_blocks_selection_during_the_grant_and_records_only_success()
    {
        var visit = new Visit();
        // A grant that returns false or throws records nothing, passing its result or exception
        // on, and an empty id is refused. RecordDrops must fail during the grant, which the lambda
        // checks; afterwards x stands as a provider grant and a further grant returns false.
        Assert.False(visit.GrantProviderReward("x", () => false));
        Assert.Throws<InvalidOperationException>(() => visit.GrantProviderReward("x", () => throw new InvalidOperationException()));
        Assert.False(visit.GrantProviderReward("", () => true));
        Assert.True(visit.GrantProviderReward("x", () => !visit.RecordDrops("y", 1, "y", false)));
        Assert.Equal(("x", true), (visit.selected, visit.providerGrant));
        Assert.False(visit.GrantProviderReward("z", () => true));
    }

    [Fact]
    public void OfferPool_keeps_resolvable_repeats_counts_distinct_and_clamps_the_choice()
    {
        var asked = new List<string>();
        // The resolver is asked once per distinct non-empty id, in first-seen order; both copies
        // of the resolvable a stay, and distinct counts only a. A null pool gives an empty list
        // and zero.
        List<string> kept = OfferPool.Registered(new List<string> { "a", "b", "a", "", null, "b" },
            id => { asked.Add(id); return id == "a"; }, out int distinct);
        Assert.Equal(new[] { "a", "a" }, kept);
        Assert.Equal(new[] { "a", "b" }, asked);
        Assert.Equal(1, distinct);
        Assert.Empty(OfferPool.Registered(null, _ => true, out distinct));
        Assert.Equal(0, distinct);
        // Both results equal the smallest of the three arguments.
        Assert.Equal(2, OfferPool.ChoiceCount(3, 2, 3));
        Assert.Equal(1, OfferPool.ChoiceCount(3, 5, 1));
    }

    [Fact]
    public void RecordPaths_name_each_checkpoint_by_hash_in_one_folder_and_keep_the_legacy_layout()
    {
        // Names are 64 upper-case hex digits in one folder, equal for equal inputs and different
        // when the name or the day changes; Legacy nests the folders 2, run and 16.
        var paths = new RecordPaths("cfg", 2, "run", 16);
        string record = paths.For("new");
        Assert.Equal(Path.Combine("cfg", "DailyCaravan"), Path.GetDirectoryName(record));
        Assert.Matches("^[0-9A-F]{64}\\.json$", Path.GetFileName(record));
        Assert.Equal(record, new RecordPaths("cfg", 2, "run", 16).For("new"));
        Assert.NotEqual(record, paths.For("other"));
        Assert.NotEqual(record, new RecordPaths("cfg", 2, "run", 17).For("new"));
        Assert.Equal(Path.Combine("cfg", "DailyCaravan", "2", "run", "16", "new.json"), paths.Legacy("new"));
    }
}
