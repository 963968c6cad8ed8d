// Stand-in for Unity's GameObject: components, hierarchy activation, tags, layers, messages.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal Scene m_Scene;
        bool m_ActiveSelf = true;
        static readonly HashSet<Type> s_Adding = new HashSet<Type>();

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_Transform = new Transform();
            Attach(m_Transform);
            m_Scene = SceneManager.CreationScene;
            EngineLoop.Register(this);
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => m_Transform;
        /// <summary>
        /// This stub accepts any string, while Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// There is no range check here; Unity logs an error for layers outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        public bool CompareTag(string tag) => this.tag == tag;

        // ── Activation ──────────────────────────────────────────
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && !m_Destroyed && (m_Transform.parent == null || m_Transform.parent.gameObject.activeInHierarchy);
        internal void SetActiveRaw(bool value) => m_ActiveSelf = value;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            RefreshSubtree();
        }

        internal void RefreshSubtree()
        {
            foreach (var c in m_Components.ToArray()) if (c is MonoBehaviour mb) mb.RefreshState();
            for (int i = 0; i < m_Transform.childCount; i++) m_Transform.GetChild(i).gameObject.RefreshSubtree();
        }

        // ── Components ──────────────────────────────────────────
        internal void Attach(Component c)
        {
            c.m_GameObject = this;
            c.name = name;
            m_Components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return m_Transform;
            if (type == typeof(RectTransform)) return EnsureRectTransform();
            s_Adding.Add(type);
            try
            {
                foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                    foreach (var r in new[] { req.m_Type0, req.m_Type1 })
                        if (r != null && !r.IsAbstract && !s_Adding.Contains(r) && GetComponent(r) == null) AddComponent(r);
            }
            finally { s_Adding.Remove(type); }
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            c.OnAddedInternal();
            if (c is MonoBehaviour mb) EngineLoop.Awaken(mb);
            return c;
        }

        internal RectTransform EnsureRectTransform()
        {
            if (m_Transform is RectTransform rt) return rt;
            rt = new RectTransform();
            rt.TakeOver(m_Transform);
            rt.m_GameObject = this;
            rt.name = name;
            m_Components[m_Components.IndexOf(m_Transform)] = rt;
            m_Transform.m_Destroyed = true;
            m_Transform = rt;
            return rt;
        }

        public T GetComponent<T>() { foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            CollectChildren(this, includeInactive, list);
            return list.ToArray();
        }
        static void CollectChildren<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.GetComponents<T>());
            for (int i = 0; i < go.m_Transform.childCount; i++) CollectChildren(go.m_Transform.GetChild(i).gameObject, includeInactive, list);
        }
        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = m_Transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        // ── Messages ────────────────────────────────────────────
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool received = false;
            if (activeInHierarchy)
                foreach (var c in m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.enabled && !mb.m_Destroyed) received |= mb.CallMessage(methodName, value);
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError($"SendMessage {methodName} has no receiver!");
        }

        // ── Find ────────────────────────────────────────────────
        public static GameObject Find(string name)
        {
            foreach (var go in EngineLoop.AllGameObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (!name.Contains('/')) { if (go.name == name) return go; continue; }
                var parts = name.Trim('/').Split('/');
                if (go.name != parts[parts.Length - 1]) continue;
                var t = go.transform;
                int i = parts.Length - 1;
                while (i > 0 && t.parent != null && t.parent.name == parts[i - 1]) { t = t.parent; i--; }
                if (i == 0 && (!name.StartsWith("/") || t.parent == null)) return go;
            }
            return null;
        }
        public static GameObject FindGameObjectWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        /// <summary>
        /// Returns an empty array for any tag, defined or not, while Unity throws when the tag is
        /// not defined.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) => EngineLoop.AllGameObjects().Where(g => g.activeInHierarchy && g.tag == tag).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = Mesh.CreatePrimitiveMesh(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Quad: case PrimitiveType.Plane: go.AddComponent<MeshCollider>().sharedMesh = filter.sharedMesh; break;
                // Cylinder also falls through to this case and gets a BoxCollider, while Unity
                // gives its cylinder primitive a CapsuleCollider.
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
    }
}
