using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Storage;
using ItemCore = Il2CppScheduleOne.Core.Items.Framework;
using S1API.Items.Storable;
using S1API.Rendering;
using UnityEngine;
using ZenroLix;

namespace DordeTia
{
    /// <summary>
    /// Makes this lab's packaging as a clone of an existing one, which brings along everything it
    /// needs to hold product, work as packaging and be stored. It waits until the item registry is
    /// there and the template can be found, then makes it once and registers it.
    ///
    /// It also gives the packaging its own picture, drawn once from what it holds, and answers the
    /// game's request for a packed product's picture with that picture with the product's own
    /// stamped on it.
    /// </summary>
    internal static class LabPack
    {
        /// <summary>The packaging that holds these. Null until it is there.</summary>
        public static PackagingDefinition Def;

        public static bool Ready => Def != null;

        public static string Id => LabHost.Def.Pack?.Id;

        private static bool _done;
        private static float _next;
        private static GameObject _holder;

        public static void TryMake()
        {
            // Throttled to one attempt per second of unscaled time, so it keeps trying while the
            // game is paused, and it stops for good once _done is set.
            if (_done || LabHost.Def.Pack == null || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;

            PackSpec spec = LabHost.Def.Pack;
            PackagingDefinition src;
            try
            {
                // Before a save loads there may be no registry, or the template may not be in it
                // yet. Either case, and any throw, returns without setting _done, so it is tried
                // again a second later.
                if (!Singleton<Registry>.InstanceExists || !Registry.ItemExists(spec.Template)) return;
                src = Registry.GetItem<PackagingDefinition>(spec.Template);
            }
            catch { return; }
            _done = true; // the source is there and this is all this will ever do

            // _done is already set, so a missing template is reported once and never retried.
            if (src == null)
            {
                Kit.Log?.Warning($"{LabHost.Def.Title}: no '{spec.Template}' to make the {spec.Name} from.");
                return;
            }
            try { Make(spec, src); }
            catch (Exception e)
            {
                Kit.Log?.Warning($"{LabHost.Def.Title}: the {spec.Name} couldn't be made ({e.Message}).");
            }
        }

        /// <summary>A copy of one of the template's objects, kept under the inactive holder so it
        /// stays a prefab.</summary>
        private static GameObject Clone(GameObject src, string name)
        {
            GameObject c = UnityEngine.Object.Instantiate(src, _holder.transform);
            c.name = name;
            c.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return c;
        }

        private static void Make(PackSpec spec, PackagingDefinition p)
        {
            _holder = new GameObject(Kit.Prefix + "PackPrefabs");
            _holder.SetActive(false); // its clones are prefabs, not things in the scene to be found
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            _holder.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // The copy keeps every field of the template that isn't set below, such as the
            // Quantity that is logged at the end.
            PackagingDefinition def = UnityEngine.Object.Instantiate(p);
            def.name = spec.Id;
            def.ID = spec.Id;
            def.Name = spec.Name;
            def.Description = spec.Description;
            def.BasePurchasePrice = spec.Price;
            def.RequiresLevelToPurchase = false;
            def.hideFlags = HideFlags.DontUnloadUnusedAsset;

            if (p.Equippable != null)
            {
                GameObject g = Clone(p.Equippable.gameObject, "Equippable_" + spec.Id);
                Reskin(g, spec);
                // The clone's root holds the component, since the clone was made from the object
                // that carries it.
                def.Equippable = g.GetComponent<Equippable>();
            }
            if (p.StoredItem != null)
            {
                GameObject g = Clone(p.StoredItem.gameObject, "Stored_" + spec.Id);
                Reskin(g, spec);
                def.StoredItem = g.GetComponent<StoredItem>();
            }
            if (p.Equippable_Filled != null)
            {
                GameObject g = Clone(p.Equippable_Filled.gameObject, "EquippableFilled_" + spec.Id);
                Reskin(g, spec);
                def.Equippable_Filled = g.GetComponent<Equippable>();
            }
            if (p.StoredItem_Filled != null)
            {
                GameObject g = Clone(p.StoredItem_Filled.gameObject, "StoredFilled_" + spec.Id);
                Reskin(g, spec);
                def.StoredItem_Filled = g.GetComponent<StoredItem>();
            }
            if (p.FunctionalPackaging != null)
            {
                // The packaging as it is used when packing: tinted rather than reskinned.
                GameObject g = Clone(p.FunctionalPackaging.gameObject, "Functional_" + spec.Id);
                Tint(g, spec.Tint);
                FunctionalPackaging f = g.GetComponent<FunctionalPackaging>();
                // Without this, the clone would still point at the template's definition.
                if (f != null) f.Definition = def;
                def.FunctionalPackaging = f;
            }
            Singleton<Registry>.Instance.AddToRegistry(def);
            // And the mod's own, when it's there.
            try
            {
                // This is looked up by name through reflection. If the type or method isn't found,
                // nothing is invoked. A throw is only logged, and Def is still set below.
                System.Type registryType = typeof(global::S1API.Items.Storable.ItemCreator).Assembly.GetType("S1API.Internal.Items.RuntimeItemDefinitionRegistry");
                registryType?.GetMethod("Retain", BindingFlags.Static | BindingFlags.NonPublic)
                    ?.Invoke(null, new object[] { def.ID, def });
            }
            catch (Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: couldn't pin the {spec.Name} ({e.Message})."); }
            // Def is set last, so Ready turns true only after the item is registered.
            Def = def;
            Kit.Log?.Msg($"{LabHost.Def.Title}: the {spec.Name} is ready (holds {def.Quantity}).");
        }

        /// <summary>Hides every renderer of the clone and puts a copy of what the pack holds
        /// (<see cref="LabModels.PackSource"/>) in its place, scaled to the clone's height, kept no
        /// wider than a little over the clone's width, and stood on its floor in its middle.</summary>
        private static void Reskin(GameObject clone, PackSpec spec)
        {
            // The bounds are measured before the renderers are turned off.
            Bounds old = LabModels.LocalBounds(clone.transform, true);

            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true)) r.enabled = false; // shows nothing but its own

            GameObject p = LabModels.PackSource(spec);
            Bounds pb = LabModels.LocalBounds(p.transform, true);

            GameObject visual = UnityEngine.Object.Instantiate(p, clone.transform);
            visual.name = Kit.Prefix + "PackVisual";
            // A clone or model with no height gives nothing to scale by, so the model keeps its
            // own scale at the clone's origin.
            if (old.size.y < 0.001f || pb.size.y < 0.001f)
            {
                visual.transform.localPosition = Vector3.zero;
                return;
            }

            // Scale to the clone's height, then shrink if too wide. For a clone 0.3 high and 0.2
            // wide and a model 0.6 high and 0.8 wide: sy is 0.5 and maxWidth is 0.27. width is 0.4, so
            // sy becomes 0.5 × 0.675 = 0.3375.
            float sy = old.size.y / pb.size.y;
            float maxWidth = Mathf.Max(old.size.x, old.size.z) * 1.35f;        // the widest it may be
            float width = Mathf.Max(pb.size.x, pb.size.z) * sy;
            if (width > maxWidth && width > 0.0001f) sy *= maxWidth / width;

            visual.transform.localRotation = Quaternion.identity;        // its own way up, not the model's
            visual.transform.localScale = Vector3.one * sy;
            // and on the ground in the middle of what it's in, so a bottle stands in a bucket and a
            // mushroom sits in a tray: moving the box, not the model, which sets its own level.
            visual.transform.localPosition = new Vector3(
                old.center.x - pb.center.x * sy,
                old.min.y - pb.min.y * sy,
                old.center.z - pb.center.z * sy);
        }

