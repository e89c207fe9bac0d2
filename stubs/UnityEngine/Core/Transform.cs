// Stand-in for the Unity engine: Transform and RectTransform hierarchy (children, paths, sibling
// order, local and world position, rotation and scale). Layout is not computed.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        internal Vector3 _localPosition;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = Vector3.one;

        internal virtual void CopyFrom(Transform o)
        {
            _localPosition = o._localPosition;
            _localRotation = o._localRotation;
            _localScale = o._localScale;
        }

        // ---------------------------------------------------------------- hierarchy
        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
        public int GetSiblingIndex() => _parent != null ? _parent._children.IndexOf(this) : GameObject.SceneRoots().ToList().IndexOf(gameObject);
        public void SetSiblingIndex(int index)
        {
            // A root transform keeps its place here, unlike Unity, which reorders root objects
            // within the scene.
            if (_parent == null) return;
            var list = _parent._children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
            _parent.NotifyChildrenChanged();
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public void DetachChildren() { foreach (var c in _children.ToArray()) c.SetParent(null); }

        public Transform Find(string path)
        {
            if (path == null) return null;
            Transform cur = this;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                if (part == "..") { cur = cur._parent; if (cur == null) return null; continue; }
                Transform next = null;
                foreach (var c in cur._children)
                    if (!c._destroyed && c.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            // As in Unity, a transform is never put under itself or one of its own children.
            if (p == _parent || p != null && p.IsChildOf(this)) return;
            var before = gameObject.CollectActiveStates();
            var old = _parent;
            SetParentNoEvents(p, worldPositionStays);
            GameObject.ApplyActiveChanges(before);
            old?.NotifyChildrenChanged();
            p?.NotifyChildrenChanged();
        }

        internal void SetParentNoEvents(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                _localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
        }
        static float Div(float a, float b) => Mathf.Abs(b) < 1e-8f ? a : a / b;

        internal void NotifyChildrenChanged()
        {
            if (_destroyed || _go == null || !_go._registered) return;
            foreach (var c in _go._components.ToArray())
                if (c is MonoBehaviour mb && mb._awoken && !mb._destroyed) Messages.Send(mb, "OnTransformChildrenChanged");
        }

        // ---------------------------------------------------------------- local and world space
        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = Quaternion.Normalize(value); }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => _localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = Quaternion.Normalize(_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value);
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        internal override string DescribeInternal() => "position=" + position + ", rotation=" + eulerAngles;

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return _parent == null ? local : _parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = _parent == null ? p : _parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(_localRotation) * (inParent - _localPosition);
            return new Vector3(Div(v.x, _localScale.x), Div(v.y, _localScale.y), Div(v.z, _localScale.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void Translate(Vector3 t, Space relativeTo = Space.Self) =>
            position += relativeTo == Space.Self ? TransformDirection(t) : t;

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = _localRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z), Space.Self);
        public void Rotate(float x, float y, float z, Space relativeTo) => Rotate(new Vector3(x, y, z), relativeTo);
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self) localRotation = _localRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        public void LookAt(Transform target) => LookAt(target.position);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(dir, worldUp);
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public enum Edge { Left, Right, Top, Bottom }

        internal static readonly Vector2 ScreenSize = new Vector2(1920f, 1080f);

        Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        Vector2 _sizeDelta = new Vector2(100f, 100f);
        Vector2 _pivot = new Vector2(0.5f, 0.5f);

        internal override void CopyFrom(Transform o)
        {
            base.CopyFrom(o);
            if (o is RectTransform r)
            {
                _anchorMin = r._anchorMin; _anchorMax = r._anchorMax; _sizeDelta = r._sizeDelta; _pivot = r._pivot;
            }
        }

        /// <summary>
        /// Mapped straight to localPosition in this stub; in Unity it is measured from the anchor
        /// reference point, so the two differ when the anchors or the parent's pivot are off
        /// centre.
        /// </summary>
        public Vector2 anchoredPosition
        {
            get => new Vector2(_localPosition.x, _localPosition.y);
            set => _localPosition = new Vector3(value.x, value.y, _localPosition.z);
        }
        // Outside a canvas (a scene object built as a view) the world position is what matters.
        internal override string DescribeInternal() =>
            GetComponentInParent<Canvas>() != null ? "anchoredPosition=" + anchoredPosition : base.DescribeInternal();
        public Vector2 anchorMin { get => _anchorMin; set { _anchorMin = value; Changed(); } }
        public Vector2 anchorMax { get => _anchorMax; set { _anchorMax = value; Changed(); } }
        public Vector2 pivot { get => _pivot; set => _pivot = value; }
        public Vector2 sizeDelta
        {
            get => _sizeDelta;
            set { if (_sizeDelta == value) { _sizeDelta = value; return; } _sizeDelta = value; Changed(); }
        }

        /// <summary>
        /// With no RectTransform parent the size is a fixed 1920 by 1080 here, where Unity would
        /// use the real screen or canvas size.
        /// </summary>
        Vector2 ParentSize => _parent is RectTransform pr ? pr.rect.size : ScreenSize;

        public Rect rect
        {
            get
            {
                Vector2 ps = ParentSize;
                float w = _sizeDelta.x + ps.x * (_anchorMax.x - _anchorMin.x);
                float h = _sizeDelta.y + ps.y * (_anchorMax.y - _anchorMin.y);
                return new Rect(-_pivot.x * w, -_pivot.y * h, w, h);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            set
            {
                Vector2 d = value - offsetMin;
                _sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - _pivot);
                Changed();
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            set
            {
                Vector2 d = value - offsetMax;
                _sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, _pivot);
                Changed();
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 ps = ParentSize;
            if (axis == Axis.Horizontal) sizeDelta = new Vector2(size - ps.x * (_anchorMax.x - _anchorMin.x), _sizeDelta.y);
            else sizeDelta = new Vector2(_sizeDelta.x, size - ps.y * (_anchorMax.y - _anchorMin.y));
        }

        /// <summary>
        /// An array shorter than four, or null, throws here; Unity instead logs an error and
        /// returns.
        /// </summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }

        void Changed()
        {
            if (_go == null || !_go._registered || _destroyed) return;
            foreach (var c in _go._components.ToArray())
                if (c is MonoBehaviour mb && mb._awoken && mb.isActiveAndEnabled) Messages.Send(mb, "OnRectTransformDimensionsChange");
        }
    }
}
