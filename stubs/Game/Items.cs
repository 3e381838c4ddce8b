// Stands in for the game's own item types (the game is a host program, not rebuilt here): item definitions and
// instances, slots and their stacking, products with quality and packaging, the packaging prefabs, and storage.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppSystem.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product.Packaging;

namespace Il2CppScheduleOne.ItemFramework
{
    public enum EQuality { Trash, Poor, Standard, Premium, Heavenly }

    public class ItemDefinition : ScriptableObject
    {
        public string ID = "";
        public string Name = "";
        public string Description = "";
        public int StackLimit = 10;
        public Sprite Icon;
        public float BasePurchasePrice;
        public bool RequiresLevelToPurchase;

        public virtual ItemInstance GetDefaultInstance(int quantity = 1) { return new ItemInstance(this, quantity); }

        /// <summary>Host helper: a definition with its id (also its object name), name and stack limit.</summary>
        public static T Make<T>(string id, string name, int stackLimit = 10) where T : ItemDefinition, new()
        {
            var d = CreateInstance<T>();
            d.name = id; d.ID = id; d.Name = name; d.StackLimit = stackLimit;
            return d;
        }
    }

    public class ItemInstance : Il2CppSystem.Object
    {
        public ItemDefinition Definition;
        public int Quantity;

        public ItemInstance(ItemDefinition definition, int quantity) { Definition = definition; Quantity = quantity; }

        public string ID => Definition != null ? Definition.ID : null;
        public string Name => Definition != null ? Definition.Name : null;
        public int StackLimit => Definition != null ? Math.Max(1, Definition.StackLimit) : 1;
        public virtual Sprite Icon => Definition != null ? Definition.Icon : null;

        public virtual bool CanStackWith(ItemInstance other)
        {
            return other != null && other.GetType() == GetType() && string.Equals(ID, other.ID, StringComparison.OrdinalIgnoreCase);
        }

        public ItemInstance GetCopy(int quantity)
        {
            var c = (ItemInstance)MemberwiseClone();
            c.RenewPointer();
            c.Quantity = quantity;
            return c;
        }
    }

    public class ItemSlot : Il2CppSystem.Object
    {
        public ItemInstance ItemInstance { get; private set; }
        public int Quantity => ItemInstance != null ? ItemInstance.Quantity : 0;

        public void SetStoredItem(ItemInstance instance) { ItemInstance = instance; }
        public void ClearStoredInstance() { ItemInstance = null; }

        public void ChangeQuantity(int change, bool _internal = false)
        {
            if (ItemInstance == null) return;
            ItemInstance.Quantity += change;
            if (ItemInstance.Quantity <= 0) ItemInstance = null;
        }

        internal static List<ItemSlot> Make(int count)
        {
            var l = new List<ItemSlot>();
            for (int i = 0; i < count; i++) l.Add(new ItemSlot());
            return l;
        }

        /// <summary>How many units of the item the slots take: room on its stacks, then empty slots.</summary>
        internal static int HowManyCanFit(System.Collections.Generic.IEnumerable<ItemSlot> slots, ItemInstance item)
        {
            if (item == null) return 0;
            int n = 0, lim = item.StackLimit;
            foreach (ItemSlot s in slots)
                if (s.ItemInstance == null) n += lim;
                else if (s.ItemInstance.CanStackWith(item)) n += Math.Max(0, lim - s.Quantity);
            return n;
        }

        /// <summary>Puts in as much of the item as fits, topping up its stacks first; returns the units put in.</summary>
        internal static int Insert(System.Collections.Generic.IEnumerable<ItemSlot> slots, ItemInstance item)
        {
            if (item == null || item.Quantity <= 0) return 0;
            int left = item.Quantity, lim = item.StackLimit;
            foreach (ItemSlot s in slots)
                if (left > 0 && s.ItemInstance != null && s.ItemInstance.CanStackWith(item))
                {
                    int n = Math.Min(left, lim - s.Quantity);
                    if (n > 0) { s.ItemInstance.Quantity += n; left -= n; }
                }
            foreach (ItemSlot s in slots)
                if (left > 0 && s.ItemInstance == null)
                {
                    int n = Math.Min(left, lim);
                    s.SetStoredItem(item.GetCopy(n));
                    left -= n;
                }
            return item.Quantity - left;
        }
    }

    public class HotbarSlot : ItemSlot { }
}

namespace Il2CppScheduleOne.Product
{
    public enum EDrugType { Marijuana, Methamphetamine, Cocaine }

    public class ProductDefinition : ItemDefinition
    {
        public EDrugType DrugType;
        public float Price;
        public EQuality DefaultQuality = EQuality.Standard;
        public Core.Items.Framework.ELegalStatus LegalStatus;
        public List<PackagingDefinition> ValidPackagings = new List<PackagingDefinition>();

        public override ItemInstance GetDefaultInstance(int quantity = 1)
        {
            return new ProductItemInstance(this, quantity, DefaultQuality, null);
        }
    }

    public class ProductItemInstance : ItemInstance
    {
        public EQuality Quality;
        public PackagingDefinition AppliedPackaging;

