// Stand-in for the Unity engine: Canvas, CanvasGroup, CanvasRenderer and RectTransformUtility.
// Nothing is drawn; a root overlay canvas lays its rect over the screen so that a UI object's world
// position is its position in screen pixels, as in the engine.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed class Canvas : Behaviour
    {
        [SerializeField] RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        [SerializeField] float m_ScaleFactor = 1f;
        public bool overrideSorting;
        public int sortingOrder;
        public Camera worldCamera;

        public RenderMode renderMode { get => m_RenderMode; set { m_RenderMode = value; DriveRootRect(); } }
        public float scaleFactor { get => m_ScaleFactor; set { m_ScaleFactor = Mathf.Max(0.01f, value); DriveRootRect(); } }

        public static void ForceUpdateCanvases() { }

        internal override void OnEnableInternal() => DriveRootRect();

        /// <summary>A root overlay canvas covers the screen: centred on it, screen size over scaleFactor, scaled by scaleFactor.</summary>
        void DriveRootRect()
        {
            if (_go == null || m_RenderMode != RenderMode.ScreenSpaceOverlay) return;
            if (!(transform is RectTransform rt) || rt.parent != null) return;
            Vector2 screen = RectTransform.ScreenSize;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = screen / m_ScaleFactor;
            rt.localScale = new Vector3(m_ScaleFactor, m_ScaleFactor, m_ScaleFactor);
            rt.localRotation = Quaternion.identity;
            rt.localPosition = new Vector3(screen.x / 2f, screen.y / 2f, 0f);
        }
    }

    [DisallowMultipleComponent]
    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] float m_Alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;

        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }

        internal override string DescribeInternal() =>
            FormattableString.Invariant($"alpha={m_Alpha:0.##}") + (interactable ? "" : " not interactable") + (blocksRaycasts ? "" : " no raycasts");
    }

    [DisallowMultipleComponent]
    public sealed class CanvasRenderer : Component { }

    public static class RectTransformUtility
    {
        /// <summary>Where the screen point's ray meets the rect's plane: a camera's ray, or with no camera
        /// (overlay canvas) the line through (x, y) along the z axis, since world units are screen pixels there.</summary>
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (rect == null) return false;
            Ray ray = cam != null ? cam.ScreenPointToRay(screenPoint) : new Ray(new Vector3(screenPoint.x, screenPoint.y, 0f), Vector3.forward);
            Vector3 normal = rect.rotation * Vector3.forward;
            float denom = Vector3.Dot(normal, ray.direction);
            if (Mathf.Abs(denom) < 1e-6f) return false;
            float t = Vector3.Dot(rect.position - ray.origin, normal) / denom;
            if (cam != null && t < 0f) return false;
            worldPoint = ray.GetPoint(t);
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world)) return false;
            Vector3 local = rect.InverseTransformPoint(world);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            RectangleContainsScreenPoint(rect, screenPoint, null);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);

        internal static bool ContainsWorldPointInternal(RectTransform rect, Vector2 point) =>
            rect != null && RectangleContainsScreenPoint(rect, point, null);
    }
}
