/*
 * Finds item drawers near a point and turns each into a DrawerHandle that holds the drawer's
 * ZNetView, prefab name, amount and quality. The drawer API is found once through a reflected
 * DrawerContract. Contract.Kind then picks one of two paths. The Item Drawers API path calls a
 * static range query and reads each result's fields through FieldInfos resolved at type
 * initialization. The other path calls an all-drawers query, filters by validity and distance, and
 * reads state from each view's synced ZDO. An unavailable contract, a null query result or any
 * exception during the query all yield the shared empty array.
 */
using System;
using BepInEx.Logging;
using CraftFromDrawersAndChests.Logic;
using UnityEngine;

namespace CraftFromDrawersAndChests.Storage
{
    public static class DrawerApi
    {
        /// <summary>
        /// Shared BepInEx log source name, also used by the other storage classes.
        /// </summary>
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("CraftFromDrawersAndChests");

        /// <summary>
        /// One empty array returned for every "no drawers" outcome, so those cases allocate
        /// nothing.
        /// </summary>
        private static readonly DrawerHandle[] NoHandles = new DrawerHandle[0];

        /// <summary>
        /// Must stay above DrawerViewType. Static initializers run in textual order, and
        /// ResolveDrawerViewType reads Contract.RangeQuery.
        /// </summary>
        private static readonly DrawerContract Contract =
            DrawerContract.Resolve((name) => Type.GetType(name));

        /// <summary>
        /// ZDO keys for a drawer's synced state. DrawerSource reads them too, so they must match
        /// the keys the drawer writes.
        /// </summary>
        public const string PrefabKey = "Prefab";
        public const string AmountKey = "Amount";
        public const string QualityKey = "Quality";
        /// <summary>
        /// Looked up by component type name in IsDrawer, so no compile-time reference to the drawer
        /// type is needed.
        /// </summary>
        public const string DrawerComponentTypeName = "DrawerComponent";
        /// <summary>
        /// RPC names invoked on a drawer's ZNetView by DrawerSource.Take and DrawerSource.Refund.
        /// </summary>
        public const string ForceRemoveRpcName = "ForceRemove";
        public const string AddItemRequestRpcName = "AddItem_Request";

        // Resolved once so reading each drawer does no field lookup per call.
        private static readonly Type DrawerViewType = ResolveDrawerViewType();
        /// <summary>
        /// Null when the element type is unknown or has no ZNetView field. ReadView then returns
        /// null, and every drawer from the API path is skipped.
        /// </summary>
        private static readonly System.Reflection.FieldInfo DrawerViewField = FindZNetViewField(DrawerViewType);
        /// <summary>
        /// Type.GetField(name) only finds public fields. A missing field is null here, and the
        /// readers then fall back to null or 0.
        /// </summary>
        private static readonly System.Reflection.FieldInfo DrawerPrefabField = FindField(DrawerViewType, "Prefab");
        private static readonly System.Reflection.FieldInfo DrawerAmountField = FindField(DrawerViewType, "Amount");
        private static readonly System.Reflection.FieldInfo DrawerQualityField = FindField(DrawerViewType, "Quality");

        public static bool IsAvailable => Contract.IsAvailable;

        /// <summary>
        /// Range is passed on unchanged to the fallback path. The API path maps 0 or less to
        /// float.MaxValue.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<DrawerHandle> AllInRange(Vec3 origin, float range)
        {
            if (!Contract.IsAvailable)
            {
                return NoHandles;
            }

            try
            {
                // The Item Drawers API path takes a Unity Vector3, while the other path compares
                // against Vec3 directly. Its query knows no unlimited range, so 0 or less asks for all.
                return Contract.Kind == DrawerContractKind.ItemDrawersApi
                    ? FromItemDrawersApi(new Vector3(origin.X, origin.Y, origin.Z), range > 0f ? range : float.MaxValue)
                    : FromClientSideV2(origin, range);
            }
            catch (Exception e)
            {
                // The exception is logged, not rethrown, so a failing drawer query never stops
                // chests from being collected.
                Log.LogWarning("Item Drawers query failed; treating as no drawers in range. " + e);
                return NoHandles;
            }
        }

        /// <summary>
        /// Type-name check only: true when the view's GameObject carries a component named
        /// DrawerComponent. No drawer state is read.
        /// </summary>
        public static bool IsDrawer(ZNetView view)
        {
            if (view == null)
            {
                return false;
            }

            GameObject gameObject = view.gameObject;
            return gameObject != null && gameObject.GetComponent(DrawerComponentTypeName) != null;
        }

