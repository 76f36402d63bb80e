/*
 * Stand-in for Unity's UI (UnityEngine.UI), its event system (UnityEngine.EventSystems) and
 * TextMeshPro (TMPro). Graphics draw nothing: a dirty, enabled graphic gets OnPopulateMesh into a
 * VertexHelper on the frame step, and its vertices and triangles stay readable. The event system
 * keeps the selection, and the host points at objects.
 */
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button;
    }

    public class UIBehaviour : MonoBehaviour { }

    public sealed class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public bool alreadySelecting { get; private set; }

        void OnEnable() => current = this;

        public void SetSelectedGameObject(GameObject selected)
        {
            if (alreadySelecting || selected == currentSelectedGameObject) return;
            alreadySelecting = true;
            var data = new BaseEventData();
            if (currentSelectedGameObject)
                foreach (IDeselectHandler handler in currentSelectedGameObject.GetComponents<IDeselectHandler>()) handler.OnDeselect(data);
            currentSelectedGameObject = selected;
            if (selected)
                foreach (ISelectHandler handler in selected.GetComponents<ISelectHandler>()) handler.OnSelect(data);
            alreadySelecting = false;
        }

        /// <summary>Host: the pointer enters, leaves, presses or releases on an object.</summary>
        public void PointerEnter(GameObject target) { foreach (var h in target.GetComponents<IPointerEnterHandler>()) h.OnPointerEnter(new PointerEventData()); }
        public void PointerExit(GameObject target) { foreach (var h in target.GetComponents<IPointerExitHandler>()) h.OnPointerExit(new PointerEventData()); }
        public void PointerDown(GameObject target) { foreach (var h in target.GetComponents<IPointerDownHandler>()) h.OnPointerDown(new PointerEventData()); }
        public void PointerUp(GameObject target) { foreach (var h in target.GetComponents<IPointerUpHandler>()) h.OnPointerUp(new PointerEventData()); }
    }
}

namespace UnityEngine.UI
{
    public sealed class VertexHelper
    {
        /// <summary>Host: the mesh as built.</summary>
        public readonly List<Vector3> positions = new List<Vector3>();
        public readonly List<int> indices = new List<int>();

        public int currentVertCount => positions.Count;
        public void Clear() { positions.Clear(); indices.Clear(); }
        /// <summary>
        /// Color and uv0 are dropped here, while Unity's VertexHelper stores them with each vertex.
        /// </summary>
        public void AddVert(Vector3 position, Color color, Vector2 uv0) => positions.Add(position);
        public void AddTriangle(int a, int b, int c) => indices.AddRange(new[] { a, b, c });
    }

    public abstract class Graphic : UIBehaviour
    {
        bool dirty;
        /// <summary>Host: the mesh of the last rebuild.</summary>
        public readonly VertexHelper mesh = new VertexHelper();
        public bool raycastTarget = true;
        public Color color = Color.white;
        public RectTransform rectTransform => (RectTransform)transform;

        public void SetVerticesDirty() => dirty = true;
        protected virtual void OnEnable() => SetVerticesDirty();
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();

        internal void Rebuild()
        {
            if (!dirty) return;
            dirty = false;
            OnPopulateMesh(mesh);
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public sealed class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        Sprite current;
        public Sprite sprite { get => current; set { current = value; SetVerticesDirty(); } }
        public Type type;
        public bool preserveAspect;
        public float pixelsPerUnitMultiplier = 1;
        /// <summary>
        /// The stub always divides by 100, while Unity divides by the canvas's
        /// referencePixelsPerUnit, which is 100 by default; with no sprite both give 1.
        /// </summary>
        public float pixelsPerUnit => current ? current.pixelsPerUnit / 100f : 1f;
        public Rect GetPixelAdjustedRect() => rectTransform.rect;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        /// <summary>
        /// Unity's IsInteractable also gives false when a parent CanvasGroup blocks interaction;
        /// the stub reads only the field.
        /// </summary>
        public bool IsInteractable() => interactable;
    }

    public sealed class Button : Selectable { }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
    }

    /// <summary>Lays nothing out: cells stay where the game placed them.</summary>
    public sealed class GridLayoutGroup : LayoutGroup { }

    public sealed class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout;
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Both methods are empty, so no layout is ever computed, whereas Unity's
        /// ForceRebuildLayoutImmediate lays out the rectangle's children at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public class TextMeshProUGUI : MaskableGraphic
    {
        public string text = "";
        /// <summary>Each character is 10 wide and 20 high, centred in the rectangle.</summary>
        public Bounds textBounds { get; private set; }

        public void ForceMeshUpdate()
        {
            Rect area = rectTransform.rect;
            textBounds = string.IsNullOrEmpty(text) ? default
                : new Bounds(new Vector3(area.x + area.width / 2, area.y + area.height / 2), new Vector3(10 * text.Length, 20));
        }
    }
}
