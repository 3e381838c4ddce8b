// Stands in for the S1API modding library (a small replacement written from its callers in the mod): item and
// product definitions over the game's registry, product kinds with their Product Manager section, the custom
// product builder that makes and registers the game's ProductDefinition, and the product presentation profiles.
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using S1API.Items;
using S1API.Properties;
using GameItem = Il2CppScheduleOne.ItemFramework.ItemDefinition;
using GameProduct = Il2CppScheduleOne.Product.ProductDefinition;
using GamePackaging = Il2CppScheduleOne.Product.Packaging.PackagingDefinition;
using GameProducts = Il2CppScheduleOne.Product.ProductManager;

namespace S1API.Items
{
    public enum LegalStatus { Legal, ControlledSubstance }

    /// <summary>A game item definition, seen through this library.</summary>
    public class ItemDefinition
    {
        internal readonly GameItem S1ItemDefinition;
        internal ItemDefinition(GameItem definition) { S1ItemDefinition = definition; }
        public string ID => S1ItemDefinition.ID;
        public string Name => S1ItemDefinition.Name;

        internal static ItemDefinition Wrap(GameItem d)
        {
            if (d == null) return null;
            if (d is GameProduct p) return new S1API.Products.ProductDefinition(p);
            if (d is GamePackaging k) return new S1API.Products.PackagingDefinition(k);
            return new ItemDefinition(d);
        }
    }

    public static class ItemManager
    {
        /// <summary>The game's definition with that id (or one this library keeps), wrapped; null if none.</summary>
        public static ItemDefinition GetDefinition(string id)
            => ItemDefinition.Wrap(Registry.GetItem(id) ?? S1API.Internal.Items.RuntimeItemDefinitionRegistry.Get(id));
    }
}

namespace S1API.Items.Storable
{
    /// <summary>Makes storable items; the mod only names this type to reach this library's assembly.</summary>
    public static class ItemCreator { }
}

namespace S1API.Internal.Items
{
    /// <summary>Definitions made at run time, kept (pinned) here so they stay found by id.</summary>
    internal static class RuntimeItemDefinitionRegistry
    {
        private static readonly Dictionary<string, GameItem> Kept = new Dictionary<string, GameItem>(StringComparer.OrdinalIgnoreCase);

        private static void Retain(string id, GameItem definition) { if (id != null && definition != null) Kept[id] = definition; }

        internal static GameItem Get(string id) => id != null && Kept.TryGetValue(id, out var d) && d != null ? d : null;
    }
}

namespace S1API.Products
{
    public enum DrugType { Marijuana, Methamphetamine, Cocaine }

    public enum Quality { Trash, Poor, Standard, Premium, Heavenly }

    public class ProductDefinition : ItemDefinition
    {
        internal ProductDefinition(GameProduct definition) : base(definition) { }

        /// <summary>The player discovers this product; listed, it is also offered for sale.</summary>
        public void Discover(bool listed = true)
        {
            var pm = NetworkSingleton<GameProducts>.Instance;
            if (pm == null) return;
            pm.DiscoverProduct(ID);
            if (listed) pm.SetProductListed(ID, true);
        }
    }

    /// <summary>A product made through <see cref="CustomProductItemCreator"/>.</summary>
    public sealed class CustomProductDefinition : ProductDefinition
    {
        internal CustomProductDefinition(GameProduct definition) : base(definition) { }
    }

    public class PackagingDefinition : ItemDefinition
    {
        internal PackagingDefinition(GamePackaging definition) : base(definition) { }
    }

    /// <summary>A kind of product (its own section in the Product Manager once it has metadata).</summary>
    public sealed class ProductKind
    {
        /// <summary>Every kind made, in order (the host lists their sections and products).</summary>
        public static readonly List<ProductKind> All = new List<ProductKind>();
        internal ProductKind(string id, DrugType type) { ID = id; CompatibleDrugType = type; }
        public string ID { get; }
        public DrugType CompatibleDrugType { get; }
        public ProductKindMetadata Metadata { get; internal set; }
        public List<CustomProductDefinition> Products { get; } = new List<CustomProductDefinition>();
    }

    public sealed class ProductKindBuilder
    {
        private readonly string _id;
        private DrugType _type;
        public ProductKindBuilder(string id) { _id = id; }
        public ProductKindBuilder WithCompatibilityDrugType(DrugType type) { _type = type; return this; }

        /// <summary>The kind with this id (made and added to <see cref="ProductKind.All"/> the first time).</summary>
        public ProductKind Build()
        {
            var k = ProductKind.All.Find(x => x.ID == _id);
            if (k == null) ProductKind.All.Add(k = new ProductKind(_id, _type));
            return k;
        }
    }

