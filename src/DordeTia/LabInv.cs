using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;

namespace DordeTia;

/// <summary>The player's bag, doing both jobs at the bench: it tells whether a shelf's order is met
/// (counts in units of product), and it receives what's picked up (products at a quality, base
/// goods as their items) - through the game's own <c>AddItemToInventory</c>.</summary>
internal static class LabInv {
    /// <summary>The player's inventory, read off the singleton fresh each time - an instance
    /// reference grabbed when the lab was built stops being any good the moment a save gets
    /// reloaded.</summary>
    public static Il2CppScheduleOne.PlayerScripts.PlayerInventory Inv {
        get {
            try { return Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance; }
            catch { return null; }
        }
    }

    /// <summary>
    /// Label wins over Item, and Item over Product. With none of them set, the line reads
    /// "Product".
    /// </summary>
    public static string NameOf(InputSpec i) {
        if (i.Label != null) return i.Label;
        if (i.Item != null) return ItemName(i.Item);
        if (i.Product != null) return LabHost.Def.Product(i.Product)?.Name ?? i.Product;
        return "Product";
    }

    public static string ItemName(string id) {
        // The registry's name comes first, then the bench definition's, then the bare id.
        try { var item = Il2CppScheduleOne.Registry.GetItem(id); if (item != null) return item.Name; } catch { }
        return LabHost.Def.Item(id)?.Name ?? id;
    }

    /// <summary>The icon to show for an order line. Items and named products use their own icon;
    /// any-of-type lines use the icon of a product of that type. <c>null</c> when the game can't
    /// produce one, which leaves the row without an icon rather than with the wrong one.</summary>
	public static Sprite IconOf(InputSpec i) {
        try {
            if (i.Item != null) return Il2CppScheduleOne.Registry.GetItem(i.Item)?.Icon;
            if (i.Product != null) return LabProducts.Native(LabHost.Def.Product(i.Product))?.Icon;
            return AnyOfTypeIcon(i.Type ?? LabHost.Def.InputType);
        } catch { return null; }
    }

    // base-game types have fixed ids; any other type is looked up once in the registry (or the
    // product manager's lists) and cached, as is the icon found for it.
    private static readonly Dictionary<int, Sprite> AnyIcons = new();
    private static readonly Dictionary<int, string> TypeIds = new();

    private static Sprite AnyOfTypeIcon(S1API.Products.DrugType type) {
        // A missing icon is never cached, so the lookup is tried again until the game can supply
        // one.
        if (AnyIcons.TryGetValue((int)type, out var cached) && cached != null) return cached;
        Sprite icon = null;
        try {
            var id = AnyOfTypeId(type);
            if (id != null) icon = Il2CppScheduleOne.Registry.GetItem(id)?.Icon;
        } catch { }
        if (icon != null) AnyIcons[(int)type] = icon;
        return icon;
    }

    public static string AnyOfTypeId(S1API.Products.DrugType type) {
        // The three base types answer with fixed ids, without any lookup.
        if (type == S1API.Products.DrugType.Marijuana) return "ogkush";
        if (type == S1API.Products.DrugType.Methamphetamine) return "meth";
        if (type == S1API.Products.DrugType.Cocaine) return "cocaine";
        if (TypeIds.TryGetValue((int)type, out var cached)) return cached;
        string id = null;
        try {
            var all = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Registry>.Instance.GetAllItems();
            // The first product of the type wins, and the loop stops once an id is set.
            for (var i = 0; id == null && all != null && i < all.Count; i++) {
                var p = all[i]?.TryCast<ProductDefinition>();
                if (p == null) continue;
                // Ids containing a colon are prefixed ones and are never used to stand for a type.
                if (p.ID.Contains(":")) continue;
                if ((int)p.DrugType == (int)type) id = p.ID;
            }
        } catch { }
        if (id == null) {
            // the product manager's lists cover products the registry doesn't hold
            try {
                var pm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Product.ProductManager>.Instance;
                // Default known products are searched before all products.
                var lists = new Il2CppSystem.Collections.Generic.List<ProductDefinition>[] { pm?.DefaultKnownProducts, pm?.AllProducts };
                for (var li = 0; id == null && li < lists.Length; li++) {
                    var list = lists[li];
                    for (var i = 0; id == null && list != null && i < list.Count; i++) {
                        var p = list[i];
                        if (p == null) continue;
                        if (p.ID.Contains(":")) continue;
                        if ((int)p.DrugType == (int)type) id = p.ID;
                    }
                }
            } catch { }
        }
        // Only ids that were found are cached, so a type with no product is searched again on
        // every call.
        if (id != null) TypeIds[(int)type] = id;
        return id;
    }

