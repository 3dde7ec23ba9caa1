// Stand-in for the game engine's Resources/PlayerPrefs/JsonUtility/Screen/Random/LayerMask (UnityEngine): in-memory, one fixed layer table; see README.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    // Assets that Resources.Load finds: the host and the game stand-in register them by path.
    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Assets = new(StringComparer.OrdinalIgnoreCase);

        // Registers an asset under a Resources path; a GameObject becomes a prefab (outside every scene, never awake).
        public static void Register(string path, Object asset)
        {
            if (asset is GameObject g) g.MakeAsset();
            s_Assets[Normalize(path)] = asset;
        }
        static string Normalize(string path) => (path ?? "").Replace('\\', '/').Trim('/');

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));
        /// <summary>
        /// Only paths given to Register are found here; Unity's Resources.Load looks the path up
        /// among the assets in the project's Resources folders instead. A missing path gives null
        /// in both.
        /// </summary>
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (!s_Assets.TryGetValue(Normalize(path), out var a) || !a) return null;
            if (systemTypeInstance.IsInstanceOfType(a)) return a;
            if (a is GameObject g && typeof(Component).IsAssignableFrom(systemTypeInstance)) return g.GetComponent(systemTypeInstance);
            return null;
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.LiveSorted().Where(type.IsInstanceOfType).ToArray();
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> s_Values = new();
        public static bool HasKey(string key) => s_Values.ContainsKey(key);
        public static void DeleteKey(string key) => s_Values.Remove(key);
        /// <summary>
        /// Save does nothing, and the values live only in this process's memory. Unity writes
        /// PlayerPrefs to persistent storage, so values set here do not carry over to a later run.
        /// </summary>
        public static void Save() { }
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => s_Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static void SetInt(string key, int value) => s_Values[key] = value;
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => s_Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void SetString(string key, string value) => s_Values[key] = value;
    }

    // Serializes public and [SerializeField] fields, as the engine's JSON utility does.
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            return ToNode(obj, 0).ToJsonString(new JsonSerializerOptions { WriteIndented = prettyPrint });
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            object o = Activator.CreateInstance(type, true);
            Fill(o, JsonNode.Parse(json) as JsonObject);
            return o;
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var list = new List<FieldInfo>();
            for (Type b = t; b != null && b != typeof(object) && b != typeof(Object); b = b.BaseType)
                foreach (var f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsInitOnly)
                        list.Add(f);
            list.Reverse();
            return list;
        }
        static JsonNode ToNode(object v, int depth)
        {
            if (v == null) return null;
            Type t = v.GetType();
            if (v is string s) return JsonValue.Create(s);
            if (v is bool bo) return JsonValue.Create(bo);
            if (t.IsEnum) return JsonValue.Create(Convert.ToInt64(v));
            // Every integer and enum passes through a double, here and in FromNode. A long beyond
            // 2^53 therefore loses precision, unlike Unity's JsonUtility, which keeps integer
            // fields exact.
            if (t.IsPrimitive || v is decimal) return JsonValue.Create(Convert.ToDouble(v));
            if (v is Object uo) return new JsonObject { ["instanceID"] = uo.GetInstanceID() };
            if (v is System.Collections.IList list)
            {
                var a = new JsonArray();
                foreach (var e in list) a.Add(ToNode(e, depth + 1));
                return a;
            }
            var o = new JsonObject();
            if (depth > 10) return o;
            foreach (var f in Fields(t)) o[f.Name] = ToNode(f.GetValue(v), depth + 1);
            return o;
        }
        static void Fill(object target, JsonObject node)
        {
            if (node == null) return;
            foreach (var f in Fields(target.GetType()))
                if (node.TryGetPropertyValue(f.Name, out var n)) f.SetValue(target, FromNode(n, f.FieldType, f.GetValue(target)));
        }
        static object FromNode(JsonNode n, Type type, object existing)
        {
            if (n == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(string)) return n.GetValue<string>();
            if (type == typeof(bool)) return n.GetValue<bool>();
            if (type.IsEnum) return Enum.ToObject(type, (long)n.GetValue<double>());
            if (type.IsPrimitive || type == typeof(decimal)) return Convert.ChangeType(n.GetValue<double>(), type);
            if (typeof(Object).IsAssignableFrom(type)) return null;
            if (type.IsArray && n is JsonArray arr)
            {
                var et = type.GetElementType();
                var a = Array.CreateInstance(et, arr.Count);
                for (int i = 0; i < arr.Count; i++) a.SetValue(FromNode(arr[i], et, null), i);
                return a;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) && n is JsonArray la)
            {
                var et = type.GetGenericArguments()[0];
                var l = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (var e in la) l.Add(FromNode(e, et, null));
                return l;
            }
            object o = existing ?? Activator.CreateInstance(type, true);
            Fill(o, n as JsonObject);
            return o;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed at 1920×1080 and can be set from code. Unity's Screen.width and height
        /// are read-only and report the real window or display size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Random
    {
        [Serializable]
        public struct State { internal uint s0, s1, s2, s3; }
        static State s_State = Seeded(Environment.TickCount);
        static State Seeded(int seed)
        {
            // SplitMix32 expands the seed into the four xorshift words.
            uint x = (uint)seed;
            uint Next() { unchecked { x += 0x9E3779B9u; uint z = x; z = (z ^ (z >> 16)) * 0x85EBCA6Bu; z = (z ^ (z >> 13)) * 0xC2B2AE35u; return z ^ (z >> 16); } }
            var s = new State { s0 = Next(), s1 = Next(), s2 = Next(), s3 = Next() };
            if ((s.s0 | s.s1 | s.s2 | s.s3) == 0) s.s0 = 1;
            return s;
        }
        public static State state { get => s_State; set => s_State = value; }
        static uint NextUInt()
        {
            unchecked
            {
                uint t = s_State.s0 ^ (s_State.s0 << 11);
                s_State.s0 = s_State.s1; s_State.s1 = s_State.s2; s_State.s2 = s_State.s3;
                s_State.s3 = s_State.s3 ^ (s_State.s3 >> 19) ^ t ^ (t >> 8);
                return s_State.s3;
            }
        }
        static float Next01() => (NextUInt() & 0x7FFFFF) / 8388607f;
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * Next01();
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return minInclusive + (int)(NextUInt() % (uint)(maxExclusive - minInclusive));
        }
        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
        public static Vector3 onUnitSphere { get { Vector3 v; do v = insideUnitSphere; while (v.sqrMagnitude < 1e-6f); return v.normalized; } }
        public static Vector2 insideUnitCircle { get { while (true) { var v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); if (v.sqrMagnitude <= 1f) return v; } } }
    }

    // The one fixed layer table shared by the engine, the game stand-in and the host.
    public static class LayerNames
    {
        public const int Default = 0, TransparentFX = 1, IgnoreRaycast = 2, Water = 4, UI = 5, Terrain = 6, Map = 7, Character = 8;
        static readonly string[] s_Names = new string[32];
        static LayerNames()
        {
            s_Names[Default] = "Default"; s_Names[TransparentFX] = "TransparentFX"; s_Names[IgnoreRaycast] = "Ignore Raycast";
            s_Names[Water] = "Water"; s_Names[UI] = "UI"; s_Names[Terrain] = "Terrain"; s_Names[Map] = "Map"; s_Names[Character] = "Character";
        }
        public static string Name(int layer) => layer >= 0 && layer < 32 ? s_Names[layer] ?? "" : "";
        public static int Layer(string name) => name == null ? -1 : Array.IndexOf(s_Names, name);
    }

    [Serializable]
    public struct LayerMask
    {
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new() { m_Mask = intVal };
        public static string LayerToName(int layer) => LayerNames.Name(layer);
        public static int NameToLayer(string layerName) => LayerNames.Layer(layerName);
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }
}
