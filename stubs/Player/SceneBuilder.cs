// Stand-in for the Unity player: builds the objects a scene file would hold, since the game's scenes
// are not written. Each serialized field still null is filled the way a scene would fill it, and
// views (Assets/Prefabs/*.json, the plainest form of a prefab) are loaded as copy sources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Player
{
    internal static class SceneBuilder
    {
        static Assembly s_game;
        static readonly Assembly Engine = typeof(GameObject).Assembly;
        static readonly List<GameObject> s_pending = new List<GameObject>();
        static readonly HashSet<int> s_filled = new HashSet<int>();

        /// <summary>The game's assembly (Antigravity), whose components are filled.</summary>
        internal static Assembly GameAssembly
        {
            get => s_game ?? (s_game = Assembly.Load("Antigravity"));
            set => s_game = value;
        }

        // ---------------------------------------------------------------- types
        /// <summary>A type by full name, else by simple name, in the given assemblies in order.</summary>
        internal static Type FindType(string name, Func<Type, bool> filter, params Assembly[] assemblies)
        {
            foreach (var asm in assemblies)
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                var match = types.Where(filter).ToList();
                var t = match.FirstOrDefault(x => x.FullName == name) ?? match.FirstOrDefault(x => x.Name == name);
                if (t != null) return t;
            }
            return null;
        }

        /// <summary>A game component type by simple or full name (null when unknown).</summary>
        internal static Type FindComponentType(string name) =>
            FindType(name, t => typeof(Component).IsAssignableFrom(t) && !t.IsAbstract, GameAssembly);

        static bool IsGameComponent(Type t) => typeof(MonoBehaviour).IsAssignableFrom(t) && t.Assembly == GameAssembly;

        // ---------------------------------------------------------------- scene
        /// <summary>The objects every scene starts with: "Main Camera" (tag MainCamera), "Directional Light" and "EventSystem".</summary>
        internal static void CreateStandardObjects()
        {
            var cam = new GameObject("Main Camera");
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();
            new GameObject("Directional Light").AddComponent<Light>().type = LightType.Directional;
            new GameObject("EventSystem").AddComponent<EventSystem>();
        }

        /// <summary>One inactive root per component type, all created first, then filled. Call ActivateAll after.</summary>
        internal static Component[] CreateRoots(params Type[] componentTypes)
        {
            var roots = componentTypes.Select(NewRoot).ToArray();
            foreach (var c in roots) FillTree(c.gameObject);
            return roots;
        }

        /// <summary>A new inactive root holding the component, its fields filled. Call ActivateAll after.</summary>
        internal static Component CreateRoot(Type componentType) => CreateRoots(componentType)[0];
        internal static T CreateRoot<T>() where T : Component => (T)CreateRoot(typeof(T));

        /// <summary>Activates the roots created since the last call, in order (Awake, OnEnable run then).</summary>
        internal static void ActivateAll()
        {
            var roots = s_pending.ToList();
            s_pending.Clear();
            foreach (var go in roots)
                if (go != null) go.SetActive(true);
        }

        static Component NewRoot(Type type)
        {
            var go = new GameObject(type.Name, typeof(RectTransform));
            go.SetActive(false);
            s_pending.Add(go);
            if (IsUiComponent(type)) go.AddComponent<Canvas>();
            return go.AddComponent(type);
        }

        // A UI component: a field of a UI type, an EventSystems handler, or [RequireComponent(typeof(RectTransform))].
        static bool IsUiComponent(Type type)
        {
            bool Ui(Type t) => t.Namespace == "UnityEngine.UI" || t.Namespace == "TMPro" || t.Namespace == "UnityEngine.EventSystems";
            if (type.GetInterfaces().Any(Ui)) return true;
            if (type.GetCustomAttributes<RequireComponent>(true).Any(r => r.m_Type0 == typeof(RectTransform)
                || r.m_Type1 == typeof(RectTransform) || r.m_Type2 == typeof(RectTransform))) return true;
            for (Type t = type; t != null && t.Assembly == GameAssembly; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Ui(ElementType(f.FieldType) ?? f.FieldType)) return true;
            return false;
        }

        // ---------------------------------------------------------------- fields
        /// <summary>The fields a scene holds for this type: public non-[NonSerialized] or [SerializeField], not [HideInInspector].</summary>
        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (Type t = type; t != null && t.Assembly == GameAssembly; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(HideInInspector))) continue;
                    if (f.IsPublic || f.IsDefined(typeof(SerializeField)) || f.IsDefined(typeof(SerializeReference))) yield return f;
                }
        }

        /// <summary>Fills the fields of every game component in the tree (inactive ones included).</summary>
        internal static void FillTree(GameObject root)
        {
            foreach (var mb in root.GetComponentsInChildren<MonoBehaviour>(true))
                if (IsGameComponent(mb.GetType())) Fill(mb);
        }

        /// <summary>Fills each serialized field still null, once per object.</summary>
        internal static void Fill(Object target)
        {
            if (!s_filled.Add(target.GetInstanceID())) return;
            foreach (var f in SerializedFields(target.GetType()))
            {
                // A layer mask left at Nothing tests every layer: a scene sets the layers it tests in the Inspector.
                if (f.FieldType == typeof(LayerMask) && ((LayerMask)f.GetValue(target)).value == 0) f.SetValue(target, (LayerMask)~0);
                if (f.GetValue(target) != null) continue;
                try
                {
                    object v = MakeValue(target, f.Name, f.FieldType, 0);
                    if (v != null) f.SetValue(target, v);
                }
                catch (Exception e)
                {
                    Console.Out.WriteLine($"! cannot fill {target.GetType().Name}.{f.Name}: {e.GetBaseException().Message}");
                }
            }
        }

        internal static Type ElementType(Type t) =>
            t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

        /// <summary>An array or List&lt;T&gt; of that type holding the items.</summary>
        internal static object Collection(Type type, Type element, List<object> items)
        {
            if (type.IsArray)
            {
                var array = Array.CreateInstance(element, items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                return array;
            }
            var list = (IList)Activator.CreateInstance(type);
            foreach (var item in items) list.Add(item);
            return list;
        }

        // target is the component or ScriptableObject holding the field (null inside a plain serializable object).
        static object MakeValue(Object target, string field, Type type, int depth)
        {
            Type element = ElementType(type);
            if (element != null)
            {
                var items = new List<object>();
                if (typeof(Object).IsAssignableFrom(element))
                    for (int i = 0; i < 2; i++)
                    {
                        object item = MakeOne(target, field, field + i, element, true);
                        if (item != null) items.Add(item);
                    }
                return Collection(type, element, items);
            }
            if (typeof(Object).IsAssignableFrom(type)) return MakeOne(target, field, field, type, false);
            if (type == typeof(string)) return "";
            // A serializable class of the game (or a UnityEvent) is never null in a scene.
            bool plain = type.IsClass && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null
                && (type.Assembly == GameAssembly && type.IsSerializable || typeof(UnityEngine.Events.UnityEventBase).IsAssignableFrom(type));
            if (!plain || depth > 7) return null;
            object value = Activator.CreateInstance(type);
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized && !f.IsInitOnly && f.GetValue(value) == null
                    && !typeof(Object).IsAssignableFrom(ElementType(f.FieldType) ?? f.FieldType) && f.DeclaringType.Assembly == GameAssembly)
                    f.SetValue(value, MakeValue(null, f.Name, f.FieldType, depth + 1));
            return value;
        }

        static object MakeOne(Object target, string field, string name, Type type, bool inArray)
        {
            var owner = target as Component;
            bool isObjectRef = type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type);
            if (isObjectRef)
            {
                if (type == typeof(Component) || type == typeof(Behaviour) || type == typeof(MonoBehaviour)) return null;
                string lower = field.ToLowerInvariant();
                if (lower.Contains("prefab") || lower.Contains("template"))
                    return target != null ? CopySource(target.GetType(), field, name, type) : null;
                if (owner == null) return null;
                if (IsGameComponent(type)) return GameComponent(owner, name, type, inArray);
                return Child(owner.transform, name, type);
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                if (type.IsAbstract) return null;
                var so = ScriptableObject.CreateInstance(type);
                so.name = type.Name;
                if (type.Assembly == GameAssembly) Fill(so);
                return so;
            }
            if (type == typeof(Texture) || type == typeof(Texture2D)) return BlankTexture();
            if (type == typeof(Sprite))
            {
                var tex = BlankTexture();
                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            if (type == typeof(Material)) return new Material(Shader.Find("Standard"));
            return null;
        }

        /// <summary>
        /// Fills the serialized fields still null inside a plain object handed to a component (set's JSON),
        /// engine objects included, as the fields of a scene's components are filled.
        /// </summary>
        internal static void FillInside(Component owner, object value, int depth = 0)
        {
            if (value is IList list) { foreach (object item in list) FillInside(owner, item, depth); return; }
            if (value == null || value is Object || value is string || !value.GetType().IsClass || depth > 7) return;
            foreach (var f in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!(f.IsPublic || f.IsDefined(typeof(SerializeField))) || f.IsNotSerialized || f.IsInitOnly) continue;
                object v = f.GetValue(value);
                if (v == null) f.SetValue(value, MakeValue(owner, f.Name, f.FieldType, depth + 1));
                else FillInside(owner, v, depth + 1);
            }
        }

        // Missing art is blank: transparent black, so a mask read from a placeholder is empty.
        static Texture2D BlankTexture()
        {
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            tex.SetPixels(Enumerable.Repeat(Color.clear, 16).ToArray());
            tex.Apply();
            return tex;
        }

        // A game component: a child named after the field, else one in the owner's tree, else in the scene,
        // else a new root (an array element gets a new child instead, so the two elements differ; so does
        // a component that looks for its owner up its parents, as it sits under it in a scene).
        static Component GameComponent(Component owner, string name, Type type, bool inArray)
        {
            var named = FindDescendant(owner.transform, name);
            if (named != null && named.GetComponent(type) != null) return named.GetComponent(type);
            if (inArray || SeeksParent(type, owner.GetType()))
            {
                var go = named != null ? named.gameObject : NewChild(name, owner.transform);
                var c = go.AddComponent(type);
                FillTree(go);
                return c;
            }
            var inTree = FirstInChildren(owner.transform.root.gameObject, type, owner);
            if (inTree != null) return inTree;
            var found = Object.FindAll(type, true).Cast<Component>().FirstOrDefault(c => c != owner && !c.transform.root.gameObject._isAsset);
            if (found != null) return found;
            if (type.IsAbstract) return null;
            var root = NewRoot(type);
            FillTree(root.gameObject);
            return root;
        }

        // True when the type's code calls GetComponentInParent<T> with T the owner's type (or a base of it).
        static bool SeeksParent(Type type, Type owner)
        {
            foreach (var m in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                byte[] il = m.GetMethodBody()?.GetILAsByteArray() ?? new byte[0];
                for (int i = 0; i + 4 < il.Length; i++)
                {
                    if (il[i] != 0x28 && il[i] != 0x6F) continue; // call, callvirt
                    MethodBase callee;
                    try { callee = type.Module.ResolveMethod(BitConverter.ToInt32(il, i + 1)); }
                    catch (Exception) { continue; }
                    if (callee.Name == "GetComponentInParent" && callee.IsGenericMethod && callee.GetGenericArguments()[0].IsAssignableFrom(owner)) return true;
                }
            }
            return false;
        }

        // An engine component or GameObject: the descendant named after the field, else a new child holding it.
        static object Child(Transform parent, string name, Type type)
        {
            var existing = FindDescendant(parent, name);
            if (existing != null)
            {
                var go = existing.gameObject;
                if (type == typeof(GameObject)) return go;
                if (type.IsInstanceOfType(go.transform)) return go.transform;
                return go.GetComponent(type) ?? (type.IsAbstract ? null : go.AddComponent(type));
            }
            if (type == typeof(GameObject)) return NewChild(name, parent);
            if (typeof(Transform).IsAssignableFrom(type)) return NewChild(name, parent).transform;
            return UIFactory.Create(type, name, parent);
        }

        static GameObject NewChild(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        static Transform FindDescendant(Transform root, string name)
        {
            var queue = new Queue<Transform>(root.Cast<Transform>());
            while (queue.Count > 0)
            {
                var t = queue.Dequeue();
                if (t.name == name) return t;
                foreach (Transform c in t) queue.Enqueue(c);
            }
            return null;
        }

        // ---------------------------------------------------------------- copy sources (prefabs)
        /// <summary>The view file for a prefab field: Assets/Prefabs/&lt;Class&gt;.&lt;field&gt;.json.</summary>
        internal static string ViewPath(string className, string field) => Application.dataPath + "/Prefabs/" + className + "." + field + ".json";

        /// <summary>A copy source outside the scene: the class's view for that field when it exists, else a plain object holding the type.</summary>
        static object CopySource(Type ownerType, string field, string name, Type type)
        {
            string path = ViewPath(ownerType.Name, field);
            var holder = NewHolder();
            GameObject go;
            if (File.Exists(path)) go = BuildView(JObject.Parse(File.ReadAllText(path)), holder.transform);
            else if (type == typeof(GameObject) || typeof(Transform).IsAssignableFrom(type) || IsGameComponent(type)) go = NewChild(name, holder.transform);
            else go = UIFactory.Create(type, name, holder.transform).gameObject;
            Component c = type == typeof(GameObject) ? null : typeof(Transform).IsAssignableFrom(type) ? go.transform
                : go.GetComponent(type) ?? FirstInChildren(go, type) ?? (type.IsAbstract ? null : go.AddComponent(type));
            FillTree(go);
            MakeAsset(go, holder);
            return type == typeof(GameObject) ? (object)go : c;
        }

        /// <summary>Loads a view file as a copy source (outside the scene), its game components filled.</summary>
        internal static GameObject LoadView(string path)
        {
            var holder = NewHolder();
            var go = BuildView(JObject.Parse(File.ReadAllText(path)), holder.transform);
            FillTree(go);
            MakeAsset(go, holder);
            return go;
        }

        static Component FirstInChildren(GameObject go, Type type, Component except = null) =>
            go.GetComponentsInChildren<Transform>(true).Select(t => t.GetComponent(type)).FirstOrDefault(c => c != null && c != except);

        // Copy sources are built under an inactive holder outside the scene, so no Awake runs on them.
        static GameObject NewHolder()
        {
            var holder = new GameObject("(building)", typeof(RectTransform));
            holder.SetActive(false);
            holder._isAsset = true;
            return holder;
        }

        // Detached without messages; its active flag stays the view's, so copies come out as the view says.
        // The whole tree is marked, so the Find family skips its children too.
        static void MakeAsset(GameObject go, GameObject holder)
        {
            bool active = go.activeSelf;
            go._activeSelf = false;
            go.transform.SetParent(null, false);
            foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject._isAsset = true;
            go._activeSelf = active;
            holder.DestroyNow();
        }

        static GameObject BuildView(JObject node, Transform parent)
        {
            var go = NewChild((string)node["name"] ?? "View", parent);
            foreach (var token in (JArray)node["components"] ?? new JArray())
            {
                string name = (string)token;
                var type = FindType(name, t => typeof(Component).IsAssignableFrom(t) && !t.IsAbstract, GameAssembly, Engine);
                if (type == null) Console.Out.WriteLine($"! view {go.name}: unknown component {name}");
                else go.AddComponent(type);
            }
            foreach (var child in (JArray)node["children"] ?? new JArray())
                BuildView((JObject)child, go.transform);
            if (node["active"] != null && !(bool)node["active"]) go.SetActive(false);
            return go;
        }
    }
}
