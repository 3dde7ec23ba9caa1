// Stand-in for the game engine's GameObject (UnityEngine): components, active state, layer/tag, hierarchy clone; see README.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new();
        internal Transform m_Transform;
        bool m_ActiveSelf = true;
        int m_Layer;
        string m_Tag = "Untagged";
        internal Scene m_Scene;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_Scene = SceneManager.GetActiveScene();
            bool rect = components != null && components.Contains(typeof(RectTransform));
            m_Transform = rect ? new RectTransform() : new Transform();
            AttachRaw(m_Transform);
            if (components != null)
                foreach (var t in components)
                    if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }

        internal void AttachRaw(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        /// <summary>
        /// This stub stores any int as the layer. Unity accepts only 0 to 31 and logs an error for
        /// any other value.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        /// <summary>
        /// This stub accepts any string as the tag, and null becomes "Untagged". Unity throws when
        /// the tag is not defined in its tag list.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value ?? "Untagged"; }
        public bool CompareTag(string tag) => m_Tag == tag;
        public Scene scene => m_Scene;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed) return false;
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                {
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                    if (t.m_Parent == null && t.m_GameObject.m_IsAsset) return false;
                }
                return true;
            }
        }

        internal bool m_IsAsset;
        internal bool IsAsset => m_Transform.root.m_GameObject.m_IsAsset;
        // Turns this hierarchy into a prefab asset: outside every scene, never active in the hierarchy.
        internal void MakeAsset()
        {
            if (m_IsAsset) return;
            if (m_Transform.m_Parent != null) m_Transform.SetParent(null, true);
            var before = Lifecycle.SnapshotActive(this);
            m_IsAsset = true;
            Lifecycle.ApplyActiveChanges(before);
            SetSceneRecursive(default);
        }

        internal void SetSceneRecursive(Scene s)
        {
            m_Scene = s;
            foreach (var c in m_Transform.m_Children) c.m_GameObject.SetSceneRecursive(s);
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            var before = Lifecycle.SnapshotActive(this);
            m_ActiveSelf = value;
            Lifecycle.ApplyActiveChanges(before);
        }

        // ---- components --------------------------------------------------------
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (componentType == typeof(Transform)) return m_Transform;
            if (componentType == typeof(RectTransform))
            {
                if (m_Transform is RectTransform rt0) return rt0;
                var rt = new RectTransform();
                m_Transform.ReplaceWith(rt);
                return rt;
            }
            if (componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType))
                throw new ArgumentException($"AddComponent with type '{componentType}' is not a concrete component type.");
            foreach (RequireComponent required in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(required.m_Type0) == null) AddComponent(required.m_Type0);
            var c = (Component)CreateBlank(componentType);
            AttachRaw(c);
            Lifecycle.ComponentAdded(c);
            return c;
        }

        internal static bool Matches(Component c, Type type) => !c.m_Destroyed && type.IsInstanceOfType(c);

        public T GetComponent<T>() { foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in m_Components) if (Matches(c, type)) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) results.Add(t); }
        public Component[] GetComponents(Type type) => m_Components.Where(c => Matches(c, type)).ToArray();
        public void GetComponents(Type type, List<Component> results) { results.Clear(); results.AddRange(m_Components.Where(c => Matches(c, type))); }

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            var stack = new Stack<GameObject>();
            stack.Push(this);
            while (stack.Count > 0)
            {
                var g = stack.Pop();
                if (g.m_Destroyed) continue;
                if (!includeInactive && !g.m_ActiveSelf) continue;
                yield return g;
                var ch = g.m_Transform.m_Children;
                for (int i = ch.Count - 1; i >= 0; i--) stack.Push(ch[i].m_GameObject);
            }
        }
        internal IEnumerable<GameObject> SelfAndAncestors(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.activeInHierarchy) yield return t.m_GameObject;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var g in SelfAndDescendants(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (var g in SelfAndDescendants(includeInactive)) { var c = g.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            foreach (var g in SelfAndDescendants(includeInactive))
                foreach (var c in g.m_Components) if (c is T t && !c.m_Destroyed) results.Add(t);
        }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
            => SelfAndDescendants(includeInactive).SelectMany(g => g.m_Components.Where(c => Matches(c, type))).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            foreach (var g in SelfAndAncestors(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            foreach (var g in SelfAndAncestors(includeInactive)) { var c = g.GetComponent(type); if (c != null) return c; }
            return null;
        }
        // ---- finding -----------------------------------------------------------
        // Finds an active object by name, or by a path "a/b/c" (a leading "/" anchors it at a root).
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool rooted = name.StartsWith("/");
            string[] parts = name.Trim('/').Split('/');
            foreach (var o in LiveSorted())
            {
                if (o is not GameObject g || !g.activeInHierarchy || g.name != parts[^1]) continue;
                Transform t = g.m_Transform;
                bool ok = true;
                for (int i = parts.Length - 2; i >= 0 && ok; i--)
                {
                    t = t.m_Parent;
                    ok = t != null && t.name == parts[i];
                }
                if (ok && (!rooted || t.m_Parent == null)) return g;
            }
            return null;
        }
        // ---- destruction -------------------------------------------------------
        internal override void DestroyNow()
        {
            if (m_Destroyed || m_Destroying) return;
            m_Destroying = true;
            // Disable the whole subtree first (OnDisable), then destroy children and components (OnDestroy).
            var before = Lifecycle.SnapshotActive(this);
            bool self = m_ActiveSelf;
            m_ActiveSelf = false;
            Lifecycle.ApplyActiveChanges(before);
            m_ActiveSelf = self;
            foreach (var child in m_Transform.m_Children.ToArray()) child.m_GameObject.DestroyNow();
            for (int i = m_Components.Count - 1; i >= 0; i--)
                if (!(m_Components[i] is Transform)) m_Components[i].DestroyComponentNow();
            if (m_Transform.m_Parent != null) m_Transform.m_Parent.m_Children.Remove(m_Transform);
            m_Transform.m_Parent = null;
            m_Transform.MarkDestroyed();
            MarkDestroyed();
        }

        // ---- cloning -----------------------------------------------------------
        internal static GameObject CloneHierarchy(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name, src.m_Transform is RectTransform ? new[] { typeof(RectTransform) } : Array.Empty<Type>());
            g.m_ActiveSelf = src.m_ActiveSelf;
            g.m_Layer = src.m_Layer;
            g.m_Tag = src.m_Tag;
            g.hideFlags = src.hideFlags;
            map[src] = g;
            map[src.m_Transform] = g.m_Transform;
            g.m_Transform.CopyLocalFrom(src.m_Transform);
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var copy = (Component)CreateBlank(c.GetType());
                copy.hideFlags = c.hideFlags;
                if (c is Behaviour b) ((Behaviour)copy).m_Enabled = b.m_Enabled;
                CopyFieldsInto(c, copy, map);
                g.AttachRaw(copy);
                map[c] = copy;
            }
            foreach (var child in src.m_Transform.m_Children)
            {
                if (child.m_GameObject.m_Destroyed) continue;
                var cg = CloneHierarchy(child.m_GameObject, map);
                cg.m_Transform.SetParentRaw(g.m_Transform);
                cg.m_Transform.CopyLocalFrom(child);
            }
            return g;
        }

        internal static void FinishClone(GameObject root, Dictionary<Object, Object> map)
        {
            foreach (var kv in map)
                if (kv.Value is Component c && !(c is Transform)) RemapReferences(c, map);
            // Clones arrive like new objects: Awake/OnEnable on the active parts.
            foreach (var g in root.SelfAndDescendants(true).ToList())
                if (g.activeInHierarchy) Lifecycle.Activated(g);
        }

        public static GameObject CreatePrimitive(PrimitiveType type) => PrimitiveFactory.Create(type);
    }

    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    // CreatePrimitive: mesh filter, renderer and the engine's collider; the rendering stand-in fills the mesh through AddVisuals.
    internal static class PrimitiveFactory
    {
        public static Action<GameObject, PrimitiveType> AddVisuals;
        public static GameObject Create(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>();
            g.AddComponent<MeshRenderer>();
            // When AddVisuals is null, this factory sets no mesh at all. Unity's primitives always
            // come with their built-in mesh and default material.
            AddVisuals?.Invoke(g, type);
            switch (type)
            {
                case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: g.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: g.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: g.AddComponent<BoxCollider>(); break;
                default: g.AddComponent<MeshCollider>().sharedMesh = g.GetComponent<MeshFilter>().sharedMesh; break;
            }
            return g;
        }
    }

    public class MissingReferenceException : Exception { public MissingReferenceException(string message) : base(message) { } }
}
