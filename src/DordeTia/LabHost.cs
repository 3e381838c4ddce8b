/*
 * Wires one lab mod into the shared kit and drives it each frame. Init must run first: it stores
 * the lab definition, starts the host with load and unload callbacks, creates the settings,
 * registers every station and item in the catalog with its use and placement handlers, and applies
 * the patches. Update and OnGUI run every other lab part's per-frame work, throttling their
 * failures to occasional warnings. Sound, Done and the dev helpers are called from the rest of the
 * lab code and read the same definition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppFishNet.Object;

using MelonLoader;
using UnityEngine;
using ZenroLix;
namespace DordeTia
{
    // The glue for one lab mod: the kit handle, the shared settings, and the routing of the kit's calls.
    internal static class LabHost
    {
        /// <summary>
        /// Set once by Init; StashDrop, Holding, Update, Done and the dev helpers all read it, so
        /// none of them work before Init.
        /// </summary>
        public static LabDef Def;

        // Settings, shared by both mods; each mod registers its own category name.
        private static MelonPreferences_Entry<float> _price, _time;
        private static MelonPreferences_Entry<bool> _walk;
        private static MelonPreferences_Entry<string> _stash;
        /// <summary>
        /// When non-empty, this wins over both the setting and the definition's own drop.
        /// </summary>
        internal static string Rerouted;
        /// <summary>
        /// Before Init creates the entries, these fall back to a multiplier of 1 and walking on.
        /// </summary>
        public static float TimeMult { get { return _time != null ? _time.Value : 1f; } }
        public static bool WorkersWalk { get { return _walk != null ? _walk.Value : true; } }
        // Where this copy's supplier's stash is: the rerouted one, the setting, or this copy's own drop.
        public static string StashDrop { get {
            if (!string.IsNullOrEmpty(Rerouted)) return Rerouted;
            // A null value counts as blank, and trimming means a setting of only spaces is blank
            // too.
            string n = ((_stash != null ? _stash.Value : "") ?? "").Trim();
            if (n.Length > 0)
            {
                // The setting is a dead drop name, turned into its guid; an unknown name logs a
                // warning and falls through to the definition's drop.
                string g = DeadDrops.Guid(n);
                if (g != null) return g;
                if (Kit.Log != null) Kit.Log.Warning(Def.Title + ": there's no dead drop called '" + n
                        + "' (try one of: " + DeadDrops.Names + "). Using the usual one.");
            }
            return Def.StashDrop;
        } }

        public static void Init(MelonMod mod, LabDef def, Harmony harmony)
        {
            Def = def;
            // Loaded and Unloaded are handed over here as the host's callbacks for entering and
            // leaving a game.
            Host.Init(mod, def.Folder, def.Title, def.Prefix, null, Loaded, Unloaded);
            StashRoute.Hook(harmony);
            // An existing category of the same name is reused rather than created again.
            var cat = MelonPreferences.GetCategory(def.Folder) ?? MelonPreferences.CreateCategory(def.Folder, def.Title);
            _price = cat.CreateEntry("PriceMultiplier", 1.0f, "Price multiplier",
                "Multiplies the supplier's prices for the lab gear and supplies (1 = normal, 0 = free). Applies after a game restart.");
            _time = cat.CreateEntry("TimeMultiplier", 1.0f, "Time multiplier",
                "Multiplies how long each batch takes in game time (1 = normal, 0.5 = twice as fast).");
            _walk = cat.CreateEntry("WorkersWalk", true, "Workers walk over",
                "Workers walk to a station before loading or unloading it (off: they do it from wherever they are).");
            _stash = cat.CreateEntry("SupplierStash", "", "Supplier stash",
                "Which dead drop the supplier's stash is at, if you want a different one (for example if another mod's supplier uses the same spot). "
                + "Blank = " + DeadDrops.NameOf(def.StashDrop) + ". One of: " + DeadDrops.Names + ". Applies after a game restart.");
            // The kit asks for the price through this delegate, so it reads the entry's current
            // value and gets 1 if the entry was never made.
            Kit.PriceMultiplier = delegate { return _price != null ? _price.Value : 1.0f; };
            Kit.Stores = Array.Empty<string>();

            // Every station and item, in the kit's build menu.
            ElleFen.FortifyApi.SetNotifyIcon(def.Stations.Length > 0 ? def.Stations[0].Id : null);
            foreach (var s in def.Stations)
            {
                // Each BuildModel delegate captures its own station spec, so every catalog entry
                // builds its own model.
                var spec = s;
                Catalog.Add(new ItemSpec { Id = s.Id, Name = s.Name, Kind = PlaceKind.Ground, Price = s.Price,
                    RotateStep = 90f, StackLimit = 2, NotSold = true, IconColor = def.Accent,
                    BuildModel = delegate { return LabModels.Station(spec); }, FitLift = 0.15f, Description = s.Description });
                // Using a placed station goes to LabStations.TryUse.
                Kit.Use[s.Id] = LabStations.TryUse;
            }
            foreach (var it in def.Items)
            {
                var item = it;
                // Items with a tilt or several copies get an icon of their own: the copies side by side, each tilted.
                bool pile = it.IconTilt.HasValue || it.IconCopies > 1;
                Catalog.Add(new ItemSpec { Id = it.Id, Name = it.Name, Kind = PlaceKind.Ground, Price = it.Price,
                    RotateStep = 0f, StackLimit = it.Stack, NotSold = true, IconColor = it.Color,
                    BuildModel = delegate { return LabModels.Item(item); }, Description = it.Description,
                    IconModel = pile ? (Func<GameObject>)delegate {
                        var root = new GameObject(Kit.Prefix + "Icon_" + item.Id);
                        // At least one copy is built, so an IconCopies of 0 still yields an icon.
                        int n = Math.Max(1, item.IconCopies);
                        for (int i = 0; i < n; i++)
                        {
                            var c = LabModels.Item(item); c.transform.SetParent(root.transform, false);
                            // Copies are centred on the root, 0.028 apart: with n = 3 the x
                            // offsets are -0.028, 0 and 0.028, and odd copies sit 0.02 further
                            // back so they don't line up flat.
                            c.transform.localPosition = new Vector3((i - (n - 1) * 0.5f) * 0.028f, 0f, i % 2 == 0 ? 0f : 0.02f);
                            c.transform.localRotation = Quaternion.Euler(item.IconTilt ?? Vector3.zero);
                        }
                        return root;
                    } : null });
                // Holding an item never places it; Holding decides what happens instead.
                Kit.CustomPlace[it.Id] = Holding;
            }
            Kit.Created += LabStations.OnCreated;
            Kit.Removed += LabStations.OnRemoved;
            Kit.CanPickUp = delegate(Placement.Placed p) { return LabStations.CanPickUp(p); };
            Kit.Busy = delegate { return LabScreen.Open; };

            LabProducts.Init();
            LabProducts.Patch(harmony);
            LabPack.Patch(harmony);
            LabOrderList.Patch(harmony);
            AnyListed.Init(def.Title);
            SenderFix.Init(def.Title);
            Host.Ok = true;
        }

        private static void Loaded() { LabPmPictures.Loaded(); AnyListed.Loaded(); }
        private static void Unloaded()
        {
            if (LabScreen.Open) LabScreen.Close();
            LabStations.Reset(); LabWorkers.Reset(); LabNpcs.Reset(); LabProducts.Reset();
        }

        /// <summary>
        /// Always returns true and never places the item: aimed at a lab station it uses that
        /// station, otherwise it only sets a hint.
        /// </summary>
        private static bool Holding(ItemSpec s, Camera cam, Player pl, out string hint)
        {
            hint = null;
            // Aimed at a station while holding an item, the station is used.
            RaycastHit aimHit;
            if (Placement.Aim(cam, Placement.Reach, pl, out aimHit))
            {
                var hit = Placement.FindPlaced(aimHit.collider);
                // Only placed objects whose spec id is one of this lab's stations are used;
                // anything else falls through to the hint.
                if (hit != null && Def.Station(hit.Spec.Id) != null && LabStations.TryUse(hit, aimHit, out hint)) return true;
            }
            string where = null;
            // The break leaves only the inputs loop, so later matches overwrite where and the last
            // station in definition order that takes this item is the one named.
            foreach (var st in Def.Stations) foreach (var r in st.Recipes) foreach (var inp in r.Inputs)
                    if (inp.Item == s.Id)
                    {
                        where = st.Name;
                        break;
                    }
            hint = where != null
                ? s.Name + ": load it at a " + where + " (look at it and press " + ElleFen.FortifyApi.UseKey + ").": s.Name;
            return true;
        }

        public static void Update()
        {
            // Runs ahead of the host check, so it is tried every frame even when the host skips
            // the rest.
            try { LabPack.TryMake(); } catch { }
            // When the host reports it shouldn't run this frame, none of the lab parts update.
            if (!Host.Update()) return;
            try { ZenroLix.Ui.Capture(); } catch { }
            try
            {
                LabPack.Update();
                LabProducts.Update();
                LabPmPictures.Update();
                LabStations.Update();
                LabWorkers.Update();
                LabScreen.Update();
                LabNpcs.Update();
                AnyListed.Update();
                // Ctrl with the dev key places the test stations and supplies, or, once there are stations, opens them in turn.
                bool ctrl = ElleFen.FortifyApi.KeyHeld(KeyCode.LeftControl) || ElleFen.FortifyApi.KeyHeld(KeyCode.RightControl)
                    || ElleFen.FortifyApi.KeyDown(KeyCode.LeftControl) || ElleFen.FortifyApi.KeyDown(KeyCode.RightControl);
                // Ctrl only stamps a time; the dev key then counts if pressed within 0.3 seconds
                // of Ctrl being seen, so the two needn't land on the same frame.
                if (ctrl) _ctrlAt = Time.unscaledTime;
                if (ElleFen.FortifyApi.DevKeys && Time.unscaledTime - _ctrlAt < 0.3f && ElleFen.FortifyApi.KeyDown(Def.DevKey))
                {
                    // The first press, with no stations yet, places the test stations and hands
                    // out supplies; later presses cycle through the station screens.
                    if (LabStations.All.Count == 0) { DevPlace(); DevGive(); }
                    else DevOpen();
                }
                LabNpcs.DevDump();
                StashRoute.DevTestOnce();
            }
            catch (Exception e)
            {
                // Errors from any lab part land here; one warning per 30 seconds at most, and the
                // -100 start lets the first one log at once.
                if (Time.unscaledTime - _warnedAt > 30.0f) { _warnedAt = Time.unscaledTime; if (Kit.Log != null) Kit.Log.Warning(Def.Title + ": " + e.Message); }
            }
        }

        public static void OnGUI()
        {
            // Nothing is drawn until Init has finished and while not in a game.
            if (!Host.Ok || !ElleFen.FortifyApi.InGame) return;
            // An open station screen is drawn alone, without the hint; if drawing it fails, one
            // warning is logged ever and the hint is drawn instead.
            try { if (LabScreen.Open) { LabScreen.Draw(); return; } }
            catch (Exception e) { if (!_guiWarned) { _guiWarned = true; if (Kit.Log != null) Kit.Log.Warning(Def.Title + ": the station screen (" + e + ")."); } }
            Host.DrawHint();
        }

        private static bool _guiWarned;
        /// <summary>
        /// _ctrlAt starts 10 seconds in the past so the dev key isn't armed at start-up; _warnedAt
        /// starts early enough for the first error to log.
        /// </summary>
        private static float _warnedAt = -100f, _ctrlAt = -10f;

        // The machines make a sound, so you hear a batch go in and one come out.
        private static AudioClip _start;
        private static AudioClip _done;

        // Two short chimes, made once each.
        public static void Sound(Placement.Placed p, bool start)
        {
            try
            {
                if (p?.Go == null) return;
                // Each clip is built on first use and kept in its field, so later calls reuse it.
                var clip = start ? (_start ?? (_start = Tone("lab_start", new[] { 523f, 659f }, 0.16f)))
                                 : (_done ?? (_done = Tone("lab_done", new[] { 784f, 659f, 988f }, 0.14f)));
                // Played one unit above the station at volume 0.225.
                AudioSource.PlayClipAtPoint(clip, p.Go.transform.position + Vector3.up, 0.45f * 0.5f);
            }
            catch { }
        }

        // A batch came out ready: the mod's name, so you know which one it is, with how many are ready.
        public static void Done(LabStations.Station st)
        {
            // The sound plays for every finished batch; only the notification below depends on who
            // is working the station.
            Sound(st.P, false);
            // One the worker left behind is the worker's to take out, so you're not pestered for it.
            if (st.Current != null && (st.Job == null || string.IsNullOrEmpty(st.Job.Worker)))
                ElleFen.FortifyApi.Notify(Def.Title, "The " + st.Spec.Name + " is done: " + st.ReadyCount + " ready to take.");
        }

        private static AudioClip Tone(string name, float[] notes, float each)
        {
            // Mono at 44100 samples a second: each note starts per samples after the last, so 0.16
            // seconds gives 7056 samples.
            int per = (int)(44100 * each);
            // 8820 extra samples, 0.2 seconds, leave room for the last note's tail.
            int n = per * notes.Length + 8820;
            float[] d = new float[n];
            // Every note rings for per + 8820 samples, overlapping the next note's start; += mixes
            // them, and the bound on t * per + i keeps the last note inside the array.
            for (int t = 0; t < notes.Length; t++)
                for (int i = 0; i < per + 8820 && t * per + i < n; i++)
                {
                    // The envelope rises linearly over the first 10 ms, then decays as e^(-9x),
                    // about a third of the level after the first note's 0.16 s at that rate.
                    float x = i / 44100f, env = Mathf.Clamp01(x / 0.010f) * Mathf.Exp(-x * 9f);
                    // The fundamental at 0.6 plus its double frequency at 0.15 (12.566371 is 4π),
                    // scaled by the envelope and halved.
                    d[t * per + i] += (Mathf.Sin(6.2831855f * notes[t] * x) * 0.6f + Mathf.Sin(12.566371f * notes[t] * x) * 0.15f) * env * 0.5f;
                }
            // One channel at 44100 Hz, fully in memory rather than streamed.
            var clip = AudioClip.Create(Kit.Prefix + name, n, 1, 44100, false);
            // The managed samples are copied into an Il2Cpp array, which is what SetData takes
            // here.
            clip.SetData(new Il2CppStructArray<float>(d), 0);
            // Marked so an unused-asset sweep doesn't unload it while the static field still holds
            // it.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }

        // Gives a little of everything, so you can make a whole batch of anything straight away.
        public static void DevGive()
        {
            try
            {
                foreach (var s in Def.Stations)
                    if (s.Recipes.Length > 0) foreach (var r in s.Recipes)
                    {
                        // Only each station's first recipe, plus any recipe with a typed input,
                        // gets supplies; other recipes are skipped.
                        if (r != s.Recipes[0] && !Array.Exists(r.Inputs, delegate(InputSpec x) { return x.Type.HasValue; })) continue;
                        foreach (var inp in r.Inputs)
                        {
                            // Twice each input's quantity, enough for two batches.
                            int q = inp.Qty * 2;
                            // Items are given by their own id; product inputs by the product's id
                            // from the definition; any-of-type inputs by an id of that type, or
                            // "ogkush" when none is found.
                            if (inp.Item != null) LabInv.Give(inp.Item, -1, q);
                            else if (inp.Product != null) LabInv.Give(Def.Product(inp.Product) != null ? Def.Product(inp.Product).Id : null, 3, q);
                            else if (inp.AnyOfType) LabInv.Give(LabInv.AnyOfTypeId(inp.Type ?? Def.InputType) ?? "ogkush", 3, q);
                        }
                    }
                var bag = Il2CppScheduleOne.Registry.GetItem<PackagingDefinition>("baggie");
                // The mod's own drug: the last of its products.
                var prod = Def.Products.Length > 0 ? Il2CppScheduleOne.Registry.GetItem<ProductDefinition>(Def.Products[Def.Products.Length - 1].Id) : null;
                if (prod != null)
                {
                    // The product is given in the lab's own packaging when there is one and also
                    // in baggies.
                    if (LabPack.Def != null) LabInv.GiveProduct(prod, 3, 2, LabPack.Def);
                    if (bag != null) LabInv.GiveProduct(prod, 3, 3, bag);
                }
                if (Kit.Log != null) Kit.Log.Msg("Dev: " + Def.Title + " supplies.");
            }
            catch (Exception e) { if (Kit.Log != null) Kit.Log.Warning("Dev give: " + e.Message); }
        }

        // Everything, including the lab gear (up to five of each, within its own stack).
        public static void DevGiveAll()
        {
            // Each item comes five at a time or its stack limit, whichever is smaller.
            foreach (var it in Def.Items) LabInv.Give(it.Id, -1, Math.Min(it.Stack, 5));
            if (LabPack.Def != null) LabInv.GiveItem(LabPack.Def, 5);
        }

        // Places one of each station, a little in front, so they can all be tried at once.
        public static void DevPlace()
        {
            try
            {
                var pl = Player.Local; var cam = Camera.main;
                if (pl == null || cam == null) return;
                // Forward is flattened onto the ground; looking nearly straight up or down leaves
                // almost nothing, so world forward is used instead.
                Vector3 f = cam.transform.forward; f.y = 0f;
                if (f.sqrMagnitude < 0.01f) f = Vector3.forward; f.Normalize();
                Vector3 side = Vector3.Cross(Vector3.up, f);
                int n = Def.Stations.Length;
                for (int i = 0; i < n; i++)
                {
                    var spec = Catalog.Get(Def.Stations[i].Id);
                    // Stations stand in a row 1.9 apart across the view, 2.4 ahead plus 2.3 per
                    // DevRow: with three stations the side offsets are -1.9, 0 and 1.9.
                    Vector3 p = pl.transform.position + f * (2.4f + Def.DevRow * 2.3f) + side * ((i - (n - 1) * 0.5f) * 1.9f);
                    RaycastHit h;
                    // Each spot is dropped onto whatever lies below, casting from 2 above over 6
                    // and ignoring triggers; with no hit it stays at the player's height.
                    if (Physics.Raycast(p + Vector3.up * 2f, Vector3.down, out h, 6f, ~0, QueryTriggerInteraction.Ignore)) p = h.point;
                    Placement.PlaceFree(spec, p, Quaternion.LookRotation(f, Vector3.up));
                }
                if (Kit.Log != null) Kit.Log.Msg("Dev: " + n + " " + Def.Title + " stations placed.");
            }
            catch (Exception e) { if (Kit.Log != null) Kit.Log.Warning("Dev place: " + e.Message); }
        }

        private static int _devOpen;
        // Opens this mod's stations in turn, so their screens can be seen without reaching each one.
        public static void DevOpen()
        {
            // Only stations that still have a live game object are shown.
            var all = LabStations.All.FindAll(delegate(LabStations.Station st) { return st.P?.Go != null; });
            if (all.Count == 0) return;
            // The counter grows each press and wraps by the current count, so the order shifts if
            // stations are added or removed.
            LabScreen.Show(all[_devOpen++ % all.Count]);
        }
    }
}
