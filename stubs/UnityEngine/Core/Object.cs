// Stand-in for the Unity engine: the object model (Object, GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject). Destroyed objects compare equal to null; components get their
// Awake/OnEnable/OnDisable/OnDestroy messages as the engine sends them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Player")]
[assembly: InternalsVisibleTo("Antigravity.Tests")]

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum HideFlags { None = 0, HideAndDontSave = 61, DontSave = 52 }

    public class Object
    {
        static int s_nextId = 1;
        internal readonly int _instanceId = s_nextId++;
        internal bool _destroyed;
        string _name = "";

        public string name { get => GetNameInternal(); set => SetNameInternal(value); }
        public HideFlags hideFlags { get; set; }
        internal virtual string GetNameInternal() => _name;
        internal virtual void SetNameInternal(string v) { _name = v ?? ""; }

        public int GetInstanceID() => _instanceId;

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && IsNull(this));
        public override int GetHashCode() => _instanceId;
        public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().FullName})";

        // ---------------------------------------------------------------- destruction
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored, so prefab sources marked _isAsset are destroyed like
        /// scene objects, whereas Unity refuses to destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }
        internal virtual void DestroyNow() { _destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject._dontDestroy = true;
        }

        // ---------------------------------------------------------------- search
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => Find<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Find<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Find<T>(includeInactive).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => Find<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => Find<T>(inactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => Find<T>(false).FirstOrDefault();
        /// <summary>
        /// sortMode is ignored and results come in the order objects were added to s_all, whereas
        /// Unity sorts them by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Find<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object =>
            Find<T>(inactive == FindObjectsInactive.Include).ToArray();
        public static Object FindObjectOfType(Type type) => FindAll(type, false).FirstOrDefault();

        static IEnumerable<T> Find<T>(bool includeInactive) where T : Object => FindAll(typeof(T), includeInactive).Cast<T>();

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                foreach (var so in ScriptableObject.s_live.ToArray())
                    if (!IsNull(so) && type.IsInstanceOfType(so)) yield return so;
                yield break;
            }
            foreach (var go in GameObject.s_all.ToArray())
            {
                if (IsNull(go) || go._isAsset) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type == typeof(GameObject)) { yield return go; continue; }
                foreach (var c in go._components.ToArray())
                    if (!IsNull(c) && type.IsInstanceOfType(c)) yield return c;
            }
        }

        // ---------------------------------------------------------------- instantiation
        public static T Instantiate<T>(T original) where T : Object => (T)InstantiateInternal(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)InstantiateInternal(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)InstantiateInternal(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)InstantiateInternal(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)InstantiateInternal(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => InstantiateInternal(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => InstantiateInternal(original, parent, false, null, null);

        internal static Object InstantiateInternal(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)Cloner.CloneLoose(original);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = Cloner.CloneTree(srcGo, map);
            clone.name = srcGo.name + "(Clone)";
            Transform t = clone.transform;
            if (parent != null) t.SetParentNoEvents(parent, worldStays);
            if (pos.HasValue) t.position = pos.Value;
            if (rot.HasValue) t.rotation = rot.Value;
            clone.RegisterTree();
            if (parent != null) parent.NotifyChildrenChanged();
            if (clone.activeInHierarchy) clone.ActivateTree();
            return map[original];
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();

        internal readonly List<Component> _components = new List<Component>();
        internal Transform _transform;
        internal bool _activeSelf = true;
        internal bool _dontDestroy;
        internal bool _isAsset;       // copy sources (prefabs): outside the scene
        internal bool _registered;
        /// <summary>
        /// Any string is accepted, whereas Unity rejects a tag that is not defined in the project's
        /// tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(c => typeof(RectTransform).IsAssignableFrom(c));
            _transform = rect ? new RectTransform() : new Transform();
            _transform._go = this;
            _components.Add(_transform);
            _registered = true;
            s_all.Add(this);
            foreach (var c in components)
                if (!typeof(Transform).IsAssignableFrom(c)) AddComponent(c);
        }

        // Used by the cloner: no registration, no messages.
        internal GameObject(string name, bool rectTransform, bool unregistered)
        {
            this.name = name;
            _transform = rectTransform ? new RectTransform() : new Transform();
            _transform._go = this;
            _components.Add(_transform);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && (_transform._parent == null || _transform._parent.gameObject.activeInHierarchy);
        public bool isStatic { get; set; }
        /// <summary>
        /// Always the active scene, whereas in Unity it is the scene that holds this object.
        /// </summary>
        public UnityEngine.SceneManagement.Scene scene => UnityEngine.SceneManagement.SceneManager.GetActiveScene();

        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_destroyed || _activeSelf == value) return;
            var before = CollectActiveStates();
            _activeSelf = value;
            ApplyActiveChanges(before);
        }

        internal Dictionary<GameObject, bool> CollectActiveStates()
        {
            var d = new Dictionary<GameObject, bool>();
            foreach (var go in SelfAndDescendants()) d[go] = go.activeInHierarchy;
            return d;
        }

        internal static void ApplyActiveChanges(Dictionary<GameObject, bool> before)
        {
            foreach (var kv in before)
            {
                var go = kv.Key;
                if (go._destroyed || !go._registered) continue;
                bool now = go.activeInHierarchy;
                if (now == kv.Value) continue;
                if (now) go.ActivateSelf(); else go.DeactivateSelf();
            }
        }

        internal IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            foreach (var child in _transform._children.ToArray())
                foreach (var g in child.gameObject.SelfAndDescendants()) yield return g;
        }

        internal void ActivateTree()
        {
            foreach (var go in SelfAndDescendants().ToList())
                if (go.activeInHierarchy) go.ActivateSelf();
        }

        void ActivateSelf()
        {
            foreach (var c in _components.ToArray())
            {
                if (c._destroyed) continue;
                if (c is Behaviour b) b.OnBecameActive();
            }
        }

        void DeactivateSelf()
        {
            foreach (var c in _components.ToArray())
            {
                if (c._destroyed) continue;
                if (c is Behaviour b) b.OnBecameInactive();
            }
        }

        internal void RegisterTree()
        {
            foreach (var go in SelfAndDescendants())
            {
                if (go._registered) continue;
                go._registered = true;
                s_all.Add(go);
                foreach (var c in go._components)
                    if (c is MonoBehaviour mb) EngineLoop.RegisterBehaviour(mb);
            }
        }

        // ---------------------------------------------------------------- components
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (_destroyed) return null;
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var r in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (r != null && GetComponent(r) == null) AddComponent(r);

            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(_transform)) return _transform;
                ReplaceTransform((Transform)Activator.CreateInstance(type, true));
                return _transform;
            }
            if (type.IsAbstract) throw new ArgumentException($"Cannot add abstract component {type.Name}");
            if (type.GetCustomAttributes(typeof(DisallowMultipleComponent), true).Length > 0)
            {
                var existing = GetComponent(type);
                if (existing != null) return existing;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c._go = this;
            _components.Add(c);
            if (c is MonoBehaviour mb && _registered) EngineLoop.RegisterBehaviour(mb);
            if (c is Behaviour b && _registered && activeInHierarchy) b.OnBecameActive();
            return c;
        }

        internal void ReplaceTransform(Transform nt)
        {
            Transform old = _transform;
            nt._go = this;
            nt.CopyFrom(old);
            nt._parent = old._parent;
            if (old._parent != null)
            {
                int i = old._parent._children.IndexOf(old);
                old._parent._children[i] = nt;
            }
            nt._children.AddRange(old._children);
            foreach (var ch in nt._children) ch._parent = nt;
            old._children.Clear();
            old._destroyed = true;
            _components[_components.IndexOf(old)] = nt;
            _transform = nt;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in _components)
                if (!c._destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public T[] GetComponents<T>() => _components.Where(c => !c._destroyed && c is T).Cast<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        // As in Unity, includeInactive only decides which children are searched: this object always is.
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var go in SelfAndDescendants())
            {
                if (!includeInactive && go != this && !go.activeInHierarchy) continue;
                var c = go.GetComponent(typeof(T));
                if (c != null) return (T)(object)c;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            foreach (var go in SelfAndDescendants())
            {
                if (!includeInactive && go != this && !go.activeInHierarchy) continue;
                list.AddRange(go.GetComponents<T>());
            }
            return list.ToArray();
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = _transform; t != null; t = t._parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent(typeof(T));
                if (c != null) return (T)(object)c;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            for (Transform t = _transform; t != null; t = t._parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                list.AddRange(t.gameObject.GetComponents<T>());
            }
            return list.ToArray();
        }

        /// <summary>
        /// A name that no component handles is skipped silently, whereas Unity's default
        /// RequireReceiver option logs an error.
        /// </summary>
        public void SendMessage(string methodName, object value = null)
        {
            foreach (var c in _components.ToArray())
                if (c is MonoBehaviour mb) Messages.Send(mb, methodName, value == null ? new object[0] : new[] { value });
        }

        // ---------------------------------------------------------------- search
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string path = name.TrimStart('/');
            foreach (var root in SceneRoots())
            {
                if (!root.activeInHierarchy) continue;
                if (!path.Contains("/"))
                {
                    foreach (var go in root.SelfAndDescendants())
                        if (go.name == path && go.activeInHierarchy) return go;
                }
                else
                {
                    int slash = path.IndexOf('/');
                    if (root.name != path.Substring(0, slash)) continue;
                    var t = root.transform.Find(path.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
            }
            return null;
        }

        public static GameObject FindWithTag(string tag) =>
            s_all.FirstOrDefault(g => !IsNull(g) && !g._isAsset && g.activeInHierarchy && g.tag == tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindWithTag(tag);

        internal static IEnumerable<GameObject> SceneRoots() =>
            s_all.Where(g => !IsNull(g) && !g._isAsset && g._transform._parent == null).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad: go.AddComponent<BoxCollider>().size = new Vector3(10f, 0f, 10f); break;
                default: go.AddComponent<CapsuleCollider>(); break;
            }
            return go;
        }

        // ---------------------------------------------------------------- destruction
        internal override void DestroyNow()
        {
            if (_destroyed) return;
            var tree = SelfAndDescendants().ToList();
            foreach (var go in tree)
                if (go.activeInHierarchy) go.DeactivateSelf();
            foreach (var go in tree)
                foreach (var c in go._components.ToArray())
                    if (c is MonoBehaviour mb && mb._awoken) Messages.Send(mb, "OnDestroy");
            Transform parent = _transform._parent;
            if (parent != null) parent._children.Remove(_transform);
            foreach (var go in tree)
            {
                go._destroyed = true;
                foreach (var c in go._components)
                {
                    c._destroyed = true;
                    if (c is MonoBehaviour mb) EngineLoop.UnregisterBehaviour(mb);
                }
                s_all.Remove(go);
            }
            if (parent != null) parent.NotifyChildrenChanged();
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        internal GameObject _go;
        public GameObject gameObject => _go;
        public Transform transform => _go?._transform;
        public string tag { get => _go.tag; set => _go.tag = value; }
        internal override string GetNameInternal() => _go != null ? _go.name : base.GetNameInternal();
        internal override void SetNameInternal(string v) { if (_go != null) _go.name = v; else base.SetNameInternal(v); }

        public bool CompareTag(string t) => _go.tag == t;
        public T GetComponent<T>() => _go.GetComponent<T>();
        public Component GetComponent(Type type) => _go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _go.TryGetComponent(out component);
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => _go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive) => _go.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null) => _go.SendMessage(methodName, value);

        /// <summary>One line of this component's state for the Player's `show` command (null: nothing to say).</summary>
        internal virtual string DescribeInternal() => null;

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            if (this is Transform) { _go.DestroyNow(); return; }
            if (this is Behaviour b && b.enabled && _go.activeInHierarchy) b.OnBecameInactive();
            if (this is MonoBehaviour mb)
            {
                if (mb._awoken) Messages.Send(mb, "OnDestroy");
                EngineLoop.UnregisterBehaviour(mb);
            }
            _destroyed = true;
            _go._components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        internal bool _awoken;
        internal bool _enabledCalled;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_destroyed || _go == null || !_go._registered || !_go.activeInHierarchy) return;
                if (value) { if (!_enabledCalled) { _enabledCalled = true; OnEnableInternal(); } }
                else if (_enabledCalled) { _enabledCalled = false; OnDisableInternal(); }
            }
        }
        public bool isActiveAndEnabled => _enabled && _go != null && _go.activeInHierarchy;

        internal void OnBecameActive()
        {
            if (!_awoken) { _awoken = true; AwakeInternal(); }
            if (_destroyed || !_enabled || _enabledCalled || !_go.activeInHierarchy) return;
            _enabledCalled = true;
            OnEnableInternal();
        }

        internal void OnBecameInactive()
        {
            if (_enabledCalled) { _enabledCalled = false; OnDisableInternal(); }
            if (this is MonoBehaviour mb) EngineLoop.StopCoroutinesOf(mb);
        }

        internal virtual void AwakeInternal() { }
        internal virtual void OnEnableInternal() { }
        internal virtual void OnDisableInternal() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _started;

        internal override void AwakeInternal() => Messages.Send(this, "Awake");
        internal override void OnEnableInternal() => Messages.Send(this, "OnEnable");
        internal override void OnDisableInternal() => Messages.Send(this, "OnDisable");

        public bool useGUILayout { get; set; }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (_destroyed || _go == null || !_go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return new Coroutine(this, routine) { _done = true };
            }
            return EngineLoop.StartCoroutine(this, routine);
        }
        public Coroutine StartCoroutine(string methodName)
        {
            var m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) EngineLoop.StopCoroutine(routine); }
        public void StopCoroutine(IEnumerator routine) { if (routine != null) EngineLoop.StopCoroutine(this, routine); }
        public void StopAllCoroutines() => EngineLoop.StopCoroutinesOf(this);

        public void Invoke(string methodName, float time) => EngineLoop.ScheduleInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.ScheduleInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => EngineLoop.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => EngineLoop.CancelInvoke(this, methodName);
        public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);

        public static void print(object message) => Debug.Log(message);
    }

    public class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> s_live = new List<ScriptableObject>();

        public ScriptableObject() { s_live.Add(this); }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            Messages.Send(so, "Awake");
            Messages.Send(so, "OnEnable");
            return so;
        }
        internal override void DestroyNow()
        {
            if (_destroyed) return;
            Messages.Send(this, "OnDisable");
            Messages.Send(this, "OnDestroy");
            _destroyed = true;
            s_live.Remove(this);
        }
    }

    /// <summary>Copies objects the way Instantiate does: serialized fields, references inside the copy pointed at the copies.</summary>
    internal static class Cloner
    {
        static readonly Assembly EngineAssembly = typeof(Object).Assembly;

        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var pairs = new List<(Component src, Component dst)>();
            GameObject root = CloneStructure(src, map, pairs);
            foreach (var (s, d) in pairs) CopyFields(s, d, s.GetType(), map);
            return root;
        }

        static GameObject CloneStructure(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var dst = new GameObject(src.name, src._transform is RectTransform, true);
            dst._activeSelf = src._activeSelf;
            dst.tag = src.tag;
            dst.layer = src.layer;
            map[src] = dst;
            if (src._transform.GetType() != dst._transform.GetType())
                dst.ReplaceTransform((Transform)Activator.CreateInstance(src._transform.GetType(), true));
            dst._transform.CopyFrom(src._transform);
            map[src._transform] = dst._transform;
            foreach (var c in src._components)
            {
                if (c is Transform || c._destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc._go = dst;
                if (c is Behaviour sb) ((Behaviour)nc)._enabled = sb._enabled;
                dst._components.Add(nc);
                map[c] = nc;
                pairs.Add((c, nc));
            }
            foreach (var child in src._transform._children)
            {
                var cc = CloneStructure(child.gameObject, map, pairs);
                cc._transform._parent = dst._transform;
                dst._transform._children.Add(cc._transform);
            }
            return dst;
        }

        internal static object CloneLoose(Object original)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, original.GetType(), new Dictionary<Object, Object> { [original] = copy });
            if (copy is ScriptableObject so && !ScriptableObject.s_live.Contains(so)) ScriptableObject.s_live.Add(so);
            return copy;
        }

        static bool IsEngineType(Type t) => t.Assembly == EngineAssembly;

        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component)
                && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                bool engine = IsEngineType(t);
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsLiteral) continue;
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!engine)
                    {
                        if (f.IsInitOnly) continue;
                        bool serialized = f.IsPublic || f.GetCustomAttribute<SerializeField>() != null || f.GetCustomAttribute<SerializeReference>() != null;
                        if (!serialized || !IsSerializableType(f.FieldType)) continue;
                    }
                    yield return f;
                }
            }
        }

        internal static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0]);
            if (t.IsGenericType) return typeof(UnityEngine.Events.UnityEventBase).IsAssignableFrom(t);
            if (IsEngineType(t)) return true;
            return t.IsSerializable && !t.IsAbstract && !t.IsInterface;
        }

        internal static void CopyFields(object src, object dst, Type type, Dictionary<Object, Object> map)
        {
            foreach (var f in SerializedFields(type))
            {
                if (src is Transform && (f.Name == "_parent" || f.Name == "_children")) continue;
                f.SetValue(dst, CloneValue(f.GetValue(src), f.FieldType, map));
            }
        }

        static object CloneValue(object v, Type declared, Dictionary<Object, Object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            // The copy starts with no listeners, whereas Unity's Instantiate carries over an
            // event's persistent listeners.
            if (v is UnityEngine.Events.UnityEventBase) return Activator.CreateInstance(t, true);
            if (v is Delegate) return null;
            if (t.IsArray)
            {
                var a = (Array)v;
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(CloneValue(a.GetValue(i), t.GetElementType(), map), i);
                return na;
            }
            if (v is IList list && t.IsGenericType)
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (var e in list) nl.Add(CloneValue(e, t.GetGenericArguments()[0], map));
                return nl;
            }
            if (t.IsValueType)
            {
                if (IsEngineType(t)) return v;
                object boxed = v;
                object copy = Activator.CreateInstance(t);
                CopyFields(boxed, copy, t, map);
                return copy;
            }
            if (!IsEngineType(t) && !t.IsSerializable) return null;
            object inst;
            try { inst = Activator.CreateInstance(t, true); }
            catch { inst = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t); }
            CopyFields(v, inst, t, map);
            return inst;
        }
    }
}
