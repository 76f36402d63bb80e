using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.IO;
using UnityEngine;
using SuperFantasyKingdom;
using UIManager = SuperFantasyKingdom.UIManager;
using Spawner = SuperFantasyKingdom.Spawner.DroppedShardSpawner;

namespace DailyCaravan;

[BepInPlugin(Id, Name, Version)]
public sealed class DailyCaravanPlugin : BaseUnityPlugin
{
  internal const string Id = "sfk.dailycaravan", Name = "Daily Caravan", Version = "0.1.0";

  internal static DailyCaravanPlugin Instance;

  ConfigEntry<int> firstDay;
  Harmony patches;
  GameDataManager scene;
  int day;
  bool rewardPresent;
  /// Fingerprint of the loaded save.
  string dawnHash;
  string directory, recordPath;
  /// <summary>
  /// Replaced whenever the scene or day changes, so a dispatch never carries over.
  /// </summary>
  Arrival arrival = new();

  internal Visit Visit;
  internal Guest LastGuest;
  internal bool Launching { get; private set; }

  void Awake()
  {
    Instance = this;
    firstDay = Config.Bind("Schedule", "FirstDay", 16,
        new ConfigDescription("First ordinary kingdom day for supplemental caravans. " +
        "Native unlocks and challenge schedules still apply.", new AcceptableValueRange<int>(1, 999)));
    patches = new Harmony(Id);
    try
    {
      // If patching throws, patches already applied are removed before rethrowing.
      patches.PatchAll(typeof(DailyCaravanPlugin).Assembly);
      DaytimeManager.OnMorningStart += Morning;
      Logger.LogInfo($"{Name} {Version} ready.");
    }
    catch
    {
      patches.UnpatchSelf();
      throw;
    }
  }

  void OnDestroy()
  {
    DaytimeManager.OnMorningStart -= Morning;
    patches?.UnpatchSelf();
    Instance = null;
  }

  internal void BeginLoad(GameData data)
  {
    LastGuest = null;
    scene = null;
    Visit = null;
    recordPath = null;
    arrival = new();
    dawnHash = Fingerprint(data);
  }

  /// A restart legitimately repeats the day-start autosave, so the save
  /// carries a fingerprint. Day numbers and run ids cannot fill that role.
  internal static string Fingerprint(GameData data)
  {
    // With no data, the fixed name "new" matches the fallback EnterDay uses for recordPath.
    return data != null ? Helper.GenerateHash(JsonUtility.ToJson(data)) : "new";
  }

  internal void RecordGrant(string card, int added, string singleDrop)
  {
    // Nothing is marked or saved when the visit does not record the drops.
    if (!Visit.RecordDrops(card, added, singleDrop, CaravanPatches.HasGrantHooks()))
      return;
    rewardPresent = true;
    Persist();
  }

  /// <summary>
  /// Let another caravan provider's whole-offering reward commit and save before
  /// this mod records the offering it owns.
  /// </summary>
  public static bool TryGrantProviderReward(UICardItem card, Func<bool> grant)
  {
    DailyCaravanPlugin plugin = Instance;
    if (plugin == null || !CaravanPatches.CanGrant(card, out var id)
        || !plugin.Visit.GrantProviderReward(id, grant))
      return false;
    plugin.rewardPresent = true;
    plugin.Persist();
    return true;
  }

  /// <summary>
  /// The Faith reward is a first-class grant decision like any card,
  /// so it is recorded and saved exactly once — before pickup destroys it.
  /// </summary>
  internal void GrantFaithBonus(Spawner spawner, Vector3 position, int amount,
      ResourceType resource, bool onScreen)
  {
    // A zero or negative amount is neither recorded nor spawned.
    if (amount <= 0)
      return;
    // An existing bonus wins, so a repeated OnCaravan delivers the first amount and position
    // rather than new ones.
    if (Visit.bonus == null || Visit.bonus.amount <= 0)
      Visit.bonus = new FaithBonus { amount = amount, resource = (int)resource,
          x = position.x, y = position.y, z = position.z, onScreen = onScreen };
    DeliverBonus(spawner);
  }

