using System.Linq;
using ElleFen;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
using ZenroLix;
using S1PM = Il2CppScheduleOne.Product.ProductManager;
using S1PRODUCT = Il2CppScheduleOne.Product.ProductDefinition;

namespace DordeTia;

internal static class LabProducts
{
    public static S1API.Products.ProductKind Kind;

    private static bool _built, _profilesDone, _metaDone;
    private static int _metaTries;
    private static float _nextMeta;
    private static float _tidyAt = -1f;

    private static bool _tidied;

    public static void Init()
    {
        var d = LabHost.Def;
        // Ids take the form Ns + ":products/" + Key. For example, Ns "lab" and Key "x" give
        // "lab:products/x".
        foreach (var p in d.Products) p.Id = d.Ns + ":products/" + p.Key;
        Kind = new S1API.Products.ProductKindBuilder(d.Ns + ":" + d.Short)
            .WithCompatibilityDrugType(d.Compat).Build();
        S1API.Lifecycle.GameLifecycle.OnPreLoad += BuildAll;
    }

    // The game product the patterns and packagings are borrowed from: a product of the drug type the spec names,
    // else the spec's named one, else a base product of the compat type, else OG Kush.
    private static S1API.Products.ProductDefinition Template()
    {
        var d = LabHost.Def;
        // "type:" is five characters, so "type:Meth" parses "Meth" as a DrugType, ignoring case.
        if (!string.IsNullOrEmpty(d.Template) && d.Template.StartsWith("type:")
            && System.Enum.TryParse<S1API.Products.DrugType>(d.Template.Substring(5), true, out var wantType))
        {
            var same = LabInv.AnyOfTypeId(wantType);
            if (same != null && S1API.Items.ItemManager.GetDefinition(same) is S1API.Products.ProductDefinition byType)
            { Kit.Log?.Msg(d.Title + ": products borrow from '" + same + "'."); return byType; }
        }
        if (!string.IsNullOrEmpty(d.Template) &&
            S1API.Items.ItemManager.GetDefinition(d.Template) is S1API.Products.ProductDefinition named) return named;
        // last resort: any base product of this compat type that exists this session
        try
        {
            var all = Il2CppScheduleOne.Registry.Instance.GetAllItems();
            for (int i = 0; all != null && i < all.Count; i++)
            {
                var g = all[i]?.TryCast<S1PRODUCT>();
                // Ids with a colon are namespaced add-on products, so only base game products are
                // taken.
                if (g == null || g.ID.Contains(":")) continue;
                if ((int)g.DrugType != (int)d.Compat) continue;
                if (S1API.Items.ItemManager.GetDefinition(g.ID) is S1API.Products.ProductDefinition baseProduct)
                { Kit.Log?.Msg(d.Title + ": products borrow from '" + g.ID + "'."); return baseProduct; }
            }
        }
        catch { }
        return S1API.Items.ItemManager.GetDefinition("ogkush") as S1API.Products.ProductDefinition;
    }