    /// <summary>The icon of what a recipe puts out - the product's or the item's own.</summary>
    public static Sprite IconOfOutput(RecipeSpec r) {
        try {
            if (r.OutProduct != null) return LabProducts.Native(LabHost.Def.Product(r.OutProduct))?.Icon;
            if (r.OutItem != null) return Il2CppScheduleOne.Registry.GetItem(r.OutItem)?.Icon;
        } catch { }
        return null;
    }

    internal static bool Matches(InputSpec i, ProductItemInstance p) {
        if (p == null) return false;
        if (i.Product != null) return string.Equals(p.ID, LabHost.Def.Product(i.Product)?.Id, StringComparison.OrdinalIgnoreCase);
        // an own product never answers an any-of-type line, and neither does a prefixed one
        // unless the prefix is ours; base-game products have no prefix
        if (!i.AnyOfType || LabHost.Def.IsOurs(p.ID)) return false;
        if (p.ID.Contains(":") && !p.ID.StartsWith("eldelio.", StringComparison.OrdinalIgnoreCase)) return false;
        // counted by drug type - the line's own type, else the bench's
        var productDef = p.Definition?.TryCast<ProductDefinition>();
        // A product with no product definition never matches.
        if (productDef != null) return (int)productDef.DrugType == (int)(i.Type ?? LabHost.Def.InputType);
        return false;
    }

    /// <summary>Units per product instance - the packaging carries it; 1 when unpackaged.</summary>
    internal static int Per(ProductItemInstance p) {
        // Max keeps a packaging with quantity zero from counting as nothing.
        try { var pkg = p.AppliedPackaging; return pkg != null ? Math.Max(1, pkg.Quantity) : 1; }
        catch { return 1; }
    }

    /// <summary>
    /// The list is empty when there is no inventory. If the game throws partway, the slots gathered
    /// so far are returned.
    /// </summary>
    private static List<ItemSlot> Slots() {
        var list = new List<ItemSlot>();
        var inv = Inv;
        if (inv == null) return list;
        try {
            // equipped first, and skipped by pointer when the full scan reaches it again
            var eq = inv.equippedSlot;
            if (eq != null) list.Add(eq);
            var all = inv.GetAllInventorySlots();
            for (var i = 0; all != null && i < all.Count; i++) {
                var s = all[i];
                // Slots are matched on the native pointer, so the equipped slot isn't counted
                // twice.
                if (s != null && !(eq != null && s.Pointer == eq.Pointer)) list.Add(s);
            }
        } catch { }
        return list;
    }

    /// <summary>How many of what the recipe asks for is in the bag - counted in units for products
    /// (bags × amount), as the item count for base goods.</summary>
    public static int Have(InputSpec i) {
        var inv = Inv;
        if (inv == null) return 0;
        if (i.Item != null) {
            try { return (int)inv.GetAmountOfItem(i.Item); } catch { return 0; }
        }
        var n = 0;
        foreach (var s in Slots()) {
            var it = s.ItemInstance;
            var pr = it != null ? it.TryCast<ProductItemInstance>() : null;
            // Units are the stack count times the packaging size, so 3 bags of 5 count as 15.
            if (Matches(i, pr)) n += pr.Quantity * Per(pr);
        }
        return n;
    }

    /// <summary>Takes exactly <paramref name="n"/> (in units for a product - whole bags are removed
    /// and what's left of the last one comes back loose at its quality); returns whether it got the
    /// full amount. The quality of every unit taken is summed into <paramref name="qsum"/>/<paramref name="qn"/>,
    /// so the product it becomes can be made the average of those.</summary>
    public static bool Take(InputSpec i, int n, ref int qsum, ref int qn) {
        var inv = Inv;
        // Asking for zero or less succeeds without touching anything. With no inventory, it fails.
        if (inv == null || n <= 0) return n <= 0;
        if (i.Item != null) {
            // The count is checked before removing, so a request that can't be met takes nothing.
            if (Have(i) < n) return false;
            inv.RemoveAmountOfItem(i.Item, (uint)n);
            return true;
        }

        if (Have(i) < n) return false;
        var left = n;
        // what's left over of a bag goes back as loose product of its grade, and each removed
        // bag's packaging goes back as an item
        var looseBack = new List<(ProductDefinition def, int q, int left)>();
        var packsBack = new List<(ItemDefinition pkg, int n)>();
        foreach (var s in Slots()) {
            if (left <= 0) break;
            var it = s.ItemInstance;
            var pr = it != null ? it.TryCast<ProductItemInstance>() : null;
            if (!Matches(i, pr)) continue;
            var per = Per(pr);
            var q = (int)pr.Quality;
            var def = pr.Definition?.TryCast<ProductDefinition>();
            var pkg = pr.AppliedPackaging;
            // Whole bags are removed, rounded up. Taking 7 units from bags of 5 removes 2 bags,
            // uses 7 units and gives 3 back loose at that bag's quality.
            var remove = Math.Min(pr.Quantity, (left + per - 1) / per);
            if (remove <= 0) continue;
            var units = remove * per;
            var used = Math.Min(units, left);
            s.ChangeQuantity(-remove, false);
            left -= used;
            // Quality is weighted by the units used, not by the units handed back.
            qsum += q * used;
            qn += used;
            if (units > used && def != null) looseBack.Add((def, q, units - used));
            if (pkg != null) packsBack.Add((pkg, remove));
        }
        foreach (var w in looseBack) GiveProduct(w.def, w.q, w.left, null);
        foreach (var w in packsBack) GiveItem(w.pkg, w.n);
        // Returns true only once the whole amount has been taken.
        return left <= 0;
    }

