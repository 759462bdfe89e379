/*
 * Finds Item Drawers near a point and turns each into a DrawerHandle holding its ZNetView, prefab
 * name, amount and quality. Which query runs depends on the DrawerContract resolved once during
 * static initialization. The ItemDrawersApi kind calls a range query and reads the returned
 * objects' fields by reflection. The other kind fetches every drawer view, filters by distance
 * itself and reads stock from each ZDO. Any exception from either path is logged and reported as
 * no drawers, and the key and RPC name constants are shared with DrawerSource so its reads and
 * RPCs use the same names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using CraftFromDrawersAndChests.Logic;
using UnityEngine;
using Logic = CraftFromDrawersAndChests.Logic;

namespace CraftFromDrawersAndChests.Storage
{
    public static class DrawerApi
    {
        // ZDO keys a drawer publishes its contents under.
        public const string PrefabKey = "Prefab";
        public const string AmountKey = "Amount";
        public const string QualityKey = "Quality";
        /// <summary>
        /// IsDrawer looks this up by string through GetComponent, so any component type with this
        /// simple name on the object marks it as a drawer.
        /// </summary>
        public const string DrawerComponentTypeName = "DrawerComponent";

        // RPC method names on the drawer itself.
        public const string ForceRemoveRpcName = "ForceRemove";
        public const string AddItemRequestRpcName = "AddItem_Request";

        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("CraftFromDrawersAndChests");
        /// <summary>
        /// Shared empty result for every unavailable or failed path, so callers get an empty list
        /// and never null.
        /// </summary>
        private static readonly DrawerHandle[] NoHandles = new DrawerHandle[0];
        /// <summary>
        /// Resolved with Type.GetType as the lookup. The reflection fields below depend on it, and
        /// static initializers run in textual order, so this line must stay above DrawerViewType.
        /// </summary>
        private static readonly DrawerContract Contract = DrawerContract.Resolve(Type.GetType);

        // Resolved from the resolved contract rather than from a type name, so
        // the reflection tracks whichever build is actually loaded.
        private static readonly Type DrawerViewType = ResolveDrawerViewType();
        /// <summary>
        /// Null when DrawerViewType is null or has no field typed exactly ZNetView. ReadView then
        /// yields null, and every drawer from the range query is skipped.
        /// </summary>
        private static readonly FieldInfo DrawerViewField = FindZNetViewField(DrawerViewType);
        /// <summary>
        /// FindField only sees public fields, so a missing or non-public Prefab, Amount or Quality
        /// field leaves these null and the reads fall back to null or 0.
        /// </summary>
        private static readonly FieldInfo DrawerPrefabField = FindField(DrawerViewType, "Prefab");
        private static readonly FieldInfo DrawerAmountField = FindField(DrawerViewType, "Amount");
        private static readonly FieldInfo DrawerQualityField = FindField(DrawerViewType, "Quality");

        public static bool IsAvailable
        {
            get { return Contract.IsAvailable; }
        }

        /// <summary>
        /// On the ItemDrawersApi path the distance test is left to that API. On the other path it
        /// is done in FromClientSideV2.
        /// </summary>
        public static IReadOnlyList<DrawerHandle> AllInRange(Vec3 origin, float range)
        {
            if (!Contract.IsAvailable)
            {
                return NoHandles;
            }

            try
            {
                if (Contract.Kind == DrawerContractKind.ItemDrawersApi)
                {
                    // The API query takes a Unity Vector3, so the plain Vec3 is copied component
                    // by component.
                    return FromItemDrawersApi(new Vector3(origin.X, origin.Y, origin.Z), range);
                }

                return FromClientSideV2(origin, range);
            }
            catch (Exception e)
            {
                // A drawer build that renames these symbols must leave the mod
                // functioning, just without drawer stock.
                Log.LogWarning("Item Drawers query failed; treating as no drawers in range. " + e);
                return NoHandles;
            }
        }

        /// <summary>
        /// True only when the view's object carries a component whose type name is DrawerComponent.
        /// A null view or a missing object gives false.
        /// </summary>
        public static bool IsDrawer(ZNetView view)
        {
            if (view == null)
            {
                return false;
            }

            var go = view.gameObject;
            return go != null && go.GetComponent(DrawerComponentTypeName) != null;
        }

        private static IReadOnlyList<DrawerHandle> FromItemDrawersApi(Vector3 position, float range)
        {
            // Static call with position and range. A result that is not enumerable becomes null
            // and counts as no drawers.
            var results = Contract.RangeQuery.Invoke(null, new object[] { position, range }) as IEnumerable;

            if (results == null)
            {
                return NoHandles;
            }

            var handles = new List<DrawerHandle>();
            foreach (var drawer in results)
            {
                if (drawer == null)
                {
                    continue;
                }

                // A drawer without a readable ZNetView has nothing to take ownership of or send
                // RPCs to, so it is dropped.
                var view = ReadView(drawer);
                if (view == null)
                {
                    continue;
                }

                // Stock comes from the drawer object's fields here, not from its ZDO. A missing
                // field gives a null prefab and 0 for amount and quality.
                handles.Add(
                    new DrawerHandle(
                        view,
                        ReadString(DrawerPrefabField, drawer),
                        ReadInt(DrawerAmountField, drawer),
                        ReadInt(DrawerQualityField, drawer)
                    )
                );
            }

            return handles;
        }

        private static IReadOnlyList<DrawerHandle> FromClientSideV2(Vec3 origin, float range)
        {
            // Takes no arguments and returns every drawer view, so range filtering happens in the
            // loop below.
            var results = Contract.AllDrawersQuery.Invoke(null, null) as IEnumerable;
            if (results == null)
            {
                return NoHandles;
            }

            var handles = new List<DrawerHandle>();
            foreach (var candidate in results)
            {
                var view = candidate as ZNetView;
                // IsValid is checked first so the transform and ZDO of a destroyed or unregistered
                // view are never touched.
                if (view == null || !view.IsValid())
                {
                    continue;
                }

                // The bounds test precedes the ZDO read.
                var p = view.transform.position;
                // Squared distance is compared to avoid a square root; Eligibility.IsWithinRange
                // receives the range itself.
                if (!Eligibility.IsWithinRange(range, new Vec3(p.x, p.y, p.z).SqrDistanceTo(origin)))
                    continue;

                var zdo = view.GetZDO();
                if (zdo == null)
                    continue;

                // ZDO defaults apply when a key was never set: an empty prefab, amount 0 and
                // quality 1.
                handles.Add(
                    new DrawerHandle(
                        view,
                        zdo.GetString(PrefabKey, string.Empty),
                        zdo.GetInt(AmountKey, 0),
                        zdo.GetInt(QualityKey, 1)
                    )
                );
            }

            return handles;
        }

        /// <summary>
        /// Infers the drawer object type from the range query's return type. For T[] it returns the
        /// element type; for a generic type such as List&lt;T&gt; it returns the first generic
        /// argument. Anything else gives null, which disables all field reads.
        /// </summary>
        private static Type ResolveDrawerViewType()
        {
            MethodInfo method = Contract.RangeQuery;
            if (method == null)
                return null;

            Type returnType = method.ReturnType;
            if (returnType.IsArray)
                return returnType.GetElementType();

            if (returnType.IsGenericType)
                return returnType.GetGenericArguments()[0];

            return null;
        }

        // The first ZNetView-typed field on the drawer view class, rather than
        // one by name.
        private static FieldInfo FindZNetViewField(Type drawerViewType)
        {
            if (drawerViewType == null)
                return null;

            // Instance fields of any visibility are searched. The match is on the exact type, so a
            // field declared as a ZNetView subclass is not picked.
            FieldInfo[] fields = drawerViewType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; i < fields.Length; i++)
            {
                if (fields[i].FieldType == typeof(ZNetView))
                    return fields[i];
            }

            return null;
        }

        private static FieldInfo FindField(Type type, string name)
        {
            // Type.GetField(string) searches public members only.
            return type == null ? null : type.GetField(name);
        }

        private static ZNetView ReadView(object drawer)
        {
            return DrawerViewField == null ? null : DrawerViewField.GetValue(drawer) as ZNetView;
        }

        private static string ReadString(FieldInfo field, object instance)
        {
            return field == null ? null : field.GetValue(instance) as string;
        }

        private static int ReadInt(FieldInfo field, object instance)
        {
            // A null or non-int value reads as 0.
            return field == null || !(field.GetValue(instance) is int value) ? 0 : value;
        }
    }
}
