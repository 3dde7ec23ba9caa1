// Stand-in for the game engine's player loop (UnityEngine): one static Step drives Start/Update/FixedUpdate/LateUpdate, coroutines, Time and end-of-frame Destroy; see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    // The host's handle on the engine: call Step once per frame (or Run until Application.Quit).
    public static class PlayerLoop
    {
        static readonly List<(Object obj, double due)> s_DestroyQueue = new();
        public static event Action rendering;

        // Runs one frame of deltaTime seconds; returns false once Application.Quit has ended the loop.
        public static bool Step(float deltaTime)
        {
            if (Application.s_Quit) return false;
            Time.Advance(deltaTime);
            Lifecycle.RunStarts();
            float fdt = Time.fixedDeltaTime;
            if (fdt > 0f)
            {
                int guard = 0;
                while (Time.s_FixedTime + fdt <= Time.s_Time + 1e-6f && guard++ < 1000)
                {
                    Time.s_FixedTime += fdt;
                    Time.s_FixedUnscaledTime += fdt;
                    Time.s_InFixed = true;
                    try
                    {
                        Lifecycle.RunStarts();
                        Lifecycle.Phase(LifecycleMethods.Kind.FixedUpdate);
                        Rigidbody.EndStep();
                        Coroutines.Tick(Coroutines.Moment.FixedUpdate);
                    }
                    finally { Time.s_InFixed = false; }
                }
            }
            Lifecycle.RunStarts();
            Lifecycle.Phase(LifecycleMethods.Kind.Update);
            Coroutines.Tick(Coroutines.Moment.Update);
            Lifecycle.Phase(LifecycleMethods.Kind.LateUpdate);
            try { rendering?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            Coroutines.Tick(Coroutines.Moment.EndOfFrame);
            ProcessDestroyQueue();
            if (Application.s_QuitRequested)
            {
                Application.s_Quit = true;
                Lifecycle.Quit();
                return false;
            }
            return true;
        }

        // Steps frames of deltaTime until Application.Quit (or maxFrames); paced keeps to wall-clock time.
        public static void Run(float deltaTime = 1f / 60f, bool paced = true, int maxFrames = int.MaxValue)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            double next = 0;
            for (int i = 0; i < maxFrames; i++)
            {
                if (!Step(deltaTime)) return;
                if (paced)
                {
                    next += deltaTime;
                    double wait = next - clock.Elapsed.TotalSeconds;
                    if (wait > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(wait));
                    else if (wait < -1) next = clock.Elapsed.TotalSeconds;
                }
            }
        }

        internal static void QueueDestroy(Object obj, float t)
        {
            foreach (var e in s_DestroyQueue) if (ReferenceEquals(e.obj, obj) && e.due <= Time.s_Time + t) return;
            s_DestroyQueue.Add((obj, Time.s_Time + Math.Max(0f, t)));
        }

        static void ProcessDestroyQueue()
        {
            if (s_DestroyQueue.Count == 0) return;
            var due = s_DestroyQueue.Where(e => e.due <= Time.s_Time).ToList();
            s_DestroyQueue.RemoveAll(e => e.due <= Time.s_Time);
            foreach (var (obj, _) in due)
            {
                if (obj.m_Destroyed) continue;
                try { obj.DestroyNow(); } catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    // Cached lifecycle methods of a MonoBehaviour type (found by name, any visibility, no parameters).
    internal sealed class LifecycleMethods
    {
        public enum Kind { Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy, OnApplicationQuit }
        static readonly Dictionary<Type, LifecycleMethods> s_Cache = new();
        readonly MethodInfo[] m_Methods = new MethodInfo[9];
        public int Order;
        public MethodInfo this[Kind k] => m_Methods[(int)k];

        public static LifecycleMethods For(Type type)
        {
            if (s_Cache.TryGetValue(type, out var m)) return m;
            m = new LifecycleMethods();
            foreach (Kind k in Enum.GetValues(typeof(Kind)))
                m.m_Methods[(int)k] = Find(type, k.ToString());
            var attr = (DefaultExecutionOrder)type.GetCustomAttribute(typeof(DefaultExecutionOrder), true);
            m.Order = attr?.order ?? 0;
            s_Cache[type] = m;
            return m;
        }
        internal static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length == 0 && !mi.IsGenericMethodDefinition) return mi;
            }
            return null;
        }
    }

    internal static class Lifecycle
    {
        static readonly List<MonoBehaviour> s_Behaviours = new();
        static bool s_Dirty;
        static readonly List<MonoBehaviour> s_PendingStart = new();

        static object Call(object target, MethodInfo m)
        {
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        static void Prepare(MonoBehaviour mb)
        {
            if (mb.m_Methods != null) return;
            mb.m_Methods = LifecycleMethods.For(mb.GetType());
            mb.m_Order = mb.m_Methods.Order;
        }

        internal static void ComponentAdded(Component c)
        {
            if (c is not MonoBehaviour mb) return;
            Prepare(mb);
            if (!mb.m_GameObject.activeInHierarchy) return;
            Awake(mb);
            if (mb.m_Enabled && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy) Enable(mb);
        }

        static void Awake(MonoBehaviour mb)
        {
            Prepare(mb);
            if (mb.m_Awoken || mb.m_Destroyed) return;
            mb.m_Awoken = true;
            s_Behaviours.Add(mb);
            s_Dirty = true;
            Call(mb, mb.m_Methods[LifecycleMethods.Kind.Awake]);
        }
        static void Enable(MonoBehaviour mb)
        {
            if (mb.m_Live || mb.m_Destroyed) return;
            mb.m_Live = true;
            if (!mb.m_Started && !mb.m_StartQueued) { mb.m_StartQueued = true; s_PendingStart.Add(mb); }
            Call(mb, mb.m_Methods[LifecycleMethods.Kind.OnEnable]);
        }
        static void Disable(MonoBehaviour mb)
        {
            if (!mb.m_Live) return;
            mb.m_Live = false;
            Call(mb, mb.m_Methods[LifecycleMethods.Kind.OnDisable]);
        }

        internal static void Activated(GameObject g)
        {
            foreach (var c in g.m_Components.ToArray())
            {
                if (c is not MonoBehaviour mb || mb.m_Destroyed) continue;
                if (!g.activeInHierarchy) return;
                Awake(mb);
                if (mb.m_Enabled && g.activeInHierarchy) Enable(mb);
            }
        }
        internal static void Deactivated(GameObject g)
        {
            foreach (var c in g.m_Components.ToArray())
            {
                if (c is not MonoBehaviour mb) continue;
                Disable(mb);
                Coroutines.StopAll(mb);
            }
        }

        internal static List<(GameObject g, bool was)> SnapshotActive(GameObject root)
        {
            var l = new List<(GameObject, bool)>();
            foreach (var g in root.SelfAndDescendants(true)) l.Add((g, g.activeInHierarchy));
            return l;
        }
        internal static void ApplyActiveChanges(List<(GameObject g, bool was)> before)
        {
            foreach (var (g, was) in before)
            {
                if (g.m_Destroyed) continue;
                bool now = g.activeInHierarchy;
                if (was && !now) Deactivated(g);
                else if (!was && now) Activated(g);
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b is not MonoBehaviour mb || mb.m_Destroyed || mb.m_GameObject == null) return;
            if (!mb.m_GameObject.activeInHierarchy) return;
            if (!mb.m_Awoken) { Awake(mb); }
            if (mb.m_Enabled) Enable(mb); else Disable(mb);
        }

        internal static void ComponentDestroying(Component c)
        {
            if (c is not MonoBehaviour mb) return;
            Disable(mb);
            Coroutines.StopAll(mb);
            if (mb.m_Awoken) Call(mb, mb.m_Methods[LifecycleMethods.Kind.OnDestroy]);
            s_Behaviours.Remove(mb);
        }

        internal static void ScriptableCreated(ScriptableObject so)
        {
            Call(so, LifecycleMethods.Find(so.GetType(), "Awake"));
            Call(so, LifecycleMethods.Find(so.GetType(), "OnEnable"));
        }
        internal static void ScriptableDestroying(ScriptableObject so)
        {
            Call(so, LifecycleMethods.Find(so.GetType(), "OnDisable"));
            Call(so, LifecycleMethods.Find(so.GetType(), "OnDestroy"));
        }

        static MonoBehaviour[] Sorted()
        {
            if (s_Dirty)
            {
                s_Behaviours.Sort((a, b) => a.m_Order != b.m_Order ? a.m_Order.CompareTo(b.m_Order) : a.GetInstanceID().CompareTo(b.GetInstanceID()));
                s_Dirty = false;
            }
            return s_Behaviours.ToArray();
        }

        internal static void RunStarts()
        {
            int guard = 0;
            while (s_PendingStart.Count > 0 && guard++ < 100)
            {
                var batch = s_PendingStart.ToArray();
                s_PendingStart.Clear();
                Array.Sort(batch, (a, b) => a.m_Order != b.m_Order ? a.m_Order.CompareTo(b.m_Order) : a.GetInstanceID().CompareTo(b.GetInstanceID()));
                foreach (var mb in batch)
                {
                    mb.m_StartQueued = false;
                    if (mb.m_Destroyed || mb.m_Started || !mb.m_Live) continue;
                    mb.m_Started = true;
                    var r = Call(mb, mb.m_Methods[LifecycleMethods.Kind.Start]);
                    if (r is IEnumerator e && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy) mb.StartCoroutine(e);
                }
            }
        }

        internal static void Phase(LifecycleMethods.Kind kind)
        {
            foreach (var mb in Sorted())
            {
                var m = mb.m_Methods[kind];
                if (m == null || !mb.m_Live || !mb.m_Started || mb.m_Destroyed) continue;
                Call(mb, m);
            }
        }

        internal static void Quit()
        {
            foreach (var mb in Sorted())
                if (!mb.m_Destroyed) Call(mb, mb.m_Methods[LifecycleMethods.Kind.OnApplicationQuit]);
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new();
        internal object m_Wait;
        internal int m_YieldFrame;
        internal double m_ResumeAt;
        internal bool m_Done;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    // Realtime and Ignore count the timeout in real seconds, InGameTime in scaled game time.
    public enum WaitTimeoutMode { Realtime = 0, InGameTime = 1, Ignore = 2 }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        readonly Timeout m_Timeout;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public WaitUntil(Func<bool> predicate, TimeSpan timeout, Action onTimeout, WaitTimeoutMode timeoutMode = WaitTimeoutMode.Realtime)
        {
            m_Predicate = predicate;
            m_Timeout = new Timeout(timeout, onTimeout, timeoutMode);
        }
        public override bool keepWaiting => !m_Predicate() && (m_Timeout == null || !m_Timeout.Expired());
    }

    // Timeout of WaitUntil/WaitWhile: starts at the first check; on expiry runs onTimeout and ends the wait.
    internal sealed class Timeout
    {
        readonly double m_Seconds; readonly Action m_OnTimeout; readonly WaitTimeoutMode m_Mode;
        double m_Start = double.NaN;
        public Timeout(TimeSpan timeout, Action onTimeout, WaitTimeoutMode mode) { m_Seconds = timeout.TotalSeconds; m_OnTimeout = onTimeout; m_Mode = mode; }
        double Now => m_Mode == WaitTimeoutMode.InGameTime ? Time.timeAsDouble : Time.realtimeSinceStartupAsDouble;
        public bool Expired()
        {
            if (double.IsNaN(m_Start)) m_Start = Now;
            if (Now - m_Start < m_Seconds) return false;
            m_Start = double.NaN;
            m_OnTimeout?.Invoke();
            return true;
        }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_Until = -1;
        /// <summary>
        /// The wait time is a private read-only field in this stub, unlike Unity, where
        /// WaitForSecondsRealtime exposes waitTime as a public property that can be read and
        /// changed.
        /// </summary>
        readonly float waitTime;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0) m_Until = Time.realtimeSinceStartupAsDouble + waitTime;
                if (Time.realtimeSinceStartupAsDouble < m_Until) return true;
                m_Until = -1;
                return false;
            }
        }
        public override void Reset() { m_Until = -1; }
    }

    // Scene unloads finish at once here, so every operation is done when it is returned.
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// isDone is a fixed true in this stub, unlike Unity, where it stays false until the
        /// operation has finished.
        /// </summary>
        public bool isDone => true;
    }

    internal static class Coroutines
    {
        internal enum Moment { FixedUpdate, Update, EndOfFrame }
        static readonly List<Coroutine> s_Running = new();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (owner.m_Destroyed || owner.m_GameObject == null || !owner.m_GameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var c = new Coroutine { m_Owner = owner };
            c.m_Stack.Push(routine);
            s_Running.Add(c);
            Advance(c);
            return c;
        }

        static void Finish(Coroutine c)
        {
            c.m_Done = true;
            c.m_Stack.Clear();
            s_Running.Remove(c);
        }

        static void Advance(Coroutine c)
        {
            while (!c.m_Done)
            {
                if (c.m_Stack.Count == 0) { Finish(c); return; }
                var top = c.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(c); return; }
                if (c.m_Done) return;
                if (!more)
                {
                    if (c.m_Stack.Count > 0 && ReferenceEquals(c.m_Stack.Peek(), top)) c.m_Stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { c.m_Stack.Push(nested); continue; }
                if (y is Coroutine other && other.m_Done) continue;
                if (y is AsyncOperation) continue;
                c.m_Wait = y;
                c.m_YieldFrame = Time.frameCount;
                if (y is WaitForSeconds w) c.m_ResumeAt = Time.timeAsDouble + w.m_Seconds;
                return;
            }
        }

        static bool Ready(Coroutine c, Moment m)
        {
            object w = c.m_Wait;
            switch (w)
            {
                case WaitForEndOfFrame: return m == Moment.EndOfFrame;
                case WaitForFixedUpdate: return m == Moment.FixedUpdate;
                case WaitForSeconds: return m == Moment.Update && Time.frameCount > c.m_YieldFrame && Time.timeAsDouble >= c.m_ResumeAt;
                case Coroutine other: return m == Moment.Update && other.m_Done;
                default: return m == Moment.Update && Time.frameCount > c.m_YieldFrame;
            }
        }

        internal static void Tick(Moment m)
        {
            if (s_Running.Count == 0) return;
            foreach (var c in s_Running.ToArray())
            {
                if (c.m_Done || !Ready(c, m)) continue;
                c.m_Wait = null;
                Advance(c);
            }
        }

        internal static void Stop(MonoBehaviour owner, Coroutine routine)
        {
            if (routine == null || routine.m_Owner != owner) return;
            Finish(routine);
        }
        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var c in s_Running.ToArray()) if (ReferenceEquals(c.m_Owner, owner)) Finish(c);
        }
    }

    public static class Time
    {
        static readonly System.Diagnostics.Stopwatch s_Clock = System.Diagnostics.Stopwatch.StartNew();
        internal static double s_Time, s_UnscaledTime;
        internal static double s_FixedTime, s_FixedUnscaledTime;
        internal static float s_DeltaTime, s_UnscaledDeltaTime;
        internal static int s_FrameCount;
        internal static bool s_InFixed;
        static float s_FixedDeltaTime = 0.02f;

        internal static void Advance(float dt)
        {
            float unscaled = Math.Max(0f, dt);
            float clamped = Math.Min(unscaled, maximumDeltaTime);
            s_FrameCount++;
            s_UnscaledDeltaTime = unscaled;
            s_UnscaledTime += unscaled;
            s_DeltaTime = clamped * timeScale;
            s_Time += s_DeltaTime;
        }

        public static float time => (float)(s_InFixed ? s_FixedTime : s_Time);
        public static double timeAsDouble => s_InFixed ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixed ? fixedDeltaTime : s_DeltaTime;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static double unscaledTimeAsDouble => s_UnscaledTime;
        public static float unscaledDeltaTime => s_InFixed ? fixedUnscaledDeltaTime : s_UnscaledDeltaTime;
        public static double fixedTimeAsDouble => s_FixedTime;
        public static float fixedDeltaTime { get => s_FixedDeltaTime; set => s_FixedDeltaTime = Math.Max(0.0001f, value); }
        static float fixedUnscaledDeltaTime => timeScale > 0f ? s_FixedDeltaTime / timeScale : s_FixedDeltaTime;
        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// The cap is a private constant of one third of a second in this stub, unlike Unity, where
        /// Time.maximumDeltaTime is a public property that can be read and set.
        /// </summary>
        const float maximumDeltaTime = 0.33333334f;
        public static int frameCount => s_FrameCount;
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds;
    }
}
