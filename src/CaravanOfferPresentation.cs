/*
 * Adjusts the caravan's native offer screen. Reward cards are registered with their item id as
 * they are added, and they get a focus outline and a larger icon. A mouse hover clears a stale
 * selection on another registered card. While a gamepad is in use, the last focused card of each
 * merchant screen is remembered. That memory is dropped when the screen is initialised again, and
 * passed to RestoreAfterReopen when the screen is held in the overlay manager's backup slot.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;

namespace DailyCaravan;

internal static class CaravanOfferPresentation
{
    /// <summary>
    /// Weak tables let entries disappear with their cards and screens; Cards marks which cards
    /// belong to caravan offers.
    /// </summary>
    private static readonly ConditionalWeakTable<UICardItem, Card> Cards =
        new();
    /// <summary>
    /// Last gamepad-focused card per merchant screen.
    /// </summary>
    private static readonly ConditionalWeakTable<UIOverlayMerchant, Card>
        LastFocus = new();
    private static readonly AccessTools.FieldRef<UICardItem, Image> Icon =
        AccessTools.FieldRefAccess<UICardItem, Image>("icon");
    private static readonly AccessTools.FieldRef<UICardItem, string> ItemId =
        AccessTools.FieldRefAccess<UICardItem, string>("m_ItemIdentifier");
    private static readonly AccessTools.FieldRef<OverlayManager, UIOverlayBase>
        CurrentOverlay =
            AccessTools.FieldRefAccess<OverlayManager, UIOverlayBase>(
                "m_CurrentlyOpen");
    private static readonly AccessTools.FieldRef<OverlayManager, UIOverlayBase>
        BackupOverlay =
            AccessTools.FieldRefAccess<OverlayManager, UIOverlayBase>(
                "m_Backup");

    /// <summary>
    /// Item id read when the card was added, passed on when the screen is reopened.
    /// </summary>
    private sealed class Card
    {
        internal string Item;
    }

    [HarmonyPatch(typeof(UIOverlayMerchant), nameof(UIOverlayMerchant.AddItem))]
    private static class RewardIcon
    {
        private static void Postfix(UIOverlayMerchant __instance,
            GameObject __result)
        {
            if (!CaravanPatches.OwnsNativeOffer(__instance) || !__result)
                return;
            UICardItem card = __result.GetComponent<UICardItem>();
            if (!card)
                return;
            // Registration comes before the icon check, so cards without an icon sprite still get
            // the outline and take part in focus handling.
            Cards.Add(card, new Card { Item = ItemId(card) });
            CaravanCardEdge.Attach(card);
            Image image = Icon(card);
            if (!image || !image.sprite)
                return;
            // The icon grows by half and rises 4 units, with aspect preserved so the larger sprite
            // isn't stretched.
            image.preserveAspect = true;
            RectTransform rect = image.rectTransform;
            rect.localScale *= 1.5f;
            rect.anchoredPosition += Vector2.up * 4;
        }
    }

    [HarmonyPatch(typeof(UICardItem), nameof(UICardItem.OnEnter))]
    private static class Hover
    {
        private static void Prefix(UICardItem __instance)
        {
            // Handles only registered, grantable cards under mouse control.
            if (!Cards.TryGetValue(__instance, out _) ||
                GamepadManager.Instance.IsGamepadInUse() ||
                !CaravanPatches.CanGrant(__instance, out _))
                return;
            // Another registered card in the same screen may hold the selection while no selection
            // change is under way. Clearing that selection leaves only the hovered card focused.
            EventSystem eventSystem = EventSystem.current;
            GameObject selected = eventSystem?.currentSelectedGameObject;
            UICardItem owner = selected
                ? selected.GetComponentInParent<UICardItem>() : null;
            if (!owner || owner == __instance || !Cards.TryGetValue(owner, out _) ||
                eventSystem.alreadySelecting ||
                owner.GetComponentInParent<UIOverlayMerchant>() !=
                __instance.GetComponentInParent<UIOverlayMerchant>())
                return;
            eventSystem.SetSelectedGameObject(null);
        }
    }

    [HarmonyPatch(typeof(UICardItem), nameof(UICardItem.OnSelect),
        new Type[] { })]
    private static class RememberFocus
    {
        private static void Postfix(UICardItem __instance)
        {
            // Remembers only gamepad focus that actually landed on this card's button.
            if (!Cards.TryGetValue(__instance, out Card card) ||
                !GamepadManager.Instance.IsGamepadInUse() ||
                EventSystem.current?.currentSelectedGameObject !=
                    __instance.GetCardButton().gameObject)
                return;
            var screen = __instance.GetComponentInParent<UIOverlayMerchant>();
            if (!CaravanPatches.OwnsNativeOffer(screen))
                return;
            // ConditionalWeakTable.Add throws on an existing key, so the old entry goes first.
            LastFocus.Remove(screen);
            LastFocus.Add(screen, card);
        }
    }

    [HarmonyPatch(typeof(UIOverlayMerchant), nameof(UIOverlayMerchant.Init))]
    private static class Reset
    {
        private static void Prefix(UIOverlayMerchant __instance)
        {
            LastFocus.Remove(__instance);
        }
    }

    internal static void OnMinimize()
    {
        OverlayManager overlays = OverlayManager.Instance;
        // Runs only when the screen in the overlay manager's backup slot is a caravan offer with
        // remembered focus.
        if (!overlays ||
            BackupOverlay(overlays) is not UIOverlayMerchant screen ||
            !CaravanPatches.OwnsNativeOffer(screen) ||
            !LastFocus.TryGetValue(screen, out Card card))
            return;
        // The coroutine runs on the plugin and receives the overlay manager, the screen and the
        // remembered item id.
        DailyCaravanPlugin.Instance.StartCoroutine(
            RestoreAfterReopen(overlays, screen, card.Item));
    }

    /// <summary>
    /// Waits a frame at a time while the screen is held in the backup slot. Once that screen is
    /// the open overlay again, gamepad focus goes back to the button of its registered card for
    /// the item, if that card can still be granted. Ends doing nothing when the screen is gone,
    /// was initialised again, or another overlay took its place.
    /// </summary>
    private static IEnumerator RestoreAfterReopen(OverlayManager overlays,
        UIOverlayMerchant screen, string item)
    {
        while (overlays && screen && BackupOverlay(overlays) == screen)
            yield return null;
        // Init drops the remembered focus, so a screen set up again restores nothing.
        if (!overlays || !screen || CurrentOverlay(overlays) != screen ||
            !LastFocus.TryGetValue(screen, out _))
            yield break;
        foreach (UICardItem card in screen.GetComponentsInChildren<UICardItem>())
        {
            if (!Cards.TryGetValue(card, out Card entry) || entry.Item != item ||
                !CaravanPatches.CanGrant(card, out _))
                continue;
            GamepadManager.Instance.SetGameObjectToSelect(
                card.GetCardButton().gameObject, true);
            yield break;
        }
    }
}
