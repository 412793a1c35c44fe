// Stand-in for BepInEx's chainloader: the loaded plugins by GUID, and the host's call that loads them.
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
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static GameObject ManagerObject { get; private set; }

        // Host: creates every [BepInPlugin] class of these assemblies on the manager GameObject
        // (Awake runs now, Start with the next frame) and lists it in PluginInfos.
        public static void LoadPlugins(params Assembly[] assemblies)
        {
            foreach (Assembly assembly in assemblies)
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }

                foreach (Type type in types)
                {
                    var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                    if (metadata == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    if (PluginInfos.ContainsKey(metadata.GUID))
                    {
                        ManualLogSource.Core.LogWarning("Skipping [" + metadata.Name + " " + metadata.Version + "] because a plugin with GUID " + metadata.GUID + " is already loaded");
                        continue;
                    }
                    var info = new PluginInfo { Metadata = metadata, Location = assembly.Location };
                    PluginInfos[metadata.GUID] = info;
                    ManualLogSource.Core.LogInfo("Loading [" + info + "]");
                    if (ManagerObject == null)
                    {
                        ManagerObject = new GameObject("BepInEx_Manager");
                        UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
                    }
                    try
                    {
                        info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                    }
                    catch (Exception e)
                    {
                        PluginInfos.Remove(metadata.GUID);
                        ManualLogSource.Core.LogError("Error loading [" + info + "] : " + e);
                    }
                }
            }
        }

        // Host: lists another mod's GUID as loaded (with its instance, if it has one), as if the
        // chainloader had loaded it; remove it from PluginInfos to unload it again.
        public static PluginInfo RegisterLoaded(string guid, string name = null, string version = "1.0.0", BaseUnityPlugin instance = null)
        {
            var info = new PluginInfo { Metadata = new BepInPlugin(guid, name ?? guid, version), Instance = instance };
            PluginInfos[guid] = info;
            return info;
        }
    }
}
