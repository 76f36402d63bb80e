/*
 * Adds supplemental caravan visits and keeps one record per profile, run and day, so a reopened or
 * reloaded visit restores its kingdom, choice and reward instead of drawing again. Harmony patches
 * send every native caravan trigger (a booked CheckDay, TriggerCaravan and both TriggerManually
 * overloads) into Request, which queues an Arrival. Update launches that arrival once nothing on
 * screen blocks it, and sets Launching so that one call gets past the patches. The save postfix
 * writes a snapshot of the live Visit under a hash of the saved data, and the load prefix resets
 * state and keeps the hash that EnterDay later uses to find that snapshot. Card selection and
 * provider grants record the reward, and a coroutine adds a portrait to the merchant header once
 * the cards can be clicked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Spawner;
using SuperFantasyKingdom.UI;

namespace DailyCaravan
{
    [BepInPlugin("sfk.dailycaravan", "Daily Caravan", "0.1.7")]
    public sealed class DailyCaravanPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; the static patch classes reach all plugin state
        /// through it.
        /// </summary>
        internal static DailyCaravanPlugin Instance;

        internal int ChoicesPerOffer => choicesPerOffer.Value;

        private ConfigEntry<int> firstDay;
        private ConfigEntry<bool> allowBeforeGiantGate;
        private ConfigEntry<int> visitIntervalDays;
        private ConfigEntry<bool> enableSupplementalVisits;
        private ConfigEntry<int> choicesPerOffer;
        private Harmony patches;
        /// <summary>
        /// Replaced on every load and on every new day, so no arrival carries over between days or
        /// scenes.
        /// </summary>
        private Arrival arrival = new Arrival();
        private GameDataManager scene;
        private int day;
        /// <summary>
        /// Whether the granted item is currently in the world; Snapshot copies it into a save's
        /// record as rewardInSave.
        /// </summary>
        private bool rewardPresent;
        /// <summary>
        /// Null until the first load; EnterDay then keys records with "new", the same value
        /// Fingerprint gives for null data.
        /// </summary>
        private string dawnHash;
        private RecordPaths records;
        /// <summary>
        /// Null until EnterDay runs, so Persist before then writes nothing.
        /// </summary>
        private string recordPath;
        internal Visit Visit;
        internal Guest LastGuest;
        /// <summary>
        /// True only while Update triggers the caravan itself, letting the Invitation prefix run
        /// that one call natively.
        /// </summary>
        internal bool Launching { get; private set; }

        private void Awake()
        {
            string version = Application.version;
            // A version string that does not parse also gets the warning, not just a newer one.
            if (!Version.TryParse(version, out Version versionNumber) || versionNumber > new Version("0.8.071"))
            {
                Logger.LogWarning($"Super Fantasy Kingdom {version} is untested for this mod. Last tested on 0.8.071. If you encounter an issue while playing with this mod, report it at https://issues.example/daily-caravan");
            }
            Instance = this;
            firstDay = Config.Bind(
                "Schedule",
                "FirstDay",
                16,
                new ConfigDescription(
                    "Earliest ordinary kingdom day for supplemental caravans. Caravan progression still applies.",
                    new AcceptableValueRange<int>(1, 999)));
            allowBeforeGiantGate = Config.Bind(
                "Schedule",
                "AllowBeforeGiantGate",
                false,
                "Allow supplemental caravans before the giant gate opens. FirstDay and the game's caravan progression check still apply.");
            visitIntervalDays = Config.Bind(
                "Schedule",
                "VisitIntervalDays",
                1,
                new ConfigDescription(
                    "Days between supplemental visits, counted from FirstDay. Missed dates do not shift the schedule.",
                    new AcceptableValueRange<int>(1, 14)));
            enableSupplementalVisits = Config.Bind(
                "Schedule",
                "EnableSupplementalVisits",
                true,
                "Add supplemental caravans on eligible mornings. Native bookings, invitations and challenge dates still apply when false.");
            choicesPerOffer = Config.Bind(
                "Offers",
                "ChoicesPerOffer",
                3,
                new ConfigDescription(
                    "Maximum choices in a fresh native item draw. A visit grants one item. Other mods can supply their own offers.",
                    new AcceptableValueRange<int>(1, 3)));
            // The Harmony id must match the owner that HasForeignHooks excludes, or this mod would
            // count as a foreign hook on its own patches.
            patches = new Harmony("sfk.dailycaravan");
            // If patching or an event subscription throws, the patches already applied are removed
            // and the exception is rethrown, so no partial set stays active.
            try
            {
                patches.PatchAll(typeof(DailyCaravanPlugin).Assembly);
                DaytimeManager.OnMorningStart += Morning;
                OverlayManager.OnOverlayMinimize += CaravanOfferPresentation.OnMinimize;
                Logger.LogInfo($"{Info.Metadata.Name} {Info.Metadata.Version} ready.");
            }
            catch
            {
                patches.UnpatchAll(patches.Id);
                throw;
            }
        }

        private void OnDestroy()
        {
            // Static events keep their delegates, so they must be removed or they would call into
            // the destroyed plugin.
            DaytimeManager.OnMorningStart -= Morning;
            OverlayManager.OnOverlayMinimize -= CaravanOfferPresentation.OnMinimize;
            patches?.UnpatchAll(patches.Id);
            Instance = null;
        }

        /// <summary>
        /// Called from the load prefix. Clearing scene makes the next EnterDay fail its same-day
        /// check and read the record again.
        /// </summary>
        internal void BeginLoad(GameData data)
        {
            LastGuest = null;
            scene = null;
            Visit = null;
            recordPath = null;
            arrival = new Arrival();
            // The hash comes from the data the manager holds before Load runs.
            dawnHash = Fingerprint(data);
        }
        internal static string Fingerprint(GameData data) =>
            data == null ? "new" : Helper.GenerateHash(JsonUtility.ToJson(data));

        internal void RecordGrant(string card, int added, string singleDrop)
        {
            // Persists only when Visit.RecordDrops accepts the grant; whether other mods hook the
            // grant paths is passed along.
            if (!Visit.RecordDrops(card, added, singleDrop, CaravanPatches.HasGrantHooks())) return;
            rewardPresent = true;
            Persist();
        }

        // Entry for mods that show the native reward slots with their own art
        // or layout. The stock card's remove and inventory checks still run.
        public static bool TryGrantProviderReward(UICardItem card, Func<bool> grant)
        {
            // Returns false without granting when no plugin is loaded, the card is not a clickable
            // caravan card with an id, or the Visit refuses the grant.
            DailyCaravanPlugin loaded = Instance;
            if (loaded == null || !CaravanPatches.CanGrant(card, out string id)
                || !loaded.Visit.GrantProviderReward(id, grant)) return false;
            loaded.rewardPresent = true;
            loaded.Persist();
            return true;
        }

        internal void GrantFaithBonus(DroppedShardSpawner spawner, Vector3 position,
            int amount, ResourceType resource, bool onScreen)
        {
            if (amount <= 0) return;
            // An existing positive bonus is kept, so a later call delivers the stored amount and
            // position rather than the new ones.
            if (Visit.bonus == null || Visit.bonus.amount <= 0)
                Visit.bonus = new FaithBonus
                {
                    amount = amount,
                    resource = (int)resource,
                    x = position.x,
                    y = position.y,
                    z = position.z,
                    onScreen = onScreen
                };
            DeliverBonus(spawner);
        }

        private void DeliverBonus(DroppedShardSpawner spawner)
        {
            // Deliver is given the spawn call and decides whether to run it; the record is
            // rewritten only when it reports true.
            if (Visit.bonus.Deliver(b => spawner.Spawn(
                new Vector3(b.x, b.y, b.z), b.amount, (ResourceType)b.resource, b.onScreen)))
                Persist();
        }

        /// <summary>
        /// Returns false outside a run. On the same manager and day with a loaded Visit it returns
        /// true without re-reading the file.
        /// </summary>
        private bool EnterDay()
        {
            GameDataManager manager = GameDataManager.Instance;
            if (manager == null || DaytimeManager.Instance == null
                || string.IsNullOrEmpty(manager.GetRunID())) return false;
            int today = DaytimeManager.Instance.CurrentDay();
            if (manager == scene && day == today && Visit != null) return true;
            scene = manager;
            day = today;
            rewardPresent = false;
            arrival = new Arrival();
            // The record path depends on the config folder, the settings profile, a hash of the
            // run id and the day.
            records = new RecordPaths(Paths.ConfigPath,
                SettingsManager.Instance.GetProfile(),
                Helper.GenerateHash(manager.GetRunID()), day);
            string dawn = dawnHash ?? "new";
            recordPath = records.For(dawn);
            Visit = new Visit();
            try
            {
                // The current path is preferred; otherwise the legacy path for the same dawn hash
                // is tried.
                string old = File.Exists(recordPath) ? recordPath : records.Legacy(dawn);
                if (File.Exists(old))
                {
                    Visit cached = JsonUtility.FromJson<Visit>(File.ReadAllText(old));
                    // A negative kingdom means no kingdom was chosen yet (Update assigns one in
                    // that case), so such a record is ignored.
                    if (cached != null && cached.kingdom >= 0)
                    {
                        cached.items = null;
                        Visit = cached;
                        rewardPresent = cached.rewardInSave;
                        // The arrival is queued again with no invitation race and an unknown
                        // origin.
                        if (cached.ResumeWithoutBooking)
                            arrival.Request(Visit, null, VisitOrigin.Unknown);
                    }
                }
            }
            catch (Exception failure)
            {
                // On a read failure the fresh Visit stays, so the day starts with no restored
                // record.
                Logger.LogWarning($"Could not read caravan record: {failure.Message}");
            }
            return true;
        }

        // A race's own arrival supplies its kingdom; schedule and scenario arrivals
        // draw from the caravan types still open on this seed and day.
        internal bool Request(VisitOrigin origin, Races? invitation = null)
        {
            if (!EnterDay()) return false;
            // Only the first request of the day queues an arrival; later ones still return true.
            if (!arrival.Dispatched)
            {
                arrival.Request(Visit, (int?)invitation, origin);
                // Invitations are written at once; daily and booked requests wait for the launch
                // in Update to persist.
                if (origin == VisitOrigin.Invitation) Persist();
            }
            return true;
        }

        private void Morning(int today)
        {
            if (!EnterDay()) return;
            // Either the config option or the race's time-period event flag satisfies the giant
            // gate condition.
            if (Visit.AddsVisit(today,
                firstDay.Value,
                allowBeforeGiantGate.Value ||
                RaceDataManager.Instance.HasRaceEventFlag(RaceEvent.OnTimePeriodComplete),
                WorldManager.Instance.HasUnlockedCaravans(), MainManager.Instance.IsChallenge(),
                visitIntervalDays.Value, enableSupplementalVisits.Value))
                Request(VisitOrigin.Daily);
        }

        private void Update()
        {
            // Update does nothing unless an arrival is pending or a bonus needs restoring, and
            // only in the same running scene and day it entered.
            bool restore = Visit?.bonus?.NeedsRestore ?? false;
            if ((!arrival.Pending && !restore) || scene == null
                || scene != GameDataManager.Instance
                || GameManager.Instance == null
                || !GameManager.Instance.IsGameRunning()
                || GameManager.Instance.IsUnloading()
                || GameManager.Instance.IsGameOver()
                || day != DaytimeManager.Instance.CurrentDay()) return;
            WorldManager world = WorldManager.Instance;
            OverlayManager overlays = OverlayManager.Instance;
            // Any other guest, a previous guest still active, an open or minimized overlay, a
            // forced pause, a cutscene, dialogue or a non-interactable world blocks the launch.
            bool blocked = world == null || world.GetCaravan() == null
                || world.GetGuest() != null
                || (LastGuest != null && LastGuest.gameObject.activeInHierarchy)
                || overlays == null || overlays.IsOpen()
                || overlays.HasMinimizedOverlay() || GameManager.Instance.IsForcedPause()
                || GameCamera.Instance.IsCutscene()
                || DialogueManager.Instance.IsInDialogue()
                || UIManager.Instance == null
                || !UIManager.Instance.IsWorldInteractable();
            if (!blocked && restore) DeliverBonus(DroppedShardSpawner.Instance);
            // Blocked is passed on so Take can answer Wait while the screen is busy.
            ArrivalAction action = arrival.Take(Visit, blocked);
            if (action == ArrivalAction.Wait || action == ArrivalAction.Complete) return;
            // The chosen item is respawned only for a native grant with no foreign hooks whose
            // item still loads. rewardPresent becomes true only if exactly one drag item appeared,
            // and the caravan is not relaunched.
            if (action == ArrivalAction.RestoreItem)
            {
                if (!Visit.providerGrant && !CaravanPatches.HasGrantHooks()
                    && AddressablesManager.Instance.GetItem(Visit.selected) != null)
                {
                    List<DragItem> items = ItemManager.Instance.GetDragItems();
                    int before = items.Count;
                    ItemManager.Instance.SpawnDragItem(Visit.selected, new Vector2(0f, 3f), false);
                    rewardPresent = items.Count == before + 1;
                    return;
                }
                else
                {
                    // The native reward was already spent, the item unloaded,
                    // or another mod's reward has no stable identity.
                    Visit.selected = null;
                    Visit.providerGrant = false;
                }
            }
            // The kingdom is drawn once from the seed, the day and the player's race. It is
            // persisted before launch, so a reload during the launch restores the same kingdom.
            if (Visit.kingdom < 0)
                Visit.kingdom = DailyCaravan.Visit.VisitingKingdom(GameManager.Instance.GetSeed(),
                    day, (int)RaceManager.Instance.GetRace());
            Persist();
            // The finally block clears Launching even when the trigger throws.
            Launching = true;
            try { world.GetCaravan().TriggerManually((Races)Visit.kingdom); }
            finally { Launching = false; }
        }

        /// <summary>
        /// True only for the world's current caravan, after this plugin dispatched today's arrival
        /// in the current scene.
        /// </summary>
        internal bool Owns(GuestCaravan guest) =>
            arrival.Dispatched
            && scene != null && scene == GameDataManager.Instance
            && day == DaytimeManager.Instance.CurrentDay()
            && WorldManager.Instance != null
            && guest != null && guest == WorldManager.Instance.GetCaravan();

        internal void Persist()
        {
            WriteRecord(recordPath, Visit);
        }

        internal void Snapshot(GameData data)
        {
            // Only a Visit with a kingdom, in the same scene and run, whose saved day is one less
            // than the plugin's day (saved day 6 while day is 7), gets a snapshot.
            if (Visit == null || Visit.kingdom < 0 || scene == null || scene != GameDataManager.Instance
                || data.runID != scene.GetRunID() || data.day + 1 != day) return;
            // The JSON round trip copies the Visit, so setting the in-save flags never changes the
            // live one.
            Visit next = JsonUtility.FromJson<Visit>(JsonUtility.ToJson(Visit));
            next.rewardInSave = rewardPresent;
            if (next.bonus != null) next.bonus.inSave = Visit.bonus?.Present ?? false;
            // Keyed by the saved data's Fingerprint, which is what BeginLoad computes when that
            // save is loaded.
            WriteRecord(records.For(Fingerprint(data)), next);
        }

        private void WriteRecord(string path, Visit visit)
        {
            if (path == null || visit == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writing to a temp file first means an interrupted write cannot leave a partial
                // record at the real path. File.Replace needs an existing target, hence the Move
                // branch.
                string temp = path + ".tmp";
                File.WriteAllText(temp, JsonUtility.ToJson(visit));
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            catch (Exception failure) { Logger.LogWarning($"Could not save caravan record: {failure.Message}"); }
        }
    }

    // The kingdom and reward operations the mod supplies are stock entry points.
    static class CaravanPatches
    {
        static DailyCaravanPlugin Plugin => DailyCaravanPlugin.Instance;

        /// <summary>
        /// True when any other Harmony owner patches card selection or drag-item spawning, that is,
        /// when another mod may change what a grant produces.
        /// </summary>
        internal static bool HasGrantHooks() =>
            HasForeignHooks(typeof(UICardItem), nameof(UICardItem.Select))
            || HasForeignHooks(typeof(ItemManager), nameof(ItemManager.SpawnDragItem));

        private static bool HasForeignHooks(Type type, string name)
        {
            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(type, name));
            return patches != null && patches.Owners.Any(id => id != "sfk.dailycaravan");
        }
        /// <summary>
        /// Field refs read the private merchant callback, card clickability and item id without
        /// reflection on each call.
        /// </summary>
        private static readonly AccessTools.FieldRef<UIOverlayMerchant, Action<int, ResourceAmount[]>> Callback = AccessTools.FieldRefAccess<UIOverlayMerchant, Action<int, ResourceAmount[]>>("m_Callback");
        private static readonly AccessTools.FieldRef<UICard, bool> Ready = AccessTools.FieldRefAccess<UICard, bool>("m_CanBeClicked");
        private static readonly AccessTools.FieldRef<UICardItem, string> CardId = AccessTools.FieldRefAccess<UICardItem, string>("m_ItemIdentifier");

        private static bool IsCaravanCard(UICardItem card) => OwnsNativeOffer(card == null ? null : card.GetComponentInParent<UIOverlayMerchant>());

        internal static bool OwnsNativeOffer(UIOverlayMerchant screen)
        {
            // A merchant screen belongs to this mod only when its callback's target is the caravan
            // this plugin dispatched today.
            return screen != null && Callback(screen)?.Target is GuestCaravan guest
                && Plugin.Owns(guest);
        }

        internal static bool CanGrant(UICardItem card, out string id)
        {
            // The id is returned only for a caravan card that can currently be clicked.
            id = IsCaravanCard(card) && Ready(card) ? CardId(card) : null;
            return !string.IsNullOrEmpty(id);
        }

        [HarmonyPatch(typeof(GameDataManager), nameof(GameDataManager.Load))]
        static class Load
        {
            static void Prefix(GameData ___m_GameData)
            {
                Plugin.BeginLoad(___m_GameData);
            }
        }

        [HarmonyPatch(typeof(GameDataManager), nameof(GameDataManager.GenerateGameData))]
        static class Save
        {
            static void Postfix(GameData __result)
            {
                Plugin.Snapshot(__result);
            }
        }
        [HarmonyPatch(typeof(WorldManager), nameof(WorldManager.SetGuest))]
        static class ActiveGuest
        {
            /// <summary>
            /// Null assignments are ignored, so LastGuest keeps the last real guest and Update can
            /// wait while it is still active.
            /// </summary>
            static void Postfix(Guest __0) { if (__0 != null) Plugin.LastGuest = __0; }
        }

        // The kingdom supplies an arrival that is already booked.
        [HarmonyPatch(typeof(GuestCaravan), nameof(GuestCaravan.CheckDay))]
        static class Scheduled
        {
            static void Postfix(ref bool __result)
            {
                // When a booked caravan fires during loading after the time-period flag, a
                // successful Request takes it over and the native arrival is cancelled.
                if (__result && DaytimeManager.Instance.IsLoading()
                    && RaceDataManager.Instance.HasRaceEventFlag(RaceEvent.OnTimePeriodComplete)
                    && Plugin.Request(VisitOrigin.Booking))
                    __result = false;
            }
        }

        // TriggerCorruptedCaravanTokens gives kingdom tokens to an autonomous open.
        [HarmonyPatch(typeof(WorldManager), nameof(WorldManager.TriggerCaravan))]
        static class Tokens
        {
            [HarmonyPriority(Priority.Last)]
            static bool Prefix(Races __0, bool __runOriginal)
            {
                // False __runOriginal means an earlier prefix already skipped the call, and that
                // choice is kept. Otherwise the original is skipped once Request accepts the
                // invitation.
                return __runOriginal && !Plugin.Request(VisitOrigin.Invitation, __0);
            }
        }

        // An invitation reuses a caravan already open on the road, so its offer
        // keeps the kingdom the player was invited from.
        [HarmonyPatch(typeof(GuestCaravan), nameof(GuestCaravan.TriggerManually), new[] { typeof(Races) })]
        static class Invitation
        {
            [HarmonyPriority(Priority.Last)]
            static bool Prefix(Races __0, bool __runOriginal)
            {
                // The mod's own launch from Update runs natively; every other call becomes an
                // invitation request.
                return __runOriginal && (Plugin.Launching
                    || !Plugin.Request(VisitOrigin.Invitation, __0));
            }
        }

        [HarmonyPatch(typeof(GuestCaravan), nameof(GuestCaravan.TriggerManually), new Type[] { })]
        static class DirectOpen
        {
            [HarmonyPriority(Priority.Last)]
            static bool Prefix(GuestCaravan __instance, Races ___m_Kingdom, bool __runOriginal)
            {
                // A caravan this plugin owns opens natively; any other direct open is requested
                // with the caravan's own kingdom.
                return __runOriginal
                    && (Plugin.Owns(__instance) || !Plugin.Request(VisitOrigin.Invitation, ___m_Kingdom));
            }
        }
        // Reopening a dialogue already answered restores its record rather than drawing.
        [HarmonyPatch(typeof(GuestCaravan), nameof(GuestCaravan.OnCaravan))]
        static class Open
        {
            static bool Prefix(GuestCaravan __instance, bool ___m_FirstOpen, out bool __state)
            {
                // The first-open flag is read before OnCaravan can change it and passed to the
                // postfix.
                __state = ___m_FirstOpen;
                // An owned visit that is already finished skips the native open, so nothing is
                // drawn again.
                return !Plugin.Owns(__instance) || !Plugin.Visit.Finished;
            }

            [HarmonyAfter("calsatro.sfk.caravancommissions")]
            static void Postfix(GuestCaravan __instance, bool __state, bool __runOriginal, List<string> ___m_Chosen)
            {
                // Runs only for an owned caravan that actually opened with at least one chosen
                // card.
                if (!__runOriginal || !Plugin.Owns(__instance) || ___m_Chosen.Count == 0) return;
                UIOverlayMerchant screen = OverlayManager.Instance.GetMerchant();
                if (!screen || Callback(screen)?.Target != __instance) return;
                // Inactive cards are searched too, since they may not be shown yet.
                UICardItem first = screen.GetComponentsInChildren<UICardItem>(true)
                    .FirstOrDefault(card => CardId(card) == ___m_Chosen[0]);
                if (!first) return;
                // The coroutine runs on the plugin because the patch class is static and has no
                // component of its own.
                Plugin.StartCoroutine(Present(screen, first, __instance, __state));
            }

            // A provider mod may flip cards outside the source's transition.
            private static IEnumerator Present(UIOverlayMerchant screen, UICardItem first, GuestCaravan guest, bool firstOpen)
            {
                Button button = first.GetCardButton();
                GamepadManager gamepad = GamepadManager.Instance;
                GameObject previousFocus = gamepad.GetGameObjectToSelect();
                // Real time is used, so a paused timescale does not stretch the three-second wait.
                float deadline = Time.realtimeSinceStartup + 3f;
                // The loop stops when the screen or button is destroyed, or the screen now serves
                // another guest.
                while (screen && button
                    && Callback(screen)?.Target == guest
                    && Plugin.Owns(guest))
                {
                    if (screen.isActiveAndEnabled && button.isActiveAndEnabled
                        && button.IsInteractable())
                    {
                        CaravanPortrait.Show(screen);
                        // Gamepad focus moves only on the first open, and only if nothing else
                        // changed the focus meanwhile.
                        if (firstOpen && gamepad.GetGameObjectToSelect() == previousFocus)
                            gamepad.SetGameObjectToSelect(button.gameObject, true);
                        yield break;
                    }
                    if (Time.realtimeSinceStartup >= deadline) yield break;
                    yield return null;
                }
            }
        }

        // A refused visit still closed from the road. ItemManager.CancelCaravan
        // clears that flag, so a declined dialogue would redraw on reopen.
        [HarmonyPatch(typeof(GuestCaravan), nameof(GuestCaravan.Cancel))]
        static class Decline
        {
            static void Postfix(GuestCaravan __instance, bool __runOriginal)
            {
                // Only an owned, unfinished visit that ran natively is marked declined and saved.
                if (!__runOriginal || !Plugin.Owns(__instance) || Plugin.Visit.Finished) return;
                Plugin.Visit.declined = true;
                Plugin.Persist();
            }
        }
        [HarmonyPatch(typeof(UICardItem), nameof(UICardItem.Select))]
        static class Select
        {
            static bool Prefix(UICardItem __instance, bool ___m_CanBeClicked, out int? __state)
            {
                // A null __state tells the postfix that no count was taken, so it records nothing.
                __state = null;
                if (!IsCaravanCard(__instance)) return true;
                // Providers own caravan-specific cards and their layouts.
                if (!Plugin.Visit.CanSelect) return false;
                // The drag-item count is taken only when the card can be clicked, that is, when a
                // grant can follow.
                if (___m_CanBeClicked)
                    __state = ItemManager.Instance.GetDragItems().Count;
                return true;
            }

            /// <summary>
            /// Runs after other postfixes, so drops that other mods add are counted too.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Postfix(int? __state, string ___m_ItemIdentifier)
            {
                // With 10 drag items before and 11 after, added is 1 and singleDrop is the item at
                // index 10. With two or more new items, singleDrop is null.
                if (!__state.HasValue) return;
                List<DragItem> items = ItemManager.Instance.GetDragItems();
                int added = items.Count - __state.Value;
                if (added <= 0) return;
                string singleDrop = added == 1
                    ? items[__state.Value].GetItemIdentifier() : null;
                Plugin.RecordGrant(___m_ItemIdentifier, added, singleDrop);
            }
        }
    }

    [HarmonyPatch(typeof(UIOverlayMerchant), nameof(UIOverlayMerchant.Init))]
    static class CaravanPortrait
    {
        private const string Header = "HeaderContainer/Header";
        private const string Portrait = "Daily Caravan Portrait";

        static void Prefix(UIOverlayMerchant __instance)
        {
            // Card spacing from a previous screen is reset before this screen is set up.
            __instance.transform.Find("Panel/ScrollArea/Viewport/Selection")
                ?.GetComponent<CaravanCardSpacing>()?.ResetSpacing();
            // A portrait left from an earlier caravan is hidden, so other merchant screens never
            // show it; Show turns it on again.
            Transform stale = __instance.transform.Find(Header + "/" + Portrait);
            if (stale) stale.gameObject.SetActive(false);
        }

        // Runs after native scrolling. Syrup trade hides the native header, while
        // the kingdom dialogue is also the name's only visual in English.
        internal static void Show(UIOverlayMerchant screen)
        {
            TextMeshProUGUI header = screen.transform.Find(Header)
                ?.GetComponent<TextMeshProUGUI>();
            Sprite sprite = DialogueManager.Instance.GetActor(Actors.EmadiVoyager)?.avatar;
            if (!header || !sprite) return;
            // UICard.SetContent can leave the header's rect stale after the label changes.
            header.ForceMeshUpdate();
            Bounds label = header.textBounds;
            // An empty label has no bounds to place the portrait against.
            if (label.size.x <= 0 || label.size.y <= 0) return;
            Image portrait = header.transform.Find(Portrait)?.GetComponent<Image>();
            if (!portrait)
            {
                // Built only once and reused on later shows.
                GameObject image = new GameObject(Portrait, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
                image.transform.SetParent(header.transform, false);
                // The basket owns the header layout slot; TMP does not consult ignoreLayout.
                image.GetComponent<LayoutElement>().ignoreLayout = true;
                portrait = image.GetComponent<Image>();
                portrait.preserveAspect = true;
                portrait.raycastTarget = false;
            }
            portrait.sprite = sprite;
            RectTransform rect = portrait.rectTransform;
            // textBounds are local to the header with its pivot as origin, so anchoring at the
            // pivot puts the portrait in those same coordinates.
            rect.anchorMin = rect.anchorMax = header.rectTransform.pivot;
            rect.pivot = new Vector2(1f, 0.5f);
            // A label 20 high gives a portrait 32 high. A 64 by 128 sprite then gets width 32 × 64
            // / 128 = 16.
            float height = label.size.y * 1.6f;
            rect.sizeDelta = new Vector2(height * sprite.rect.width / sprite.rect.height, height);
            // With the right-edge pivot, the portrait ends 4 units left of the text, centred on it
            // vertically.
            rect.anchoredPosition = new Vector2(label.min.x - 4f, label.center.y);
            portrait.gameObject.SetActive(true);
        }
    }
}
