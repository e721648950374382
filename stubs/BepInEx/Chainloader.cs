// Stand-in for BepInEx's chainloader: finds the [BepInPlugin] classes in the assemblies it is
// given, loads them in dependency order, skips (and logs) a plugin whose hard dependency is
// missing, and adds each one to the manager GameObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        public static GameObject ManagerObject { get; private set; }

        public static void LoadPlugins(params Assembly[] assemblies)
        {
            ManagerObject ??= new GameObject("BepInEx_Manager");
            List<PluginInfo> found = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => new PluginInfo { Type = t, Metadata = t.GetCustomAttribute<BepInPlugin>(), Dependencies = t.GetCustomAttributes<BepInDependency>().ToList() })
                .ToList();
            Log.LogInfo($"{found.Count} plugins to load");
            HashSet<string> available = found.Select(p => p.Metadata.GUID).Concat(PluginInfos.Keys).ToHashSet();
            var pending = new List<PluginInfo>(found);
            while (pending.Count > 0)
            {
                PluginInfo next = pending.FirstOrDefault(p => p.Dependencies.All(d => PluginInfos.ContainsKey(d.DependencyGUID) || !available.Contains(d.DependencyGUID)))
                                  ?? pending[0];
                pending.Remove(next);
                // Only the first missing hard dependency is reported; BepInEx lists every missing
                // one.
                BepInDependency missing = next.Dependencies.FirstOrDefault(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null)
                {
                    Log.LogError($"Could not load [{next.Metadata.Name} {next.Metadata.Version}] because it has missing dependencies: {missing.DependencyGUID}");
                    continue;
                }

                Log.LogInfo($"Loading [{next.Metadata.Name} {next.Metadata.Version}]");
                // An exception here is not caught, so it stops loading the rest; BepInEx logs it
                // and moves on.
                next.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(next.Type);
                PluginInfos[next.Metadata.GUID] = next;
            }

            Log.LogMessage("Chainloader startup complete");
        }
    }
}
