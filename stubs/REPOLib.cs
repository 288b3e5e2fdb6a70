// Stand-in for REPOLib, the content library the plug-in registers its items with: it keeps each
// registered item so the host can list and spawn it.
using System.Collections.Generic;
using System.Linq;

namespace REPOLib.Modules
{
    public static class Items
    {
        private static readonly List<ItemAttributes> registered = new List<ItemAttributes>();
        public static IReadOnlyList<ItemAttributes> RegisteredItems => registered;

        // Refuses (null) a missing item and one whose name is already registered.
        public static ItemAttributes RegisterItem(ItemAttributes itemAttributes)
        {
            if (itemAttributes == null || itemAttributes.item == null) return null;
            if (registered.Any(r => r.item.name == itemAttributes.item.name)) return null;
            registered.Add(itemAttributes);
            return itemAttributes;
        }

        // The host's side: forgets every item, as a new game process starts with none.
        public static void Clear() => registered.Clear();
    }
}
