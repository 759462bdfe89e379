using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using CraftFromDrawersAndChests;
using UnityEngine;
using Xunit;

// The plug-in and Harmony are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CraftFromDrawersAndChests.Tests;

/// <summary>Loads the plug-in once per run, as the host does, and builds a fresh world for each test.</summary>
internal static class TestHost
{
    public static readonly List<string> Log = new List<string>();
    public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "cfdac-tests-" + Environment.ProcessId);
    private static readonly Dictionary<ConfigEntryBase, object> Changed = new Dictionary<ConfigEntryBase, object>();
    private static GameObject loader;

    /// <summary>A new world with a local player at the origin; the plug-in is loaded on the first call.</summary>
    public static Player NewWorld()
    {
        foreach (Component component in UnityEngine.Object.FindAll<Component>())
        {
            if (component != null && component.gameObject != loader)
            {
                UnityEngine.Object.Destroy(component.gameObject);
            }
        }
        ZNet.Reset();
        Input.ReleaseAll();
        foreach (KeyValuePair<ConfigEntryBase, object> entry in Changed)
        {
            entry.Key.BoxedValue = entry.Value;
        }
        Changed.Clear();
        Player player = Host.CreateWorld();
        if (loader == null)
        {
            Directory.CreateDirectory(ConfigFolder);
            BepInEx.Logging.Logger.MessageLogged += (level, source, message) => Log.Add(BepInEx.Logging.Logger.Format(level, source, message));
            loader = Host.LoadPlugins(ConfigFolder);
        }
        Storage.StorageRegistry.Clear();
        Time.Advance(0.02f);
        return player;
    }

    /// <summary>Changes a setting of the plug-in until the next world.</summary>
    public static void Set(string section, string key, object value)
    {
        Assert.True(PluginConfig.File.TryGetEntry(section, key, out ConfigEntryBase entry), key);
        if (!Changed.ContainsKey(entry))
        {
            Changed[entry] = entry.BoxedValue;
        }
        entry.BoxedValue = value;
    }
}
