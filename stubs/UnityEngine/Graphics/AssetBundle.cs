// Stand-in for the game engine's AssetBundle (UnityEngine): a missing file gives null as in the engine; an existing file opens as a bundle whose assets the stand-in cannot read (none found); see README.
using System;
using System.IO;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        AssetBundle() { }

        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            return new AssetBundle { name = Path.GetFileName(path) };
        }

        public Object LoadAsset(string name) => null;
        public Object LoadAsset(string name, Type type) => null;
        public T LoadAsset<T>(string name) where T : Object => null;
        public string[] GetAllAssetNames() => Array.Empty<string>();
        public void Unload(bool unloadAllLoadedObjects) => DestroyImmediate(this);
    }
}