        /// <summary>Moves every material's colour (and its _BaseColor, where it has one) three
        /// quarters of the way towards this, keeping its alpha, on a copy of each material so the
        /// template's own are left alone.</summary>
        private static void Tint(GameObject root, Color c)
        {
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                Il2CppReferenceArray<Material> shared = r.sharedMaterials;
                for (int i = 0; i < shared.Length; i++)
                {
                    if (shared[i] == null) continue;
                    // Each material is copied, so the template's shared materials are left
                    // unchanged.
                    Material own = new Material(shared[i]);
                    own.name = shared[i].name + "_lab";
                    Color old = own.color;
                    Color to = new Color(c.r, c.g, c.b, old.a);
                    // For example, a red channel of 1 moving towards 0 ends at 0.25.
                    own.color = Color.Lerp(old, to, 0.75f);
                    if (own.HasProperty("_BaseColor"))
                    {
                        Color oldBase = own.GetColor("_BaseColor");
                        own.SetColor("_BaseColor", Color.Lerp(oldBase, new Color(c.r, c.g, c.b, oldBase.a), 0.75f));
                    }
                    own.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    shared[i] = own;
                }
                // sharedMaterials hands back a copy of the array, so the renderer only takes the
                // new materials when the array is assigned back.
                r.sharedMaterials = shared;
            }
        }