        public ProductItemInstance(ProductDefinition definition, int quantity, EQuality quality, PackagingDefinition packaging)
            : base(definition, quantity)
        {
            Quality = quality;
            AppliedPackaging = packaging;
        }

        /// <summary>A packed product shows the picture the icon manager gives for it and its packaging.</summary>
        public override Sprite Icon => AppliedPackaging != null ? ProductIconManager.GetIcon(ID, AppliedPackaging.ID) : base.Icon;

        public override bool CanStackWith(ItemInstance other)
        {
            var p = other as ProductItemInstance;
            return base.CanStackWith(other) && p.Quality == Quality
                && string.Equals(p.AppliedPackaging != null ? p.AppliedPackaging.ID : null,
                                 AppliedPackaging != null ? AppliedPackaging.ID : null, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>An NPC takes this product (a sample, a deal): called by the game where that happens.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyEffectsToNPC(NPCs.NPC npc) { }
    }

    /// <summary>Products the player knows of (discovered) and offers for sale (listed).</summary>
    public class ProductManager : NetworkSingleton<ProductManager>
    {
        public static List<ProductDefinition> DiscoveredProducts = new List<ProductDefinition>();
        public static List<ProductDefinition> ListedProducts = new List<ProductDefinition>();
        public List<ProductDefinition> AllProducts = new List<ProductDefinition>();
        public List<ProductDefinition> DefaultKnownProducts = new List<ProductDefinition>();

        public void DiscoverProduct(string productID)
        {
            var d = Registry.GetItem<ProductDefinition>(productID);
            if (d == null) return;
            if (!AllProducts.Contains(d)) AllProducts.Add(d);
            if (!DiscoveredProducts.Contains(d)) DiscoveredProducts.Add(d);
            if (UI.Phone.ProductManagerApp.ProductManagerApp.InstanceExists)
                UI.Phone.ProductManagerApp.ProductManagerApp.Instance.Refresh();
        }

        public void SetProductListed(string productID, bool listed)
        {
            for (int i = ListedProducts.Count - 1; i >= 0; i--)
                if (string.Equals(ListedProducts[i].ID, productID, StringComparison.OrdinalIgnoreCase)) ListedProducts.RemoveAt(i);
            var d = Registry.GetItem<ProductDefinition>(productID);
            if (listed && d != null) ListedProducts.Add(d);
        }
    }

    public static class ProductIconManager
    {
        /// <summary>The picture of a product in a packaging (here the product's own).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Sprite GetIcon(string productID, string packagingID)
        {
            var p = Registry.GetItem(productID);
            return p != null ? p.Icon : null;
        }
    }

    /// <summary>The products of a deal, each with its amount.</summary>
    public class ProductList : Il2CppSystem.Object
    {
        public class Entry : Il2CppSystem.Object
        {
            public string ProductID;
            public int Quantity;
        }

        public List<Entry> entries = new List<Entry>();

        public string GetCommaSeperatedString()
        {
            var parts = new System.Collections.Generic.List<string>();
            foreach (Entry e in entries)
            {
                var d = Registry.GetItem(e.ProductID);
                parts.Add(e.Quantity + "x " + (d != null ? d.Name : e.ProductID));
            }
            return string.Join(", ", parts);
        }
    }
}

namespace Il2CppScheduleOne.Product.Packaging
{
    public class PackagingDefinition : ItemDefinition
    {
        /// <summary>Units of product one of these holds.</summary>
        public int Quantity = 1;
        public Equipping.Equippable Equippable;
        public Storage.StoredItem StoredItem;
        public Equipping.Equippable Equippable_Filled;
        public Storage.StoredItem StoredItem_Filled;
        public Il2CppScheduleOne.Packaging.FunctionalPackaging FunctionalPackaging;
    }
}

namespace Il2CppScheduleOne.Packaging
{
    public class FunctionalPackaging : MonoBehaviour
    {
        public PackagingDefinition Definition;
    }
}

namespace Il2CppScheduleOne.Equipping
{
    public class Equippable : MonoBehaviour { }
    public class Equippable_RangedWeapon : Equippable { }
    public class Equippable_MeleeWeapon : Equippable { }
}

namespace Il2CppScheduleOne.Storage
{
    public class StoredItem : MonoBehaviour { }

    /// <summary>A shelf, rack or other storage: named slots that take items.</summary>
    public class StorageEntity : MonoBehaviour
    {
        public string StorageEntityName = "Storage";
        public List<ItemSlot> ItemSlots = new List<ItemSlot>();

        public int HowManyCanFit(ItemInstance item) { return ItemSlot.HowManyCanFit(ItemSlots, item); }
        public bool CanItemFit(ItemInstance item, int quantity = 1) { return HowManyCanFit(item) >= quantity; }
        /// <summary>
        /// This stub ignores the network flag; in the game, passing true also sends the change to
        /// the other players.
        /// </summary>
        public void InsertItem(ItemInstance item, bool network = true) { ItemSlot.Insert(ItemSlots, item); }

        /// <summary>Host helper: sets the name and makes that many empty slots.</summary>
        public void Setup(string name, int slots)
        {
            StorageEntityName = name;
            ItemSlots = ItemSlot.Make(slots);
        }
    }
}
