using HarmonyLib;
using System;
using System.Linq;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;

namespace DailyCaravan;

static class CaravanPatches
{
  static readonly AccessTools.FieldRef<UIOverlayMerchant, Action<int, ResourceAmount[]>> Callback =
      AccessTools.FieldRefAccess<UIOverlayMerchant, Action<int, ResourceAmount[]>>("m_Callback");
  static readonly AccessTools.FieldRef<UICard, bool> Ready =
      AccessTools.FieldRefAccess<UICard, bool>("m_CanBeClicked");
  static readonly AccessTools.FieldRef<UICardItem, string> CardId =
      AccessTools.FieldRefAccess<UICardItem, string>("m_ItemIdentifier");
  static DailyCaravanPlugin Plugin => DailyCaravanPlugin.Instance;

  /// <summary>
  /// True when any other Harmony owner patches card selection or drag-item spawning. In that case
  /// the plugin does not respawn a stored item itself.
  /// </summary>
  internal static bool HasGrantHooks()
  {
    return HasForeignHooks(typeof(UICardItem), nameof(UICardItem.Select)) || HasForeignHooks(typeof(ItemManager), nameof(ItemManager.SpawnDragItem));
  }
  static bool HasForeignHooks(Type type, string name)
  {
    Patches patches = Harmony.GetPatchInfo(AccessTools.Method(type, name));
    return patches != null && patches.Owners.Any(id => id != DailyCaravanPlugin.Id);
  }

  /// <summary>
  /// A card counts only when its merchant overlay's callback targets the caravan the plugin owns.
  /// </summary>
  static bool IsCaravanCard(UICardItem card)
  {
    UIOverlayMerchant overlay = card == null ? null : card.GetComponentInParent<UIOverlayMerchant>();
    return overlay != null && Callback(overlay)?.Target is GuestCaravan caravan && Plugin.Owns(caravan);
  }

  internal static bool CanGrant(UICardItem card, out string id)
  {
    // A card that cannot be clicked yet, or has an empty identifier, gives null and false.
    id = IsCaravanCard(card) && Ready(card) ? CardId(card) : null;
    return !string.IsNullOrEmpty(id);
  }

  [HarmonyPatch(typeof(GameDataManager), nameof(GameDataManager.Load))]
  static class Load
  {
    static void Prefix(GameData ___m_GameData) { Plugin.BeginLoad(___m_GameData); }
  }

  /// <summary>
  /// Capture the world that the autosave is about to serialize, so reverting
  /// to that day replays the matching caravan exactly.
  /// </summary>
  [HarmonyPatch(typeof(GameDataManager), nameof(GameDataManager.GenerateGameData))]
  static class Save
  {
    static void Postfix(GameData __result) { Plugin.Snapshot(__result); }
  }

  [HarmonyPatch(typeof(WorldManager), nameof(WorldManager.SetGuest))]
  static class ActiveGuest
  {
    static void Postfix(Guest __0)
    {
      if (__0 != null)
        Plugin.LastGuest = __0;
    }
  }

  /// <summary>
  /// A game that saved mid-caravan would otherwise spawn the vanilla caravan
  /// from its saved booking instead of the supplemental visit.
  /// </summary>
  [HarmonyPatch(typeof(GuestCaravan), nameof(GuestCaravan.CheckDay))]
  static class Scheduled
  {
    /// <summary>
    /// During loading, a saved caravan booking becomes a Booking request and the vanilla check
    /// reports false. With no run to attach to, Request fails and the vanilla caravan proceeds.
    /// </summary>
    static void Postfix(ref bool __result)
    {
      if (__result && DaytimeManager.Instance.IsLoading()
          && RaceDataManager.Instance.HasRaceEventFlag(RaceEvent.CaravanComing)
          && Plugin.Request(VisitOrigin.Booking))
        __result = false;
    }
  }