    private static void BuildAll()
    {
        // Only a completed build sets _built, so a run that found no template returns early and
        // the next pre-load tries again.
        if (_built) return;
        var d = LabHost.Def;
        try
        {
            var tpl = Template();
            if (tpl == null)
            {
                Kit.Log?.Error(d.Title + ": no game product to borrow from, so the products aren't there this time.");
                return;
            }
            var packs = new System.Collections.Generic.List<S1API.Products.PackagingDefinition>();
            var baggie = S1API.Products.ProductPopulator.GetPackaging("baggie");
            var jar = S1API.Products.ProductPopulator.GetPackaging("jar");
            if (baggie != null) packs.Add(baggie);
            if (jar != null) packs.Add(jar);
            // put the pack into the game's registry by hand if it isn't there yet, then resolve it through the
            // item manager.
            try
            {
                // The pack must be in the game's registry before the item manager lookup below can
                // resolve it.
                if (LabPack.Def != null && !Il2CppScheduleOne.Registry.ItemExists(LabPack.Def.ID))
                    Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Registry>.Instance.AddToRegistry(LabPack.Def);
            }
            catch { }
            // The pack goes in after baggie and jar, so those two always come first in the
            // packaging list.
            if (LabPack.Def != null && S1API.Items.ItemManager.GetDefinition(LabPack.Def.ID) is S1API.Products.PackagingDefinition labPack) packs.Add(labPack);
            else if (d.Pack != null) Kit.Log?.Warning(d.Title + ": the " + d.Pack.Name + " isn't ready, so products only go in baggies and jars this time.");

            foreach (var p in d.Products)
            {
                try
                {
                    // _profilesDone only flips after the whole loop, so a retry skips re-registering
                    // even products whose profile failed.
                    if (!_profilesDone) Profiles(p);   // once only: "Profile already registered" after a retry
                    p.Def = S1API.Products.CustomProductItemCreator.CreateBuilder(p.Id, Kind)
                        .WithName(p.Name)
                        .WithDescription(p.Description ?? "")
                        .WithProductPrice(p.Price)
                        .WithProperties(p.Properties)
                        .WithLegalStatus(S1API.Items.LegalStatus.ControlledSubstance)
                        .WithBaseAddictiveness(p.Addictiveness)
                        .WithDefaultQuality(S1API.Products.Quality.Standard)
                        .WithValidPackaging(packs.ToArray())
                        .WithRepresentationsFrom(tpl)   // borrow passive icon + base visual from the template
                        .Build();
                }
                catch (System.Exception e) { Kit.Log?.Error($"{d.Title}: {p.Name} couldn't be made ({e.Message})."); }
            }
            // A product that threw above stays without a Def, but the build still counts as done
            // and is not retried.
            _profilesDone = true;
            _built = true;
            Kit.Log?.Msg($"{d.Title}: {d.Products.Length} products ready.");
        }
        catch (System.Exception e) { Kit.Log?.Error(d.Title + ": the products couldn't be made (" + e.Message + ")."); }
    }

    // The display recipe: our visual placed, posed and scaled to the spec. Loose (the product on a shelf),
    // baggie with several, jar with several.
    private static S1API.Products.ProductPresentationTransform Pose(Vector3 pos, Vector3 euler, float scale)
        => new(pos, euler, Vector3.one * scale);

    private static void Profiles(ProductSpec p)
    {
        var d = LabHost.Def;
        System.Func<GameObject> src = () => LabModels.ProductSource(p);
        var a = new S1API.Products.ProductPresentationProfileBuilder()
            .WithLooseVisual(src, Pose(Vector3.zero, p.Euler, p.Scale))
            .WithFunctionalProductConvexMeshColliders()      // dropping it on a shelf needs an honest little mesh collider
            .WithGeneratedIconFromLooseVisual(512, true, 0.82f)   // shop, product manager and stash icon, rendered from the pose above
            .WithGeneratedIconTransform(Pose(Vector3.zero, p.IconEuler, p.Scale))
            .Build();
        S1API.Products.ProductPresentationProfileRegistry.RegisterForProduct(d.Ns, p.Id, a);

        var baggieProfile = new S1API.Products.ProductPackagingContentProfileBuilder().WithContent(src);
        // With no offsets given, a baggie holds one copy at the origin.
        foreach (var off in p.Baggie ?? new[] { Vector3.zero })
            baggieProfile.AddPlacement(Pose(off, p.BagEuler ?? p.Euler, p.Scale * p.BagScale));
        S1API.Products.ProductPackagingContentProfileRegistry.Register(d.Ns, p.Id, "baggie", baggieProfile.Build());

        var jarProfile = new S1API.Products.ProductPackagingContentProfileBuilder().WithContent(src);
        // The jar default sits 0.02 up. Jar contents use BagScale too; there is no jar scale.
        foreach (var off in p.Jar ?? new[] { new Vector3(0f, 0.02f, 0f) })
            jarProfile.AddPlacement(Pose(off, p.JarEuler ?? p.Euler, p.Scale * p.BagScale));
        S1API.Products.ProductPackagingContentProfileRegistry.Register(d.Ns, p.Id, "jar", jarProfile.Build());
    }

