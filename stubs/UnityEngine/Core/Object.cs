// Stand-in for the game engine's Object base (UnityEngine): live-object registry, destroyed-is-null semantics, Instantiate (deep hierarchy clone) and Destroy; see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    // Identifier of an engine object (what GetEntityId returns).
    public readonly struct EntityId : IEquatable<EntityId>
    {
        readonly int m_Id;
        internal EntityId(int id) { m_Id = id; }
        public static EntityId None => default;
        public bool IsValid() => m_Id != 0;
        public static implicit operator int(EntityId id) => id.m_Id;
        public static bool operator ==(EntityId a, EntityId b) => a.m_Id == b.m_Id;
        public static bool operator !=(EntityId a, EntityId b) => a.m_Id != b.m_Id;
        public bool Equals(EntityId other) => m_Id == other.m_Id;
        public override bool Equals(object obj) => obj is EntityId e && Equals(e);
        public override int GetHashCode() => m_Id;
        public override string ToString() => m_Id.ToString();
    }

    public class Object
    {
        static int s_NextId = 0;
        internal static readonly SortedDictionary<int, Object> s_Live = new();

        int m_InstanceID;
        internal bool m_Destroyed;
        internal bool m_Destroying;
        string m_Name = "";
        public HideFlags hideFlags { get; set; }

        public Object() { Register(); }
        void Register()
        {
            m_InstanceID = ++s_NextId;
            s_Live[m_InstanceID] = this;
        }

        // New blank instance of a type (parameterless constructor when there is one).
        internal static object CreateBlank(Type type)
        {
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(type, true);
            object o = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            if (o is Object uo) { uo.m_Name = ""; uo.Register(); }
            return o;
        }

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        public int GetInstanceID() => m_InstanceID;
        public EntityId GetEntityId() => new(m_InstanceID);
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_Destroyed;
        public override string ToString() => m_Destroyed ? "null" : $"{name} ({GetType().FullName})";

        internal bool IsAlive => !m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xn = x is null || x.m_Destroyed, yn = y is null || y.m_Destroyed;
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !(exists is null || exists.m_Destroyed);

        // ---- destruction -------------------------------------------------------
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.m_Destroyed) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
            PlayerLoop.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored here, so an asset is destroyed like any other object,
        /// whereas the engine refuses to destroy an asset and logs an error unless this flag is
        /// true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj is null || obj.m_Destroyed) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
            obj.DestroyNow();
        }
        public static void DontDestroyOnLoad(Object target)
        {
            // This stub moves the whole root hierarchy of any GameObject or component into the
            // don't-destroy scene, whereas the engine acts only on root GameObjects or components
            // on them and logs a warning for any other object.
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go is null) return;
            go.transform.root.gameObject.SetSceneRecursive(SceneManagement.SceneManager.DontDestroyOnLoadScene);
        }

        // Destroys this object now: components run OnDisable/OnDestroy; GameObjects take their children with them.
        internal virtual void DestroyNow()
        {
            MarkDestroyed();
        }
        internal void MarkDestroyed()
        {
            m_Destroyed = true;
            s_Live.Remove(m_InstanceID);
        }

        // ---- finding -----------------------------------------------------------
        // Live objects in creation order (a snapshot, so callers may create or destroy while iterating).
        internal static List<Object> LiveSorted() => new(s_Live.Values);
        internal static bool Findable(Object o, bool includeInactive)
        {
            if (o.m_Destroyed) return false;
            if ((o as GameObject ?? (o as Component)?.gameObject)?.IsAsset == true) return false;
            if (includeInactive) return true;
            if (o is GameObject g) return g.activeInHierarchy;
            if (o is Component c) return c.gameObject != null && c.gameObject.activeInHierarchy;
            return true;
        }
        static bool IsSceneObject(Object o) => o is GameObject || o is Component || o is ScriptableObject;
        internal static List<Object> FindAll(Type type, bool includeInactive)
        {
            var r = new List<Object>();
            foreach (var o in LiveSorted())
                if (type.IsInstanceOfType(o) && Findable(o, includeInactive) && (IsSceneObject(o) || !typeof(Component).IsAssignableFrom(type)))
                    r.Add(o);
            return r;
        }

        /// <summary>
        /// sortMode is ignored in both overloads: results always come in ascending instance-id
        /// order, which here is creation order, whereas the engine gives no order for
        /// FindObjectsSortMode.None.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindAll(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include).Cast<T>().ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => (T)FindAll(typeof(T), false).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();

        // ---- instantiation -----------------------------------------------------
        public static T Instantiate<T>(T original) where T : Object => (T)InstantiateCore(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)InstantiateCore(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)InstantiateCore(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)InstantiateCore(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)InstantiateCore(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => InstantiateCore(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => InstantiateCore(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => InstantiateCore(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => InstantiateCore(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => InstantiateCore(original, parent, true, position, rotation);

        static Object InstantiateCore(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (original is null || original.m_Destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo is null)
            {
                var map0 = new Dictionary<Object, Object>();
                Object copy = CloneLoose(original, map0);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = GameObject.CloneHierarchy(srcGo, map);
            clone.name = srcGo.name + "(Clone)";
            Transform t = clone.transform, st = srcGo.transform;
            if (position.HasValue)
            {
                if (parent != null) t.SetParentRaw(parent);
                t.SetPositionAndRotation(position.Value, rotation.Value);
            }
            else if (parent != null)
            {
                Vector3 wp = st.position; Quaternion wr = st.rotation;
                t.SetParentRaw(parent);
                if (worldStays) t.SetPositionAndRotation(wp, wr);
            }
            else
            {
                t.SetPositionAndRotation(st.position, st.rotation);
            }
            clone.SetSceneRecursive(parent != null ? parent.gameObject.scene : SceneManagement.SceneManager.GetActiveScene());
            GameObject.FinishClone(clone, map);
            return map.TryGetValue(original, out var result) ? result : clone;
        }

        // ---- cloning helpers ---------------------------------------------------
        static readonly Assembly s_EngineAssembly = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> s_CopyFields = new();

        // Fields copied when cloning: everything for engine stand-in types, serialized fields for user types.
        internal static FieldInfo[] CopyFields(Type type)
        {
            if (s_CopyFields.TryGetValue(type, out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                bool engine = t.Assembly == s_EngineAssembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (engine) { list.Add(f); continue; }
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || !Serializable(f.FieldType, true)) continue;
                    if (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) list.Add(f);
                }
            }
            var arr = list.ToArray();
            s_CopyFields[type] = arr;
            return arr;
        }

        // Field types the engine serializes (and so copies into clones); other fields keep the clone's own initial values.
        static bool Serializable(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            // Any non-generic struct counts as serializable here, including a user struct without
            // [Serializable], so such fields are copied into clones, whereas the engine does not
            // serialize a custom struct that lacks that attribute.
            if (t.IsValueType) return !t.IsGenericType || t.IsDefined(typeof(SerializableAttribute), false);
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && Serializable(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return allowCollection && Serializable(t.GetGenericArguments()[0], false);
            return t.IsClass && !t.IsAbstract && !typeof(Delegate).IsAssignableFrom(t) && t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly;
        }

        internal static void CopyFieldsInto(object src, object dst, Dictionary<Object, Object> map)
        {
            foreach (var f in CopyFields(src.GetType()))
                f.SetValue(dst, CopyValue(f.GetValue(src), 0));
        }

        // Collections and plain serializable classes are copied, engine objects are kept (remapped later).
        static object CopyValue(object v, int depth)
        {
            if (v is null || v is Object || v is string || v is Delegate) return v;
            Type t = v.GetType();
            if (t.IsValueType || depth > 8) return v;
            // Arrays are cloned shallowly, and lists and other collections are copied element by
            // element without deep copies, so serializable class instances inside them stay shared
            // between original and clone, whereas the engine's serialization-based copy gives the
            // clone its own instances.
            if (v is Array a) return a.Clone();
            if (t.IsGenericType)
            {
                Type g = t.GetGenericTypeDefinition();
                if (g == typeof(List<>) || g == typeof(Dictionary<,>) || g == typeof(HashSet<>) || g == typeof(Queue<>) || g == typeof(Stack<>))
                    return Activator.CreateInstance(t, v);
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && t.GetConstructor(Type.EmptyTypes) != null && t.Assembly != typeof(object).Assembly)
            {
                object o = CreateBlank(t);
                foreach (var f in CopyFields(t)) f.SetValue(o, CopyValue(f.GetValue(v), depth + 1));
                return o;
            }
            return v;
        }

        // Replaces references to originals by their clones, inside clone fields (and copied arrays/lists).
        internal static void RemapReferences(object target, Dictionary<Object, Object> map, HashSet<object> seen = null)
        {
            seen ??= new HashSet<object>(ReferenceEqualityComparer.Instance);
            if (!seen.Add(target)) return;
            foreach (var f in CopyFields(target.GetType()))
            {
                object v = f.GetValue(target);
                object r = RemapValue(v, map, seen);
                if (!ReferenceEquals(r, v)) f.SetValue(target, r);
            }
        }
        static object RemapValue(object v, Dictionary<Object, Object> map, HashSet<object> seen)
        {
            if (v is null) return null;
            if (v is Object o) return map.TryGetValue(o, out var c) ? c : v;
            if (v is string || v.GetType().IsValueType || v is Delegate) return v;
            if (v is Array arr)
            {
                if (!arr.GetType().GetElementType().IsValueType)
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(RemapValue(arr.GetValue(i), map, seen), i);
                return v;
            }
            if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                if (!v.GetType().GetGenericArguments()[0].IsValueType)
                    for (int i = 0; i < list.Count; i++) list[i] = RemapValue(list[i], map, seen);
                return v;
            }
            if (v.GetType().IsDefined(typeof(SerializableAttribute), false) && v.GetType().Assembly != typeof(object).Assembly)
                RemapReferences(v, map, seen);
            return v;
        }

        // Clone of a non-GameObject object (ScriptableObject, mesh, material ...).
        internal static Object CloneLoose(Object original, Dictionary<Object, Object> map)
        {
            Object copy = (Object)CreateBlank(original.GetType());
            copy.hideFlags = original.hideFlags;
            CopyFieldsInto(original, copy, map);
            map[original] = copy;
            if (copy is ScriptableObject so) Lifecycle.ScriptableCreated(so);
            return copy;
        }
    }
}
