/*
 * Holds the state of each caravan visit and the rules around it: whether a day adds a visit, which
 * kingdom visits, how a reward choice is recorded, and whether a faith bonus must be spawned
 * again. Visit reaches Finished through a grant or a drop, and FaithBonus uses an unsaved flag to
 * spawn once per session.
 */
using System;
using HarmonyLib;
using Object = UnityEngine.Object;
using SuperFantasyKingdom;
using UnityEngine;

namespace DailyCaravan
{
    enum ArrivalAction { Wait, Complete, RestoreItem, StartVisit }

    [Serializable]
    public sealed class FaithBonus
    {
        public int amount;
        public int resource;
        public float x, y, z;
        public bool onScreen;
        public bool inSave;
        /// <summary>
        /// Not serialized, so it resets on load, and inSave alone then decides whether a restore is
        /// needed.
        /// </summary>
        [NonSerialized] bool delivered;

        internal bool Present { get { return inSave || delivered; } }
        internal bool NeedsRestore { get { return amount > 0 && !Present; } }
        /// <summary>
        /// Sets delivered before spawn so a nested Deliver returns false, and clears it if spawn
        /// throws so a later call can retry.
        /// </summary>
        internal bool Deliver(Action<FaithBonus> spawn)
        {
            if (!NeedsRestore) return false;
            delivered = true;
            try { spawn(this); }
            catch { delivered = false; throw; }
            return true;
        }
    }

    public enum VisitOrigin { Unknown, Daily, Booking, Invitation }

    [Serializable]
    public sealed class Visit
    {
        public int kingdom = -1;
        public string[] items;
        // Whether selection already paid through the provider's native item hook.
        public bool providerGrant;
        public string selected;
        public bool declined;
        public bool rewardInSave;
        public VisitOrigin origin;
        public FaithBonus bonus;
        /// <summary>
        /// Set only while grant runs, so a nested GrantProviderReward or RecordDrops is refused.
        /// </summary>
        bool granting;

        public bool Finished { get { return declined || !string.IsNullOrEmpty(selected); } }
        internal bool CanSelect { get { return !Finished && !granting; } }
        internal bool ResumeWithoutBooking { get { return Finished || rewardInSave || origin == VisitOrigin.Invitation; } }
        internal bool GrantProviderReward(string card, Func<bool> grant)
        {
            if (!CanSelect || string.IsNullOrEmpty(card) || grant == null) return false;
            granting = true;
            try
            {
                if (!grant()) return false;
                selected = card;
                providerGrant = true;
                return true;
            }
            finally { granting = false; }
        }

        internal bool RecordDrops(string card, int added, string singleDrop, bool grantHook)
        {
            if (!CanSelect || added <= 0) return false;
            // Example: for card x with one drop of x and no hook, providerGrant is false; three
            // drops record x with providerGrant true.
            selected = added == 1 ? singleDrop : card;
            providerGrant = grantHook || added != 1 || selected != card;
            return true;
        }

        internal static bool AddsVisit(int day, int firstDay, bool gateOpen,
                                       bool caravansUnlocked, bool challenge)
        {
            // The result is true only with no challenge, the gate open, caravans unlocked and day
            // at or past firstDay.
            return !challenge & gateOpen & caravansUnlocked
                && !(day < firstDay);
        }

        internal static int VisitingKingdom(int seed, int day, int home)
        {
            // Next(8) gives 0..7. For a home in 0..8, values at or above home shift up by one, so
            // home 3 maps 3..7 to 4..8.
            int i = new System.Random(seed * 397 ^ day).Next(8);
            if (i < home || home < 0 || home >= 9) return i;
            return i + 1;
        }
    }
}
