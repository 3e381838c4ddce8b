/*
 * Builds the models and NPCs of a lab operation from the shared definition read through
 * LabHost.Def. LabModels loads embedded glTF models and moves each material's colours to gamma
 * space once. It swaps in cached tinted copies, adds box colliders, and keeps product and pack
 * source models under a hidden persistent root for reuse. The supplier NPC sets its order limits
 * from the priciest station and registers itself as LabNpcs.SupplierNpc. Each customer reads its
 * roster entry by its own Index, walks a looping route and joins LabNpcs.Customers once its
 * schedule is enabled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using S1API.Entities;
using S1API.Entities.Schedule;
using S1API.Entities.Customer;
using S1API.Entities.Supplier;
using S1API.Entities.Relation;
using S1API.Products;
using ZenroLix;
using Logger = MelonLoader.MelonLogger;

namespace DordeTia
{
    /// <summary>Loads an embedded model and moves each material's colours to gamma space once per material.
    /// Given a tint, it swaps every material whose name contains "tint" for a cached tinted copy.</summary>
    internal static class LabModels
    {
        /// <summary>
        /// Instance IDs of materials already converted; because materials can be shared between
        /// loads, converting one again would shift its colours a second time.
        /// </summary>
        private static readonly HashSet<int> Fixed = new();
        /// <summary>
        /// Cached source models keyed "p:" plus product key or "k:" plus pack id; an entry Unity
        /// has destroyed compares as null and is rebuilt.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Sources = new();
        /// <summary>
        /// Tinted copies keyed by material name plus the tint's RGB hex, so a material "x_tint"
        /// with pure red is stored as "x_tint|FF0000".
        /// </summary>
        private static readonly Dictionary<string, Material> Tinted = new();

        /// <summary>
        /// The loaded model becomes the child "Model" of a fresh root, and renderers are visited
        /// even when inactive.
        /// </summary>
        public static GameObject Load(string name, string file, Color? tint = null)
        {
            var root = new GameObject(name);
            GltfLoader.LoadEmbedded(file, root.transform).name = "Model";
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials hands back an array, so slot swaps take effect only when it is
                // assigned back below, which happens only if a slot changed.
                var mats = r.sharedMaterials;
                var changed = false;
                for (var i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null) continue;
                    // Add returns false for an ID seen before, which skips conversion for a
                    // material already handled by an earlier load.
                    if (Fixed.Add(m.GetInstanceID()))
                    {
                        var c = m.color.gamma; m.color = c;
                        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
                        if (m.HasProperty("_EmissionColor") && m.IsKeywordEnabled("_EMISSION")) m.SetColor("_EmissionColor", m.GetColor("_EmissionColor").gamma);
                    }
                    // The match is case-sensitive, and the original is marked converted before the
                    // renderer gets the tinted copy.
                    if (tint.HasValue && m.name.Contains("tint")) { mats[i] = TintOf(m, tint.Value); changed = true; }
                }
                if (changed) r.sharedMaterials = mats;
            }
            return root;
        }

        /// <summary>
        /// The copy's colour is the tint as given, with no gamma step; emission scales every
        /// component, alpha included, by 1.6, so (0.5, 0.25, 0, 1) becomes (0.8, 0.4, 0, 1.6).
        /// </summary>
        private static Material TintOf(Material m, Color c)
        {
            var key = m.name + "|" + ColorUtility.ToHtmlStringRGB(c);
            // The null check catches a cached copy that was destroyed; it is then rebuilt and
            // overwrites the entry.
            if (Tinted.TryGetValue(key, out var t) && t != null) return t;
            var copy = new Material(m) { name = m.name + "_" + ColorUtility.ToHtmlStringRGB(c) };
            copy.color = c;
            if (copy.HasProperty("_BaseColor")) copy.SetColor("_BaseColor", c);
            if (copy.HasProperty("_EmissionColor") && copy.IsKeywordEnabled("_EMISSION")) copy.SetColor("_EmissionColor", c * 1.6f);
            // Keeps the copy from being unloaded as unused, so the cache entry stays valid.
            copy.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Tinted[key] = copy;
            return copy;
        }

        public static void Box(Transform parent, Vector3 centre, Vector3 size)
        {
            var col = new GameObject(Kit.Prefix + "Collider");
            // Passing false keeps the given centre as a local position under the parent.
            col.transform.SetParent(parent, false);
            col.transform.localPosition = centre;
            col.AddComponent<BoxCollider>().size = size;
        }

        public static GameObject Station(StationSpec s)
        {
            var root = Load(Kit.Prefix + s.Id, s.Model);
            // For a box 2 high the centre sits at y = 1, so the collider spans 0 to 2 above the
            // root.
            Box(root.transform, new Vector3(0, s.Box.y * 0.5f, 0), s.Box);   // rests on the floor
            return root;
        }

        public static GameObject Item(ItemDef d)
        {
            var root = Load(Kit.Prefix + d.Id, d.Model, d.Tint);
            // The scale goes on the loaded model child, not the root, and is skipped when it is
            // about 1.
            if (!Mathf.Approximately(d.Scale, 1f)) root.transform.GetChild(0).localScale *= d.Scale;
            return root;
        }

        /// <summary>Hidden, persistent parent that holds the cached source models out of sight.</summary>
        private static Transform SourceRoot
        {
            get
            {
                // Created on first use, and created again if the object was destroyed.
                if (_sourceRoot == null)
                {
                    _sourceRoot = new GameObject(Kit.Prefix + "Visuals");
                    // Parks the cached sources far below the scene, out of sight.
                    _sourceRoot.transform.position = new Vector3(0, -900, 0);
                    UnityEngine.Object.DontDestroyOnLoad(_sourceRoot);
                    _sourceRoot.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                return _sourceRoot.transform;
            }
        }
        private static GameObject _sourceRoot;

        /// <summary>
        /// A failing Decorate hook is only logged, so the product model is still cached and
        /// returned.
        /// </summary>
        public static GameObject ProductSource(ProductSpec p)
        {
            var key = "p:" + p.Key;
            if (Sources.TryGetValue(key, out var v) && v != null) return v;

            var root = Load(Kit.Prefix + "Product_" + p.Key, p.Model, p.Tint);
            try { LabHost.Def.Decorate?.Invoke(p, root); }
            catch (Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: {p.Name}'s look ({e.Message})."); }

            root.transform.SetParent(SourceRoot, false);
            // Products step along +x by the count of all cached sources, so with three entries the
            // next one goes to x = 1.8.
            root.transform.localPosition = new Vector3(Sources.Count * 0.6f, 0, 0);
            // Colliders are removed so the hidden source never takes part in physics.
            foreach (var col in root.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(col);
            root.SetActive(true);
            root.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Sources[key] = root;
            return root;
        }

        public static GameObject PackSource(PackSpec p)
        {
            var key = "k:" + p.Id;
            if (Sources.TryGetValue(key, out var v) && v != null) return v;

            var root = Load(Kit.Prefix + "Pack_" + p.Id, p.Model);
            root.transform.SetParent(SourceRoot, false);
            // Packs step along -x starting at -1, so with three entries the next one goes to x =
            // -2.8, clear of the products.
            root.transform.localPosition = new Vector3(-1f - Sources.Count * 0.6f, 0, 0);
            foreach (var col in root.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(col);
            root.SetActive(true);
            root.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Sources[key] = root;
            return root;
        }

        /// <summary>
        /// A depth-first search that returns the first node named exactly `name` or `name` plus "_"
        /// and a suffix: "Lid" matches "Lid_2" but not "Lid2".
        /// </summary>
        public static Transform Find(Transform t, string name)
        {
            if (t == null || string.IsNullOrEmpty(name)) return null;
            if (t.name == name || t.name.StartsWith(name + "_")) return t;
            for (var i = 0; i < t.childCount; i++) { var f = Find(t.GetChild(i), name); if (f != null) return f; }
            return null;
        }

        /// <summary>
        /// Bounds in root's local space, built from the eight corners of each mesh's bounds; when
        /// no renderer contributes, the default Bounds (zero centre, zero size) comes back.
        /// </summary>
        public static Bounds LocalBounds(Transform root, bool includeInactive = true)
        {
            var any = false; Bounds b = new Bounds();
            foreach (var r in root.GetComponentsInChildren<Renderer>(includeInactive))
            {
                if (r == null || r.TryCast<ParticleSystemRenderer>() != null) continue; // particle renderers are skipped
                var mf = r.GetComponent<MeshFilter>();
                var sk = r.TryCast<SkinnedMeshRenderer>();
                Bounds src;
                if (mf != null && mf.sharedMesh != null) src = mf.sharedMesh.bounds;
                else if (sk != null && sk.sharedMesh != null) src = sk.sharedMesh.bounds;
                else continue;   // a mesh-less renderer contributes nothing
                // Maps points from the renderer's local space through world space into root's
                // local space.
                var m = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
                var c = src.center; var e = src.extents;
                for (var i = 0; i < 8; i++)
                {
                    // The bits of i pick min or max per axis: i = 5 (binary 101) gives (+x, -y,
                    // +z).
                    var p = m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                    // The first corner seeds a zero-size box, so the default origin is never drawn
                    // in.
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            return b;
        }
    }


    /// <summary>The lab's supplier, selling lab gear and delivering to the stash dead drop.</summary>
    public abstract class LabSupplierNpc : NPC
    {
        public override bool IsPhysical => true;
        public override bool IsSupplier => true;

        protected override void ConfigurePrefab(NPCPrefabBuilder b)
        {
            var def = LabHost.Def;
            var p = def.Supplier;
            b.WithIdentity(p.Id, p.First, p.Last)
                .WithAppearanceDefaults(av => LabNpcs.Dress(av, p))
                .WithSpawnPosition(LabNpcs.Spots(def.Region, 7)[0])
                .WithSupplierDefaults(s =>
                {
                    // Highest station price, or 0 when there are no stations.
                    var ceiling = 0f; foreach (var st in def.Stations) ceiling = Mathf.Max(ceiling, st.Price);
                    // Negative values clamp to 0; a missing or throwing delegate leaves 1.
                    var multiplier = 1f; try { multiplier = Mathf.Max(0f, Kit.PriceMultiplier?.Invoke() ?? 1f); } catch { }
                    // Rounds up to the next 500: a ceiling of 3000 at multiplier 1 gives 3600,
                    // which becomes 4000.
                    var priced = Mathf.Ceil(ceiling * multiplier * 1.2f / 500f) * 500f;
                    // The second limit is priced + 4000 but never below 8000: priced 4000 gives
                    // 8000, priced 6000 gives 10000.
                    s.WithOrderLimits(priced, Mathf.Max(8000f, priced + 4000f));
                    foreach (var id in LabNpcs.SupplierItems()) s.WithDeliveryItem(id);
                    var drop = LabHost.StashDrop;
                    // The stash drop is set only when one is named.
                    if (!string.IsNullOrEmpty(drop)) s.WithStashDeadDrop(drop);
                    s.WithRecommendationMessage($"My friend <NAME> sorts out everything for {def.KindName.ToLowerInvariant()}. I've passed your number on.");
                    s.WithUnlockHint("You can now order lab gear from <NAME>.");
                });
        }

        protected override void OnCreated()
        {
            base.OnCreated();
            // A failed appearance build is swallowed so registration still happens.
            try { Appearance.Build(); } catch { }
            // A single static slot, so the most recently created supplier is the one kept.
            LabNpcs.SupplierNpc = this;
        }
    }

    /// <summary>One of the operation's regular customers, walking a daily route between three
    /// spots. Each declares its roster index (OnCreated order isn't added order).</summary>
    public abstract class LabCustomerNpc : NPC
    {
        /// <summary>
        /// Picks both the roster entry and the spot set, and must lie within def.Customers or
        /// configuration throws.
        /// </summary>
        protected abstract int Index { get; }

        public override bool IsPhysical => true;
        public override bool IsCustomer => true;

        protected override void ConfigurePrefab(NPCPrefabBuilder b)
        {
            var def = LabHost.Def;
            var p = def.Customers[Index];
            var spots = LabNpcs.Spots(def.Region, Index);
            var others = new List<string>();
            // Every other customer's id, compared by reference, becomes a relationship connection.
            foreach (var c in def.Customers) if (c != p) others.Add(c.Id);

            b.WithIdentity(p.Id, p.First, p.Last)
                .WithAppearanceDefaults(av => LabNpcs.Dress(av, p))
                .WithSpawnPosition(spots[0])
                .WithRegion(def.Region)
                .EnsureCustomer()
                .WithCustomerDefaults(cd =>
                {
                    // Spending, order counts, day, time, standards, affinity and likes come from
                    // the roster entry; the other tuning values are the same for every customer.
                    cd.WithSpending(p.MinSpend, p.MaxSpend)
                        .WithOrdersPerWeek(p.MinOrders, p.MaxOrders)
                        .WithPreferredOrderDay(p.OrderDay)
                        .WithOrderTime(p.OrderTime)
                        .WithStandards(p.Standards)
                        .AllowDirectApproach(true)
                        .GuaranteeFirstSample(true)
                        .WithMutualRelationRequirement(2f, 3.5f)
                        .WithCallPoliceChance(0.08f)
                        .WithDependence(0.15f, 1.1f)
                        .WithAffinities(new[] { (def.Compat, p.Affinity) });
                    if (p.Likes != null && p.Likes.Length > 0) cd.WithPreferredProperties(p.Likes);
                })
                .WithRelationshipDefaults(r => r.WithDelta(1f).SetUnlocked(false)
                    .SetUnlockType(NPCRelationship.UnlockType.DirectApproach)
                    .WithConnectionsById(others))
                .WithSchedule(plan => plan.EnsureDealSignal()
                    .WalkTo(spots[0], 700)
                    .WalkTo(spots[1], 1130)
                    .WalkTo(spots[2], 1600)
                    .WalkTo(spots[0], 2030));
        }

        protected override void OnCreated()
        {
            base.OnCreated();
            try { Appearance.Build(); } catch { }
            try { Schedule.Enable(); } catch { }                        // BEFORE joining the orderable set
            // The list fills in creation order, which is why roster position comes from Index
            // rather than from here.
            LabNpcs.Customers.Add(this);
        }
    }
}
