// Stand-in for the mod library's config synchronization: applies the admin-only values a server
// sends to a config file's entries, then tells listeners a sync happened.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Utils;

namespace Jotunn.Managers
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public ConfigurationSynchronizationEventArgs(bool initialSynchronization, HashSet<ConfigFile> updatedConfigs)
        {
            InitialSynchronization = initialSynchronization;
            UpdatedConfigs = updatedConfigs;
        }

        public bool InitialSynchronization { get; }
        public HashSet<ConfigFile> UpdatedConfigs { get; }
    }

    public static class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>
        /// Host side: a server's values arrive. Each (section, key, text) sets the matching entry
        /// of file if that entry is tagged admin-only (unknown or local-only entries are left
        /// alone); the local file on disk is not rewritten. Then OnConfigurationSynchronized is raised.
        /// </summary>
        public static void ApplyServerValues(ConfigFile file, bool initialSynchronization, params (string Section, string Key, string Value)[] values)
        {
            bool saveOnSet = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try
            {
                foreach ((string section, string key, string value) in values)
                {
                    if (file.TryGetEntry(section, key, out ConfigEntryBase entry) && IsAdminOnly(entry))
                    {
                        entry.SetSerializedValue(value);
                    }
                }
            }
            finally
            {
                file.SaveOnConfigSet = saveOnSet;
            }
            OnConfigurationSynchronized?.Invoke(null,
                new ConfigurationSynchronizationEventArgs(initialSynchronization, new HashSet<ConfigFile> { file }));
        }

        private static bool IsAdminOnly(ConfigEntryBase entry) =>
            entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true);
    }
}
