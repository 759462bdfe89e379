// Stand-in for the mod library's utility attributes: how a plugin declares its network
// compatibility and config sync mode, and the tag marking a setting as admin-only.
using System;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        Patch
    }

    public enum AdminOnlyStrictness
    {
        IfOnServer
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public SynchronizationModeAttribute(AdminOnlyStrictness shouldAdminOnlyBeEnforced)
        {
            ShouldAdminOnlyBeEnforced = shouldAdminOnlyBeEnforced;
        }

        public AdminOnlyStrictness ShouldAdminOnlyBeEnforced { get; }
    }

    /// <summary>A config entry tag; an entry tagged IsAdminOnly = true takes its value from the server.</summary>
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}
