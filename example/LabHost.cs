// The start: does the host's part around the plug-in (the loader's, the game's and the engine's loop) in the stand-ins; see README "Run".
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace PeakFortnite.Example
{
    public static class LabHost
    {
        /// <summary>The scene the game loads for its offline lobby, by the name the plug-in's lab checks expect.</summary>
        public const string SceneName = "Airport";
        public const float FrameSeconds = 1f / 60f;
        static GameObject _manager;

        /// <summary>
        /// The loader's part, then the game's. runDir gets BepInEx/config (the plug-in's config
        /// file) and BepInEx/LogOutput.log (everything logged).
        /// </summary>
        public static BaseUnityPlugin Start(string runDir)
        {
            // Loader: its folders and log, the [BepInPlugin] class found in the plug-in's DLL, and a
            // manager object that outlives scene loads carrying the plug-in.
            Paths.BepInExRootPath = Path.GetFullPath(Path.Combine(runDir, "BepInEx"));
            Directory.CreateDirectory(Paths.BepInExRootPath);
            var log = TextWriter.Synchronized(new StreamWriter(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), false) { AutoFlush = true });
            Console.SetOut(new Tee(Console.Out, log));
            Console.SetError(new Tee(Console.Error, log));
            var dll = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "PeakFortnite.Building.dll"));
            Type pluginType = dll.GetTypes().Single(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            _manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(_manager);
            var plugin = (BaseUnityPlugin)_manager.AddComponent(pluginType);

            // Engine: the keyboard and mouse. Game: an offline room, its scene, ground on the terrain layer and the local character
            // standing on it (first its PhotonView, owned by the local player, as the game spawns it), the camera and the interface.
            InputSystem.AddDevice<Keyboard>();
            InputSystem.AddDevice<Mouse>();
            PhotonNetwork.OfflineMode = true;
            SceneManager.LoadSceneNow(SceneName);
            var ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("Terrain") };
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
            var player = new GameObject("Character");
            player.transform.position = new Vector3(2.56f, 0f, 2.56f);
            PhotonNetwork.AllocateViewID(player.AddComponent<PhotonView>());
            player.AddComponent<Character>();
            // The level's camera that follows the local character, and its interface (HUD and pause menu, see GameInterface).
            var camera = new GameObject("MainCamera");
            camera.AddComponent<Camera>(); camera.AddComponent<MainCamera>(); camera.AddComponent<MainCameraMovement>();
            GameInterface.Create();
            // The game's handler of settings and services, which outlives scene loads, the level's sound player with its mixer group, and its game utilities.
            Object.DontDestroyOnLoad(new GameObject("GameHandler").AddComponent<GameHandler>().gameObject);
            new GameObject("SFX_Player").AddComponent<SFX_Player>().defaultMixerGroup = new AudioMixerGroup { name = "SFX" };
            new GameObject("GameUtils").AddComponent<GameUtils>();
            return plugin;
        }

        /// <summary>Runs frames of the engine's player loop; false once Application.Quit has ended it.</summary>
        public static bool Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
                if (!PlayerLoop.Step(FrameSeconds)) return false;
            return true;
        }

        /// <summary>Runs the player loop in real time until Application.Quit, then destroys the plug-in's manager object.</summary>
        public static void Run()
        {
            PlayerLoop.Run(FrameSeconds);
            if (_manager != null) Object.DestroyImmediate(_manager);
        }

        /// <summary>Writes what the program prints to the console and to the log file.</summary>
        sealed class Tee(TextWriter console, TextWriter file) : TextWriter
        {
            public override Encoding Encoding => console.Encoding;
            public override void Write(char value) { console.Write(value); file.Write(value); }
            public override void Write(string value) { console.Write(value); file.Write(value); }
            public override void Flush() { console.Flush(); file.Flush(); }
        }
    }
}