  /// <summary>
  /// Covers the game's other route from a caravan invitation to a specific
  /// trading race.
  /// </summary>
  [HarmonyPatch(typeof(WorldManager), nameof(WorldManager.TriggerCaravan))]
  static class Tokens
  {
    /// <summary>
    /// Running last lets earlier prefixes skip the original. __runOriginal carries their decision
    /// through.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    static bool Prefix(Races __0, bool __runOriginal)
    {
      // An accepted invitation is swallowed here and launched later from Update.
      return __runOriginal && !Plugin.Request(VisitOrigin.Invitation, __0);
    }
  }

  [HarmonyPatch(typeof(GuestCaravan), nameof(GuestCaravan.TriggerManually), typeof(Races))]
  static class Invitation
  {
    [HarmonyPriority(Priority.Last)]
    static bool Prefix(Races __0, bool __runOriginal)
    {
      // Launching marks the plugin's own call from Update, which must reach the game unchanged.
      return __runOriginal && (Plugin.Launching || !Plugin.Request(VisitOrigin.Invitation, __0));
    }
  }

  /// <summary>
  /// Other callers can open the caravan's known kingdom directly. Unless the
  /// caravan is already this mod's visit, treat that as an invitation.
  /// </summary>
  [HarmonyPatch(typeof(GuestCaravan), nameof(GuestCaravan.TriggerManually), new Type[] { })]
  static class DirectOpen
  {
    [HarmonyPriority(Priority.Last)]
    static bool Prefix(GuestCaravan __instance, Races ___m_Kingdom, bool __runOriginal)
    {
      return __runOriginal
          && (Plugin.Owns(__instance) || !Plugin.Request(VisitOrigin.Invitation, ___m_Kingdom));
    }
  }

  [HarmonyPatch(typeof(GuestCaravan), nameof(GuestCaravan.OnCaravan))]
  static class Open
  {
    static bool Prefix(GuestCaravan __instance)
    {
      // A finished visit never opens the trading screen again; Update restores its choice instead.
      return !(Plugin.Owns(__instance) && Plugin.Visit.Finished);
    }
  }

  /// <summary>
  /// Recognise the game's own exit from a supplemental caravan.
  /// </summary>
  [HarmonyPatch(typeof(GuestCaravan), nameof(GuestCaravan.Cancel))]
  static class Decline
  {
    static void Postfix(GuestCaravan __instance, bool __runOriginal)
    {
      // Only an exit before any choice counts, so a finished visit never turns into a declined
      // one.
      if (!__runOriginal || !Plugin.Owns(__instance) || Plugin.Visit.Finished)
        return;
      Plugin.Visit.declined = true;
      Plugin.Persist();
    }
  }

  /// <summary>
  /// Record the drops that selecting an item card of a supplemental caravan adds.
  /// </summary>
  [HarmonyPatch(typeof(UICardItem), nameof(UICard.Select))]
  static class Select
  {
    /// <summary>
    /// __state is the drop count before selection, or null when nothing should be recorded.
    /// </summary>
    static bool Prefix(UICardItem __instance, bool ___m_CanBeClicked, out int? __state)
    {
      __state = null;
      if (!IsCaravanCard(__instance))
        return true;
      // Blocks the click entirely when the visit refuses a selection.
      if (!Plugin.Visit.CanSelect)
        return false;
      // A card that cannot be clicked is not counted, so an ignored click records nothing.
      if (___m_CanBeClicked)
        __state = ItemManager.Instance.GetDragItems().Count;
      return true;
    }

    /// <summary>
    /// Running last counts drops that other postfixes add as well.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    static void Postfix(int? __state, string ___m_ItemIdentifier)
    {
      if (__state == null)
        return;
      var drops = ItemManager.Instance.GetDragItems();
      int delta = drops.Count - __state.Value;
      if (delta <= 0)
        return;
      // A single new drop is recorded by identifier; several pass null with just the count. For
      // example, 3 before and 5 after gives a delta of 2 and no identifier.
      string drop = delta == 1 ? drops[__state.Value].GetItemIdentifier() : null;
      Plugin.RecordGrant(___m_ItemIdentifier, delta, drop);
    }
  }
}
