// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent. Listeners the scene wires (Unity's
// "persistent" listeners, added here by the app's start with AddPersistentListener) fire first, then those added
// with AddListener. Both are kept in plain fields, so Instantiate copies them and points those that target the
// copied hierarchy (handler or fixed argument) at the copy.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }

    /// <summary>A listener wired by the scene: a handler, called with the event's arguments or with a fixed one.</summary>
    [Serializable]
    public class PersistentCall
    {
        public Delegate call;
        public object argument;
        public bool hasArgument;
        public UnityEventCallState callState = UnityEventCallState.RuntimeOnly;
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        List<PersistentCall> m_Persistent = new List<PersistentCall>();
        List<Delegate> m_Calls = new List<Delegate>();

        public int GetPersistentEventCount() { return m_Persistent.Count; }

        public void SetPersistentListenerState(int index, UnityEventCallState state) { m_Persistent[index].callState = state; }

        /// <summary>Scene wiring: a handler without arguments.</summary>
        public void AddPersistentListener(UnityAction call) { m_Persistent.Add(new PersistentCall { call = call }); }

        /// <summary>Scene wiring: a handler called with a fixed argument (such as the row it sits on).</summary>
        public void AddPersistentListener<A>(UnityAction<A> call, A argument)
        {
            m_Persistent.Add(new PersistentCall { call = call, argument = argument, hasArgument = true });
        }

        protected void AddPersistentCall(Delegate call) { m_Persistent.Add(new PersistentCall { call = call }); }
        protected void AddCall(Delegate call) { m_Calls.Add(call); }

        /// <summary>Calls the persistent listeners that are not off, then the others; a listener's exception goes to the caller.</summary>
        internal void Fire(object[] args)
        {
            foreach (PersistentCall p in m_Persistent.ToArray())
                if (p.callState != UnityEventCallState.Off) Call(p.call, p.hasArgument ? new object[] { p.argument } : args);
            foreach (Delegate d in m_Calls.ToArray()) Call(d, args);
        }

        static void Call(Delegate d, object[] args)
        {
            try { d.DynamicInvoke(d.Method.GetParameters().Length == 0 ? null : args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { AddCall(call); }
        public void Invoke() { Fire(Array.Empty<object>()); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        /// <summary>Scene wiring: a handler called with the event's value.</summary>
        public void AddPersistentListener(UnityAction<T0> call) { AddPersistentCall(call); }
        public void AddListener(UnityAction<T0> call) { AddCall(call); }
        public void Invoke(T0 arg0) { Fire(new object[] { arg0 }); }
    }
}