    // The game's own definition for one of our products, resolved through the game's registry.
    public static S1PRODUCT Native(ProductSpec p)
    {
        // A missing id and any registry exception both give null.
        try { return p != null && p.Id != null ? Il2CppScheduleOne.Registry.GetItem<S1PRODUCT>(p.Id) : null; }
        catch { return null; }
    }

    // Once made, a product is discovered (once): base products stay unlisted since you cook with them, the rest
    // are listed for sale in the Product Manager.
    public static void Made(ProductSpec p)
    {
        if (p?.Def == null) return;
        try
        {
            foreach (var pd in S1API.Products.ProductManager.DiscoveredProducts)
                if (pd != null && string.Equals(pd.ID, p.Id, System.StringComparison.OrdinalIgnoreCase)) return;
            // Base products are discovered unlisted; the rest are discovered and listed.
            p.Def.Discover(!p.Base);
            FortifyApi.Notify(LabHost.Def.Title, p.Base
                ? "New product: " + p.Name + ". It isn't listed for sale (you cook with it); list it in your Product Manager if you want to sell it."
                : "New product: " + p.Name + ". It's listed for sale in your Product Manager.");
        }
        catch (System.Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: finding {p.Name} ({e.Message})."); }
    }

    // Lets the once-per-save unlist run again.
    public static void Reset() { _tidyAt = -1f; _tidied = false; }

    // Takes products an earlier version listed for sale off the list, once per save. It waits a few seconds after
    // the save data is ready.
    private static void Tidy()
    {
        if (_tidied || !FortifyApi.DataReady) return;
        // The first call after data is ready only arms the timer, so the work runs 8 s later.
        if (_tidyAt < 0f) { _tidyAt = Time.unscaledTime + 8f; return; }
        if (Time.unscaledTime < _tidyAt) return;
        // This is set before the host check, so clients also stop checking this save.
        _tidied = true;
        // host does the change (SetProductListed is a change to the Product Manager that replicates)
        if (!FortifyApi.IsHost) return;
        var d = LabHost.Def;
        try
        {
            var listed = S1PM.ListedProducts;
            var pm = NetworkSingleton<S1PM>.Instance;
            foreach (var p in d.Products)
            {
                if (!p.UnlistOnce) continue;
                var key = "Unlisted:" + p.Key;
                if (FortifyApi.GetData(key) == "1") continue;
                // The key is written before the listed check, and also when the manager is null
                // below, so each product is looked at once per save.
                FortifyApi.SetData(key, "1");      // even if it wasn't listed: don't look again every load
                var def = Native(p);
                bool was = false;
                for (int i = 0; def != null && listed != null && i < listed.Count; i++)
                    if (listed[i] != null && listed[i].ID == def.ID) { was = true; break; }
                if (!was || pm == null) continue;
                pm.SetProductListed(p.Id, false);
                FortifyApi.Notify(d.Title, p.Name + " aren't listed for sale any more, so customers stop asking for them. List them in your Product Manager if you want to sell them.");
                Kit.Log?.Msg(d.Title + ": " + p.Name + " were listed for sale by an earlier version; taken off the list (once per save).");
            }
        }
        catch (System.Exception e) { Kit.Log?.Warning(d.Title + ": tidying the product list (" + e.Message + ")."); }
    }

    public static void Update()
    {
        Tidy();
        // At most 7 attempts (tries 0 to 6), spaced at least 4 s apart.
        if (_metaDone || Kind == null || _metaTries > 6 || Time.unscaledTime < _nextMeta) return;
        _nextMeta = Time.unscaledTime + 4f;
        _metaTries++;
        var d = LabHost.Def;
        // A non-base product is preferred for the section icon; failing that the first product;
        // with none, give up.
        var first = d.Products.FirstOrDefault(x => !x.Base) ?? (d.Products.Length > 0 ? d.Products[0] : null);
        if (first == null) { _metaDone = true; return; }
        GameObject rig = null;
        try
        {
            rig = new GameObject(Kit.Prefix + "KindIconTemp");
            // This is placed far from the scene so nothing else lands in the icon render.
            rig.transform.position = new Vector3(0f, -540f, 0f);     // off in the middle of nowhere
            var v = Object.Instantiate(LabModels.ProductSource(first), rig.transform);
            v.transform.localPosition = Vector3.zero;
            v.transform.localRotation = Quaternion.Euler(first.IconEuler);
            var icon = S1API.Rendering.IconFactory.GenerateIconSprite(rig.transform, 256, renderSprayCrack: false,
                allowLightLimiting: true, lightCompensation: 0.8f);
            // Returning here still runs the finally that destroys the rig. _metaDone stays false,
            // so Update tries again.
            if (icon == null) return;                                // try again next time
            icon.name = Kit.Prefix + "KindIcon";
            // The rig is destroyed, so these flags keep the sprite and texture from being unloaded
            // as unused assets.
            icon.hideFlags = HideFlags.DontUnloadUnusedAsset;
            if (icon.texture != null) icon.texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            new S1API.Products.ProductKindMetadataBuilder(Kind)
                .WithDisplayName(d.KindName)
                .WithColor(d.Accent)
                .WithIcon(icon)
                .WithSortOrder(60)
                .WithProductManagerVisibility(true)
                .Build();
            _metaDone = true;
            Kit.Log?.Msg(d.Title + ": '" + d.KindName + "' section added to the Product Manager.");
        }
        catch (System.Exception e)
        {
            Kit.Log?.Warning(d.Title + ": Product Manager section (" + e.Message + ").");
            // After the third attempt, exceptions stop the retries. A null icon keeps retrying
            // until the try limit.
            if (_metaTries > 2) _metaDone = true;
        }
        finally { if (rig != null) Object.Destroy(rig); }
    }

    // --- who orders, and repeat offers ---
    // Patched by hand in Patch.

    public static void Patch(Harmony h)
    {
        try
        {
            // Each patch has its own try, so a renamed game method only loses that one feature.
            h.Patch(AccessTools.Method(typeof(Il2CppScheduleOne.Economy.Customer), "GetOrderableProducts"),
                postfix: new HarmonyMethod(typeof(LabProducts), nameof(OrderablePostfix)));
        }
        catch (System.Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": customer orders (" + e.Message + ")."); }
        try
        {
            h.Patch(AccessTools.Method(typeof(Il2CppScheduleOne.Economy.Customer), "GetOrderableProductsWithQuantities"),
                postfix: new HarmonyMethod(typeof(LabProducts), nameof(OrderableQtyPostfix)));
        }
        catch (System.Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": customer orders (" + e.Message + ")."); }
        try
        {
            h.Patch(AccessTools.Method(typeof(Il2CppScheduleOne.Economy.Customer), "OfferContract"),
                prefix: new HarmonyMethod(typeof(LabProducts), nameof(OfferPrefix)));
        }
        catch (System.Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": deal texts (" + e.Message + ")."); }
    }

    private static readonly System.Collections.Generic.Dictionary<string, float> LastOffer =
        new System.Collections.Generic.Dictionary<string, float>();
    /// <summary>
    /// Starting at -1000 means the first held-back offer is always logged.
    /// </summary>
    private static float _repeatLoggedAt = -1000f; // log rate-limit for the "come back too soon" line

    // When one of our customers can order anything of ours, only our products stay on the list.
    private static void OrderablePostfix(Il2CppScheduleOne.Economy.Customer __instance,
        Il2CppSystem.Collections.Generic.List<S1PRODUCT> __result)
    {
        try
        {
            if (__result == null || __result.Count == 0) return;
            if (!OurCustomer(__instance)) return;
            bool any = false;
            for (int i = 0; i < __result.Count; i++)
                if (LabHost.Def.IsOurs(__result[i]?.ID)) { any = true; break; }
            // If the list has nothing of ours, it is left untouched so the customer can still
            // order game products.
            if (!any) return;
            // Walking backwards keeps RemoveAt from shifting indices that are still to be checked.
            for (int i = __result.Count - 1; i >= 0; i--)
                if (!LabHost.Def.IsOurs(__result[i]?.ID)) __result.RemoveAt(i);
        }
        catch { }
    }

    private static void OrderableQtyPostfix(Il2CppScheduleOne.Economy.Customer __instance,
        Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<S1PRODUCT, int>> __result)
    {
        try
        {
            if (__result == null || __result.Count == 0) return;
            if (!OurCustomer(__instance)) return;
            bool any = false;
            for (int i = 0; i < __result.Count; i++)
                if (LabHost.Def.IsOurs(__result[i]?.Item1?.ID)) { any = true; break; }
            if (!any) return;
            // Same rule as OrderablePostfix, applied to product/quantity pairs.
            for (int i = __result.Count - 1; i >= 0; i--)
                if (!LabHost.Def.IsOurs(__result[i]?.Item1?.ID)) __result.RemoveAt(i);
        }
        catch { }
    }

    // Holds back a repeat offer of our products from the same customer within ten minutes of the last one.
    private static bool OfferPrefix(Il2CppScheduleOne.Economy.Customer __instance, Il2CppScheduleOne.Quests.ContractInfo info)
    {
        try
        {
            var lines = info?.Products?.entries;
            if (__instance == null || lines == null) return true;
            // An existing offer passes through to the game without recording a time for this
            // customer.
            if (__instance.OfferedContractInfo != null) return true; // already offered one; nothing of ours to say
            bool ours = false;
            for (int i = 0; i < lines.Count; i++)
                if (LabHost.Def.IsOurs(lines[i]?.ProductID)) { ours = true; break; }
            if (!ours) return true;
            string npc = "";
            try { npc = __instance.NPC != null ? __instance.NPC.FullName : ""; } catch { }
            // Without a readable name, the Unity instance id keys the entry, and it won't carry
            // over to a new instance.
            string key = string.IsNullOrEmpty(npc) ? __instance.GetInstanceID().ToString() : npc;
            float now = Time.unscaledTime;
            // The window is 600 s of unscaled time from the last allowed offer. For example, an
            // offer at 100 s holds back asks until 700 s, so one at 500 s is blocked.
            if (LastOffer.TryGetValue(key, out var at) && now - at < 600f)
            {
                // Logging is limited to one line per 120 s across all customers, not per customer.
                if (now - _repeatLoggedAt > 120f)
                {
                    _repeatLoggedAt = now;
                    string asked = ""; try { asked = info.Products.GetCommaSeperatedString(); } catch { }
                    Kit.Log?.Warning($"{LabHost.Def.Title}: {npc} asked for another deal ({asked}) {now - at:0} s after the last one; held back (one ask every 10 minutes).");
                }
                // Returning false skips the game's OfferContract entirely.
                return false;
            }
            // The time is recorded only for offers let through, so blocked asks don't extend the
            // window.
            LastOffer[key] = now;
        }
        catch { } // fail open to the game's own behaviour if the read misses
        return true;
    }

    // Our customers are the ones with our prefix in their id.
    private static bool OurCustomer(Il2CppScheduleOne.Economy.Customer c)
    {
        try
        {
            var id = c?.NPC?.ID;
            // Customers match when their NPC id starts with the prefix, ignoring case. A null NPC
            // or id is not ours.
            return id != null && id.StartsWith(LabHost.Def.Prefix, System.StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
