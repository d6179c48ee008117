// Stand-in for the BepInEx mod loader: the chainloader that loads an assembly's plug-ins, since BepInEx cannot run here.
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
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        // Loads every [BepInPlugin] class of the assembly, those it depends on first, each on a new GameObject.
        public static List<BaseUnityPlugin> Load(Assembly assembly)
        {
            var pending = assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t))
                .Select(t => (type: t, meta: t.GetCustomAttribute<BepInPlugin>(), deps: t.GetCustomAttributes<BepInDependency>().ToList()))
                .Where(p => p.meta != null).ToList();
            var loaded = new List<BaseUnityPlugin>();
            while (pending.Count > 0)
            {
                var next = pending.FirstOrDefault(p => !p.deps.Any(d => pending.Any(o => o.meta.GUID == d.DependencyGUID)));
                if (next.type == null) next = pending[0];
                pending.Remove(next);
                var (type, meta, deps) = next;
                // A repeated GUID is skipped here whatever its version; BepInEx instead keeps the
                // newest version among duplicates.
                if (PluginInfos.ContainsKey(meta.GUID))
                {
                    log.LogWarning($"Skipping [{meta.Name} {meta.Version}]: a plug-in with GUID {meta.GUID} is already loaded.");
                    continue;
                }
                var missing = deps.Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                var info = new PluginInfo { Metadata = meta };
                PluginInfos[meta.GUID] = info;
                try
                {
                    // Each plug-in gets its own GameObject in this stub, whereas BepInEx adds
                    // every plug-in to one shared manager object.
                    var go = new GameObject(meta.Name);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    info.Instance = (BaseUnityPlugin)go.AddComponent(type);
                    loaded.Add(info.Instance);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(meta.GUID);
                    log.LogError($"Error loading [{meta.Name} {meta.Version}]: {(e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e)}");
                }
            }
            return loaded;
        }
    }
}
