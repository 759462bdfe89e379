// Stand-in for the item-drawers mod's drawer and its query API: a drawer holds an amount of one
// item prefab, at one quality, in its networked data (ZDO keys "Prefab", "Amount", "Quality");
// its owner removes items on "ForceRemove" and stores them on "AddItem_Request". The API lists
// the drawers within a range of a point, as views with the drawer's network view and its data.
using System.Collections.Generic;
using kg_ItemDrawers;
using UnityEngine;

namespace kg_ItemDrawers
{
    public class DrawerComponent : MonoBehaviour
    {
        internal static readonly List<DrawerComponent> AllDrawers = new List<DrawerComponent>();
        internal ZNetView _znv;

        public void Awake()
        {
            _znv = GetComponent<ZNetView>();
            _znv.Register<int>("ForceRemove", RPC_ForceRemove);
            _znv.Register<string, int, int>("AddItem_Request", RPC_AddItem);
            AllDrawers.Add(this);
        }

        public void OnDestroy() => AllDrawers.Remove(this);

        internal string Prefab => _znv.GetZDO().GetString("Prefab", "");
        internal int Amount => _znv.GetZDO().GetInt("Amount", 0);
        internal int Quality => _znv.GetZDO().GetInt("Quality", 1);

        public string GetHoverText() => Amount > 0 ? Prefab + " x" + Amount : "Empty drawer";

        /// <summary>Takes up to the amount out of the drawer; an emptied drawer forgets its item.</summary>
        private void RPC_ForceRemove(long sender, int amount)
        {
            if (!_znv.IsOwner() || amount <= 0)
            {
                return;
            }
            int left = Mathf.Max(0, Amount - amount);
            _znv.GetZDO().Set("Amount", left);
            if (left == 0)
            {
                _znv.GetZDO().Set("Prefab", "");
            }
        }

        /// <summary>Stores the items when the drawer is empty or already holds that item.</summary>
        private void RPC_AddItem(long sender, string prefab, int amount, int quality)
        {
            if (!_znv.IsOwner() || amount <= 0 || (Amount > 0 && Prefab != prefab))
            {
                return;
            }
            _znv.GetZDO().Set("Prefab", prefab);
            _znv.GetZDO().Set("Amount", Amount + amount);
            _znv.GetZDO().Set("Quality", quality);
        }
    }
}

namespace API
{
    public static class ItemDrawers_API
    {
        /// <summary>A drawer as the API hands it out: its network view and what it held when listed.</summary>
        public class Drawer
        {
            public ZNetView ZNV;
            public string Prefab;
            public int Amount;
            public int Quality;
        }

        public static List<Drawer> AllDrawersInRange(Vector3 position, float range)
        {
            List<Drawer> result = new List<Drawer>();
            foreach (DrawerComponent drawer in DrawerComponent.AllDrawers)
            {
                if (drawer._znv.IsValid() && Vector3.Distance(drawer.transform.position, position) <= range)
                {
                    result.Add(new Drawer { ZNV = drawer._znv, Prefab = drawer.Prefab, Amount = drawer.Amount, Quality = drawer.Quality });
                }
            }
            return result;
        }
    }
}
