// Stand-in for the Unity engine: the UI event system (EventSystem, pointer event data, handler
// interfaces, UI raycasts) and PointerInput, which the Player and tests use to click, hover, drag,
// scroll and type on UI objects, dispatched up the hierarchy as the engine does.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;
using TMPro;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public class BaseEventData
    {
        internal readonly EventSystem _eventSystem;
        public BaseEventData(EventSystem eventSystem) { _eventSystem = eventSystem; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    /// <summary>Holds the selected object; raycasts the UI. The first enabled one is `current`.</summary>
    public class EventSystem : MonoBehaviour
    {
        static readonly List<EventSystem> s_systems = new List<EventSystem>();

        [NonSerialized] GameObject _selected;
        [NonSerialized] bool _selecting;

        public static EventSystem current
        {
            get
            {
                s_systems.RemoveAll(e => e == null);
                return s_systems.Count > 0 ? s_systems[0] : null;
            }
        }

        public GameObject currentSelectedGameObject => _selected;

        internal override void OnEnableInternal()
        {
            base.OnEnableInternal();
            if (!s_systems.Contains(this)) s_systems.Add(this);
        }

        internal override void OnDisableInternal()
        {
            base.OnDisableInternal();
            s_systems.Remove(this);
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (_selecting)
            {
                Debug.LogError("Attempting to select " + (selected != null ? selected.name : "null") + " while already selecting an object.");
                return;
            }
            if (selected == _selected) return;
            _selecting = true;
            try
            {
                // Only Selectable components hear the change here; Unity sends OnDeselect and
                // OnSelect to every enabled component on the object that handles deselect or
                // select events.
                if (_selected != null)
                    foreach (var s in _selected.GetComponents<Selectable>())
                        if (s.isActiveAndEnabled) s.OnDeselectInternal();
                _selected = selected;
                if (_selected != null)
                    foreach (var s in _selected.GetComponents<Selectable>())
                        if (s.isActiveAndEnabled) s.OnSelectInternal();
            }
            finally { _selecting = false; }
        }

        /// <summary>The UI objects under eventData.position, topmost first: active Graphics that are raycast
        /// targets, whose rect holds the point, not clipped by a Mask/RectMask2D nor under a CanvasGroup
        /// that blocks no raycasts. Canvas sortingOrder first, then drawing (hierarchy) order.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            // A raycast-target Graphic is hit here with no GraphicRaycaster, or even a Canvas,
            // above it, and hits are ordered by sortingOrder and hierarchy alone; Unity raycasts
            // only canvases that carry a GraphicRaycaster and also weighs cameras and sorting
            // layers.
            raycastResults.Clear();
            Vector2 p = eventData.position;
            var hits = new List<(GameObject go, int order, int index)>();
            int index = 0;
            foreach (var root in GameObject.SceneRoots())
                foreach (var go in root.SelfAndDescendants())
                {
                    index++;
                    if (!go.activeInHierarchy) continue;
                    foreach (var g in go.GetComponents<Graphic>())
                    {
                        if (!g.isActiveAndEnabled || !g.raycastTarget || g is TextMeshPro) continue;
                        if (!RectTransformUtility.ContainsWorldPointInternal(g.rectTransform, p)) continue;
                        if (!Reachable(go, p, out int order)) continue;
                        hits.Add((go, order, index));
                        break;
                    }
                }
            foreach (var h in hits.OrderByDescending(h => h.order).ThenByDescending(h => h.index))
                raycastResults.Add(new RaycastResult { gameObject = h.go });
        }

        static bool Reachable(GameObject go, Vector2 p, out int order)
        {
            order = 0;
            bool sorted = false;
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                var tg = t.gameObject;
                foreach (var cg in tg.GetComponents<CanvasGroup>())
                    if (cg.enabled && !cg.blocksRaycasts) return false;
                if (t != go.transform)
                {
                    foreach (var m in tg.GetComponents<Mask>())
                        if (m.enabled && !RectTransformUtility.ContainsWorldPointInternal(t as RectTransform, p)) return false;
                    foreach (var m in tg.GetComponents<RectMask2D>())
                        if (m.enabled && !RectTransformUtility.ContainsWorldPointInternal(t as RectTransform, p)) return false;
                }
                var canvas = tg.GetComponent<Canvas>();
                if (canvas != null)
                {
                    if (!canvas.enabled) return false;
                    if (!sorted && (canvas.overrideSorting || t.parent == null)) { order = canvas.sortingOrder; sorted = true; }
                }
            }
            return true;
        }
    }

    /// <summary>Sends events to handlers the way the engine's ExecuteEvents does.</summary>
    internal static class UIEvents
    {
        static bool Accepts(Component c) => !(c is Behaviour b) || b.isActiveAndEnabled;

        internal static bool Has<T>(GameObject go) => go != null && go.GetComponents<T>().Any(h => Accepts((Component)(object)h));

        /// <summary>The first object up the parent chain (go itself first) with an enabled handler T.</summary>
        internal static GameObject Handler<T>(GameObject go)
        {
            for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
                if (Has<T>(t.gameObject)) return t.gameObject;
            return null;
        }

        /// <summary>Calls every enabled component of go implementing T; an exception is logged, not thrown.</summary>
        internal static bool Execute<T>(GameObject go, Action<T> call)
        {
            if (go == null) return false;
            bool any = false;
            foreach (var h in go.GetComponents<T>())
            {
                if (!Accepts((Component)(object)h)) continue;
                any = true;
                try { call(h); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return any;
        }

        internal static GameObject ExecuteHierarchy<T>(GameObject go, Action<T> call)
        {
            var target = Handler<T>(go);
            Execute(target, call);
            return target;
        }
    }

    /// <summary>Pointer and keyboard actions on UI objects for the Player and tests. Input's mouse state is left as it is.</summary>
    internal static class PointerInput
    {
        static GameObject s_hovered;

        static EventSystem EnsureEventSystem()
        {
            var es = EventSystem.current;
            // When the scene has no EventSystem one is created, so these actions still reach
            // handlers, whereas Unity delivers no pointer events without an EventSystem.
            if (es == null) es = new GameObject("EventSystem").AddComponent<EventSystem>();
            return es;
        }

        /// <summary>The centre of go's world rect (its position when it has no RectTransform).</summary>
        internal static Vector2 CenterOf(GameObject go)
        {
            if (go == null) return Vector2.zero;
            if (go.transform is RectTransform rt) return rt.TransformPoint(rt.rect.center);
            return go.transform.position;
        }

        static PointerEventData Data(EventSystem es, GameObject go, PointerEventData.InputButton button) =>
            new PointerEventData(es) { button = button, position = CenterOf(go) };

        internal static void Click(GameObject go, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            // Events go straight to go and its parents, with the pointer placed at its centre and
            // no raycast picking the target, so an object covered by another or not a raycast
            // target is still clicked, and no pointer enter comes first as it would for a real
            // press in Unity.
            if (go == null) throw new ArgumentNullException(nameof(go));
            var es = EnsureEventSystem();
            var data = Data(es, go, button);
            // Pressing on something selects the selectable under the pointer, or clears the selection.
            GameObject selectable = UIEvents.Handler<Selectable>(go);
            var sel = selectable != null ? selectable.GetComponent<Selectable>() : null;
            es.SetSelectedGameObject(sel != null && sel.IsInteractable() ? selectable : null);
            UIEvents.ExecuteHierarchy<IPointerDownHandler>(go, h => h.OnPointerDown(data));
            UIEvents.ExecuteHierarchy<IPointerUpHandler>(go, h => h.OnPointerUp(data));
            UIEvents.ExecuteHierarchy<IPointerClickHandler>(go, h => h.OnPointerClick(data));
        }

        internal static void Hover(GameObject go)
        {
            if (go == null) { Exit(); return; }
            if (go == s_hovered) return;
            var es = EnsureEventSystem();
            var data = Data(es, go, PointerEventData.InputButton.Left);
            var newChain = Chain(go);
            var oldChain = Chain(s_hovered);
            foreach (var o in oldChain)
                if (!newChain.Contains(o)) UIEvents.Execute<IPointerExitHandler>(o, h => h.OnPointerExit(data));
            s_hovered = go;
            foreach (var n in newChain)
                if (!oldChain.Contains(n)) UIEvents.Execute<IPointerEnterHandler>(n, h => h.OnPointerEnter(data));
        }

        internal static void Exit()
        {
            if (s_hovered == null) { s_hovered = null; return; }
            var data = Data(EnsureEventSystem(), s_hovered, PointerEventData.InputButton.Left);
            var chain = Chain(s_hovered);
            s_hovered = null;
            foreach (var o in chain) UIEvents.Execute<IPointerExitHandler>(o, h => h.OnPointerExit(data));
        }

        static List<GameObject> Chain(GameObject go)
        {
            var list = new List<GameObject>();
            if (go == null) return list;
            for (Transform t = go.transform; t != null; t = t.parent) list.Add(t.gameObject);
            return list;
        }

        /// <summary>Begin drag, one drag, drop on `to`, end drag, as a press on `from` moved to `to` (or by `by` pixels) and released.
        /// As in the engine, the dragged object is the first one up from `from` with an IDragHandler; with none, nothing is dragged or dropped.</summary>
        internal static void Drag(GameObject from, GameObject to, PointerEventData.InputButton button = PointerEventData.InputButton.Left, Vector2? by = null)
        {
            if (from == null) throw new ArgumentNullException(nameof(from));
            var es = EnsureEventSystem();
            Vector2 start = CenterOf(from), end = by.HasValue ? start + by.Value : to != null ? CenterOf(to) : start;
            var data = new PointerEventData(es) { button = button, position = start };
            GameObject dragged = UIEvents.Handler<IDragHandler>(from);
            if (dragged == null) return;
            // Begin drag and drag fire even when the pointer does not move, and no pointer down,
            // up or click is sent, whereas Unity starts a drag only after a press moves past the
            // drag threshold.
            UIEvents.Execute<IBeginDragHandler>(dragged, h => h.OnBeginDrag(data));
            data.position = end;
            data.delta = end - start;
            UIEvents.Execute<IDragHandler>(dragged, h => h.OnDrag(data));
            data.delta = Vector2.zero;
            if (to != null) UIEvents.ExecuteHierarchy<IDropHandler>(to, h => h.OnDrop(data));
            UIEvents.Execute<IEndDragHandler>(dragged, h => h.OnEndDrag(data));
        }

        internal static void Scroll(GameObject go, Vector2 delta)
        {
            if (go == null) throw new ArgumentNullException(nameof(go));
            var data = Data(EnsureEventSystem(), go, PointerEventData.InputButton.Left);
            data.scrollDelta = delta;
            UIEvents.ExecuteHierarchy<IScrollHandler>(go, h => h.OnScroll(data));
        }

        static TMP_InputField FieldOn(GameObject go)
        {
            if (go == null) throw new ArgumentNullException(nameof(go));
            var field = go.GetComponent<TMP_InputField>() ?? go.GetComponentInChildren<TMP_InputField>();
            if (field == null) throw new InvalidOperationException($"No active TMP_InputField on '{go.name}' or its children.");
            return field;
        }

        /// <summary>Focuses the field on go (or under it), selects it, and sets its text raising onValueChanged.</summary>
        internal static void Type(GameObject go, string text)
        {
            var field = FieldOn(go);
            if (!field.isActiveAndEnabled || !field.IsInteractable())
                throw new InvalidOperationException($"The TMP_InputField on '{field.name}' is not active and interactable.");
            var es = EnsureEventSystem();
            es.SetSelectedGameObject(field.gameObject);
            field.ActivateInputField();
            field.text = text ?? "";
            field.caretPosition = field.text.Length;
        }

        /// <summary>As pressing Enter in the field: onEndEdit with its text, and the field loses focus.</summary>
        internal static void Submit(GameObject go)
        {
            var field = FieldOn(go);
            if (!field.isFocused) field.ActivateInputField();
            field.DeactivateInputField();
        }
    }
}