    /// <summary>How a kind shows in the Product Manager: its section's name and icon, and whether it shows (its colour
    /// and place are dropped: nothing here reads them).</summary>
    public sealed class ProductKindMetadata
    {
        public string DisplayName { get; internal set; }
        public Sprite Icon { get; internal set; }
        public bool ShowInProductManager { get; internal set; }
    }

    public sealed class ProductKindMetadataBuilder
    {
        private readonly ProductKind _kind;
        private readonly ProductKindMetadata _m = new ProductKindMetadata();
        public ProductKindMetadataBuilder(ProductKind kind) { _kind = kind; }
        public ProductKindMetadataBuilder WithDisplayName(string name) { _m.DisplayName = name; return this; }
        public ProductKindMetadataBuilder WithColor(Color color) { return this; }
        public ProductKindMetadataBuilder WithIcon(Sprite icon) { _m.Icon = icon; return this; }
        public ProductKindMetadataBuilder WithSortOrder(int order) { return this; }
        public ProductKindMetadataBuilder WithProductManagerVisibility(bool visible) { _m.ShowInProductManager = visible; return this; }

        /// <summary>Registers the kind's Product Manager section.</summary>
        public ProductKindMetadata Build() { if (_kind != null) _kind.Metadata = _m; return _m; }
    }

    public static class ProductManager
    {
        /// <summary>The products the player has discovered (the game's list).</summary>
        public static ProductDefinition[] DiscoveredProducts
        {
            get
            {
                var l = new List<ProductDefinition>();
                foreach (GameProduct p in GameProducts.DiscoveredProducts) if (p != null) l.Add(new ProductDefinition(p));
                return l.ToArray();
            }
        }
    }

    public static class ProductPopulator
    {
        public static PackagingDefinition GetPackaging(string id)
        {
            var k = Registry.GetItem<GamePackaging>(id);
            return k != null ? new PackagingDefinition(k) : null;
        }
    }

    public static class CustomProductItemCreator
    {
        public static CustomProductDefinitionBuilder CreateBuilder(string id, ProductKind kind) => new CustomProductDefinitionBuilder(id, kind);
    }

    public sealed class CustomProductDefinitionBuilder
    {
        private readonly GameProduct _d = ScriptableObject.CreateInstance<GameProduct>();
        private readonly ProductKind _kind;
        private GameProduct _template;

        internal CustomProductDefinitionBuilder(string id, ProductKind kind)
        {
            _kind = kind;
            _d.name = _d.ID = id;
            _d.Name = id;
            _d.LegalStatus = Il2CppScheduleOne.Core.Items.Framework.ELegalStatus.ControlledSubstance;
            if (kind != null) _d.DrugType = (Il2CppScheduleOne.Product.EDrugType)(int)kind.CompatibleDrugType;
        }

        public CustomProductDefinitionBuilder WithName(string name) { _d.Name = name; return this; }
        public CustomProductDefinitionBuilder WithDescription(string description) { _d.Description = description; return this; }
        public CustomProductDefinitionBuilder WithProductPrice(float price) { _d.Price = price; return this; }
        public CustomProductDefinitionBuilder WithLegalStatus(LegalStatus status) { _d.LegalStatus = (Il2CppScheduleOne.Core.Items.Framework.ELegalStatus)(int)status; return this; }
        public CustomProductDefinitionBuilder WithBaseAddictiveness(float addictiveness) { return this; }
        public CustomProductDefinitionBuilder WithDefaultQuality(Quality quality) { _d.DefaultQuality = (Il2CppScheduleOne.ItemFramework.EQuality)(int)quality; return this; }

        public CustomProductDefinitionBuilder WithProperties(params PropertyBase[] properties) { return this; }

        public CustomProductDefinitionBuilder WithValidPackaging(PackagingDefinition[] packagings)
        {
            _d.ValidPackagings.Clear();
            foreach (var k in packagings ?? new PackagingDefinition[0])
                if (k?.S1ItemDefinition is GamePackaging g) _d.ValidPackagings.Add(g);
            return this;
        }

        /// <summary>Takes the template product's looks (its icon and stack size) until this product has its own.</summary>
        public CustomProductDefinitionBuilder WithRepresentationsFrom(ProductDefinition template)
        {
            _template = template?.S1ItemDefinition as GameProduct;
            return this;
        }

