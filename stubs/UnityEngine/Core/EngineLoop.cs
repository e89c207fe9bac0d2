// Stand-in for the Unity engine: the player loop. One Step runs Start once for each enabled
// behaviour before its first Update, then FixedUpdate and physics, Update, the posted async
// continuations, the coroutines and Invokes, LateUpdate, then the end-of-frame destroys. Time
// advances by a fixed step per frame. The Player and the tests drive it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public const float FrameTime = 0.02f;

        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float time)> s_destroys = new List<(Object, float)>();
        static readonly List<InvokeEntry> s_invokes = new List<InvokeEntry>();
        static readonly EngineSyncContext s_context = new EngineSyncContext();
        internal static int s_frame;
        internal static float s_time;
        internal static Thread s_mainThread;

        class InvokeEntry { public MonoBehaviour target; public string method; public float time; public float repeat; }

        public static int FrameCount => s_frame;

        /// <summary>Runs one frame.</summary>
        public static void Step()
        {
            EnsureContext();
            foreach (var mb in s_behaviours.ToArray())
                if (CanRun(mb) && !mb._started) { mb._started = true; Messages.Send(mb, "Start"); }

            // Exactly one FixedUpdate pass and one physics step run per Step, whereas Unity runs
            // FixedUpdate zero or more times a frame to keep pace with elapsed time.
            foreach (var mb in s_behaviours.ToArray())
                if (CanRun(mb) && mb._started) Messages.Send(mb, "FixedUpdate");
            Physics.StepInternal(FrameTime);

            foreach (var mb in s_behaviours.ToArray())
                if (CanRun(mb) && mb._started) Messages.Send(mb, "Update");

            s_context.Drain();
            RunCoroutines();
            RunInvokes();

            foreach (var mb in s_behaviours.ToArray())
                if (CanRun(mb) && mb._started) Messages.Send(mb, "LateUpdate");

            RunDestroys();
            Input.EndFrameInternal();
            s_frame++;
            s_time += FrameTime;
        }

        public static void Frames(int count) { for (int i = 0; i < count; i++) Step(); }

        /// <summary>Runs frames for that many seconds of game time, paced in real time when <paramref name="realTime"/>.</summary>
        public static void Wait(float seconds, bool realTime = false)
        {
            int frames = Mathf.CeilToInt(seconds / FrameTime);
            for (int i = 0; i < frames; i++)
            {
                Step();
                if (realTime) Thread.Sleep((int)(FrameTime * 1000));
            }
        }

        /// <summary>Runs frames, paced in real time, until the condition holds or the timeout passes.</summary>
        public static bool RunUntil(Func<bool> condition, float timeoutSeconds = 10f)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < timeoutSeconds)
            {
                if (condition()) return true;
                Step();
                Thread.Sleep(5);
            }
            return condition();
        }

        static bool CanRun(MonoBehaviour mb) => !mb._destroyed && mb._enabled && mb._awoken && mb._go != null && mb._go.activeInHierarchy && !mb._go._isAsset;

        internal static void EnsureContext()
        {
            if (s_mainThread == null) s_mainThread = Thread.CurrentThread;
            if (SynchronizationContext.Current != s_context) SynchronizationContext.SetSynchronizationContext(s_context);
        }

        /// <summary>Queues an action to run on the main thread during the next frame.</summary>
        internal static void Post(Action action) => s_context.Post(_ => action(), null);

        static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();
        static int OrderOf(MonoBehaviour mb)
        {
            Type t = mb.GetType();
            if (!s_order.TryGetValue(t, out int o))
                s_order[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        // Kept sorted by [DefaultExecutionOrder], then by creation.
        internal static void RegisterBehaviour(MonoBehaviour mb)
        {
            if (s_behaviours.Contains(mb)) return;
            int order = OrderOf(mb), i = s_behaviours.Count;
            while (i > 0 && OrderOf(s_behaviours[i - 1]) > order) i--;
            s_behaviours.Insert(i, mb);
        }
        internal static void UnregisterBehaviour(MonoBehaviour mb)
        {
            s_behaviours.Remove(mb);
            StopCoroutinesOf(mb);
            s_invokes.RemoveAll(i => i.target == (object)mb);
        }

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods of the given assemblies, BeforeSceneLoad first.</summary>
        public static void RunInitializeOnLoadMethods(params Assembly[] assemblies)
        {
            EnsureContext();
            var methods = new List<(MethodInfo m, RuntimeInitializeLoadType t)>();
            foreach (var asm in assemblies)
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types)
                    foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a != null) methods.Add((m, a.loadType));
                    }
            }
            int Order(RuntimeInitializeLoadType t) => t == RuntimeInitializeLoadType.SubsystemRegistration ? 0
                : t == RuntimeInitializeLoadType.AfterAssembliesLoaded ? 1 : t == RuntimeInitializeLoadType.BeforeSplashScreen ? 2
                : t == RuntimeInitializeLoadType.BeforeSceneLoad ? 3 : 4;
            foreach (var (m, _) in methods.OrderBy(x => Order(x.t)))
            {
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }

        /// <summary>Destroys every object and clears the loop's state (a fresh start, used between tests).</summary>
        public static void Reset()
        {
            // Again while an OnDestroy made new objects (a singleton getter), so none outlives the reset.
            while (GameObject.s_all.Any(go => !Object.IsNull(go) && go.transform.parent == null))
                foreach (var go in GameObject.s_all.ToArray())
                    if (!Object.IsNull(go) && go.transform.parent == null) go.DestroyNow();
            GameObject.s_all.Clear();
            foreach (var so in ScriptableObject.s_live.ToArray()) so._destroyed = true;
            ScriptableObject.s_live.Clear();
            s_behaviours.Clear();
            s_coroutines.Clear();
            s_destroys.Clear();
            s_invokes.Clear();
            s_context.Clear();
            s_frame = 0;
            s_time = 0f;
            Input.ResetInternal();
            Application.QuitRequested = false;
            Application.OpenedUrls.Clear();
        }

        // ---------------------------------------------------------------- destroy
        internal static void ScheduleDestroy(Object obj, float delay) => s_destroys.Add((obj, s_time + delay));

        static void RunDestroys()
        {
            var due = s_destroys.Where(d => d.time <= s_time + FrameTime * 0.5f).ToList();
            s_destroys.RemoveAll(d => d.time <= s_time + FrameTime * 0.5f);
            foreach (var d in due)
                if (!Object.IsNull(d.obj)) d.obj.DestroyNow();
        }

        // ---------------------------------------------------------------- invoke
        internal static void ScheduleInvoke(MonoBehaviour mb, string method, float delay, float repeat) =>
            s_invokes.Add(new InvokeEntry { target = mb, method = method, time = s_time + delay, repeat = repeat });
        internal static void CancelInvoke(MonoBehaviour mb, string method) =>
            s_invokes.RemoveAll(i => i.target == (object)mb && (method == null || i.method == method));
        internal static bool IsInvoking(MonoBehaviour mb, string method) => s_invokes.Any(i => i.target == (object)mb && i.method == method);

        static void RunInvokes()
        {
            foreach (var inv in s_invokes.ToArray())
            {
                if (inv.time > s_time + FrameTime * 0.5f) continue;
                if (Object.IsNull(inv.target)) { s_invokes.Remove(inv); continue; }
                if (inv.repeat > 0f) inv.time += inv.repeat; else s_invokes.Remove(inv);
                if (inv.target.isActiveAndEnabled || inv.repeat <= 0f) Messages.Send(inv.target, inv.method);
            }
        }

        // ---------------------------------------------------------------- coroutines
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            EnsureContext();
            var co = new Coroutine(owner, routine);
            s_coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co) => Finish(co);
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in s_coroutines.Where(c => c._owner == (object)owner && c._routine == routine).ToList()) Finish(co);
        }
        internal static void StopCoroutinesOf(MonoBehaviour owner)
        {
            foreach (var co in s_coroutines.Where(c => c._owner == (object)owner).ToList()) Finish(co);
        }

        static void Finish(Coroutine co)
        {
            co._done = true;
            s_coroutines.Remove(co);
            if (co._child != null && !co._child._done) Finish(co._child);
        }

        static void RunCoroutines()
        {
            foreach (var co in s_coroutines.ToArray())
            {
                if (co._done) continue;
                if (Object.IsNull(co._owner)) { Finish(co); continue; }
                if (IsReady(co)) Advance(co);
            }
        }

        static bool IsReady(Coroutine co)
        {
            switch (co._wait)
            {
                case null: return s_frame >= co._resumeFrame;
                case WaitForSeconds w: return s_time + FrameTime * 0.5f >= co._resumeTime;
                case WaitForSecondsRealtime w: return s_time + FrameTime * 0.5f >= co._resumeTime;
                case Coroutine c: return c._done;
                case AsyncOperation op: return op.isDone;
                case CustomYieldInstruction cy:
                    try { return !cy.keepWaiting; }
                    catch (Exception e) { Debug.LogException(e); Finish(co); return false; }
                default: return s_frame >= co._resumeFrame;
            }
        }

        static void Advance(Coroutine co)
        {
            if (co._done) return;
            bool more;
            try { more = co._routine.MoveNext(); }
            catch (Exception e)
            {
                Debug.LogException(e);
                Finish(co);
                return;
            }
            if (!more || co._done) { Finish(co); return; }
            object y = co._routine.Current;
            co._wait = null;
            co._resumeFrame = s_frame + 1;
            switch (y)
            {
                case WaitForSeconds w: co._wait = w; co._resumeTime = s_time + w.m_Seconds; break;
                case WaitForSecondsRealtime w: co._wait = w; co._resumeTime = s_time + w.waitTime; break;
                case Coroutine c: co._wait = c; break;
                case AsyncOperation op: co._wait = op; break;
                case CustomYieldInstruction cy: co._wait = cy; break;
                case IEnumerator nested:
                    var child = new Coroutine(co._owner, nested);
                    co._child = child;
                    co._wait = child;
                    s_coroutines.Add(child);
                    Advance(child);
                    break;
            }
        }

        // ---------------------------------------------------------------- async continuations
        sealed class EngineSyncContext : SynchronizationContext
        {
            readonly Queue<(SendOrPostCallback cb, object state)> _queue = new Queue<(SendOrPostCallback, object)>();
            readonly object _lock = new object();

            public override void Post(SendOrPostCallback d, object state) { lock (_lock) _queue.Enqueue((d, state)); }
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == s_mainThread) { d(state); return; }
                var done = new ManualResetEventSlim();
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }
            public override SynchronizationContext CreateCopy() => this;

            public void Drain()
            {
                int n;
                lock (_lock) n = _queue.Count;
                for (int i = 0; i < n; i++)
                {
                    (SendOrPostCallback cb, object state) item;
                    lock (_lock) { if (_queue.Count == 0) break; item = _queue.Dequeue(); }
                    try { item.cb(item.state); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
            public void Clear() { lock (_lock) _queue.Clear(); }
        }
    }

    /// <summary>Sends the engine's messages (Awake, Update, OnEnable...) to the methods a script declares.</summary>
    internal static class Messages
    {
        static readonly Dictionary<(Type, string, int), MethodInfo> s_cache = new Dictionary<(Type, string, int), MethodInfo>();

        internal static MethodInfo Find(Type type, string name, int argCount)
        {
            var key = (type, name, argCount);
            if (s_cache.TryGetValue(key, out var m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == argCount && !x.IsGenericMethodDefinition);
                if (m != null) break;
            }
            s_cache[key] = m;
            return m;
        }

        internal static void Send(Object target, string name, params object[] args)
        {
            if (Object.IsNull(target)) return;
            var m = Find(target.GetType(), name, args.Length);
            if (m == null && args.Length == 0) return;
            if (m == null) { m = Find(target.GetType(), name, 0); args = new object[0]; }
            if (m == null) return;
            EngineLoop.EnsureContext();
            try
            {
                object r = m.Invoke(target, args);
                if (r is IEnumerator e && target is MonoBehaviour mb && mb.isActiveAndEnabled) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour _owner;
        internal readonly IEnumerator _routine;
        internal bool _done;
        internal object _wait;
        internal int _resumeFrame;
        internal float _resumeTime;
        internal Coroutine _child;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; _routine = routine; }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    /// <summary>
    /// Yielding this matches no case in Advance, so the coroutine resumes in the next frame's
    /// coroutine pass, not at the end of the current frame as in Unity.
    /// </summary>
    public class WaitForEndOfFrame : YieldInstruction { }
    /// <summary>
    /// Likewise resumes in the next frame's coroutine pass after Update, not right after the next
    /// FixedUpdate as in Unity.
    /// </summary>
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        float _until = -1f;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f) _until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup + EngineLoop.FrameTime * 0.5f >= _until) { _until = -1f; return false; }
                return true;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        internal volatile bool _isDone;
        internal float _progress;
        public bool isDone => _isDone;
        public float progress => _isDone ? 1f : _progress;
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed;
        internal void Complete()
        {
            _isDone = true;
            completed?.Invoke(this);
        }
    }

    public static class Time
    {
        public static float time => EngineLoop.s_time;
        public static float unscaledTime => EngineLoop.s_time;
        /// <summary>
        /// Every frame reports the same FrameTime, whereas Unity measures how long the frame
        /// actually took.
        /// </summary>
        public static float deltaTime => EngineLoop.FrameTime;
        public static float unscaledDeltaTime => EngineLoop.FrameTime;
        /// <summary>
        /// Fixed at FrameTime and read-only, whereas Unity lets it be set.
        /// </summary>
        public static float fixedDeltaTime => EngineLoop.FrameTime;
        /// <summary>
        /// Returns game time, so it moves only when a frame is stepped, whereas in Unity it is
        /// wall-clock time since startup; WaitForSecondsRealtime therefore waits in stepped frames
        /// as well.
        /// </summary>
        public static float realtimeSinceStartup => EngineLoop.s_time;
        public static int frameCount => EngineLoop.s_frame;
        /// <summary>
        /// Stored only: time and deltaTime advance by FrameTime whatever its value, whereas in
        /// Unity it scales them.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
    }
}