        private static System.Collections.Generic.IReadOnlyList<DrawerHandle> FromItemDrawersApi(Vector3 position, float range)
        {
            // Invoked as a static method with a Vector3 and a float. A result that is not
            // IEnumerable is treated as no drawers.
            System.Collections.IEnumerable drawers = Contract.RangeQuery.Invoke(null, new object[] { position, range }) as System.Collections.IEnumerable;
            if (drawers == null)
            {
                return NoHandles;
            }

            System.Collections.Generic.List<DrawerHandle> result = new System.Collections.Generic.List<DrawerHandle>();
            foreach (object drawer in drawers)
            {
                if (drawer == null)
                {
                    continue;
                }

                // Entries without a readable ZNetView are dropped, because every DrawerHandle
                // needs a view.
                ZNetView view = ReadView(drawer);
                if (view == null)
                {
                    continue;
                }

                // Values come straight from the reflected fields. A missing or non-int quality
                // becomes 0 here, whereas the ZDO path defaults it to 1.
                result.Add(new DrawerHandle(
                    view,
                    ReadString(DrawerPrefabField, drawer),
                    ReadInt(DrawerAmountField, drawer),
                    ReadInt(DrawerQualityField, drawer)));
            }

            return result;
        }

        // Fallback: take every drawer view from the contract's all-drawers query, keep
        // the valid ones within range and read their state from the synced ZDO.
        private static System.Collections.Generic.IReadOnlyList<DrawerHandle> FromClientSideV2(Vec3 origin, float range)
        {
            // Called as a static method with no arguments. Only elements that are ZNetView
            // instances are kept.
            System.Collections.IEnumerable views = Contract.AllDrawersQuery.Invoke(null, null) as System.Collections.IEnumerable;
            if (views == null)
            {
                return NoHandles;
            }

            System.Collections.Generic.List<DrawerHandle> result = new System.Collections.Generic.List<DrawerHandle>();
            foreach (object candidate in views)
            {
                ZNetView view = candidate as ZNetView;
                if (view == null || !view.IsValid())
                {
                    continue;
                }

                Vector3 p = view.transform.position;
                // Passes the squared distance from the drawer to the origin together with the raw
                // range. Eligibility decides what counts as in range.
                if (!Eligibility.IsWithinRange(range, new Vec3(p.x, p.y, p.z).SqrDistanceTo(origin)))
                {
                    continue;
                }

                ZDO zdo = view.GetZDO();
                if (zdo == null)
                {
                    continue;
                }

                // ZDO defaults apply when a key is absent: empty prefab, amount 0, quality 1.
                result.Add(new DrawerHandle(
                    view,
                    zdo.GetString(PrefabKey, string.Empty),
                    zdo.GetInt(AmountKey, 0),
                    zdo.GetInt(QualityKey, 1)));
            }

            return result;
        }

        // The result may be an array (returnType.IsArray) or a generic List<T>; pull out T.
        private static Type ResolveDrawerViewType()
        {
            // Without a range query there is no element type, so every reflected field below
            // resolves to null.
            System.Reflection.MethodInfo method = Contract.RangeQuery;
            if (method == null)
            {
                return null;
            }

            Type returnType = method.ReturnType;
            if (returnType.IsArray)
            {
                return returnType.GetElementType();
            }

            if (returnType.IsGenericType)
            {
                // Takes the first type argument; for example, List<Foo> yields Foo.
                return returnType.GetGenericArguments()[0];
            }

            return null;
        }

        // Searches the type's instance fields (incl. non-public) for the first one of
        // type ZNetView, without relying on a field name.
        private static System.Reflection.FieldInfo FindZNetViewField(Type drawerViewType)
        {
            if (drawerViewType == null)
            {
                return null;
            }

            System.Reflection.FieldInfo[] fields = drawerViewType.GetFields(
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance);

            // The first field of type ZNetView in GetFields order wins. Fields of derived view
            // types do not match, because the type comparison is exact.
            for (int i = 0; i < fields.Length; i++)
            {
                if (fields[i].FieldType == typeof(ZNetView))
                {
                    return fields[i];
                }
            }

            return null;
        }

        private static System.Reflection.FieldInfo FindField(Type type, string name)
        {
            // A null type gives a null field instead of throwing.
            return type == null ? null : type.GetField(name);
        }

        private static ZNetView ReadView(object drawer)
        {
            // Returns null when DrawerViewField is missing or when the field value is not a
            // ZNetView.
            return DrawerViewField == null ? null : DrawerViewField.GetValue(drawer) as ZNetView;
        }

        // Fields are looked up once at type initialization, not per drawer.
        private static string ReadString(System.Reflection.FieldInfo field, object instance)
        {
            return field == null ? null : field.GetValue(instance) as string;
        }

        private static int ReadInt(System.Reflection.FieldInfo field, object instance)
        {
            object value = field == null ? null : field.GetValue(instance);
            // Anything other than a boxed int, including a null field or a null value, reads as 0.
            return value is int i ? i : 0;
        }
    }
}