    /// <summary>Adds products at a quality, with an optional packaging, in stacks up to the
    /// product's limit and capacity-checked. Returns how many units went in.</summary>
    public static int GiveProduct(ProductDefinition def, int quality, int n, PackagingDefinition pack) {
        var inv = Inv;
        if (inv == null || def == null || n <= 0) return 0;
        // The limit is at least 1, so a zero stack limit can't make the loop run forever.
        var limit = Math.Max(1, def.StackLimit);
        var given = 0;
        while (given < n) {
            var take = Math.Min(limit, n - given);
            // Quality is clamped to the five tiers, so 7 goes in as 4 (Heavenly).
            var inst = new ProductItemInstance(def, take, (EQuality)Mathf.Clamp(quality, 0, 4), pack);
            // The loop stops at the first stack that won't fit and keeps the earlier stacks, so
            // the result can be short of n. For example, 45 at a limit of 20 goes in as 20, 20 and
            // 5.
            if (!inv.CanItemFitInInventory(inst, take)) break;
            inv.AddItemToInventory(inst);
            given += take;
        }
        return given;
    }

    /// <summary>Adds base goods in stacks up to the item's limit; returns how many went in.</summary>
    public static int GiveItem(ItemDefinition def, int n) {
        var inv = Inv;
        if (inv == null || def == null || n <= 0) return 0;
        var limit = Math.Max(1, def.StackLimit);
        var given = 0;
        while (given < n) {
            var take = Math.Min(limit, n - given);
            var inst = def.GetDefaultInstance(take);
            // A definition that yields no instance ends the loop the same way a full bag does.
            if (inst == null || !inv.CanItemFitInInventory(inst, take)) break;
            inv.AddItemToInventory(inst);
            given += take;
        }
        return given;
    }

    /// <summary>Gives out any game item or product by id, in stacks; returns how many units went
    /// in. Products are given unpackaged, at quality 2 (Standard) when <paramref name="quality"/>
    /// is negative and at <paramref name="quality"/> otherwise.</summary>
    public static int Give(string id, int quality, int n) {
        try {
            var def = Il2CppScheduleOne.Registry.GetItem(id);
            if (def == null) return 0;
            var pdef = def.TryCast<ProductDefinition>();
            if (pdef != null) {
                return GiveProduct(pdef, quality < 0 ? 2 : quality, n, null);
            }
            return GiveItem(def, n);
        } catch (Exception e) {
            ZenroLix.Kit.Log?.Warning($"{LabHost.Def.Title}: giving {id} ({e.Message}).");
            return 0;
        }
    }

    /// <summary>The tiers in words and colour, for where a run's output is told to the player.</summary>
    public static string QualityName(int q) => q switch {
        0 => "Trash", 1 => "Poor", 2 => "Standard", 3 => "Premium", 4 => "Heavenly", _ => "",
    };
    /// <summary>
    /// The colours follow the same tier order as QualityName. Anything outside 0 to 4 shows white,
    /// just as its name shows empty.
    /// </summary>
    public static Color QualityColor(int q) => q switch {
        0 => new Color(0.55f, 0.45f, 0.4f),
        1 => new Color(0.75f, 0.55f, 0.35f),
        2 => new Color(0.75f, 0.78f, 0.82f),
        3 => new Color(0.4f, 0.75f, 1f),
        4 => new Color(1f, 0.82f, 0.3f),
        _ => Color.white,
    };
}