        /// <summary>Makes the game's definition: registered, known to the product manager, with the template's looks
        /// or, when the product has a presentation profile that asks for one, an icon drawn from its loose visual.</summary>
        public CustomProductDefinition Build()
        {
            if (_template != null) { _d.Icon = _template.Icon; _d.StackLimit = _template.StackLimit; }
            _d.Icon = ProductPresentationProfileRegistry.DrawIcon(_d.ID) ?? _d.Icon;
            Registry.Instance.AddToRegistry(_d);
            var pm = NetworkSingleton<GameProducts>.Instance;
            if (pm != null)
            {
                for (int i = pm.AllProducts.Count - 1; i >= 0; i--)
                    if (string.Equals(pm.AllProducts[i]?.ID, _d.ID, StringComparison.OrdinalIgnoreCase)) pm.AllProducts.RemoveAt(i);
                pm.AllProducts.Add(_d);
            }
            var made = new CustomProductDefinition(_d);
            if (_kind != null) { _kind.Products.RemoveAll(p => p.ID == _d.ID); _kind.Products.Add(made); }
            return made;
        }
    }

    /// <summary>A pose: position, rotation (Euler angles) and scale.</summary>
    public readonly struct ProductPresentationTransform
    {
        public ProductPresentationTransform(Vector3 position, Vector3 euler, Vector3 scale) { Position = position; Euler = euler; Scale = scale; }
        public Vector3 Position { get; }
        public Vector3 Euler { get; }
        public Vector3 Scale { get; }

        internal void Apply(Transform t) { t.localPosition = Position; t.localRotation = Quaternion.Euler(Euler); t.localScale = Scale; }
    }

    /// <summary>How a product looks loose (on a shelf) and how its icon is drawn.</summary>
    public sealed class ProductPresentationProfile
    {
        internal Func<GameObject> LooseVisual;
        internal ProductPresentationTransform LooseTransform;
        internal ProductPresentationTransform? IconTransform;
        internal bool IconFromLooseVisual;
        internal int IconSize;
        internal float IconLightCompensation = 1f;
    }

    public sealed class ProductPresentationProfileBuilder
    {
        private readonly ProductPresentationProfile _p = new ProductPresentationProfile();
        public ProductPresentationProfileBuilder WithLooseVisual(Func<GameObject> visual, ProductPresentationTransform pose) { _p.LooseVisual = visual; _p.LooseTransform = pose; return this; }
        public ProductPresentationProfileBuilder WithFunctionalProductConvexMeshColliders() { return this; }
        public ProductPresentationProfileBuilder WithGeneratedIconFromLooseVisual(int size, bool allowLightLimiting, float lightCompensation)
        { _p.IconFromLooseVisual = true; _p.IconSize = size; _p.IconLightCompensation = lightCompensation; return this; }
        public ProductPresentationProfileBuilder WithGeneratedIconTransform(ProductPresentationTransform pose) { _p.IconTransform = pose; return this; }
        public ProductPresentationProfile Build() => _p;
    }

    public static class ProductPresentationProfileRegistry
    {
        private static readonly Dictionary<string, ProductPresentationProfile> Profiles = new Dictionary<string, ProductPresentationProfile>(StringComparer.OrdinalIgnoreCase);

        public static void RegisterForProduct(string ns, string productId, ProductPresentationProfile profile)
        {
            if (productId != null && profile != null) Profiles[productId] = profile;
        }

        /// <summary>The product's icon drawn from its loose visual in the icon pose; null when it asks for none.</summary>
        internal static Sprite DrawIcon(string productId)
        {
            if (!Profiles.TryGetValue(productId, out var p) || !p.IconFromLooseVisual || p.LooseVisual == null) return null;
            var rig = new GameObject("ProductIconRig");
            try
            {
                GameObject src = p.LooseVisual();
                if (src == null) return null;
                var v = UnityEngine.Object.Instantiate(src, rig.transform);
                (p.IconTransform ?? p.LooseTransform).Apply(v.transform);
                Sprite s = S1API.Rendering.IconFactory.GenerateIconSprite(rig.transform, p.IconSize, false, true, p.IconLightCompensation);
                if (s != null) s.name = productId + "_Icon";
                return s;
            }
            finally { UnityEngine.Object.Destroy(rig); }
        }
    }

    /// <summary>What a packaging shows of a product inside it: the content visual and where each copy sits (nothing
    /// here draws it, so the builder and the registry drop what they are given).</summary>
    public sealed class ProductPackagingContentProfile { }

    public sealed class ProductPackagingContentProfileBuilder
    {
        private readonly ProductPackagingContentProfile _p = new ProductPackagingContentProfile();
        public ProductPackagingContentProfileBuilder WithContent(Func<GameObject> content) { return this; }
        public ProductPackagingContentProfileBuilder AddPlacement(ProductPresentationTransform pose) { return this; }
        public ProductPackagingContentProfile Build() => _p;
    }

    public static class ProductPackagingContentProfileRegistry
    {
        public static void Register(string ns, string productId, string packagingId, ProductPackagingContentProfile profile) { }
    }
}
