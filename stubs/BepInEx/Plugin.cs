// Stand-in for the BepInEx mod loader's plugin surface: BaseUnityPlugin, the plugin attributes,
// Paths, ThreadingHelper and UnityInput.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;

        public string Name { get; } = Name;

        public Version Version { get; } = new(Version);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public string DependencyGUID { get; } = DependencyGUID;

        public DependencyFlags Flags { get; } = Flags;
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public IEnumerable<BepInDependency> Dependencies { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }

        public Type Type { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // Info holds only Metadata and Type, so Instance and Dependencies are null; BepInEx
            // gives the plugin its chainloader's PluginInfo.
            Info = new PluginInfo { Metadata = metadata, Type = GetType() };
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }

        public ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>The BepInEx folder; the host sets it to run/&lt;name&gt;/BepInEx.</summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public static class ThreadingHelper
    {
        /// <summary>
        /// InvokeRequired is always true and calls are only queued: Invoke returns null without
        /// waiting, unlike BepInEx, which waits in Invoke and returns the result.
        /// </summary>
        private sealed class MainThreadInvoker : ISynchronizeInvoke
        {
            public bool InvokeRequired => true;

            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                Engine.MainThreadQueue.Enqueue(() => method.DynamicInvoke(args));
                return null;
            }

            public object EndInvoke(IAsyncResult result) => null;

            public object Invoke(Delegate method, object[] args)
            {
                BeginInvoke(method, args);
                return null;
            }
        }

        public static ISynchronizeInvoke SynchronizingObject { get; } = new MainThreadInvoker();
    }

    public class UnityInput
    {
        public static UnityInput Current { get; } = new();

        public IEnumerable<KeyCode> SupportedKeyCodes => Enum.GetValues<KeyCode>().Distinct();
    }
}
