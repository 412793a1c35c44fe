// Stand-in for BepInEx's plugin attributes, Paths, PluginInfo and BaseUnityPlugin.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version parsed) ? parsed : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; protected set; }

        public BepInProcess(string ProcessName)
        {
            this.ProcessName = ProcessName;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    // The game root is the host's folder; a test points it at its own temporary folder.
    public static class Paths
    {
        public static string GameRootPath { get; private set; } = AppContext.BaseDirectory;

        public static void SetGameRoot(string path)
        {
            GameRootPath = Path.GetFullPath(path);
        }

        public static string BepInExRootPath { get { return Folder(Path.Combine(GameRootPath, "BepInEx")); } }
        public static string ConfigPath { get { return Folder(Path.Combine(BepInExRootPath, "config")); } }
        public static string PluginPath { get { return Folder(Path.Combine(BepInExRootPath, "plugins")); } }

        private static string Folder(string path)
        {
            // Creating the folder whenever one of these paths is read is this stub's own; BepInEx
            // works the paths out once at startup and creates no folder when they are read.
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }

        public override string ToString()
        {
            return Metadata.Name + " " + Metadata.Version;
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null)
            {
                throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it has no BepInPlugin attribute.");
            }
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out info))
            {
                // Unlike BepInEx, which also sets Instance to the new plugin here, this stub
                // leaves Instance null when the chainloader has not listed the plugin.
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            }
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}
