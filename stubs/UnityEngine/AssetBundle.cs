// Stand-in for Unity's AssetBundle. A bundle here is a text file with one prefab a line,
// "name: Component, Component"; each component is found by its type name among the loaded
// assemblies. The art itself is a blank placeholder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, GameObject> m_assets = new();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            AssetBundle bundle = new();
            using StreamReader reader = new(stream);
            foreach (string line in reader.ReadToEnd().Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                string[] parts = line.Split(':', 2);
                Type[] components = (parts.Length > 1 ? parts[1] : "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(FindType).ToArray();
                bundle.m_assets[parts[0].Trim()] = GameObject.CreatePrefab(parts[0].Trim(), components);
            }

            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => m_assets.TryGetValue(name, out GameObject asset) ? asset as T : null;

        private static Type FindType(string typeName) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetTypes().FirstOrDefault(t => t.Name == typeName && typeof(Component).IsAssignableFrom(t)))
                .FirstOrDefault(t => t != null) ?? throw new InvalidDataException("Unknown component in asset bundle: " + typeName);
    }
}