        // --- picture ----------------------------------------------------------------------------------
        // The packaging's own picture is drawn once from what it holds. A packed product's picture is
        // that one with the product's own picture stamped on it, made once per product picture.

        /// <summary>The packaging's own picture, once it has been drawn.</summary>
        public static Sprite Icon => _icon;

        private static Sprite _icon;
        private static int _iconTries;
        private static float _nextIcon;
        private static Color32[] _iconPx;
        private static int _iconW, _iconH;

        public static void Patch(Harmony h)
        {
            try
            {
                h.Patch(
                    AccessTools.Method(typeof(Il2CppScheduleOne.Product.ProductIconManager), "GetIcon"),
                    prefix: new HarmonyMethod(typeof(LabPack), nameof(GetIconPrefix)));
            }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": packaging pictures (" + e.Message + ")."); }
        }

        /// <summary>For this packaging, answers with the packed picture of the product, else the
        /// packaging's own, else the product's; anything else is left to the game.</summary>
        private static bool GetIconPrefix(string productID, string packagingID, ref Sprite __result)
        {
            // Only this packaging is handled, and its id is compared ignoring case. Returning true
            // lets the game's own GetIcon run.
            if (Def == null || !string.Equals(packagingID, Def.ID, StringComparison.OrdinalIgnoreCase)) return true;
            try
            {
                ProductDefinition prod = Registry.GetItem<ProductDefinition>(productID);
                __result = Packed(prod) ?? _icon ?? prod?.Icon;
                return __result == null; // null: let the game find its own
            }
            catch { return true; }
        }

        public static void Update()
        {
            // At most seven attempts (tries 0 to 6), three seconds apart.
            if (Def == null || _icon != null || _iconTries > 6 || Time.unscaledTime < _nextIcon) return;
            _nextIcon = Time.unscaledTime + 3f;
            _iconTries++;

            GameObject stage = null;
            try
            {
                stage = new GameObject(Kit.Prefix + "PackIconTemp");
                stage.transform.position = new Vector3(0f, -520f, 0f);
                GameObject m = UnityEngine.Object.Instantiate(LabModels.PackSource(LabHost.Def.Pack), stage.transform);
                m.transform.localPosition = Vector3.zero;
                m.transform.localRotation = Quaternion.Euler(-10f, 30f, 0f); // tipped, so its shape reads
                Sprite s = IconFactory.GenerateIconSprite(stage.transform, 256, false, true, 0.8f);
                // The return still passes through finally, so the stage is destroyed.
                if (s == null) return; // tried again later
                s.name = Kit.Prefix + "PackIcon";
                s.hideFlags = HideFlags.DontUnloadUnusedAsset;
                if (s.texture != null) s.texture.hideFlags = HideFlags.DontUnloadUnusedAsset;

                _icon = s;
                Def.Icon = s; // the game's own readers get it too, not just the hook
                // The pixels are cached once, so each packed picture copies them instead of
                // reading the texture again.
                _iconPx = Read(s, out _iconW, out _iconH);
                Pics.Clear();   // packed pictures are drawn again against this one
            }
            catch (Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: the {LabHost.Def.Pack.Name} picture ({e.Message})."); }
            finally { if (stage != null) UnityEngine.Object.Destroy(stage); }
        }

        /// <summary>A product's packed picture and the product picture it was drawn from.</summary>
        private sealed class Pic
        {
            public Sprite Sp;
            /// <summary>
            /// From is the native pointer of the product picture; a new product sprite makes the
            /// stored picture stale.
            /// </summary>
            public IntPtr From;
        }

        private static readonly System.Collections.Generic.Dictionary<string, Pic> Pics =
            new System.Collections.Generic.Dictionary<string, Pic>(StringComparer.OrdinalIgnoreCase);

        private static Sprite Packed(ProductDefinition prod)
        {
            if (prod == null || _iconPx == null) return null;
            Sprite ps = prod.Icon;
            if (ps == null) return null;
            if (Pics.TryGetValue(prod.ID, out Pic p) && p.Sp != null && p.From == ps.Pointer) return p.Sp; // the one made last, from this same picture

            Color32[] productCol = Read(ps, out int w, out int h);
            if (productCol == null) return null;
            int W = _iconW, H = _iconH;

            // The cache is cloned, so the wrapper's pixels stay untouched for the next product.
            Color32[] o = (Color32[])_iconPx.Clone(); // the wrapper's own, behind it
            // where the product's picture goes: a square a little over half the size, in the
            // bottom-right corner.
            float sq = Mathf.Min(W, H) * 0.56f;
            // Texture rows start at the bottom, so a small sy puts the square low. At 256×256, sq
            // is 143.36, sx is 110.08 and sy is 2.56.
            float sx = W - sq - W * 0.01f;
            float sy = H * 0.01f;

            // The bounds are clamped to the picture, and the +1 covers the partly covered last
            // pixel.
            for (int j = Mathf.Max(0, (int)sy); j < Mathf.Min(H, (int)(sy + sq) + 1); j++)
            {
                for (int i = Mathf.Max(0, (int)sx); i < Mathf.Min(W, (int)(sx + sq) + 1); i++)
                {
                    // Nearest-pixel sampling. The clamp keeps the last row and column inside the
                    // product picture when (i - sx) / sq reaches 1.
                    int pi = Mathf.Clamp((int)((i - sx) / sq * w), 0, w - 1);
                    int pj = Mathf.Clamp((int)((j - sy) / sq * h), 0, h - 1);
                    Color32 a = productCol[pj * w + pi];
                    Color32 b = o[j * W + i];
                    float k = a.a / 255f;
                    // Fully transparent product pixels leave the wrapper's pixel as it is.
                    if (k <= 0.001f) continue;
                    // This lays the product over the wrapper. At k = 0.5, a red of 200 over 100
                    // gives 150.
                    o[j * W + i] = new Color32(
                        (byte)(a.r * k + b.r * (1 - k)),
                        (byte)(a.g * k + b.g * (1 - k)),
                        (byte)(a.b * k + b.b * (1 - k)),
                        (byte)Mathf.Clamp(a.a + b.a * (1 - k), 0, 255));
                }
            }

            Texture2D tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            tex.name = Kit.Prefix + "Packed_" + prod.ID;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(new Il2CppStructArray<Color32>(o));
            tex.Apply(false);
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

            Sprite s = Sprite.Create(tex,
                new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), _icon.pixelsPerUnit);
            s.name = tex.name;
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Pics[prod.ID] = new Pic { Sp = s, From = ps.Pointer };
            return s;
        }

        /// <summary>Reads a sprite's pixels through a temporary render texture, so textures that
        /// aren't readable can be read too: only the sprite's own rectangle of its texture; null if
        /// it has no texture.</summary>
        internal static Color32[] Read(Sprite sp, out int w, out int h)
        {
            w = h = 0;
            Texture2D tex = sp?.texture;
            if (tex == null) return null;
            Rect r = sp.textureRect;
            w = Mathf.Max(1, Mathf.RoundToInt(r.width));
            h = Mathf.Max(1, Mathf.RoundToInt(r.height));

            // The whole texture is blitted and only the sprite's rectangle is read back. Reading
            // from a render texture works even when the texture isn't readable.
            RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture prev = RenderTexture.active;
            try
            {
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                Texture2D back = new Texture2D(w, h, TextureFormat.RGBA32, false);
                // ReadPixels reads from the active render texture. The previous one is restored,
                // and the temporary one is released, in finally.
                back.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                back.Apply(false);
                Il2CppStructArray<Color32> px = back.GetPixels32();
                Color32[] o = new Color32[px.Length];
                // The pixels are copied into a managed array, so the result doesn't depend on the
                // texture destroyed below.
                for (int i = 0; i < px.Length; i++) o[i] = px[i];
                UnityEngine.Object.Destroy(back);
                return o;
            }
            finally { RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt); }
        }
    }
}
