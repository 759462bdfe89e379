using System;
using System.Reflection;

namespace CraftFromDrawersAndChests.Logic
{
    /// <summary>
    /// Which Item Drawers revision was resolved, in preference order.
    /// </summary>
    public enum DrawerContractKind
    {
        None,
        ItemDrawersApi,
        ClientSideV2,
    }

    /// <summary>
    /// The resolved drawer query surface. Holds no game type: callers use the recorded method
    /// bases to build their typed delegates, which is what keeps this testable.
    /// </summary>
    public readonly struct DrawerContract
    {
        public readonly DrawerContractKind Kind;

        /// <summary>The query returning all drawers.</summary>
        public readonly MethodInfo AllDrawersQuery;

        /// <summary>AllDrawersInRange(Vector3, float). Null on the ClientSideV2 surface.</summary>
        public readonly MethodInfo RangeQuery;

        public DrawerContract(DrawerContractKind kind, MethodInfo allDrawersQuery, MethodInfo rangeQuery)
        {
            Kind = kind;
            AllDrawersQuery = allDrawersQuery;
            RangeQuery = rangeQuery;
        }

        /// <summary>
        /// default(DrawerContract) has Kind None, so every failed resolve reports unavailable.
        /// </summary>
        public bool IsAvailable => Kind != DrawerContractKind.None;

        /// <summary>
        /// Looks the two API types up by assembly-qualified name and takes the first that exposes
        /// its expected method. The range query is preferred because it already restricts by
        /// location; the broad query is the fallback. No match gives the unavailable default.
        /// </summary>
        public static DrawerContract Resolve(Func<string, Type> typeLookup)
        {
            if (typeLookup == null)
            {
                return default;
            }

            // The range-capable API is tried first. Only when its range method is missing does
            // resolution fall through to ClientSideV2.
            Type apiType = Lookup(typeLookup, DrawerContract.ItemDrawersApiTypeName);
            if (apiType != null)
            {
                MethodInfo range = FindStaticMethod(
                    apiType, DrawerContract.AllDrawersInRangeName, DrawerContract.RangeParameterTypes);
                if (range != null)
                {
                    // AllDrawersQuery may be null here; the contract still counts as available
                    // because the range query was found.
                    return new DrawerContract(
                        DrawerContractKind.ItemDrawersApi,
                        FindAllDrawersQuery(apiType),
                        range);
                }
            }

            Type v2Type = Lookup(typeLookup, DrawerContract.ClientSideV2TypeName);
            if (v2Type != null)
            {
                MethodInfo all = FindStaticMethod(
                    v2Type, DrawerContract.AllDrawersName, DrawerContract.NoParameterTypes);
                if (all != null)
                {
                    // ClientSideV2 offers no range query, so callers must filter drawers by
                    // distance themselves.
                    return new DrawerContract(DrawerContractKind.ClientSideV2, all, null);
                }
            }

            return default;
        }

        private static Type Lookup(Func<string, Type> typeLookup, string qualifiedName)
        {
            try
            {
                // The lookup may throw, for example when the assembly is not loaded; that is
                // treated the same as a type not found.
                return typeLookup(qualifiedName);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Exact name match plus exact parameter-type names, so a method whose name happens to
        /// match but whose shape differs is not taken for the contract.
        /// </summary>
        private static MethodInfo FindStaticMethod(Type type, string name, string[] parameterTypeNames)
        {
            MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.Static);
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo candidate = methods[i];
                if (candidate.Name != name)
                {
                    continue;
                }

                ParameterInfo[] parameters = candidate.GetParameters();
                if (parameters.Length != parameterTypeNames.Length)
                {
                    continue;
                }

                bool matches = true;
                for (int p = 0; p < parameters.Length; p++)
                {
                    // Only the short type name is compared, so a Vector3 or Single from any
                    // namespace passes the check.
                    if (parameters[p].ParameterType.Name != parameterTypeNames[p])
                    {
                        matches = false;
                        break;
                    }
                }

                if (matches)
                {
                    return candidate;
                }
            }

            return null;
        }

        private static MethodInfo FindAllDrawersQuery(Type type)
        {
            // The method form is preferred over the property form.
            MethodInfo method = FindStaticMethod(type, DrawerContract.AllDrawersName, DrawerContract.NoParameterTypes);
            if (method != null)
            {
                return method;
            }

            // Also accept a static AllDrawers property, through its getter.
            PropertyInfo[] properties = type.GetProperties(BindingFlags.Public | BindingFlags.Static);
            for (int i = 0; i < properties.Length; i++)
            {
                if (properties[i].Name == DrawerContract.AllDrawersName && properties[i].GetGetMethod() != null)
                {
                    return properties[i].GetGetMethod();
                }
            }

            return null;
        }

        /// <summary>Assembly-qualified type names.</summary>
        public const string ItemDrawersApiTypeName = "API.ItemDrawers_API, kg_ItemDrawers";

        public const string ClientSideV2TypeName = "API.ClientSideV2, kg_ItemDrawers";

        public const string AllDrawersName = "AllDrawers";
        public const string AllDrawersInRangeName = "AllDrawersInRange";
        public const string Vector3ParameterTypeName = "Vector3";
        public const string SingleParameterTypeName = "Single";

        private static readonly string[] NoParameterTypes = new string[0];
        /// <summary>
        /// The parameter order matters: a Vector3 followed by a Single, as in
        /// AllDrawersInRange(Vector3, float).
        /// </summary>
        private static readonly string[] RangeParameterTypes = new[] { Vector3ParameterTypeName, SingleParameterTypeName };
    }
}
