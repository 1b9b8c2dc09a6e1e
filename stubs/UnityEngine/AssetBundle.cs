// Stand-in for Unity's asset bundles, not Unity's format: a bundle is a JSON object of asset paths.
// An asset's keys are type names (the asset itself for a ScriptableObject, the components of the
// root for a prefab, each with its serialized fields) or names of child objects, of the same form.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        internal static readonly List<AssetBundle> loaded = new List<AssetBundle>();
        private readonly Dictionary<string, Object> made = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        private JObject assets;

        public bool isStreamedSceneAssetBundle =>
            assets.Properties().Any(p => p.Name.EndsWith(".unity", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Null when the file can't be read as a bundle.
        /// </summary>
        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                var bundle = new AssetBundle { name = Path.GetFileName(path), assets = JObject.Parse(File.ReadAllText(path)) };
                loaded.Add(bundle);
                return bundle;
            }
            catch (Exception e) when (e is IOException || e is JsonException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => loaded;

        public string[] GetAllAssetNames() => assets.Properties().Select(p => p.Name.ToLowerInvariant()).ToArray();

        /// <summary>
        /// The same object for a path each time; null when the path or the type does not fit.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            if (!made.TryGetValue(name, out Object asset))
            {
                JProperty entry = assets.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                    return null;
                made[name] = asset = Build(Path.GetFileNameWithoutExtension(entry.Name), (JObject)entry.Value);
            }
            return asset as T;
        }

        private static Object Build(string name, JObject data)
        {
            JProperty first = data.Properties().FirstOrDefault();
            if (data.Count == 1 && TypeNamed(first.Name) is Type type && typeof(ScriptableObject).IsAssignableFrom(type))
            {
                var asset = (ScriptableObject)Activator.CreateInstance(type);
                JsonConvert.PopulateObject(first.Value.ToString(), asset);
                asset.name = name;
                return asset;
            }
            return Prefab(name, data, null);
        }

        private static GameObject Prefab(string name, JObject data, Transform parent)
        {
            var prefab = new GameObject(name, false);
            if (parent != null)
                prefab.transform.SetParent(parent);
            foreach (JProperty part in data.Properties())
            {
                Type type = TypeNamed(part.Name);
                if (type != null && typeof(Component).IsAssignableFrom(type))
                    JsonConvert.PopulateObject(part.Value.ToString(), prefab.Attach(type));
                else
                    Prefab(part.Name, (JObject)part.Value, prefab.transform);
            }
            return prefab;
        }

        private static Type TypeNamed(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null);
    }
}
