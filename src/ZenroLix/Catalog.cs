using System;
using System.Collections.Generic;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using S1API.Rendering;
using UnityEngine;

namespace ZenroLix
{
    /// <summary>
    /// One thing the kit knows how to hold and place. It is filled in by the mod with an object
    /// initialiser and becomes a game item through the catalog.
    /// </summary>
    internal sealed class ItemSpec
    {
        public string Id, Name, Description;
        public PlaceKind Kind;
        public float Price;
        // Placed pieces face the player, snapped to multiples of this many degrees. 0 leaves them
        // facing the player exactly.
        public float RotateStep;
        public int StackLimit = 10;
        // Not for any shop in Kit.Stores.
        public bool NotSold;
        public Color IconColor = Color.gray;
        public Func<GameObject> BuildModel;
        // Its own icon model. Without one, the icon is drawn from the build model.
        public Func<GameObject> IconModel;
        // A lift for fitting the piece onto something. Ground placing reads none: it rests the
        // piece's origin on the ground.
        public float FitLift;

        internal GameObject Template;
        internal ItemDefinition Def;
    }

    /// <summary>
    /// The kit's items. Each spec becomes a game item in the registry, priced and drawn once, at
    /// start-up.
    /// </summary>
    internal static class Catalog
    {
        private static readonly Dictionary<string, ItemSpec> Specs = new Dictionary<string, ItemSpec>(StringComparer.OrdinalIgnoreCase);

        public static void Add(ItemSpec spec)
        {
            if (spec == null || string.IsNullOrEmpty(spec.Id)) return;
            Specs[spec.Id] = spec;
            Register(spec);
        }

        public static ItemSpec Get(string id)
        {
            if (id == null) return null;
            return Specs.TryGetValue(id, out var s) ? s : null;
        }

        // Registers whatever the registry missed at Add, for when it didn't exist yet.
        internal static void Ensure()
        {
            foreach (var s in Specs.Values) Register(s);
        }

        /// <summary>
        /// The spec's model, built once and kept inactive under Models.Root. Placed pieces are copies
        /// of it.
        /// </summary>
        internal static GameObject Template(ItemSpec s)
        {
            if (s.Template != null) return s.Template;
            var go = s.BuildModel != null ? s.BuildModel() : new GameObject();
            go.name = Kit.Prefix + s.Id;
            go.transform.SetParent(Models.Root, false);
            s.Template = go;
            return go;
        }

        private static void Register(ItemSpec s)
        {
            // A definition that Unity has destroyed fails the null check and is made again.
            if (s.Def != null || !Registry.InstanceExists) return;
            try
            {
                var d = ScriptableObject.CreateInstance<ItemDefinition>();
                d.name = Kit.Prefix + s.Id;
                d.ID = s.Id;
                d.Name = s.Name;
                d.Description = s.Description ?? "";
                d.StackLimit = Math.Max(1, s.StackLimit);
                // A missing, throwing or negative multiplier counts as 1 or is clamped to 0.
                float mult = 1f;
                try { mult = Mathf.Max(0f, Kit.PriceMultiplier?.Invoke() ?? 1f); } catch { }
                d.BasePurchasePrice = s.Price * mult;
                d.Icon = Icon(s);
                d.hideFlags = HideFlags.DontUnloadUnusedAsset;
                Registry.Instance.AddToRegistry(d);
                s.Def = d;
            }
            catch (Exception e) { Kit.Log?.Warning("Catalog: " + s.Name + " (" + e.Message + ")."); }
        }

        // Drawn from a copy of the icon or build model on a stage, which is destroyed straight after.
        // A model with nothing to draw, or a failed drawing, gets a plain square in the spec's colour.
        private static Sprite Icon(ItemSpec s)
        {
            var stage = new GameObject(Kit.Prefix + "IconStage_" + s.Id);
            try
            {
                var model = s.IconModel != null ? s.IconModel() : UnityEngine.Object.Instantiate(Template(s));
                model.transform.SetParent(stage.transform, false);
                model.SetActive(true);
                if (stage.GetComponentInChildren<Renderer>(true) != null)
                {
                    var sp = IconFactory.GenerateIconSprite(stage.transform, 256, renderSprayCrack: false, allowLightLimiting: true, lightCompensation: 0.8f);
                    if (sp != null) return sp;
                }
            }
            catch (Exception e) { Kit.Log?.Warning("Catalog: " + s.Name + "'s icon (" + e.Message + ")."); }
            finally { UnityEngine.Object.Destroy(stage); }
            return Models.FallbackIcon(s.IconColor);
        }
    }
}
