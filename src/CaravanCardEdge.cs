/*
 * Draws a focus outline around caravan reward cards and hands the caravan's faith reward to the
 * plugin. CaravanCardEdge sits on a card's button and tracks pointer and navigation state. Each
 * frame it shows a sibling CaravanCardRim, which traces a pixel-stepped outline of the card
 * sprite, only while the card is focused and CanGrant accepts it. A transpiler reroutes every
 * DroppedShardSpawner.Spawn call in GuestCaravan.OnCaravan through CaravanFaithBonus.Grant.
 * CaravanKeywordLayout lifts the keyword tooltip above the caravan's cards, and when the lift
 * won't fit, CaravanCardSpacing pads the card grid instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using SuperFantasyKingdom.Spawner;

namespace DailyCaravan;

internal sealed class CaravanCardEdge : MonoBehaviour, IPointerEnterHandler,
    IPointerExitHandler, IPointerDownHandler,
    IPointerUpHandler, ISelectHandler, IDeselectHandler
{
    private static readonly AccessTools.FieldRef<UICardItem, Image> Frame =
        AccessTools.FieldRefAccess<UICardItem, Image>("card");
    private static readonly AccessTools.FieldRef<UICardItem, Sprite> Rest =
        AccessTools.FieldRefAccess<UICardItem, Sprite>("spriteCardDefault");
    private UICardItem card;
    private Image frame;
    private Button button;
    private CaravanCardRim rim;
    private bool hovered, pressed, navigationFocus;

    internal static void Attach(UICardItem card)
    {
        Image frame = Frame(card);
        Sprite source = Rest(card);
        Button button = card.GetCardButton();
        // Attaches only to cards whose resting sprite is the 75 by 82 "card3" sprite drawn Simple
        // or Sliced, because CaravanCardRim's outline table is laid out for exactly that pixel
        // grid; other cards get nothing.
        if (!frame || !source || !button || source.name != "card3" ||
            source.rect.size != new Vector2(75, 82) ||
            frame.type != Image.Type.Simple &&
            frame.type != Image.Type.Sliced)
            return;
        CaravanCardEdge edge = button.gameObject.AddComponent<CaravanCardEdge>();
        edge.card = card;
        edge.frame = frame;
        edge.button = button;
        GameObject visual = new("Caravan Card Focus Edge",
            typeof(RectTransform), typeof(CaravanCardRim));
        RectTransform rect = (RectTransform)visual.transform;
        RectTransform original = frame.rectTransform;
        // Taking the frame's sibling index pushes the frame one place later, so the rim renders
        // behind it; the copied anchors, pivot, position and size make it cover the same
        // rectangle.
        rect.SetParent(original.parent, false);
        rect.SetSiblingIndex(original.GetSiblingIndex());
        rect.anchorMin = original.anchorMin;
        rect.anchorMax = original.anchorMax;
        rect.pivot = original.pivot;
        rect.anchoredPosition3D = original.anchoredPosition3D;
        rect.sizeDelta = original.sizeDelta;
        edge.rim = visual.GetComponent<CaravanCardRim>();
        edge.rim.Frame = frame;
        // The rim never takes raycasts, so pointer events still reach the button, and it starts
        // hidden until LateUpdate finds the card focused.
        edge.rim.raycastTarget = false;
        edge.rim.enabled = false;
        // Seeds navigation focus, so a button that is already selected counts without waiting for
        // a new OnSelect.
        edge.navigationFocus = EventSystem.current?.currentSelectedGameObject ==
            button.gameObject;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        hovered = true;
    }
    public void OnPointerExit(PointerEventData eventData)
    {
        hovered = pressed = false;
    }
    public void OnPointerDown(PointerEventData eventData)
    {
        pressed = eventData.button == PointerEventData.InputButton.Left;
    }
    public void OnPointerUp(PointerEventData eventData)
    {
        pressed = false;
    }
    public void OnSelect(BaseEventData eventData)
    {
        // Selections made by a pointer don't count as navigation focus, so mouse focus comes only
        // through hovered and pressed.
        navigationFocus = eventData is not PointerEventData;
    }
    public void OnDeselect(BaseEventData eventData)
    {
        navigationFocus = false;
    }

    private void LateUpdate()
    {
        if (!card || !frame || !rim)
            return;
        // Forces the frame back to its resting sprite every frame, replacing any other sprite
        // assigned to it.
        if (frame.sprite != Rest(card))
            frame.sprite = Rest(card);
        // Navigation focus counts only while this button is still the EventSystem's current
        // selection.
        bool navigation = navigationFocus &&
            EventSystem.current?.currentSelectedGameObject ==
            button.gameObject;
        GamepadManager gamepad = GamepadManager.Instance;
        // Hover or press counts only when no gamepad is in use, while navigation counts either
        // way; in both cases the button must be active and interactable and
        // CaravanPatches.CanGrant must accept the card.
        bool focused = ((hovered || pressed) &&
            (!gamepad || !gamepad.IsGamepadInUse()) ||
            navigation) && button.isActiveAndEnabled && button.IsInteractable() &&
            CaravanPatches.CanGrant(card, out _);
        if (focused)
        {
            // While shown, the rim copies the frame's rotation and scale, so it keeps matching the
            // frame if those change.
            RectTransform source = frame.rectTransform;
            rim.rectTransform.localRotation = source.localRotation;
            rim.rectTransform.localScale = source.localScale;
        }
        if (rim.enabled != focused)
            rim.enabled = focused;
    }

    private void OnDisable()
    {
        // Clears all focus state on disable, so a card that reappears doesn't show a stale
        // outline.
        hovered = pressed = navigationFocus = false;
        if (rim)
            rim.enabled = false;
    }
}

/// <summary>
/// Outline built entirely from mesh quads in the frame's local space; with no Frame or sprite it
/// draws nothing.
/// </summary>
internal sealed class CaravanCardRim : MaskableGraphic
{
    internal Image Frame;
    private const int FrameHeight = 80;
    /// <summary>
    /// Left edge column of the frame for the first rows from the top, mirrored at the bottom,
    /// giving rounded corners; rows further in use column 4.
    /// </summary>
    private static readonly int[] Corner = { 9, 7, 6, 5, 5 };

    protected override void OnPopulateMesh(VertexHelper vertices)
    {
        vertices.Clear();
        if (!Frame || !Frame.sprite)
            return;
        // Border is the sprite's nine-slice border only when the frame is Sliced, so Map stretches
        // the middle and keeps the borders at pixel size.
        Rect bounds = Frame.GetPixelAdjustedRect();
        Vector4 border = Frame.type == Image.Type.Sliced ?
            Frame.sprite.border : Vector4.zero;
        float pixel = 1 / (Frame.pixelsPerUnit * Frame.pixelsPerUnitMultiplier);
        // Adds one quad over sprite columns from..to on a row; row 0 maps to sprite y 81..82, the
        // top pixel row of the 82-pixel sprite, and row -1 lies just above it.
        void AddStrip(int from, int to, int row)
        {
            if (from >= to)
                return;
            float x1 = Map(from, 75, bounds.xMin, bounds.width, border.x,
                border.z, pixel);
            float x2 = Map(to, 75, bounds.xMin, bounds.width, border.x,
                border.z, pixel);
            float y1 = Map(81 - row, 82, bounds.yMin, bounds.height,
                border.y, border.w, pixel);
            float y2 = Map(82 - row, 82, bounds.yMin, bounds.height,
                border.y, border.w, pixel);
            int index = vertices.currentVertCount;
            vertices.AddVert(new Vector3(x1, y1), Color.white, Vector2.zero);
            vertices.AddVert(new Vector3(x1, y2), Color.white, Vector2.zero);
            vertices.AddVert(new Vector3(x2, y2), Color.white, Vector2.zero);
            vertices.AddVert(new Vector3(x2, y1), Color.white, Vector2.zero);
            vertices.AddTriangle(index, index + 1, index + 2);
            vertices.AddTriangle(index + 2, index + 3, index);
        }
        // Rows -1 and 80 add caps above and below the frame's 80 rows, where Left returns 38.
        for (int row = -1; row <= FrameHeight; row++)
        {
            int left = Left(row);
            // inside is one column outside the frame, widened to a neighbouring row's edge so the
            // corner steps join up: for row 0, Left is 9, Left(1) is 7 and Left(-1) is 38, so
            // inside is 7 and strips cover columns 7 to 9 and 67 to 69.
            int inside = Mathf.Min(left - 1, Left(row - 1), Left(row + 1));
            // Cap rows get one strip across; row -1 has inside min(37, 38, 9) = 9 and spans
            // columns 9 to 67. Other rows get a left strip and its mirror, where column x maps to
            // 76 - x.
            if (left == 38)
                AddStrip(inside, 38 + 38 - inside, row);
            else
            {
                AddStrip(inside, left, row);
                AddStrip(38 + 38 - left, 38 + 38 - inside, row);
            }
        }
    }

    private static int Left(int row)
    {
        if (row < 0 || row >= FrameHeight)
            return 38;
        // Distance from the nearer end of the 80 rows, so one Corner profile serves top and
        // bottom; row 78 gives offset 1 and column 7.
        int offset = Mathf.Min(row, 79 - row);
        return offset < Corner.Length ? Corner[offset] : 4;
    }

    /// <summary>
    /// Converts a sprite pixel coordinate on an axis of source pixels into a local position over
    /// size units from start, honouring the low and high nine-slice borders.
    /// </summary>
    private static float Map(float coordinate, float source, float start,
        float size, float low, float high, float pixel)
    {
        float both = low + high;
        // Without borders the mapping is plain proportion: on a 75-pixel axis drawn 150 units
        // wide, column 9 maps to start + 18.
        if (both <= 0)
            return start + size * coordinate / source;
        // Border pixels keep one pixel's size, shrunk to size/both when the rectangle is too small
        // to hold both borders at full size.
        float edge = Mathf.Min(pixel, size / both);
        if (coordinate <= low)
            return start + coordinate * edge;
        if (coordinate >= source - high)
            return start + size - (source - coordinate) * edge;
        // Between the borders coordinates stretch linearly; with low = high = 10, pixel 1, size
        // 150 and source 75, column 37.5 lands at start + 10 + 27.5/55 × 130 = start + 75.
        return start + low * edge +
            (coordinate - low) / (source - both) * (size - both * edge);
    }
}

[HarmonyPatch(typeof(GuestCaravan), nameof(GuestCaravan.OnCaravan))]
internal static class CaravanFaithBonus
{
    /// <summary>
    /// Inserts ldarg_0 right before each Spawn call and turns the call into one to Grant. Grant
    /// therefore receives the spawner and Spawn's arguments already on the stack, followed by the
    /// GuestCaravan.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        var spawn = AccessTools.Method(typeof(DroppedShardSpawner), "Spawn");
        var grant = AccessTools.Method(typeof(CaravanFaithBonus), "Grant");
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(spawn))
            {
                // Labels move to the inserted load, so any jump that targeted the call still
                // pushes the caravan before Grant runs.
                yield return new CodeInstruction(OpCodes.Ldarg_0)
                    .MoveLabelsFrom(instruction);
                // Call replaces the original opcode because Grant is static.
                instruction.opcode = OpCodes.Call;
                instruction.operand = grant;
            }
            yield return instruction;
        }
    }

    /// <summary>
    /// Only caravans the plugin owns get its faith bonus; any other caravan, or a missing plugin
    /// instance, runs the original Spawn with unchanged arguments.
    /// </summary>
    private static void Grant(DroppedShardSpawner spawner, Vector3 position,
        int amount, ResourceType resource, bool onScreen, GuestCaravan guest)
    {
        DailyCaravanPlugin plugin = DailyCaravanPlugin.Instance;
        if (plugin != null && plugin.Owns(guest))
            plugin.GrantFaithBonus(spawner, position, amount, resource,
                onScreen);
        else
            spawner.Spawn(position, amount, resource, onScreen);
    }
}

[HarmonyPatch(typeof(UICard), nameof(UICard.DisplayKeywords))]
internal sealed class CaravanKeywordLayout : MonoBehaviour
{
    /// <summary>
    /// The merchant screen's private callback; its Target is how caravan-owned screens are
    /// recognised.
    /// </summary>
    private static readonly AccessTools.FieldRef<UIOverlayMerchant,
            Action<int, ResourceAmount[]>> Callback =
        AccessTools.FieldRefAccess<UIOverlayMerchant,
            Action<int, ResourceAmount[]>>("m_Callback");
    private static readonly AccessTools.FieldRef<UICardItem, Image> Kingdom =
        AccessTools.FieldRefAccess<UICardItem, Image>("kingdom");
    private RectTransform panel, canvas, resourceCounter;
    private GridLayoutGroup grid;
    private RectTransform[] obstacles;
    private float shift;
    private readonly Vector3[] corners = new Vector3[4];

    private static void Postfix(UICard __instance,
        UIEffectKeywordDictionary ___m_KeywordDictionary)
    {
        if (__instance is not UICardItem ||
            !___m_KeywordDictionary ||
            !___m_KeywordDictionary.isActiveAndEnabled)
            return;
        UIOverlayMerchant screen =
            __instance.GetComponentInParent<UIOverlayMerchant>();
        // Stops unless the callback target is a GuestCaravan the plugin owns, so other merchant
        // screens keep their normal tooltips.
        if (!screen || Callback(screen)?.Target is not GuestCaravan guest ||
            !DailyCaravanPlugin.Instance.Owns(guest))
            return;
        // Reuses an existing layout component, so repeated calls refresh one component instead of
        // stacking several.
        CaravanKeywordLayout layout =
            ___m_KeywordDictionary.GetComponent<CaravanKeywordLayout>()
            ?? ___m_KeywordDictionary.gameObject.AddComponent<CaravanKeywordLayout>();
        layout.panel = (RectTransform)layout.transform;
        layout.canvas = layout.GetComponentInParent<Canvas>()
            .rootCanvas.transform as RectTransform;
        layout.resourceCounter = UIManager.Instance
            .GetResourceAmount(ResourceType.Karma)?.transform as RectTransform;
        layout.grid = screen.transform.Find("Panel/ScrollArea/Viewport/Selection")
            ?.GetComponent<GridLayoutGroup>();
        // Obstacles are each card's button and the parent of its kingdom image, taken from all
        // cards under the screen, with nulls dropped.
        layout.obstacles = screen.GetComponentsInChildren<UICardItem>()
            .SelectMany(card => new[]
                { card.GetCardButton().transform as RectTransform,
                    Kingdom(card)?.transform.parent as RectTransform })
            .Where(rect => rect != null).ToArray();
    }

    /// <summary>
    /// Returns a rectangle's bounds in the panel's parent space, reusing one corners array, so all
    /// rectangles are compared in one space.
    /// </summary>
    private Rect Bounds(RectTransform rect)
    {
        rect.GetWorldCorners(corners);
        Vector3 min = panel.parent.InverseTransformPoint(corners[0]);
        Vector3 max = panel.parent.InverseTransformPoint(corners[2]);
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }

    private void LateUpdate()
    {
        if (obstacles == null || !canvas)
            return;
        const float marginFraction = 0.1f, padding = 4f;
        float need = 0f, space = float.PositiveInfinity;
        float horizontalNeed = 0f, horizontalSpace = float.PositiveInfinity;
        Rect surface = Bounds(canvas);
        // The upper limit sits 10% of the canvas height below its top, lowered to 4 units under
        // the karma counter when that counter is showing.
        float boundary = surface.yMax - surface.height * marginFraction;
        if (resourceCounter && resourceCounter.gameObject.activeInHierarchy)
            boundary = Mathf.Min(boundary,
                Bounds(resourceCounter).yMin - padding);
        foreach (RectTransform text in panel)
        {
            Rect rect = Bounds(text);
            // Removing the current shift measures each text at its unshifted place, so need and
            // space don't feed back on earlier frames' shift.
            rect.y -= shift;
            space = Mathf.Min(space, boundary - rect.yMax);
            foreach (RectTransform obstacle in obstacles)
            {
                if (!obstacle || !obstacle.gameObject.activeInHierarchy)
                    continue;
                Rect blocked = Bounds(obstacle);
                horizontalSpace = Mathf.Min(horizontalSpace, blocked.xMin);
                if (rect.Overlaps(blocked))
                {
                    // need is how far text must rise to sit 4 units above an overlapped obstacle:
                    // text with yMin 90 over an obstacle topping at 100 needs 14.
                    need = Mathf.Max(need, blocked.yMax + padding - rect.yMin);
                    horizontalNeed = Mathf.Max(horizontalNeed,
                        blocked.xMax + padding - rect.xMin + panel.anchoredPosition.x);
                }
            }
        }
        // The panel rises only if every text still fits under the limit; otherwise it returns to
        // its original place.
        SetShift(need <= space ? need : 0);
        // When the lift won't fit, the cards are spaced instead. This happens only if the
        // horizontal need fits between the canvas's left edge plus padding and the leftmost
        // obstacle, and a grid was found.
        if (need > space && horizontalNeed > 0 &&
            horizontalNeed <= horizontalSpace - surface.xMin - padding &&
            grid)
        {
            CaravanCardSpacing spacing =
                grid.GetComponent<CaravanCardSpacing>() ??
                grid.gameObject.AddComponent<CaravanCardSpacing>();
            // Converts the need from the panel's parent space into the grid's local space, where
            // MakeRoom applies padding.
            Vector3 local = grid.transform.InverseTransformVector(
                panel.parent.TransformVector(Vector3.right * horizontalNeed));
            spacing.MakeRoom(grid, local.x);
        }
    }

    private void SetShift(float value)
    {
        // Applies only the difference from the current shift, so the same value every frame
        // doesn't move the panel further.
        if (Mathf.Approximately(value, shift))
            return;
        panel.anchoredPosition += Vector2.up * (value - shift);
        shift = value;
    }

    private void OnDisable()
    {
        // Clearing obstacles keeps LateUpdate idle until the next Postfix sets the layout up
        // again.
        SetShift(0);
        obstacles = null;
    }
}

internal sealed class CaravanCardSpacing : MonoBehaviour
{
    private GridLayoutGroup grid;
    private int addedPadding;

    internal void MakeRoom(GridLayoutGroup target, float distance)
    {
        // Pads at most once until ResetSpacing; a repeat call, or a distance of zero or less,
        // changes nothing.
        if (addedPadding != 0 || distance <= 0)
            return;
        grid = target;
        // Padding is twice the distance rounded up: 10.2 units gives 21.
        addedPadding = Mathf.CeilToInt(2 * distance);
        grid.padding.right += addedPadding;
        // Rebuilds at once, so card positions change this frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(
            (RectTransform)grid.transform);
    }

    internal void ResetSpacing()
    {
        if (!grid || addedPadding == 0)
            return;
        // Removes exactly what MakeRoom added, then marks the grid for the next layout pass.
        grid.padding.right -= addedPadding;
        addedPadding = 0;
        LayoutRebuilder.MarkLayoutForRebuild(
            (RectTransform)grid.transform);
    }

    private void OnDisable()
    {
        ResetSpacing();
    }
}
