// Stand-in for the item-drawers mod's drawer: the component on a drawer's object, whose hover text
// names what the drawer holds (ZDO keys "Prefab" and "Amount" on the drawer's network view).
using UnityEngine;

namespace kg_ItemDrawers
{
    public class DrawerComponent : MonoBehaviour
    {
        internal ZNetView _znv;

        public void Awake() => _znv = GetComponent<ZNetView>();

        public string GetHoverText()
        {
            int amount = _znv.GetZDO().GetInt("Amount", 0);
            return amount > 0 ? _znv.GetZDO().GetString("Prefab", "") + " x" + amount : "Empty drawer";
        }
    }
}
