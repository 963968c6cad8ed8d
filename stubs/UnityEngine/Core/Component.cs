// Stand-in for Unity's Component, Behaviour and MonoBehaviour: messages by name, enable state, coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal interface IEngineTick { void EngineTick(); }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public override string name { get => m_GameObject != null ? m_GameObject.name : base.name; set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; } }
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        // Called right after the component is attached, before Awake.
        protected internal virtual void OnAddedInternal() { }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => m_GameObject.SendMessage(methodName, value, options);
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; if (this is MonoBehaviour mb) mb.RefreshState(); }
        }
        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_On, m_Started;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo FindMessage(Type type, string name)
        {
            if (s_Methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length <= 1 && !mi.IsGenericMethod) { m = mi; break; }
            return s_Methods[(type, name)] = m;
        }

        internal bool HasMessage(string name) => FindMessage(GetType(), name) != null;

        // Calls the named message if this behaviour has it; exceptions are logged as Unity does.
        internal bool CallMessage(string name, object arg = null)
        {
            var m = FindMessage(GetType(), name);
            if (m == null) return false;
            try
            {
                var ps = m.GetParameters();
                var result = m.Invoke(this, ps.Length == 0 ? null : new[] { arg });
                if (result is IEnumerator routine && name == "Start") StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { EngineLoop.ReportException(e.InnerException ?? e, this); }
            return true;
        }

        // Brings Awake/OnEnable/OnDisable in line with the enabled and active state.
        internal void RefreshState()
        {
            if (m_Destroyed || m_GameObject == null || EngineLoop.IsDeferred(this)) return;
            bool active = m_GameObject.activeInHierarchy;
            if (active && !m_Awoken) { m_Awoken = true; CallMessage("Awake"); if (m_Destroyed) return; }
            bool on = active && m_Enabled;
            if (on && !m_On) { m_On = true; CallMessage("OnEnable"); }
            else if (!on && m_On)
            {
                m_On = false;
                CallMessage("OnDisable");
                if (!active) StopAllCoroutines();
            }
        }

        // ── Coroutines ──────────────────────────────────────────
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_Coroutines.Add(co);
            EngineLoop.StartRoutine(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        /// <summary>
        /// This stub ignores the name and stops nothing, unlike Unity, which stops the coroutines
        /// started with StartCoroutine under that method name.
        /// </summary>
        public void StopCoroutine(string methodName) { }
        public void StopAllCoroutines() { foreach (var c in m_Coroutines.ToArray()) c.Stop(); }

    }
}
