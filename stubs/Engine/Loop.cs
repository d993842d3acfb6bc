// Stand-in for the engine's player loop: component lifecycle (Awake, OnEnable, Start, Update, OnDisable, OnDestroy),
// coroutines and yield instructions, and the frame clock behind Time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public partial class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; protected internal set; }
        public float progress { get; protected internal set; }
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Routine;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal int m_WaitFrame;
        internal double m_WaitUntil;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routine = routine;
            m_Stack.Push(routine);
        }
    }

    /// <summary>
    /// The host's loop. Components added before the first frame are queued; on that frame they are all awoken in the
    /// order they were added, then all enabled (OnEnable), then started. Later, adding, instantiating or activating
    /// awakes and enables at once; Start runs on the next frame before the first Update. Each frame: Start for the
    /// new, Update, then the coroutines. Messages are found by reflection, public or private.
    /// </summary>
    public static partial class Player
    {
        static bool s_Started;
        static readonly List<Behaviour> s_Pending = new List<Behaviour>();
        static readonly List<Behaviour> s_Live = new List<Behaviour>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        internal static double s_Time;
        internal static int s_Frame;
        internal static float s_DeltaTime = -1f;

        /// <summary>True once the first frame has begun.</summary>
        public static bool Started { get { return s_Started; } }
        /// <summary>Set by Application.Quit.</summary>
        public static bool QuitRequested { get; internal set; }
        /// <summary>The scene's root objects, in scene order.</summary>
        public static List<GameObject> Objects { get { return GameObject.Roots(); } }

        internal static float FrameDelta()
        {
            int fps = Application.targetFrameRate;
            return 1f / (fps > 0 ? fps : 60);
        }

        /// <summary>Runs one frame.</summary>
        public static void Frame()
        {
            s_DeltaTime = FrameDelta();
            // The clock moves by the fixed step, not by measured time, so Time.time counts
            // simulated frames; in Unity it follows the real clock.
            s_Time += s_DeltaTime;
            s_Frame++;
            if (!s_Started)
            {
                s_Started = true;
                Behaviour[] queued = s_Pending.ToArray();
                s_Pending.Clear();
                foreach (Behaviour b in queued) Wake(b);
                foreach (Behaviour b in queued) Refresh(b);
            }
            foreach (Behaviour b in s_Live.ToArray())
            {
                if (b.m_Destroyed || !b.m_EnableCalled || b.m_Started) continue;
                b.m_Started = true;
                Send(b, "Start");
            }
            // Only Update is sent each frame; Unity also calls FixedUpdate on its fixed timestep
            // and LateUpdate after all Updates, which this loop never sends.
            foreach (Behaviour b in s_Live.ToArray())
                if (!b.m_Destroyed && b.m_EnableCalled && b.m_Started) Send(b, "Update");
            foreach (Coroutine c in s_Coroutines.ToArray())
                if (!c.m_Done && Ready(c)) Step(c);
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        /// <summary>Runs frames until that much game time has passed, never ahead of the wall clock.</summary>
        public static void Wait(float seconds)
        {
            Stopwatch sw = Stopwatch.StartNew();
            double game = 0;
            while (game + 1e-6 < seconds)
            {
                Frame();
                game += s_DeltaTime;
                double ahead = game - sw.Elapsed.TotalSeconds;
                if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
            }
        }

        /// <summary>Destroys every object and clears the queues, the clock, the frame rate and the log switch (for tests).</summary>
        public static void Reset()
        {
            foreach (GameObject root in GameObject.Roots()) Object.DestroyImmediate(root);
            GameObject.s_All.Clear();
            s_Pending.Clear();
            s_Live.Clear();
            s_Coroutines.Clear();
            s_Started = false;
            s_Time = 0;
            s_Frame = 0;
            s_DeltaTime = -1f;
            Application.targetFrameRate = -1;
            Debug.unityLogger.logEnabled = true;
            QuitRequested = false;
        }

        internal static void Added(Behaviour b)
        {
            if (s_Started) Refresh(b);
            else s_Pending.Add(b);
        }

        internal static void Refresh(GameObject go)
        {
            if (!s_Started) return;
            foreach (Behaviour b in go.GetComponentsInChildren<Behaviour>(true)) Refresh(b);
        }

        /// <summary>Brings one component's Awake/OnEnable/OnDisable state in line with its object and flag.</summary>
        internal static void Refresh(Behaviour b)
        {
            if (!s_Started || b.m_Destroyed) return;
            Wake(b);
            if (b.m_Destroyed) return;
            bool active = b.gameObject.activeInHierarchy;
            bool want = active && b.enabled && b.m_Awoken;
            if (want && !b.m_EnableCalled)
            {
                b.m_EnableCalled = true;
                Send(b, "OnEnable");
            }
            else if (!want && b.m_EnableCalled)
            {
                b.m_EnableCalled = false;
                Send(b, "OnDisable");
            }
            if (!active && b is MonoBehaviour) StopAllCoroutines((MonoBehaviour)b);
        }

        static void Wake(Behaviour b)
        {
            if (b.m_Destroyed || b.m_Awoken || !b.gameObject.activeInHierarchy) return;
            b.m_Awoken = true;
            s_Live.Add(b);
            Send(b, "Awake");
        }

        internal static void OnDestroying(Behaviour b)
        {
            if (b.m_Destroyed) return;
            s_Pending.Remove(b);
            if (b.m_EnableCalled)
            {
                b.m_EnableCalled = false;
                Send(b, "OnDisable");
            }
            if (b.m_Awoken) Send(b, "OnDestroy");
            if (b is MonoBehaviour) StopAllCoroutines((MonoBehaviour)b);
            s_Live.Remove(b);
        }

        static MethodInfo FindMethod(Type type, string name)
        {
            MethodInfo m;
            if (s_Methods.TryGetValue((type, name), out m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            s_Methods[(type, name)] = m;
            return m;
        }

        /// <summary>Calls a message method if the component has one; an exception is logged and the loop goes on.</summary>
        static void Send(Behaviour b, string message)
        {
            MethodInfo m = FindMethod(b.GetType(), message);
            if (m == null) return;
            object result;
            try { result = m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return; }
            // Any message that returns an enumerator starts a coroutine here; Unity allows this
            // for Start but not for Update or Awake.
            if (result is IEnumerator && b is MonoBehaviour) StartCoroutine((MonoBehaviour)b, (IEnumerator)result);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(owner, routine);
            s_Coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, string methodName)
        {
            MethodInfo m = FindMethod(owner.GetType(), methodName);
            if (m == null || !typeof(IEnumerator).IsAssignableFrom(m.ReturnType))
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            return StartCoroutine(owner, (IEnumerator)m.Invoke(owner, null));
        }

        internal static void StopCoroutine(Coroutine c)
        {
            if (c != null) c.m_Done = true;
        }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in s_Coroutines) if (c.m_Owner == (object)owner && c.m_Routine == routine) c.m_Done = true;
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_Coroutines) if (c.m_Owner == (object)owner) c.m_Done = true;
        }

        static bool Ready(Coroutine c)
        {
            if (s_Frame <= c.m_WaitFrame) return false;
            object w = c.m_Wait;
            if (w is WaitForSeconds) return s_Time + 1e-6 >= c.m_WaitUntil;
            if (w is Coroutine) return ((Coroutine)w).m_Done;
            if (w is AsyncOperation) return ((AsyncOperation)w).isDone;
            return true;
        }

        /// <summary>Runs a coroutine to its next wait; a yielded enumerator runs nested and the outer one waits for it.</summary>
        static void Step(Coroutine c)
        {
            while (!c.m_Done)
            {
                if (c.m_Stack.Count == 0) { c.m_Done = true; return; }
                IEnumerator top = c.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.m_Done = true; return; }
                if (c.m_Done) return;
                if (!more) { c.m_Stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator) { c.m_Stack.Push((IEnumerator)y); continue; }
                c.m_Wait = y;
                c.m_WaitFrame = s_Frame;
                if (y is WaitForSeconds) c.m_WaitUntil = s_Time + ((WaitForSeconds)y).m_Seconds;
                return;
            }
        }
    }
}