  void DeliverBonus(Spawner spawner)
  {
    // Saves only when Deliver reports true.
    if (Visit.bonus.Deliver(b => spawner.Spawn(new Vector3(b.x, b.y, b.z),
        b.amount, (ResourceType)b.resource, b.onScreen)))
      Persist();
  }

  /// True once the today record binding and choice-restore decision are final.
  bool EnterDay()
  {
    GameDataManager manager = GameDataManager.Instance;
    // Without a run there is nothing to bind a record to.
    if (manager == null || DaytimeManager.Instance == null || string.IsNullOrEmpty(manager.GetRunID()))
      return false;
    int today = DaytimeManager.Instance.CurrentDay();
    // On the same scene and day the binding stays, so every request that day shares one Visit and
    // Arrival.
    if (manager == scene && day == today && Visit != null)
      return true;
    scene = manager;
    day = today;
    rewardPresent = false;
    arrival = new();
    // Records are keyed by profile, hashed run id and day, then named by the dawn fingerprint.
    directory = Path.Combine(Paths.ConfigPath, "DailyCaravan", SettingsManager.Instance.GetProfile().ToString(),
        Helper.GenerateHash(manager.GetRunID()), day.ToString());
    recordPath = Path.Combine(directory, (dawnHash ?? "new") + ".json");
    Visit = new Visit();
    try
    {
      if (File.Exists(recordPath))
      {
        var loaded = JsonUtility.FromJson<Visit>(File.ReadAllText(recordPath));
        // A record is used only once it holds a kingdom.
        if (loaded != null && loaded.kingdom >= 0)
        {
          loaded.items = null;
          Visit = loaded;
          rewardPresent = loaded.rewardInSave;
          // A resumable record is requested at once, because no booking will arrive to request it.
          if (loaded.ResumeWithoutBooking)
            arrival.Request(Visit);
        }
      }
    }
    catch (Exception error) { Logger.LogWarning("Could not read caravan record: " + error.Message); }
    return true;
  }

  /// <summary>
  /// Ask for a caravan, joining it with one that is already being attempted today.
  /// A pending scheduled caravan is replaced by an invitation, which names its kingdom.
  /// </summary>
  /// <returns>False when there is no run to attach the caravan to.</returns>
  internal bool Request(VisitOrigin origin, Races? invitation = null)
  {
    if (!EnterDay())
      return false;
    // After dispatch a request changes nothing. It still returns true, so the vanilla route stays
    // blocked.
    if (!arrival.Dispatched)
    {
      arrival.Request(Visit, invitation == null ? null : (int)invitation.Value, origin);
      // An invitation fixes the kingdom, so it is saved immediately.
      if (origin == VisitOrigin.Invitation)
        Persist();
    }
    return true;
  }

  void Morning(int today)
  {
    if (!EnterDay())
      return;
    if (DailyCaravan.Visit.AddsVisit(today, firstDay.Value,
        RaceDataManager.Instance.HasRaceEventFlag(RaceEvent.CaravanComing),
        WorldManager.Instance.HasUnlockedCaravans(), MainManager.Instance.IsChallenge()))
      Request(VisitOrigin.Daily);
  }

