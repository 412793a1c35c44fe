// Stand-in for Unity's AssetBundle and TextAsset; the host registers bundles another mod loaded.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private static readonly List<AssetBundle> Loaded = new List<AssetBundle>();
        private Dictionary<string, Object> assets = new Dictionary<string, Object>();

        // No Unity bundle format is read here: every file is one this cannot load.
        public static AssetBundle LoadFromFile(string path)
        {
            return null;
        }

        public static AssetBundle[] GetAllLoadedAssetBundles()
        {
            // Only bundles from RegisterLoaded appear here; Unity lists every loaded bundle.
            Loaded.RemoveAll(b => b == null);
            return Loaded.ToArray();
        }

        // Host entry: a bundle already loaded (by another mod) holding these assets by name.
        public static AssetBundle RegisterLoaded(string name, IDictionary<string, Object> assets)
        {
            AssetBundle bundle = new AssetBundle();
            bundle.name = name;
            bundle.assets = new Dictionary<string, Object>(assets);
            Loaded.Add(bundle);
            return bundle;
        }

        // By asset name or path, ignoring case, the first of that type.
        public T LoadAsset<T>(string name) where T : Object
        {
            foreach (KeyValuePair<string, Object> pair in assets)
            {
                string key = pair.Key;
                if ((string.Equals(key, name, System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(System.IO.Path.GetFileNameWithoutExtension(key), name, System.StringComparison.OrdinalIgnoreCase))
                    && pair.Value is T asset && asset != null)
                    return asset;
            }
            return null;
        }
    }

    public class TextAsset : Object
    {
        private string content;

        public TextAsset(string text)
        {
            content = text;
        }

        public string text { get { return content; } }
    }
}
