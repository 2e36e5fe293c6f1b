// Stand-in for Unity's Behaviour and MonoBehaviour: enabled, messages found by name (Awake, OnEnable, Start, Update...) and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        internal bool m_enabled = true, m_awoken, m_onEnabled;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_destroyed || m_gameObject is null || !m_awoken || !m_gameObject.activeInHierarchy) return;
                if (value) Wake(); else Sleep(false);
            }
        }
        public bool isActiveAndEnabled => m_enabled && !m_destroyed && m_gameObject is not null && m_gameObject.activeInHierarchy;

        internal override void InitCopy(Component source, GameObject go)
        {
            base.InitCopy(source, go);
            m_enabled = ((Behaviour)source).m_enabled; m_awoken = false; m_onEnabled = false;
        }

        internal void Wake()
        {
            if (!m_awoken) { m_awoken = true; if (this is MonoBehaviour a) Messages.Send(a, "Awake"); }
            if (m_enabled && !m_onEnabled && !m_destroyed && m_gameObject.activeInHierarchy)
            {
                m_onEnabled = true;
                if (this is MonoBehaviour b) Messages.Send(b, "OnEnable"); else Activated();
            }
        }

        internal void Sleep(bool deactivated)
        {
            if (m_onEnabled) { m_onEnabled = false; if (this is MonoBehaviour b) Messages.Send(b, "OnDisable"); else Deactivated(); }
            if (deactivated && this is MonoBehaviour mb) mb.StopAllCoroutines();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;
        internal List<Coroutine> m_coroutines = new();

        internal override void InitCopy(Component source, GameObject go)
        {
            base.InitCopy(source, go);
            m_started = false; m_coroutines = new();
            Host.Register(this);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine is null) throw new NullReferenceException("routine is null");
            if (m_destroyed || !(m_gameObject?.activeInHierarchy ?? false))
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            m_coroutines.Add(c);
            c.Step();
            if (c.done) m_coroutines.Remove(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine is null) return; routine.done = true; m_coroutines.Remove(routine); }
        public void StopAllCoroutines() { foreach (var c in m_coroutines) c.done = true; m_coroutines.Clear(); }
    }

    // Finds and calls a script's message methods by name (public or not, declared on the type or a base type).
    internal static class Messages
    {
        static readonly Dictionary<(Type, string, int), MethodInfo> s_cache = new();

        internal static MethodInfo Find(Type type, string name, int args = 0)
        {
            var key = (type, name, args);
            if (s_cache.TryGetValue(key, out var m)) return m;
            for (var t = type; m is null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
                foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length == args && !mi.IsGenericMethodDefinition) { m = mi; break; }
            return s_cache[key] = m;
        }

        internal static bool Has(Object target, string name) => Find(target.GetType(), name) is not null;

        internal static void Send(Object target, string name, object arg = null)
        {
            var m = Find(target.GetType(), name, 0);
            object[] args = null;
            if (arg is not null && Find(target.GetType(), name, 1) is { } m1) { m = m1; args = new[] { arg }; }
            if (m is null) return;
            try
            {
                var r = m.Invoke(target, args);
                // Any message whose method returns an IEnumerator is run as a coroutine in this
                // stub, unlike Unity, which does this only for Start and certain event messages.
                if (r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        readonly Stack<IEnumerator> stack = new();
        internal bool done;
        object waiting;
        float until;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; root = routine; stack.Push(routine); }

        internal bool Ready()
        {
            switch (waiting)
            {
                case WaitForSeconds: return Time.time >= until;
                case Coroutine c: return c.done;
                default: return true;
            }
        }

        internal void Step()
        {
            while (!done && stack.Count > 0)
            {
                bool moved;
                try { moved = stack.Peek().MoveNext(); }
                catch (Exception e) { Debug.LogException(e, owner); done = true; break; }
                if (done) break;
                if (!moved) { stack.Pop(); continue; }
                var y = stack.Peek().Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                waiting = y;
                if (y is WaitForSeconds w) until = Time.time + w.m_Seconds;
                return;
            }
            done = true;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
}
