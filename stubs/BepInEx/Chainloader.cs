// Stand-in for the mod loader's bootstrap: records every plugin the host hands it, then creates
// each in order on the host's game object, skipping one whose hard dependency is missing or whose
// incompatible plugin is present.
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
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        /// <summary>The loaded plugins, keyed by GUID.</summary>
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();

        /// <summary>Loads the plugins in the order given: each is added to host, which runs its Awake.</summary>
        public static void Start(GameObject host, params Type[] pluginTypes)
        {
            var toLoad = new List<(Type Type, PluginInfo Info)>();
            foreach (Type type in pluginTypes)
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null)
                {
                    Log.LogError($"Skipping type [{type.FullName}]: it has no BepInPlugin attribute");
                    continue;
                }
                var info = new PluginInfo(metadata);
                PluginInfos[metadata.GUID] = info;
                toLoad.Add((type, info));
            }

            foreach ((Type type, PluginInfo info) in toLoad)
            {
                string name = $"{info.Metadata.Name} {info.Metadata.Version}";
                string missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    .Select(d => d.DependencyGUID)
                    .FirstOrDefault(guid => !PluginInfos.ContainsKey(guid));
                string incompatible = type.GetCustomAttributes<BepInIncompatibility>()
                    .Select(i => i.IncompatibilityGUID)
                    .FirstOrDefault(guid => PluginInfos.ContainsKey(guid));
                if (missing != null || incompatible != null)
                {
                    Log.LogError(missing != null
                        ? $"Could not load [{name}] because it has a missing dependency: {missing}"
                        : $"Could not load [{name}] because it is incompatible with: {incompatible}");
                    PluginInfos.Remove(info.Metadata.GUID);
                    continue;
                }

                Log.LogInfo($"Loading [{name}]");
                try
                {
                    host.AddComponent(type);
                }
                catch (Exception e)
                {
                    Log.LogError($"Error loading [{name}]: {e}");
                    PluginInfos.Remove(info.Metadata.GUID);
                }
            }
        }
    }
}
