/*
 * Lifts a caravan card's keyword panel upward when it would cover the cards' buttons or kingdom
 * icons. It does this only in a merchant overlay whose callback belongs to a caravan the plugin
 * owns. The Postfix attaches this component to the panel, or reuses one already there. It records
 * the root canvas, the Caravans counter and the obstacle rects. LateUpdate then recomputes a
 * target shift each frame and applies it only when it fits under a ceiling. Disabling the
 * component drops the shift.
 */
using HarmonyLib;
using System.Linq;
using UnityEngine;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using UIManager = SuperFantasyKingdom.UIManager;

namespace DailyCaravan;

[HarmonyPatch(typeof(UICard), nameof(UICard.DisplayKeywords))]
sealed class CaravanKeywordLayout : MonoBehaviour
{
  static readonly AccessTools.FieldRef<UIOverlayMerchant, System.Action<int, ResourceAmount[]>> Callback
      = AccessTools.FieldRefAccess<UIOverlayMerchant, System.Action<int, ResourceAmount[]>>("m_Callback");
  static readonly AccessTools.FieldRef<UICardItem, UnityEngine.UI.Image> Kingdom
      = AccessTools.FieldRefAccess<UICardItem, UnityEngine.UI.Image>("kingdom");
  readonly Vector3[] corners = new Vector3[4];
  RectTransform panel, canvas, resourceCounter;
  RectTransform[] obstacles;
  float shift;

  static void Postfix(UICard __instance, UIEffectKeywordDictionary ___m_KeywordDictionary)
  {
    if (!(__instance is UICardItem) || !___m_KeywordDictionary || !___m_KeywordDictionary.isActiveAndEnabled)
      return;
    UIOverlayMerchant overlay = __instance.GetComponentInParent<UIOverlayMerchant>();
    // The callback's delegate target identifies which caravan opened the overlay.
    if (!overlay || !(Callback(overlay)?.Target is GuestCaravan caravan) ||
        !DailyCaravanPlugin.Instance.Owns(caravan))
      return;
    CaravanKeywordLayout layout = ___m_KeywordDictionary.GetComponent<CaravanKeywordLayout>()
        ?? ___m_KeywordDictionary.gameObject.AddComponent<CaravanKeywordLayout>();
    layout.panel = (RectTransform)layout.transform;
    layout.canvas = layout.GetComponentInParent<Canvas>().rootCanvas.transform as RectTransform;
    layout.resourceCounter = UIManager.Instance.GetResourceAmount(ResourceType.Caravans)
        ?.transform as RectTransform;
    layout.obstacles = overlay.GetComponentsInChildren<UICardItem>()
        .SelectMany(card => new[] { card.GetCardButton().transform as RectTransform, Kingdom(card)?.transform.parent as RectTransform })
        .Where(rect => rect != null).ToArray();
  }

  Rect Bounds(RectTransform rect)
  {
    rect.GetWorldCorners(corners);
    // Corners 0 and 2 are bottom-left and top-right. Mapping them into the panel's parent space
    // puts every rect in the same space that anchoredPosition moves in.
    Vector3 min = panel.parent.InverseTransformPoint(corners[0]), max = panel.parent.InverseTransformPoint(corners[2]);
    return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
  }
  void LateUpdate()
  {
    if (obstacles == null || !canvas)
      return;
    float required = 0, available = float.PositiveInfinity;
    Rect canvasBounds = Bounds(canvas);
    // The ceiling sits 10% below the canvas top. For example, a top of 500 and a height of 1000
    // give 400. It drops further, to 4 below the counter, when the counter is visible.
    float limit = canvasBounds.yMax - canvasBounds.height * .1f;
    if (resourceCounter && resourceCounter.gameObject.activeInHierarchy)
      limit = Mathf.Min(limit, Bounds(resourceCounter).yMin - 4);
    foreach (RectTransform child in panel)
    {
      Rect bounds = Bounds(child);
      // Removing the current shift measures the unshifted layout, so the result is an absolute
      // target rather than an increment.
      bounds.y -= shift;
      available = Mathf.Min(available, limit - bounds.yMax);
      foreach (RectTransform obstacle in obstacles)
        if (obstacle && obstacle.gameObject.activeInHierarchy)
        {
          Rect obstacleBounds = Bounds(obstacle);
          if (bounds.Overlaps(obstacleBounds))
            required = Mathf.Max(required, obstacleBounds.yMax + 4 - bounds.yMin);
        }
    }
    // When the needed lift exceeds the room left under the ceiling, the panel stays unshifted
    // rather than moving partway.
    SetShift(required <= available ? required : 0);
  }
  void SetShift(float value)
  {
    if (Mathf.Approximately(value, shift))
      return;
    panel.anchoredPosition += Vector2.up * (value - shift);
    shift = value;
  }
  void OnDisable()
  {
    // Clearing obstacles makes LateUpdate idle until the Postfix runs again.
    SetShift(0);
    obstacles = null;
  }
}
