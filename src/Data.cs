/*
 * Holds the plain rules behind the caravan. They filter an item pool to resolvable ids, name the
 * record files, and keep the per-visit and bonus state that is serialized to those files. Visit
 * decides when an offer is finished and blocks selection while a grant call is running. FaithBonus
 * delivers its reward at most once per session and skips delivery when the reward is already in
 * the save. The static helpers decide which days add a visit and which kingdom comes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DailyCaravan
{
    // Offer drawing: intersect with resolvable static items + duplicate-free pool.
    internal static class OfferPool
    {
        // How many buttons the screen may show for one offer. Repeats are
        // allowed in the pool (they are weight), but buttons show distinct
        // ids only.
        internal static int ChoiceCount(int requested, int distinct, int configured)
            => Math.Min(requested, Math.Min(distinct, configured));

        /// <summary>
        /// Keeps the pool's order and repeats for every id the resolver accepts, and counts each
        /// accepted id only once. For example, [a, b, a, ""] with b unresolvable gives [a, a] and
        /// distinct 1. A null pool gives an empty list and 0.
        /// </summary>
        internal static List<string> Registered(List<string> pool, Func<string, bool> resolves,
            out int distinct)
        {
            var result = new List<string>();
            var resolveCache = new Dictionary<string, bool>(StringComparer.Ordinal);
            distinct = 0;
            if (pool == null) return result;
            foreach (var id in pool)
            {
                if (string.IsNullOrEmpty(id)) continue;
                if (!resolveCache.TryGetValue(id, out var ok))
                {
                    resolveCache.Add(id, ok = resolves(id));   // call the game resolver only once per id
                    if (ok) distinct++;
                }
                if (ok) result.Add(id);
            }
            return result;
        }
    }

    // ── Save paths: one record per profile + run + day + checkpoint ──
    internal sealed class RecordPaths
    {
        readonly string directory;
        readonly string profile, runHash, day;

        internal RecordPaths(string config, int profile, string runHash, int day)
        {
            directory = Path.Combine(config, "DailyCaravan");
            // The invariant culture keeps the digits, and so the paths, the same under any locale.
            this.profile = profile.ToString(CultureInfo.InvariantCulture);
            this.runHash = runHash;
            this.day = day.ToString(CultureInfo.InvariantCulture);
        }

        internal string For(string checkpoint)
        {
            // The name is the SHA-256 of "profile|runHash|day|checkpoint" in UTF-8, written as 64
            // uppercase hex digits. Any checkpoint text therefore gives a fixed-length name in one
            // flat directory.
            using (var sha = SHA256.Create())
            {
                var raw = Encoding.UTF8.GetBytes(string.Join("|", new[] { profile, runHash, day, checkpoint }));
                var name = BitConverter.ToString(sha.ComputeHash(raw)).Replace("-", "");
                return Path.Combine(directory, name + ".json");
            }
        }

        /// Readable profile/run/day/name.json layout.
        internal string Legacy(string checkpoint)
            => Path.Combine(directory, profile, runHash, day, checkpoint + ".json");
    }

    // ── Bonus reward attached to a visit ──
    [Serializable]
    public sealed class FaithBonus
    {
        public int amount, resource;
        public float x, y, z;
        public bool onScreen;
        /// true once the amount is inside the game save. Default false fits files from before this field.
        public bool inSave;
        [NonSerialized] bool delivered;   // resident = reward present (false on restart)

        /// The reward exists — resident or already in the save.
        internal bool Present => inSave || delivered;
        /// <summary>
        /// An amount of zero or less never needs restoring.
        /// </summary>
        internal bool NeedsRestore => amount > 0 && !Present;

        /// Deliver exactly once; if spawn throws, the reward stays pending.
        internal bool Deliver(Action<FaithBonus> spawn)
        {
            if (!NeedsRestore) return false;
            // The flag is set before spawn runs, so a Deliver call made from inside spawn returns
            // false. If spawn throws, the flag is cleared and the exception rethrown, which leaves
            // the reward pending.
            delivered = true;
            try { spawn(this); }
            catch { delivered = false; throw; }
            return true;
        }
    }

    // ── Visit state ──
    [Serializable]
    public sealed class Visit
    {
        public int kingdom = -1;
        public string[] items;              // offer order — persisted as written
        public bool providerGrant;
        public string selected;             // chosen card id | null
        public bool declined;               // left with nothing
        public bool rewardInSave;           // granted reward already saved — never grant twice
        public VisitOrigin origin;
        public FaithBonus bonus;

        [NonSerialized] bool granting;      // inside the grant call: selecting does not apply yet

        public bool Finished => declined || !string.IsNullOrEmpty(selected);
        internal bool CanSelect => !Finished && !granting;
        internal bool ResumeWithoutBooking => Finished || rewardInSave || origin == VisitOrigin.Invitation;

        internal bool GrantProviderReward(string card, Func<bool> grant)
        {
            if (!CanSelect || string.IsNullOrEmpty(card) || grant == null) return false;
            // While grant runs, CanSelect is false, so a RecordDrops call made from inside the
            // grant is refused. The finally block clears the flag even if grant throws, and the
            // card is recorded only when grant returns true.
            granting = true;
            try { if (!grant()) return false; selected = card; providerGrant = true; return true; }
            finally { granting = false; }
        }

        /// Never overwrites a recorded card.
        internal bool RecordDrops(string card, int added, string singleDrop, bool grantHook)
        {
            if (!CanSelect || added <= 0) return false;
            // One drop records the dropped id and several drops record the offered card. For
            // example, card x with one drop x and no hook gives selected x and providerGrant
            // false.
            selected = added == 1 ? singleDrop : card;
            providerGrant = grantHook || added != 1 || selected != card;
            return true;
        }

        /// <summary>
        /// For example, firstDay 3 with an interval of 2 gives days 3, 5 and 7, and never a day
        /// before 3.
        /// </summary>
        internal static bool AddsVisit(int day, int firstDay, bool gateAllowed,
            bool caravansUnlocked, bool challenge, int intervalDays = 1,
            bool supplementalEnabled = true)
            => supplementalEnabled && !challenge && gateAllowed && caravansUnlocked &&
               day >= firstDay && ((day - firstDay) % intervalDays) == 0;

        /// Picks one of the eight kingdoms other than home, fixed for a seed and day.
        internal static int VisitingKingdom(int seed, int day, int home)
        {
            // Multiplication binds tighter than xor, so the seed is (seed * 397) ^ day. Next(8)
            // returns 0 to 7.
            int offset = new System.Random(seed * 397 ^ day).Next(8);
            if (offset < home || home < 0 || home >= 9) return offset;
            // Offsets at or above home move up by one to skip it. With home 3, offsets 0 to 2 stay
            // and 3 to 7 become 4 to 8. A home outside 0 to 8 leaves the offset unchanged.
            return offset + 1;   // nine worlds: every one but home
        }
    }

    internal enum ArrivalAction { Wait, Complete, RestoreItem, StartVisit }

    public enum VisitOrigin
    {
        Unknown,     // a save made before origins existed
        Daily,
        Booking,
        Invitation,
    }

}