  void Update()
  {
    // Resume delivery of a Faith reward that death or a restart cancelled.
    bool bonusPending = Visit?.bonus?.NeedsRestore ?? false;
    // Acts only for the bound scene and day while the game runs normally.
    if ((!arrival.Pending && !bonusPending) || scene == null || scene != GameDataManager.Instance
        || GameManager.Instance == null || !GameManager.Instance.IsGameRunning()
        || GameManager.Instance.IsUnloading() || GameManager.Instance.IsGameOver()
        || day != DaytimeManager.Instance.CurrentDay())
      return;
    WorldManager world = WorldManager.Instance;
    OverlayManager overlays = OverlayManager.Instance;
    // Busy while any guest, overlay, pause, cutscene or dialogue is active, or the world cannot be
    // interacted with.
    bool busy = world == null || world.GetCaravan() == null || world.GetGuest() != null
        || LastGuest != null && LastGuest.gameObject.activeInHierarchy
        || overlays == null || overlays.IsOpen() || overlays.HasMinimizedOverlay()
        || GameManager.Instance.IsForcedPause() || GameCamera.Instance.IsCutscene()
        || DialogueManager.Instance.IsInDialogue() || UIManager.Instance == null
        || !UIManager.Instance.IsWorldInteractable();
    // Deliver the Faith reward before the next caravan is allowed to begin.
    if (!busy && bonusPending)
      DeliverBonus(Spawner.Instance);
    ArrivalAction action = arrival.Take(Visit, busy);
    if (action == ArrivalAction.Wait || action == ArrivalAction.Complete)
      return;
    if (action == ArrivalAction.RestoreItem)
    {
      // A stored item is respawned only if no provider granted it, no foreign hooks exist and the
      // item still exists. Otherwise the choice is dropped and the caravan starts afresh.
      if (!Visit.providerGrant && !CaravanPatches.HasGrantHooks()
          && AddressablesManager.Instance.GetItem(Visit.selected) != null)
      {
        var drops = ItemManager.Instance.GetDragItems();
        int before = drops.Count;
        ItemManager.Instance.SpawnDragItem(Visit.selected, new Vector2(0, 3), false);
        // The reward counts as present only if exactly one drag item appeared.
        rewardPresent = drops.Count == before + 1;
        return;
      }
      Visit.selected = null;
      Visit.providerGrant = false;
    }
    // The kingdom is derived from seed, day and player race, so a replay picks the same one.
    if (Visit.kingdom < 0)
      Visit.kingdom = DailyCaravan.Visit.VisitingKingdom(GameManager.Instance.GetSeed(), day,
          (int)RaceManager.Instance.GetRace());
    // Saving before the launch lets a restart mid-visit resume the same kingdom.
    Persist();
    // The finally block clears Launching even if the game throws.
    Launching = true;
    try { world.GetCaravan().TriggerManually((Races)Visit.kingdom); }
    finally { Launching = false; }
  }

  internal bool Owns(GuestCaravan guest)
  {
    // Owns only the current world caravan, after dispatch, in the scene and day bound here.
    return arrival.Dispatched && scene != null && scene == GameDataManager.Instance
        && day == DaytimeManager.Instance.CurrentDay() && WorldManager.Instance != null
        && guest != null && guest == WorldManager.Instance.GetCaravan();
  }

  internal void Persist() { WriteRecord(recordPath, Visit); }

  /// <summary>
  /// The dawn world, made before the morning's supplemental caravan. It makes
  /// a restart into that day replay the visit rather than consult a file the
  /// game's own restart may already have deleted.
  /// </summary>
  internal void Snapshot(GameData data)
  {
    // Only a save made the day before the bound day is captured. For example, data.day 15 pairs
    // with day 16.
    if (Visit == null || Visit.kingdom < 0 || scene == null || scene != GameDataManager.Instance
        || data.runID != scene.GetRunID() || data.day + 1 != day)
      return;
    // A JSON round trip copies the visit, so the save flags set below leave the live record
    // unchanged.
    var record = JsonUtility.FromJson<Visit>(JsonUtility.ToJson(Visit));
    record.rewardInSave = rewardPresent;
    if (record.bonus != null)
      record.bonus.inSave = Visit.bonus?.Present ?? false;
    // The file is named by the save's fingerprint, which is what BeginLoad computes when that save
    // is loaded.
    WriteRecord(Path.Combine(directory, Fingerprint(data) + ".json"), record);
  }

  void WriteRecord(string path, Visit visit)
  {
    if (path == null || visit == null)
      return;
    try
    {
      Directory.CreateDirectory(directory);
      // Writing to a temporary file and swapping it in means a failed write leaves the previous
      // record intact.
      string temporary = path + ".tmp";
      File.WriteAllText(temporary, JsonUtility.ToJson(visit));
      if (File.Exists(path))
        File.Replace(temporary, path, null);
      else
        File.Move(temporary, path);
    }
    catch (Exception error) { Logger.LogWarning("Could not save caravan record: " + error.Message); }
  }
}
