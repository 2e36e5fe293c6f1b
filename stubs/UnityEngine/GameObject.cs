// Stand-in for Unity's GameObject and Component: component lists, activation (activeSelf / activeInHierarchy), layers, tags, component look-ups.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new();
        internal readonly List<Component> m_components = new();
        internal bool m_active = true;
        Transform m_transform;
        /// <summary>
        /// Any integer is accepted and kept here, whereas Unity reports an error for a layer
        /// outside 0 to 31.
        /// </summary>
        public int layer;
        /// <summary>
        /// Any string can be stored here, and the Component.tag setter passes values straight
        /// through, whereas Unity throws when a tag is set that is not defined in the project.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, Array.IndexOf(components, typeof(RectTransform)) >= 0)
        {
            foreach (var t in components) if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }
        internal GameObject(string name, bool rect)
        {
            this.name = name;
            m_transform = rect ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            s_all.Add(this);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_active;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = m_transform; t is not null; t = t.m_parent)
                    if (!t.m_gameObject.m_active || t.m_gameObject.m_destroyed) return false;
                return true;
            }
        }

        // Look-ups that skip inactive objects: a prefab under the host's asset root answers as an asset does, by activeSelf up to that root.
        bool activeForLookUp { get { for (var t = m_transform; t is not null && t.m_gameObject != Host.AssetRoot; t = t.m_parent) if (!t.m_gameObject.m_active || t.m_gameObject.m_destroyed) return false; return true; } }

        public void SetActive(bool value)
        {
            if (m_destroyed || m_active == value) return;
            var before = activeInHierarchy;
            m_active = value;
            var after = activeInHierarchy;
            if (before != after) { if (after) Wake(this); else Sleep(this); }
        }

        // Awake / OnEnable for the behaviours of an active-in-hierarchy subtree.
        internal static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.m_components.ToArray())
                if (c.m_destroyed || !go.activeInHierarchy) continue;
                else if (c is Behaviour b) b.Wake();
                else c.Activated();
            foreach (var child in go.m_transform.m_children.ToArray())
                if (child.m_gameObject.m_active) Wake(child.m_gameObject);
        }

        // OnDisable (and coroutines stopped) for a subtree that left the hierarchy's active part.
        internal static void Sleep(GameObject go)
        {
            foreach (var c in go.m_components.ToArray())
                if (c.m_destroyed) continue;
                else if (c is Behaviour b) b.Sleep(true);
                else c.Deactivated();
            foreach (var child in go.m_transform.m_children.ToArray())
                if (child.m_gameObject.m_active) Sleep(child.m_gameObject);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return m_transform;
            if (componentType == typeof(RectTransform))
            {
                if (m_transform is RectTransform rt) return rt;
                var old = m_transform; var nt = new RectTransform();
                nt.m_gameObject = this; nt.m_parent = old.m_parent; nt.m_children.AddRange(old.m_children);
                nt.m_localPosition = old.m_localPosition; nt.m_localRotation = old.m_localRotation; nt.m_localScale = old.m_localScale;
                foreach (var ch in nt.m_children) ch.m_parent = nt;
                if (old.m_parent is not null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = nt;
                m_components[m_components.IndexOf(old)] = nt; m_transform = nt; old.m_destroyed = true;
                return nt;
            }
            // Attributes such as RequireComponent and DisallowMultipleComponent are not read, so
            // nothing extra is added and a second copy of the same type is always allowed, unlike
            // Unity, which adds required components first and refuses the duplicate.
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb) Host.Register(mb);
            if (activeInHierarchy) { if (c is Behaviour b) b.Wake(); else c.Activated(); }
            return c;
        }

        public T GetComponent<T>() { foreach (var c in m_components) if (c is T t && !c.m_destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in m_components) if (type.IsInstanceOfType(c) && !c.m_destroyed) return c; return null; }
        public Component GetComponent(string type) { foreach (var c in m_components) if (c.GetType().Name == type && !c.m_destroyed) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component is not null; }
        public T[] GetComponents<T>() { var l = new List<T>(); Collect(this, l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); Collect(this, results); }
        public Component[] GetComponents(Type type) => Array.ConvertAll(Array.FindAll(m_components.ToArray(), c => type.IsInstanceOfType(c) && !c.m_destroyed), c => c);
        static void Collect<T>(GameObject go, List<T> l) { foreach (var c in go.m_components) if (c is T t && !c.m_destroyed) l.Add(t); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeForLookUp) return default;
            var own = GetComponent<T>(); if (own is not null) return own;
            foreach (var ch in m_transform.m_children)
            {
                var r = ch.m_gameObject.GetComponentInChildren<T>(includeInactive);
                if (r is not null) return r;
            }
            return default;
        }
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            if (!includeInactive && !activeForLookUp) return null;
            var own = GetComponent(type); if (own is not null) return own;
            foreach (var ch in m_transform.m_children) { var r = ch.m_gameObject.GetComponentInChildren(type, includeInactive); if (r is not null) return r; }
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); CollectChildren(this, l, includeInactive); return l.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); CollectChildren(this, results, includeInactive); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var l = new List<Component>(); CollectChildren(this, l, includeInactive);
            return l.FindAll(type.IsInstanceOfType).ToArray();
        }
        static void CollectChildren<T>(GameObject go, List<T> l, bool includeInactive)
        {
            if (!includeInactive && !go.activeForLookUp) return;
            Collect(go, l);
            foreach (var ch in go.m_transform.m_children) CollectChildren(ch.m_gameObject, l, includeInactive);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_transform; t is not null; t = t.m_parent)
                if (includeInactive || t.m_gameObject.activeForLookUp) { var r = t.m_gameObject.GetComponent<T>(); if (r is not null) return r; }
            return default;
        }
        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (var t = m_transform; t is not null; t = t.m_parent)
                if (includeInactive || t.m_gameObject.activeForLookUp) { var r = t.m_gameObject.GetComponent(type); if (r is not null) return r; }
            return null;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            for (var t = m_transform; t is not null; t = t.m_parent)
                if (includeInactive || t.m_gameObject.activeForLookUp) Collect(t.m_gameObject, l);
            return l.ToArray();
        }

        /// <summary>
        /// A plain string comparison, so a tag that is not defined just gives false here, whereas
        /// Unity reports an error for it.
        /// </summary>
        public bool CompareTag(string tag) => this.tag == tag;

        public static GameObject Find(string name)
        {
            foreach (var go in s_all)
                if (go.activeInHierarchy && (name.Contains('/') ? PathMatches(go.m_transform, name) : go.name == name)) return go;
            return null;
        }
        static bool PathMatches(Transform t, string path)
        {
            var parts = path.TrimStart('/').Split('/');
            for (int i = parts.Length - 1; i >= 0; i--, t = t.m_parent) if (t is null || t.name != parts[i]) return false;
            return !path.StartsWith("/") || t is null;
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (activeInHierarchy) Sleep(this);
            var all = new List<GameObject>(); Gather(this, all);
            foreach (var go in all)
                foreach (var c in go.m_components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_awoken) { mb.m_awoken = false; Messages.Send(mb, "OnDestroy"); }
            m_transform.m_parent?.m_children.Remove(m_transform);
            m_transform.m_parent = null;
            foreach (var go in all)
            {
                go.m_destroyed = true;
                foreach (var c in go.m_components) { c.m_destroyed = true; if (c is MonoBehaviour mb) Host.Unregister(mb); }
                s_all.Remove(go);
            }
        }
        static void Gather(GameObject go, List<GameObject> all) { all.Add(go); foreach (var ch in go.m_transform.m_children) Gather(ch.m_gameObject, all); }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject?.name; set { if (m_gameObject is not null) m_gameObject.name = value; } }
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string tag) => m_gameObject.tag == tag;

        internal virtual void InitCopy(Component source, GameObject go) { NewId(); m_gameObject = go; }
        // Hooks of the engine's own components: after Instantiate copied the fields, and when the component starts or stops running.
        internal virtual void AfterCopy(Func<Object, Object> remap) { }
        internal virtual void Activated() { }
        internal virtual void Deactivated() { }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public Component GetComponent(string type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_gameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => m_gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_gameObject.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => m_gameObject.GetComponentInParent(type, includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (this is Transform) { Debug.LogError("Can't destroy Transform component of '" + name + "'."); return; }
            if (this is Behaviour b) b.Sleep(false); else if (m_gameObject is not null && m_gameObject.activeInHierarchy) Deactivated();
            if (this is MonoBehaviour mb) { mb.StopAllCoroutines(); if (mb.m_awoken) { mb.m_awoken = false; Messages.Send(mb, "OnDestroy"); } Host.Unregister(mb); }
            m_gameObject?.m_components.Remove(this);
            m_destroyed = true;
        }
    }
}
