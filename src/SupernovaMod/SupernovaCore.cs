/*
 * Three helpers drive the lab's visual effects and one-time texts, each doing its work from an
 * Update call and throttling itself with its own timestamp. Glow registers emissive materials it
 * finds in cached models, product sources and item models. It then rewrites their emission colour
 * on each call as a sine wave around the colour captured at registration, and hangs a point light
 * in the reactor and the well when they are placed. Moments compares each station's ready count
 * with the previous half-second sample to fire a Starstruck.Burst near the camera, and texts the
 * player from the supplier when a product is first discovered. Clients sends each customer's hello
 * once their relationship is unlocked, with saved flags keeping every text to one send.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ElleFen;

namespace SupernovaMod
{
    /// <summary>
    /// Makes the lab's glowing materials pulse, and puts a point light in the
    /// reactor and the well when they are placed.
    /// </summary>
    internal static class Glow
    {
        /// <summary>
        /// One registered material with its captured base emission colour and its own randomised
        /// speed and phase, so the pulses drift out of step with each other.
        /// </summary>
        private sealed class Pulse
        {
            public Material M; public Color Base;
            public float Speed, Phase, Depth;
        }

        /// <summary>
        /// The list only grows; entries whose material has been destroyed stay in it and are
        /// skipped in Update.
        /// </summary>
        private static readonly List<Pulse> Pulses = new List<Pulse>();
        /// <summary>
        /// Native pointers of every material already examined, including ones rejected for lacking
        /// emission, so each material is looked at once.
        /// </summary>
        private static readonly HashSet<IntPtr> Seen = new HashSet<IntPtr>();
        /// <summary>
        /// Product keys and item ids already scanned; it is never cleared, so each is scanned once
        /// per process, across sessions too.
        /// </summary>
        private static readonly HashSet<string> Done
            = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The fixed seed makes the speed and phase draws come out the same each run.
        /// </summary>
        private static readonly System.Random Rng = new System.Random(11);

        /// <summary>
        /// Looked up on every Look pass: a name ending in disk gets speed 2.4, one ending in dark
        /// gets depth 0.40, and the rest get 1.3 and 0.25.
        /// </summary>
        private static readonly string[] Keys =
        {
            "glb_nv_pulse_core", "glb_nv_pulse_disk",
            "glb_nv_pulse_well", "glb_nv_pulse_case",
            "glb_nv_pulse_dark",
        };

        // A point light inside the reactor's plasma and the well's singularity.
        public static void Init()
        {
            // Stations placed before this subscription get no light from it.
            ZenroLix.Kit.Created += OnCreated;
        }

        private static void OnCreated(ZenroLix.Placement.Placed p)
        {
            // Errors are logged as a warning and swallowed, so a failed light does not propagate
            // out of the Created event.
            try
            {
                if (p?.Go == null || p.Spec == null) return;
                if (string.Equals(p.Spec.Id, "nv_reactor", StringComparison.OrdinalIgnoreCase))
                    Light(p.Go.transform, "Plasma", SupernovaCore.NovaGlow, 4.5f, 2.2f);
                else if (string.Equals(p.Spec.Id, "nv_well", StringComparison.OrdinalIgnoreCase))
                    Light(p.Go.transform, "Singularity", SupernovaCore.DarkGlow, 4f, 1.8f);
            }
            catch (Exception e) { ZenroLix.Kit.Log?.Warning("Supernova: station light (" + e.Message + ")."); }
        }

        private static void Light(Transform root, string part, Color c,
            float range, float intensity)
        {
            var t = DordeTia.LabModels.Find(root, part);
            // A missing part means no light, and an existing nv_Light child means one was already
            // added, so repeated events do not stack lights.
            if (t == null || t.Find("nv_Light") != null) return;
            // The light is placed at the centre of the part's local bounds rather than at its
            // pivot.
            Bounds b = DordeTia.LabModels.LocalBounds(t, true);
            ZenroLix.Models.AddPointLight(t, "nv_Light", b.center, range, intensity, c);
        }

        /// <summary>
        /// Scaled game time of the next Look scan, three seconds apart.
        /// </summary>
        private static float _nextLook;

        public static void Update()
        {
            float now = Time.time;
            // Scanning runs before the pulse loop, so materials found on this call pulse on the
            // same call.
            if (now >= _nextLook) { _nextLook = now + 3f; Look(); }
            for (int i = 0; i < Pulses.Count; i++)
            {
                var p = Pulses[i];
                if (p.M == null) continue;
                // Emission is the captured base times 1 + Depth·sin, so with Depth 0.28 the
                // multiplier swings between 0.72 and 1.28. Scaling the stored base, not the
                // current colour, keeps the swing from compounding call after call.
                float w = Mathf.Sin(now * p.Speed + p.Phase);
                p.M.SetColor("_EmissionColor", p.Base * (1f + p.Depth * w));
            }
        }

        private static void Add(Material m, float speed, float depth)
        {
            // The pointer is recorded before the emission check, so a material without an enabled
            // _EMISSION keyword is not reconsidered later.
            if (m == null || !Seen.Add(m.Pointer)) return;
            if (!m.HasProperty("_EmissionColor") || !m.IsKeywordEnabled("_EMISSION")) return;
            // Speed varies by ±15%, so 1.6 becomes anything from 1.36 to 1.84, and the phase is
            // drawn from 0 to about one full turn.
            Pulses.Add(new Pulse
            {
                M = m, Base = m.GetColor("_EmissionColor"),
                Speed = speed * (0.85f + (float)Rng.NextDouble() * 0.3f),
                Phase = (float)Rng.NextDouble() * 6.28f,
                Depth = depth,
            });
        }

        private static void AddFrom(GameObject go)
        {
            if (go == null) return;
            // Inactive children are included, and shared materials are read, so no per-renderer
            // copies are created.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                var mats = r.sharedMaterials;
                // Only materials whose name contains nv_pulse, case-sensitively, are registered,
                // at speed 1.6 and depth 0.28.
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i] != null && mats[i].name.Contains("nv_pulse"))
                        Add(mats[i], 1.6f, 0.28f);
            }
        }

        private static void Look()
        {
            try
            {
                // Add ignores a null result, so a key whose model is not yet cached is simply
                // tried again on the next pass.
                foreach (string k in Keys)
                    Add(ZenroLix.Models.Cached(k), k.EndsWith("disk") ? 2.4f : 1.3f,
                        k.EndsWith("dark") ? 0.40f : 0.25f);
                // Each product key and item id is marked done before its scan, so one that throws
                // is not retried. An exception also ends the rest of this pass, and scanning
                // resumes three seconds later.
                if (ElleFen.FortifyApi.InGame)
                {
                    var def = DordeTia.LabHost.Def;
                    // Products without a Def are left unmarked and are checked again on later
                    // passes.
                    foreach (var p in def.Products)
                        if (p.Def != null && !Done.Contains(p.Key))
                        { Done.Add(p.Key); AddFrom(DordeTia.LabModels.ProductSource(p)); }
                    foreach (var it in def.Items)
                        if (!Done.Contains(it.Id))
                        {
                            Done.Add(it.Id);
                            // Items are built as temporary objects only to read their materials,
                            // then destroyed; the registered materials stay referenced from
                            // Pulses.
                            var go = DordeTia.LabModels.Item(it);
                            AddFrom(go);
                            UnityEngine.Object.Destroy(go);
                        }
                }
            }
            catch (Exception e) { ZenroLix.Kit.Log?.Warning("Supernova: glow (" + e.Message + ")."); }
        }
    }

    /// <summary>
    /// Polls with unscaled time, so bursts and texts keep their pace whatever the game's time scale
    /// is.
    /// </summary>
    internal static class Moments
    {
        private static float _nextLook;

        public static void Update()
        {
            float now = Time.unscaledTime;
            // Bursts runs every half second and Tell every two seconds; _nextTell starts at zero,
            // so the first call runs both.
            if (now >= _nextLook) { _nextLook = now + 0.5f; Bursts(); }
            if (now >= _nextTell) { _nextTell = now + 2f; Tell(); }
        }

        /// <summary>
        /// Each station object's ready count from the previous sample, keyed by its native pointer.
        /// </summary>
        private static Dictionary<IntPtr, int> _ready = new Dictionary<IntPtr, int>();

        private static void Bursts()
        {
            if (!ElleFen.FortifyApi.InGame)
            {
                // Leaving the game drops the snapshot, so the first sample of the next session
                // only records counts and fires nothing.
                _ready.Clear();
                return;
            }
            var counts = new Dictionary<IntPtr, int>();
            Camera cam = null;
            foreach (var st in DordeTia.LabStations.All)
            {
                var go = st?.P?.Go;
                if (go == null) continue;
                int ready = st.ReadyCount;
                var id = go.Pointer;
                // Every station is recorded before the checks below, so the next sample has a
                // baseline even for stations that fire nothing now.
                counts[id] = ready;
                // A burst needs a previous sample and a rise: 2 then 3 fires, but 3 then 3 or 3
                // then 1 does not, and a newly seen station only records its count.
                if (!_ready.TryGetValue(id, out int was) || ready <= was) continue;
                // Camera.main is looked up once per pass, and only when a burst is due.
                if (cam == null) cam = Camera.main;
                // The burst starts 0.62 of the station's box height above its origin, for example
                // 1.24 up for a box 2 high.
                var at = go.transform.position + Vector3.up * (st.Spec.Box.y * 0.62f);
                // Squared distances are compared, so 35 units becomes 1225 and no square root is
                // taken. Stations farther away, or a missing main camera, mean no burst.
                if (cam == null || (at - cam.transform.position).sqrMagnitude > 35f * 35f) continue;
                Starstruck.Burst(at, KindOf(st), 30, 1.4f);
            }
            // Replacing the snapshot drops stations that are no longer listed.
            _ready = counts;
        }

        private static int KindOf(DordeTia.LabStations.Station st)
        {
            // A station with no current job, or with an unlisted product, maps to 0.
            string p = st.Current?.OutProduct ?? "";
            if (p.Equals("red-giant", StringComparison.OrdinalIgnoreCase)) return 1;
            if (p.Equals("pulsar", StringComparison.OrdinalIgnoreCase)) return 2;
            if (p.Equals("black-hole", StringComparison.OrdinalIgnoreCase)) return 3;
            return 0;
        }

        // The supplier's text on the first discovery of each product, sent once.
        private static readonly Dictionary<string, string> FirstText =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["supernova"] = "Your first Supernova. Twenty years of watching stars die and I never got to hold one. Margot Sinclair will want it the moment she sees it glow.",
                ["red-giant"] = "A Red Giant. Slow, warm and heavy. Quentin Ashby likes his evenings exactly like that.",
                ["pulsar"] = "A Pulsar. Hear it hum? Damon Kerr hasn't slept since Tuesday. He'll take every one you make.",
                ["black-hole"] = "You made a Black Hole. Nothing in this town is worth more. Ines Okoro collects rare things, and nothing is rarer.",
            };

        private static float _nextTell;

        private static void Tell()
        {
            // Only the host sends, and only once data is ready, because the once-only flags are
            // read and written through GetData and SetData.
            if (!ElleFen.FortifyApi.InGame || !ElleFen.FortifyApi.IsHost || !ElleFen.FortifyApi.DataReady) return;
            var v = DordeTia.LabNpcs.SupplierNpc;
            if (v == null || v.gameObject == null) return;
            // Any exception pushes the next attempt a minute out instead of two seconds.
            try
            {
                var discovered = S1API.Products.ProductManager.DiscoveredProducts;
                if (discovered == null || discovered.Length == 0) return;
                foreach (var p in DordeTia.LabHost.Def.Products)
                {
                    // The text is looked up by product key, while discovery below is matched on
                    // product id.
                    if (p.Id == null || !FirstText.TryGetValue(p.Key, out string text)) continue;
                    string key = "First_" + p.Key;
                    // A stored "1" under First_ plus the key marks the text as already sent.
                    if (ElleFen.FortifyApi.GetData(key) == "1") continue;
                    bool seen = false;
                    foreach (var d in discovered)
                        if (d != null && string.Equals(d.ID, p.Id, StringComparison.OrdinalIgnoreCase))
                        { seen = true; break; }
                    if (!seen) continue;
                    // The flag is written before sending, so a send that throws is not repeated.
                    ElleFen.FortifyApi.SetData(key, "1");
                    v.SendTextMessage(text, null, 1f, true);
                    ZenroLix.Kit.Log?.Msg("Supernova: Vesper texted you about your first " + p.Name + ".");
                    // Only one text goes out per call, so two products discovered together are
                    // announced two seconds apart.
                    break;
                }
            }
            catch (Exception e) { _nextTell = Time.unscaledTime + 60f; ZenroLix.Kit.Log?.Warning("Supernova: Vesper's texts (" + e.Message + ")."); }
        }
    }

    /// <summary>
    /// Every three seconds the host checks each customer NPC and sends its Hello text once, the
    /// first time its relationship is unlocked.
    /// </summary>
    internal static class Clients
    {
        private static float _next;

        public static void Update()
        {
            if (Time.unscaledTime < _next) return;
            // The timer advances before the game and host checks, so those checks also run only
            // every three seconds.
            _next = Time.unscaledTime + 3f;
            if (!ElleFen.FortifyApi.InGame || !ElleFen.FortifyApi.IsHost || !ElleFen.FortifyApi.DataReady) return;
            try
            {
                foreach (var npc in DordeTia.LabNpcs.Customers)
                {
                    if (npc == null || npc.gameObject == null) continue;
                    string id = npc.ID;
                    DordeTia.PersonSpec spec = null;
                    // A linear, case-insensitive search of the definition's customers; NPCs
                    // without a matching spec or a Hello text are skipped.
                    foreach (var c in DordeTia.LabHost.Def.Customers)
                        if (string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase)) { spec = c; break; }
                    if (spec == null || string.IsNullOrEmpty(spec.Hello)) continue;
                    string key = "Hello_" + spec.Id;
                    // Hello_ plus the spec id holds the sent flag.
                    if (ElleFen.FortifyApi.GetData(key) == "1") continue;
                    // No flag is written for a locked relationship, so it is checked again on
                    // later passes.
                    if (!npc.Relationship.IsUnlocked) continue;
                    // As in Tell, the flag is set before sending; unlike Tell, every eligible
                    // customer can be greeted in the same pass.
                    ElleFen.FortifyApi.SetData(key, "1");
                    npc.SendTextMessage(spec.Hello, null, 1f, true);
                    ZenroLix.Kit.Log?.Msg("Supernova: " + spec.First + " " + spec.Last + " texted you.");
                }
            }
            catch (Exception e)
            {
                // A failure skips the remaining customers and backs off for a minute.
                _next = Time.unscaledTime + 60f;
                ZenroLix.Kit.Log?.Warning("Supernova: customer hellos (" + e.Message + ").");
            }
        }
    }
}
