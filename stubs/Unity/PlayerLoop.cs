// Stand-in for the Unity engine (core): not Unity's code. Written from the toolkit's calls; behaviours, messages, coroutines, the frame clock.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class Behaviour : Component
    {
        internal bool isOn = true, on;

        public bool enabled
        {
            get => isOn;
            set { if (isOn == value) return; isOn = value; PlayerLoop.Sync(this); }
        }

        public bool isActiveAndEnabled => this is MonoBehaviour ? on : isOn && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartRoutine(this, routine);
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        internal int readyFrame;
        public bool isDone => Time.frameCount >= readyFrame;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int frame;
        internal bool done;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// Here unscaled time and time since startup are the same value as scaled time. In Unity,
        /// unscaledTime ignores Time.timeScale, and realtimeSinceStartup counts real seconds
        /// whether or not frames advance.
        /// </summary>
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; internal set; }
    }

    /// Unity's messages and coroutines, driven by UnityStandIn.Engine.
    internal static class PlayerLoop
    {
        internal static bool InFrame;
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly Dictionary<Type, Kind> kinds = new Dictionary<Type, Kind>();

        sealed class Kind
        {
            public int order;
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy;
        }

        static Kind KindOf(MonoBehaviour b)
        {
            Type t = b.GetType();
            if (kinds.TryGetValue(t, out Kind k)) return k;
            return kinds[t] = new Kind
            {
                order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
                Awake = Find(t, "Awake"), OnEnable = Find(t, "OnEnable"), Start = Find(t, "Start"),
                Update = Find(t, "Update"), LateUpdate = Find(t, "LateUpdate"), OnDisable = Find(t, "OnDisable"),
                OnDestroy = Find(t, "OnDestroy"),
            };
        }

        static MethodInfo Find(Type t, string name)
        {
            for (; t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        static object Send(MonoBehaviour b, MethodInfo m)
        {
            if (m == null) return null;
            try { return m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogException(e, b); return null; }
        }

        /// Brings a behaviour to the state its object's activity and its enabled flag call for.
        internal static void Sync(Behaviour x)
        {
            if (!(x is MonoBehaviour b) || b.destroyed) return;
            Kind k = KindOf(b);
            bool active = b.gameObject.activeInHierarchy;
            if (active && !b.awoken)
            {
                b.awoken = true;
                Send(b, k.Awake);
                if (b.destroyed) return;
                active = b.gameObject.activeInHierarchy;
            }
            bool on = active && b.isOn;
            if (on != b.on) { b.on = on; Send(b, on ? k.OnEnable : k.OnDisable); }
            if (!active) Stop(b);
        }

        internal static void Sync(GameObject root)
        {
            var list = new List<MonoBehaviour>();
            root.GetComponentsInChildren(true, list);
            foreach (MonoBehaviour b in list.OrderBy(b => KindOf(b).order)) Sync(b);
        }

        internal static void Kill(GameObject go)
        {
            go.dying = true;
            Sync(go);
            var list = new List<Component>();
            go.GetComponentsInChildren(true, list);
            foreach (Component c in list) if (!(c is Transform)) Kill(c);
            go.transform.Unlink();
            foreach (Component c in list) if (c is Transform) c.destroyed = c.gameObject.destroyed = true;
        }

        internal static void Kill(Component c)
        {
            if (c is MonoBehaviour b)
            {
                Kind k = KindOf(b);
                if (b.on) { b.on = false; Send(b, k.OnDisable); }
                Stop(b);
                if (b.awoken) Send(b, k.OnDestroy);
            }
            c.gameObject.components.Remove(c);
            c.destroyed = true;
        }

        static List<MonoBehaviour> Ordered(Func<MonoBehaviour, bool> pick) =>
            Object.Live<MonoBehaviour>().Where(pick).OrderBy(b => KindOf(b).order).ToList();

        static void Call(Func<Kind, MethodInfo> message)
        {
            foreach (MonoBehaviour b in Ordered(b => b.started && message(KindOf(b)) != null))
                if (b.on && !b.destroyed) Send(b, message(KindOf(b)));
        }

        /// Start of the behaviours not yet started (also those enabled by a Start), Update, coroutines.
        internal static void Update()
        {
            for (List<MonoBehaviour> todo; (todo = Ordered(b => b.on && !b.started)).Count > 0;)
                foreach (MonoBehaviour b in todo)
                    if (b.on && !b.started && !b.destroyed)
                    {
                        b.started = true;
                        if (Send(b, KindOf(b).Start) is IEnumerator routine) b.StartCoroutine(routine);
                    }
            Call(k => k.Update);
            RunRoutines(false);
        }

        /// LateUpdate, end-of-frame coroutines, deferred Destroy.
        internal static void LateUpdate()
        {
            Call(k => k.LateUpdate);
            RunRoutines(true);
            Object.DestroyPending();
        }

        internal static void Clear() => routines.Clear();

        internal static Coroutine StartRoutine(MonoBehaviour b, IEnumerator routine)
        {
            if (!b.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + b.name + "' is inactive!", b);
                return null;
            }
            var c = new Coroutine { owner = b };
            c.stack.Push(routine);
            routines.Add(c);
            Run(c);
            return c;
        }

        static void Stop(MonoBehaviour b)
        {
            foreach (Coroutine c in routines)
                if (ReferenceEquals(c.owner, b)) c.done = true;
        }

        static void Run(Coroutine c)
        {
            while (!c.done)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, c.owner); c.done = true; return; }
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) c.done = true;
                }
                else if (top.Current is IEnumerator inner) c.stack.Push(inner);
                else
                {
                    c.wait = top.Current;
                    c.frame = Time.frameCount;
                    return;
                }
            }
        }

        /// <summary>
        /// Any waited object that is neither an AsyncOperation nor a WaitForEndOfFrame resumes on
        /// the next frame. That includes a yielded Coroutine, which in Unity holds the caller until
        /// the inner coroutine ends.
        /// </summary>
        static bool Ready(Coroutine c) => Time.frameCount > c.frame && (c.wait is AsyncOperation a ? a.isDone : !(c.wait is WaitForEndOfFrame));

        static void RunRoutines(bool endOfFrame)
        {
            foreach (Coroutine c in routines.ToArray())
                if (!c.done && (endOfFrame ? c.wait is WaitForEndOfFrame : Ready(c))) Run(c);
            routines.RemoveAll(c => c.done);
        }
    }
}
