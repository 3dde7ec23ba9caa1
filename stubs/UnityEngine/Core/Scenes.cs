// Stand-in for the game engine's scene management (UnityEngine.SceneManagement): keeps the loaded scenes and the active one, raises sceneLoaded/activeSceneChanged; see README.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }
    [Flags] public enum LocalPhysicsMode { None = 0, Physics2D = 1, Physics3D = 2 }

    public struct CreateSceneParameters
    {
        public LocalPhysicsMode localPhysicsMode;
        public CreateSceneParameters(LocalPhysicsMode physicsMode) { localPhysicsMode = physicsMode; }
    }
    public readonly struct SceneHandle : IEquatable<SceneHandle>
    {
        readonly int m_Value;
        SceneHandle(int value) { m_Value = value; }
        public static explicit operator SceneHandle(int value) => new(value);
        public static implicit operator int(SceneHandle handle) => handle.m_Value;
        public static bool operator ==(SceneHandle a, SceneHandle b) => a.m_Value == b.m_Value;
        public static bool operator !=(SceneHandle a, SceneHandle b) => a.m_Value != b.m_Value;
        public bool Equals(SceneHandle other) => m_Value == other.m_Value;
        public override bool Equals(object obj) => obj is SceneHandle h && Equals(h);
        public override int GetHashCode() => m_Value;
        public override string ToString() => m_Value.ToString();
    }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        internal SceneData Data => SceneManager.DataOf(m_Handle);
        public SceneHandle handle => (SceneHandle)m_Handle;
        public string name { get => Data?.Name; set { if (Data != null) Data.Name = value; } }
        public string path => Data?.Path ?? "";
        public bool isLoaded => Data != null && Data.Loaded;
        public bool IsValid() => Data != null;
        public GameObject[] GetRootGameObjects()
        {
            int h = m_Handle;
            return Object.LiveSorted().OfType<GameObject>().Where(g => g.m_Scene.m_Handle == h && g.transform.parent == null).ToArray();
        }
        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    internal sealed class SceneData
    {
        public int Handle; public string Name; public string Path; public bool Loaded = true; public LocalPhysicsMode PhysicsMode;
    }

    public static class SceneManager
    {
        static readonly Dictionary<int, SceneData> s_Scenes = new();
        static readonly List<int> s_Order = new();
        static int s_NextHandle = 0;
        static int s_Active;
        static Scene s_DontDestroy;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        /// <summary>
        /// Every run starts with a fixed active scene named SampleScene plus the DontDestroyOnLoad
        /// scene, which is left out of the loaded order.
        /// </summary>
        static SceneManager()
        {
            var first = NewScene("SampleScene", LocalPhysicsMode.None);
            s_Active = first.m_Handle;
            s_DontDestroy = NewScene("DontDestroyOnLoad", LocalPhysicsMode.None);
            s_Order.Remove(s_DontDestroy.m_Handle);
        }

        internal static SceneData DataOf(int handle) => handle != 0 && s_Scenes.TryGetValue(handle, out var d) && d.Loaded ? d : null;
        internal static Scene DontDestroyOnLoadScene => s_DontDestroy;

        static Scene NewScene(string name, LocalPhysicsMode physics)
        {
            int h = ++s_NextHandle;
            s_Scenes[h] = new SceneData { Handle = h, Name = name, Path = "Assets/Scenes/" + name + ".unity", PhysicsMode = physics };
            s_Order.Add(h);
            return new Scene(h);
        }

        public static Scene GetActiveScene() => new(s_Active);
        /// <summary>
        /// This also matches a bare scene name, which Unity's GetSceneByPath does not. When nothing
        /// matches, the result has handle 0 and is an invalid Scene.
        /// </summary>
        public static Scene GetSceneByPath(string scenePath) => new(s_Order.FirstOrDefault(h => s_Scenes[h].Path == scenePath || s_Scenes[h].Name == scenePath));

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.IsValid() || scene == s_DontDestroy) return false;
            if (scene.m_Handle == s_Active) return true;
            var old = GetActiveScene();
            s_Active = scene.m_Handle;
            activeSceneChanged?.Invoke(old, scene);
            return true;
        }

        public static Scene CreateScene(string sceneName) => CreateScene(sceneName, new CreateSceneParameters(LocalPhysicsMode.None));
        public static Scene CreateScene(string sceneName, CreateSceneParameters parameters)
        {
            if (s_Order.Any(h => s_Scenes[h].Name == sceneName)) throw new ArgumentException($"Scene with name '{sceneName}' already exists.");
            return NewScene(sceneName, parameters.localPhysicsMode);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || !scene.IsValid()) throw new ArgumentException("MoveGameObjectToScene: invalid object or scene.");
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            go.SetSceneRecursive(scene);
        }

        // Host side: loads a scene by name now (Single unloads the others), raising activeSceneChanged and sceneLoaded.
        public static Scene LoadSceneNow(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var old = GetActiveScene();
            if (mode == LoadSceneMode.Single)
                foreach (int h in s_Order.ToArray())
                    UnloadNow(new Scene(h), raise: true);
            var scene = NewScene(sceneName, LocalPhysicsMode.None);
            if (mode == LoadSceneMode.Single || !old.IsValid())
            {
                s_Active = scene.m_Handle;
                activeSceneChanged?.Invoke(old, scene);
            }
            sceneLoaded?.Invoke(scene, mode);
            return scene;
        }

        static void UnloadNow(Scene scene, bool raise)
        {
            if (!scene.IsValid() || scene == s_DontDestroy) return;
            foreach (var g in scene.GetRootGameObjects()) g.DestroyNow();
            s_Scenes[scene.m_Handle].Loaded = false;
            s_Order.Remove(scene.m_Handle);
            if (s_Active == scene.m_Handle)
            {
                s_Active = s_Order.Count > 0 ? s_Order[0] : 0;
            }
        }

        /// <summary>
        /// The scene is fully unloaded before this returns, and the returned operation never makes
        /// progress, unlike Unity, which unloads over later frames. No sceneUnloaded event is
        /// raised here, while Unity raises one.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.IsValid() || s_Order.Count <= 1) return null;
            var op = new AsyncOperation();
            bool wasActive = scene.m_Handle == s_Active;
            var old = GetActiveScene();
            UnloadNow(scene, raise: true);
            if (wasActive && s_Active != 0) activeSceneChanged?.Invoke(old, GetActiveScene());
            return op;
        }
    }
}
