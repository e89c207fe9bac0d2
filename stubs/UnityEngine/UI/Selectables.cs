// Stand-in for the Unity engine: UI widgets (Selectable, Button, Toggle, Slider, Scrollbar, ScrollRect),
// holding their values and raising their events. Pointer events reach them through PointerInput.
using System;
using System.Globalization;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        [SerializeField] bool m_Interactable = true;
        [SerializeField] Transition m_Transition = Transition.ColorTint;
        [SerializeField] Graphic m_TargetGraphic;

        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public Transition transition { get => m_Transition; set => m_Transition = value; }
        public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }

        /// <summary>Interactable, and every CanvasGroup above lets it be.</summary>
        public virtual bool IsInteractable()
        {
            // Every enabled CanvasGroup above is checked on each call, and the walk never stops at
            // one with ignoreParentGroups set; Unity's Selectable caches the result and stops at
            // such a group.
            if (!m_Interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                    if (g.enabled && !g.interactable) return false;
            return true;
        }

        public virtual void Select()
        {
            var es = EventSystem.current;
            if (es != null) es.SetSelectedGameObject(gameObject);
        }

        internal virtual void OnSelectInternal() { }
        internal virtual void OnDeselectInternal() { }

        internal override void OnDisableInternal()
        {
            base.OnDisableInternal();
            var es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject == gameObject) es.SetSelectedGameObject(null);
        }

        internal override string DescribeInternal() => "interactable=" + (m_Interactable ? "true" : "false");
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [SerializeField] UnityEvent m_OnClick = new UnityEvent();

        public UnityEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (!isActiveAndEnabled || !IsInteractable()) return;
            m_OnClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [SerializeField] bool m_IsOn;
        public Graphic graphic;
        [SerializeField] UnityEvent<bool> m_OnValueChanged = new UnityEvent<bool>();

        public UnityEvent<bool> onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public bool isOn { get => m_IsOn; set => Set(value, true); }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        /// <summary>
        /// No ToggleGroup is consulted and graphic is never faded here; Unity's Toggle also updates
        /// its group and cross-fades graphic to match isOn.
        /// </summary>
        void Set(bool value, bool notify)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (notify) m_OnValueChanged.Invoke(m_IsOn);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (!isActiveAndEnabled || !IsInteractable()) return;
            isOn = !isOn;
        }

        internal override string DescribeInternal() => "isOn=" + (m_IsOn ? "true" : "false") + (interactable ? "" : " interactable=false");
    }

    public class Slider : Selectable, IPointerDownHandler, IDragHandler
    {
        [SerializeField] float m_MinValue;
        [SerializeField] float m_MaxValue = 1f;
        [SerializeField] bool m_WholeNumbers;
        [SerializeField] float m_Value;
        [SerializeField] UnityEvent<float> m_OnValueChanged = new UnityEvent<float>();
        public RectTransform fillRect;
        public RectTransform handleRect;

        public UnityEvent<float> onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public float minValue { get => m_MinValue; set { if (m_MinValue == value) return; m_MinValue = value; Set(m_Value, true); } }
        public float maxValue { get => m_MaxValue; set { if (m_MaxValue == value) return; m_MaxValue = value; Set(m_Value, true); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { if (m_WholeNumbers == value) return; m_WholeNumbers = value; Set(m_Value, true); } }
        public float value { get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value, true); }
        public float normalizedValue
        {
            get => Mathf.Approximately(m_MinValue, m_MaxValue) ? 0f : Mathf.InverseLerp(m_MinValue, m_MaxValue, value);
            set => this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value);
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        float Clamp(float v)
        {
            float c = Mathf.Clamp(v, Mathf.Min(m_MinValue, m_MaxValue), Mathf.Max(m_MinValue, m_MaxValue));
            return m_WholeNumbers ? Mathf.Round(c) : c;
        }

        void Set(float input, bool notify)
        {
            float v = Clamp(input);
            if (m_Value == v) { UpdateVisuals(); return; }
            m_Value = v;
            UpdateVisuals();
            if (notify) m_OnValueChanged.Invoke(v);
        }

        /// <summary>Fill and handle follow the value along x, as a left-to-right slider's do.</summary>
        void UpdateVisuals()
        {
            float n = normalizedValue;
            // The fill always has its anchors moved, even when fillRect holds an Image of type
            // Filled; Unity's Slider sets that Image's fillAmount instead.
            if (fillRect != null) { fillRect.anchorMin = new Vector2(0f, fillRect.anchorMin.y); fillRect.anchorMax = new Vector2(n, fillRect.anchorMax.y); }
            if (handleRect != null) { handleRect.anchorMin = new Vector2(n, handleRect.anchorMin.y); handleRect.anchorMax = new Vector2(n, handleRect.anchorMax.y); }
        }

        /// <summary>A press or drag sets the value from where the pointer is along the slider.</summary>
        void FromPointer(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !isActiveAndEnabled || !IsInteractable()) return;
            var area = handleRect != null && handleRect.parent is RectTransform hp ? hp : fillRect != null && fillRect.parent is RectTransform fp ? fp : transform as RectTransform;
            // The null camera maps the point as on a Screen Space Overlay canvas whatever the
            // canvas mode, and a press on the handle jumps to the pointer; Unity's Slider uses the
            // press camera and keeps the grab offset.
            if (area == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, null, out Vector2 local)) return;
            Rect r = area.rect;
            if (r.width > 0f) normalizedValue = Mathf.Clamp01((local.x - r.xMin) / r.width);
        }

        public virtual void OnPointerDown(PointerEventData eventData) => FromPointer(eventData);
        public virtual void OnDrag(PointerEventData eventData) => FromPointer(eventData);

        internal override string DescribeInternal() =>
            FormattableString.Invariant($"value={value:0.###} min={m_MinValue:0.###} max={m_MaxValue:0.###}") + (m_WholeNumbers ? " whole" : "") + (interactable ? "" : " interactable=false");
    }

    public class Scrollbar : Selectable
    {
        [SerializeField] float m_Value;
        public RectTransform handleRect;

        /// <summary>
        /// Setting value only clamps and stores it: no event is raised and handleRect is not moved,
        /// unlike Unity's Scrollbar, which raises onValueChanged and updates its handle.
        /// </summary>
        public float value { get => m_Value; set => m_Value = Mathf.Clamp01(value); }

        internal override string DescribeInternal() => "value=" + m_Value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : MonoBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;

        RectTransform ViewRect => viewport != null ? viewport : transform as RectTransform;

        /// <summary>0 at the bottom of the content, 1 at its top, from where the content sits in the viewport.</summary>
        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }

        void Bounds(int axis, out float viewMin, out float contentMin, out float hidden)
        {
            var view = ViewRect;
            Rect vr = view.rect;
            Rect cr = content.rect;
            Vector3 a = view.InverseTransformPoint(content.TransformPoint(new Vector3(cr.xMin, cr.yMin)));
            Vector3 b = view.InverseTransformPoint(content.TransformPoint(new Vector3(cr.xMax, cr.yMax)));
            viewMin = axis == 0 ? vr.xMin : vr.yMin;
            contentMin = axis == 0 ? Mathf.Min(a.x, b.x) : Mathf.Min(a.y, b.y);
            float contentSize = axis == 0 ? Mathf.Abs(b.x - a.x) : Mathf.Abs(b.y - a.y);
            hidden = contentSize - (axis == 0 ? vr.width : vr.height);
        }

        float GetNormalized(int axis)
        {
            if (content == null || ViewRect == null) return 0f;
            Bounds(axis, out float viewMin, out float contentMin, out float hidden);
            if (Mathf.Abs(hidden) < 0.001f) return viewMin > contentMin + 0.001f ? 1f : 0f;
            return (viewMin - contentMin) / hidden;
        }

        void SetNormalized(float value, int axis)
        {
            if (content == null || ViewRect == null) return;
            Bounds(axis, out float viewMin, out float contentMin, out float hidden);
            float shift = viewMin - value * hidden - contentMin;
            if (Mathf.Abs(shift) < 0.0001f) return;
            // The shift is in viewport space; scaled into the content's parent space.
            Vector3 inParent = content.parent != null
                ? content.parent.InverseTransformPoint(ViewRect.TransformPoint(axis == 0 ? new Vector3(shift, 0f) : new Vector3(0f, shift))) -
                  content.parent.InverseTransformPoint(ViewRect.TransformPoint(Vector3.zero))
                : (axis == 0 ? new Vector3(shift, 0f) : new Vector3(0f, shift));
            content.localPosition += inParent;
        }

        /// <summary>The wheel moves the content (wheel up shows what is above); Clamped keeps it inside the viewport.</summary>
        public virtual void OnScroll(PointerEventData data)
        {
            if (!isActiveAndEnabled || content == null) return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0f; }
            if (horizontal && !vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0f; }
            content.anchoredPosition += delta * scrollSensitivity;
            if (movementType != MovementType.Clamped) return;
            if (horizontal) SetNormalized(Mathf.Clamp01(GetNormalized(0)), 0);
            if (vertical) SetNormalized(Mathf.Clamp01(GetNormalized(1)), 1);
        }
    }
}
