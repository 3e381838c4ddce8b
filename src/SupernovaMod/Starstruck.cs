using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using ZenroLix;

namespace SupernovaMod;

// Visuals while one of Supernova's products is in effect on the local player. Star motes drift around the
// camera, now and then one streaks across in front, and a tinted glow breathes at the screen edges. More
// doses bring more motes and a stronger glow. The black-hole kind instead shows a slowly turning black hole
// ahead and up in the sky, with the motes orbiting and falling into it, and a dark border. NPCs given one of
// these products nearby get a small burst of sparks. Client. Toggle: the starstruck preference.
internal static class Starstruck
{
    private const string Ns = "eldelio.supernova";
    private const int MaxMotes = 150;
    private const int MaxSparks = 140;

    private sealed class Mote
    {
        public Transform T;
        public Vector3 V;
        public float Phase;
        public float Size;
        public float Life = -1f;        // falling-star streaks and sparks only; -1 means the continuous kinds
        public float R, A, Lift;         // spiral radius, angle and vertical drift (black-hole kind)
        public bool Pulled;              // black-hole kind: falling straight in rather than orbiting
    }

    private static readonly System.Random Rng = new System.Random();
    private static readonly Material[] Mats = new Material[4];

    private static GameObject _root, _sparkRoot, _moteSrc, _holeSrc;
    private static readonly List<Mote> Motes = new List<Mote>();
    private static readonly List<Mote> Sparks = new List<Mote>();
    private static readonly Dictionary<IntPtr, float> LastBurst = new Dictionary<IntPtr, float>();
    private static float _start, _until, _nextStreak;
    private static int _doses, _kind = -1;

    private static GameObject _hole;
    private static Vector3 _holeAt, _discX, _discY, _discN;
    private static Quaternion _holeRot;
    private static Texture2D _edge;
    private static bool _srcFailed;

    public static bool Active => _root != null;

    private static float R(float a, float b) { return a + ((float)Rng.NextDouble() * (b - a)); }
    private static Vector3 InSphere()
    {
        Vector3 v;
        // Rejection sampling gives a point uniform within the unit ball.
        do { v = new Vector3(R(-1f, 1f), R(-1f, 1f), R(-1f, 1f)); } while (v.sqrMagnitude > 1f);
        return v;
    }
    private static Vector3 OnSphere()
    {
        Vector3 v;
        // Near-zero vectors are rejected so that normalising is well defined.
        do { v = InSphere(); } while (v.sqrMagnitude < 0.01f);
        return v.normalized;
    }

    private static Color KindColor(int k)
    {
        switch (k)
        {
            case 1: return SupernovaCore.EmberGlow;
            case 2: return SupernovaCore.PulseGlow;
            case 3: return SupernovaCore.DarkGlow;
            default: return SupernovaCore.NovaGlow;
        }
    }

    private static int KindOf(string id)
    {
        if (id.EndsWith("red-giant", StringComparison.OrdinalIgnoreCase)) return 1;
        if (id.EndsWith("pulsar", StringComparison.OrdinalIgnoreCase)) return 2;
        if (id.EndsWith("black-hole", StringComparison.OrdinalIgnoreCase)) return 3;
        return 0;
    }

    private static bool Ours(string id)
    {
        return !string.IsNullOrEmpty(id) && id.StartsWith(Ns, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// With no preference registered, the effect counts as on.
    /// </summary>
    private static bool On { get { return SupernovaCore.StarstruckPref == null || SupernovaCore.StarstruckPref.Value; } }

    public static void Init(Harmony harmony)
    {
        try
        {
            var m = AccessTools.Method(typeof(Player), "ConsumeProduct",
                new[] { typeof(Il2CppScheduleOne.Product.ProductItemInstance) });
            if (m != null) harmony.Patch(m, postfix: new HarmonyMethod(typeof(Starstruck), nameof(OnConsume)));
        }
        catch (Exception e) { Kit.Log?.Warning("Supernova: the starstruck visuals couldn't be set up (" + e.Message + ")."); }
        try
        {
            var m = AccessTools.Method(typeof(Il2CppScheduleOne.Product.ProductItemInstance), "ApplyEffectsToNPC",
                new[] { typeof(Il2CppScheduleOne.NPCs.NPC) });
            if (m != null) harmony.Patch(m, postfix: new HarmonyMethod(typeof(Starstruck), nameof(OnNpc)));
        }
        catch (Exception e) { Kit.Log?.Warning("Supernova: the star bursts couldn't be set up (" + e.Message + ")."); }
    }

    private static void OnConsume(Player __instance, Il2CppScheduleOne.Product.ProductItemInstance product)
    {
        try
        {
            if (__instance == null || !__instance.IsLocalPlayer || !On) return;
            string id = product?.Definition?.ID;
            if (!Ours(id)) return;
            int k = KindOf(id);
            // The black hole lasts 100 s per dose, the other kinds 75 s.
            Begin(k, k == 3 ? 100f : 75f);
        }
        catch (Exception e) { Kit.Log?.Warning("Supernova: starstruck (" + e.Message + ")."); }
    }

    // When an NPC within sight is given one of Supernova's products, a short burst of sparks over their
    // head in the product's colour. Postfix of ApplyEffectsToNPC; throttled per NPC.
    private static void OnNpc(Il2CppScheduleOne.Product.ProductItemInstance __instance, Il2CppScheduleOne.NPCs.NPC npc)
    {
        try
        {
            if (!On || npc == null || npc.gameObject == null) return;
            string id = __instance?.Definition?.ID;
            if (!Ours(id)) return;
            var cam = Camera.main;
            // No burst for NPCs more than 40 units from the camera, or when there is no main
            // camera.
            if (cam == null || (npc.transform.position - cam.transform.position).sqrMagnitude > 40f * 40f) return;
            float now = Time.time;
            // The throttle is keyed by the NPC's native pointer and allows one burst per NPC per
            // 10 s. Entries are cleared only by End.
            if (LastBurst.TryGetValue(npc.Pointer, out float t) && now - t < 10f) return;
            LastBurst[npc.Pointer] = now;
            Burst(npc.transform.position + Vector3.up * 1.95f, KindOf(id), 16);
        }
        catch { }
    }

    private static bool EnsureSources()
    {
        // After one failed load, the models are never retried for the rest of the session, and
        // every effect stays off.
        if (_srcFailed) return false;
        try
        {
            if (_moteSrc == null)
            {
                _moteSrc = DordeTia.LabModels.Load("nv_MoteSrc", "SN_Mote.glb");
                _moteSrc.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_moteSrc);
                _moteSrc.hideFlags = HideFlags.DontUnloadUnusedAsset;
                Renderer rd = _moteSrc.GetComponentInChildren<Renderer>(true);
                Material src = rd != null ? rd.sharedMaterial : null;
                // Material slots follow KindColor's numbering. With no renderer or material on the
                // model, the slots stay null and spawned motes keep the model's own materials.
                for (int i = 0; i < 4; i++) Mats[i] = Tinted(src, KindColor(i));
            }
            if (_holeSrc == null)
            {
                _holeSrc = DordeTia.LabModels.Load("nv_HoleSrc", "SN_BlackHole.glb");
                _holeSrc.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holeSrc);
                _holeSrc.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            return true;
        }
        catch (Exception e)
        {
            _srcFailed = true;
            Kit.Log?.Warning("Supernova: the starstruck models (" + e.Message + ").");
            return false;
        }
    }

    // A glowing, tinted copy of the model's own material, so the motes read as light against the sky
    // without needing a second set of assets.
    private static Material Tinted(Material m, Color c)
    {
        if (m == null) return null;
        var nm = new Material(m);
        nm.name = "nv_mote_" + ColorUtility.ToHtmlStringRGB(c);
        // Pushed 35% towards white, with emission at four times that colour, so the motes glow
        // rather than look painted.
        Color col = Color.Lerp(c, Color.white, 0.35f);
        nm.color = col;
        if (nm.HasProperty("_BaseColor")) nm.SetColor("_BaseColor", col);
        if (nm.HasProperty("_EmissionColor")) { nm.EnableKeyword("_EMISSION"); nm.SetColor("_EmissionColor", col * 4f); }
        nm.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return nm;
    }

    private static Mote Make(Transform parent, int kind)
    {
        var go = UnityEngine.Object.Instantiate(_moteSrc, parent);
        go.SetActive(true);
        Material mat = Mats[Mathf.Clamp(kind, 0, 3)];
        if (mat != null)
            foreach (var rd in go.GetComponentsInChildren<Renderer>(true)) rd.sharedMaterial = mat;
        return new Mote { T = go.transform, Phase = R(0f, 6.28f), Size = R(0.45f, 1.25f) };
    }

    // Starts the effect or adds a dose to it: each dose brings more motes and more time, capped at four
    // minutes from now. A different kind replaces the one running.
    public static void Begin(int kind, float seconds)
    {
        var cam = Camera.main;
        if (cam == null) return;
        if (!EnsureSources()) return;
        // A different kind tears the running effect down completely, including its motes, sparks
        // and burst throttles. It then rebuilds from dose one.
        if (_root != null && _kind != kind) End();
        float now = Time.time;
        if (_root == null)
        {
            _root = new GameObject("nv_Starstruck");
            UnityEngine.Object.DontDestroyOnLoad(_root);
            _kind = kind; _doses = 0; _start = now; _until = now;
            _nextStreak = now + 2f;
            if (kind == 3) SetUpHole(cam);
        }
        _doses++;
        // The mote target starts at 60, or 90 for the black hole, and each further dose adds 30,
        // up to MaxMotes. A fifth ordinary dose would give 180, held to 150. Motes are only ever
        // added here, never removed.
        int want = Mathf.Min(MaxMotes, (kind == 3 ? 90 : 60) + ((_doses - 1) * 30));
        Vector3 c = cam.transform.position;
        while (Motes.Count < want)
        {
            Mote m = Make(_root.transform, kind);
            if (kind == 3) Swirl(m, true, c); else Place(m, c, true);
            Motes.Add(m);
        }
        // The end time adds on from whichever is later, the current end or now, and is capped at
        // four minutes ahead. For example, a 75 s dose, then a second dose 10 s later, gives 65 +
        // 75 = 140 s left.
        _until = Mathf.Min(Mathf.Max(_until, now) + seconds, now + 240f);
        Kit.Log?.Msg(kind == 3
            ? "Supernova: the stars fall into a black hole for a while."
            : "Supernova: starstruck for a while (dose " + _doses + ").");
    }

    public static void End()
    {
        Motes.Clear();
        _hole = null;
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null; _until = 0f; _kind = -1; _doses = 0;
        Sparks.Clear();
        LastBurst.Clear();
        if (_sparkRoot != null) UnityEngine.Object.Destroy(_sparkRoot);
        _sparkRoot = null;
    }

    // Ramps the whole thing in over a few seconds and out over the last few, so it never pops.
    private static float Fade(float now)
    {
        // Ramps in over 3 s from the start and out over the final 5 s. The two multiply, so a very
        // short run never reaches full strength.
        float fadeIn = Mathf.Clamp01((now - _start) / 3f);
        float fadeOut = Mathf.Clamp01((_until - now) / 5f);
        return fadeIn * fadeOut;
    }

    public static void Update()
    {
        // Sparks are stepped before the root check, so NPC bursts animate even when no starstruck
        // effect is running.
        UpdateSparks();
        if (_root == null) return;
        float now = Time.time;
        // End also removes any sparks still alive, so bursts in flight vanish when the effect runs
        // out.
        if (now >= _until) { End(); Kit.Log?.Msg("Supernova: the stars fade."); return; }
        var cam = Camera.main;
        if (cam == null) return;
        float k = Fade(now);
        if (_kind == 3) UpdateHole(cam, now, k); else UpdateStars(cam, now, k);
    }

    private static void Place(Mote m, Vector3 c, bool anywhere)
    {
        // Mostly above the horizon and flattened a little, rather than a full sphere around you.
        var dir = OnSphere();
        // Before normalising, y is folded into the range -0.1 to 0.7, so most motes sit above eye
        // level.
        dir.y = Mathf.Abs(dir.y) * 0.8f - 0.1f;
        float dist = anywhere ? R(1.4f, 9.0f) : R(6.5f, 9.0f);
        m.T.position = c + dir.normalized * dist + Vector3.up * R(-0.3f, 1.2f);
        m.V = InSphere() * R(0.05f, 0.3f);
        m.Life = -1f;
        // Zero scale hides the mote until the next update sizes it.
        m.T.localScale = Vector3.zero;
    }

    // Each mote drifts slowly on its own, faces the camera and twinkles; one that strays too far is placed
    // afresh. Every few seconds (sooner with more doses) one of them is sent as a falling star, streaking
    // sideways and a little downward across the view in front of you, before it returns to the field.
    private static void UpdateStars(Camera cam, float now, float k)
    {
        Vector3 c = cam.transform.position;
        // The camera's rotation, fetched once and shared by every mote that faces it.
        Quaternion head = cam.transform.rotation;
        float dt = Time.deltaTime;
        if (now >= _nextStreak && Motes.Count > 0)
        {
            // The gap shrinks with doses: at dose 3 the divisor is 1.6, so 2.5 to 6 s becomes
            // about 1.6 to 3.75 s.
            _nextStreak = now + R(2.5f, 6f) / (1f + (0.3f * (_doses - 1)));
            Mote st = Motes[Rng.Next(Motes.Count)];
            Vector3 f = cam.transform.forward; f.y = 0f;
            if (f.sqrMagnitude < 0.01f) f = Vector3.forward;
            f = f.normalized;
            Vector3 side = Vector3.Cross(Vector3.up, f);
            float dir = Rng.Next(2) == 0 ? -1f : 1f;
            // The streak starts on the side opposite to the one its velocity heads for, 14 to 22
            // ahead and 5 to 10 up, so it crosses the whole view. At 16 to 24 units per second for
            // 0.9 to 1.3 s, it covers roughly 14 to 31 units.
            st.T.position = c + (f * R(14f, 22f)) + (side * (-dir * R(8f, 14f))) + (Vector3.up * R(5f, 10f));
            st.V = ((side * dir) + (Vector3.down * R(0.15f, 0.4f))).normalized * R(16f, 24f);
            st.Life = R(0.9f, 1.3f);
        }
        for (int i = 0; i < Motes.Count; i++)
        {
            Mote m = Motes[i];
            if (m.T == null) continue;
            if (m.Life >= 0f)
            {
                m.T.position += m.V * dt;
                m.Life -= dt;
                m.T.rotation = Quaternion.LookRotation(m.V.normalized, Vector3.up);
                // The streak shrinks to nothing over its last 0.4 s of life.
                float fin = Mathf.Clamp01(m.Life * 2.5f);
                // Stretched long along its flight, so the star reads as a bright streak.
                m.T.localScale = new Vector3(0.5f, 0.5f, 9f) * m.Size * fin * k;
                // A finished streak goes back to the outer shell (6.5 to 9) rather than anywhere,
                // so it does not reappear right in front of the camera.
                if (m.Life < 0f) Place(m, c, false);
            }
            else
            {
                // A little sideways wander on top of its own drift, so the field breathes instead of
                // sliding rigidly.
                m.T.position += (m.V + new Vector3(Mathf.Sin((now * 0.7f) + m.Phase), 0f, Mathf.Cos((now * 0.6f) + m.Phase)) * 0.06f) * dt;
                m.T.rotation = head;
                float tw = 0.55f + (0.45f * Mathf.Sin((now * (2.2f + (m.Phase * 0.3f))) + m.Phase));
                m.T.localScale = Vector3.one * m.Size * k * tw;
                // 10.5 lies beyond the farthest a fresh placement reaches (9 out plus at most 1.2
                // up, so 10.2 at most). A newly placed mote is therefore never immediately
                // replaced.
                if ((m.T.position - c).sqrMagnitude > 10.5f * 10.5f) Place(m, c, false);
            }
        }
    }

    // ----------------------------------------------------- the black hole, with the stars falling in

    // The hole is put ahead of the camera and up in the sky when the effect starts and stays there; only
    // the disc turns.
    private static void SetUpHole(Camera cam)
    {
        Vector3 f = cam.transform.forward; f.y = 0f;
        if (f.sqrMagnitude < 0.01f) f = Vector3.forward;
        f = f.normalized;
        Vector3 side = Vector3.Cross(Vector3.up, f);
        // The hole is fixed 32 ahead on the level and 13 up from where the camera was at the
        // start. Later camera movement does not move it.
        _holeAt = cam.transform.position + (f * 32f) + (Vector3.up * 13f);
        // The plane of the orbit, tilted towards the viewer so you are looking into it rather than at its
        // edge, with the swirl rotating about its own normal.
        _discN = ((Vector3.up * 0.9f) - (f * 0.5f)).normalized;
        _discX = side;
        _discY = Vector3.Cross(_discN, _discX).normalized;
        // The model's up axis is aligned with the disc normal, and its forward lies in the disc
        // plane, so turning about _discN spins it within its own plane.
        _holeRot = Quaternion.LookRotation(_discY, _discN);
        _hole = UnityEngine.Object.Instantiate(_holeSrc, _root.transform);
        _hole.SetActive(true);
        _hole.transform.position = _holeAt;
        _hole.transform.rotation = _holeRot;
        _hole.transform.localScale = Vector3.zero;
    }

    private static void Swirl(Mote m, bool anywhere, Vector3 c)
    {
        m.Life = -1f;
        // Only when the effect starts are some motes (about three in ten) set falling straight in; a mote
        // that leaves its orbit always goes back onto a fresh one.
        m.Pulled = anywhere && Rng.Next(10) < 3;
        if (m.Pulled)
        {
            var dir = OnSphere();
            dir.y = Mathf.Abs(dir.y) * 0.6f;
            m.T.position = c + dir.normalized * R(2f, 8f);
            m.V = Vector3.zero;
        }
        else
        {
            // Only the initial fill spreads orbits over the whole disc; respawns always start on
            // the outer ring.
            m.R = anywhere ? R(2.5f, 17f) : R(13f, 18f);
            m.A = R(0f, 6.28f);
            // Vertical offset from the disc grows with radius, up to ±0.7 at R = 10, so the centre
            // stays flat.
            m.Lift = R(-0.7f, 0.7f) * (m.R / 10f);
        }
        m.T.localScale = Vector3.zero;
    }

    // Most of the motes orbit the hole, spiralling inward as they shed radius, and start again on an outer
    // orbit once they reach the centre. The rest fall straight at it from around you, stretching as they
    // speed up, and start again near you once they reach it. The hole itself grows in and turns slowly.
    private static void UpdateHole(Camera cam, float now, float k)
    {
        Vector3 c = cam.transform.position;
        Quaternion head = cam.transform.rotation;
        float dt = Time.deltaTime;
        if (_hole != null)
        {
            _hole.transform.rotation = Quaternion.AngleAxis(now * 25f, _discN) * _holeRot;
            _hole.transform.localScale = Vector3.one * 55f * k;
        }
        for (int i = 0; i < Motes.Count; i++)
        {
            Mote m = Motes[i];
            if (m.T == null) continue;
            float tw = 0.6f + (0.4f * Mathf.Sin((now * 3f) + m.Phase));
            if (m.Pulled)
            {
                var to = _holeAt - m.T.position;
                float d = to.magnitude;
                // Accelerating steadily towards the hole, up to a top speed.
                m.V += (to / Mathf.Max(0.1f, d)) * (1.4f * dt);
                if (m.V.sqrMagnitude > 14f * 14f) m.V = m.V.normalized * 14f;
                m.T.position += m.V * dt;
                m.T.rotation = m.V.sqrMagnitude > 1f ? Quaternion.LookRotation(m.V.normalized, Vector3.up) : head;
                // Stretch reaches its cap of 4 at a speed of about 11.4.
                float stretch = Mathf.Clamp(m.V.magnitude * 0.35f, 1f, 4f);
                m.T.localScale = new Vector3(1f, 1f, stretch) * m.Size * k * tw;
                // Swallowed: back out near you to fall again, so the stream never thins.
                if (d < 3f)
                {
                    var dir = OnSphere();
                    dir.y = Mathf.Abs(dir.y) * 0.6f;
                    m.T.position = c + dir.normalized * R(2f, 8f);
                    m.V = Vector3.zero;
                }
            }
            else
            {
                // Angular speed is highest at the centre, so the inner parts of the disc spin fastest.
                m.A += dt * (2.6f / Mathf.Max(0.9f, m.R));
                // The radius sheds 0.3 + 1.8/R per second. At R = 10 that is 0.48 per second and
                // the angle moves 0.26 rad/s; at R = 2 it is 1.2 per second and 1.3 rad/s. The
                // floors on R keep both rates finite near the centre.
                m.R -= dt * (0.3f + (1.8f / Mathf.Max(0.5f, m.R)));
                if (m.R < 1.4f) { Swirl(m, false, c); continue; }
                m.T.position = _holeAt + ((_discX * Mathf.Cos(m.A) + _discY * Mathf.Sin(m.A)) * m.R) + (_discN * m.Lift);
                m.T.rotation = head;
                // Scale is zero at R = 18 and full from R = 12 inward, so motes respawned on the
                // outer orbit (13 to 18) fade in instead of popping.
                float span = Mathf.Clamp01((18f - m.R) / 6f);
                m.T.localScale = Vector3.one * m.Size * 2.2f * k * tw * span;
            }
        }
    }

    // -------------------------------------------------------------------------- burst sparks

    // A little puff of star motes from a point in the kind's colour, slowing and shrinking as they fade.
    // At most MaxSparks are alive at once.
    internal static void Burst(Vector3 at, int kind, int count = 16, float speed = 1f)
    {
        if (!On || !EnsureSources()) return;
        if (_sparkRoot == null)
        {
            _sparkRoot = new GameObject("nv_Sparks");
            UnityEngine.Object.DontDestroyOnLoad(_sparkRoot);
        }
        // Sparks beyond MaxSparks are dropped, not queued.
        for (int i = 0; i < count && Sparks.Count < MaxSparks; i++)
        {
            Mote m = Make(_sparkRoot.transform, kind);
            m.T.position = at + (InSphere() * 0.15f);
            m.V = (OnSphere() * R(1.2f, 2.8f) * speed) + (Vector3.up * 0.6f);
            m.Life = R(1.2f, 1.9f);
            m.Size = R(0.5f, 1f);
            Sparks.Add(m);
        }
    }

    private static void UpdateSparks()
    {
        if (Sparks.Count == 0) return;
        var cam = Camera.main;
        Quaternion head = cam != null ? cam.transform.rotation : Quaternion.identity;
        float dt = Time.deltaTime;
        for (int i = Sparks.Count - 1; i >= 0; i--)
        {
            Mote m = Sparks[i];
            m.Life -= dt;
            if (m.T == null || m.Life <= 0f)
            {
                if (m.T != null) UnityEngine.Object.Destroy(m.T.gameObject);
                Sparks.RemoveAt(i);
                continue;
            }
            // Exponential damping at about 2.2 per second. The max stops a long frame from
            // reversing the velocity.
            m.V *= Mathf.Max(0f, 1f - (2.2f * dt));
            m.T.position += m.V * dt;
            m.T.rotation = head;
            // Full size until the last 1.2 s, then shrinks linearly to nothing.
            m.T.localScale = Vector3.one * m.Size * Mathf.Clamp01(m.Life / 1.2f);
        }
    }

    // --------------------------------------------------------------------------------- the edge glow

    // A soft vignette over the whole screen, stretched to its proportions, tinted with the kind's colour
    // and breathing slowly, stronger with more doses. For the black hole it is a dark border instead.
    public static void OnGUI()
    {
        if (_root == null) return;
        var e = Event.current;
        // Drawn only on Repaint. OnGUI also runs for input and layout events, which would draw the
        // overlay more than once per frame.
        if (e == null || e.type != EventType.Repaint) return;
        float now = Time.time;
        float k = Fade(now);
        if (k <= 0.01f) return;
        if (_edge == null) _edge = MakeEdge();
        if (_edge == null) return;
        Color col; float a;
        if (_kind == 3)
        {
            // A dark border, near black with a faint purple tint, breathing slowly.
            col = new Color(0.05f, 0f, 0.1f);
            a = k * (0.6f + (0.12f * Mathf.Sin(now * 1.3f)));
        }
        else
        {
            col = KindColor(_kind);
            // The dose multiplier is 1.25 at dose 2 and 1.5 at dose 3, and from dose 4 it is held
            // at 1.6.
            a = k * (0.15f + (0.07f * Mathf.Sin(now * 2.1f))) * Mathf.Min(1.6f, 1f + (0.25f * (_doses - 1)));
        }
        Color old = GUI.color;
        GUI.color = new Color(col.r, col.g, col.b, Mathf.Clamp01(a));
        Ui.Image(new Rect(0f, 0f, Screen.width, Screen.height), _edge);
        GUI.color = old;
    }

    private static Texture2D MakeEdge()
    {
        try
        {
            // White with only the alpha carrying the shape, since the tint comes from GUI.color. Clear in
            // the middle of the screen, solid in the corners.
            const int n = 128;
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float u = (((x + 0.5f) / n) * 2f) - 1f;
                    float v = (((y + 0.5f) / n) * 2f) - 1f;
                    // Distance from the centre is scaled so the corners are 1. Alpha is zero
                    // inside 42% of that distance and rises to full at the corners.
                    float d = Mathf.Clamp01(((Mathf.Sqrt((u * u) + (v * v)) / 1.4142f) - 0.42f) / 0.58f);
                    // Smoothstep holds the middle down near nothing and pushes the strength out towards
                    // the edge.
                    float a = d * d * (3f - (2f * d));
                    px[(y * n) + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            // The pixel array must be wrapped as an IL2CPP array before the game-side call will
            // accept it.
            t.SetPixels32(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(px));
            // Clamp stops the opaque edge from wrapping round and bleeding into the opposite side
            // when the texture is stretched.
            t.wrapMode = TextureWrapMode.Clamp;
            t.Apply();
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return t;
        }
        catch (Exception e) { Kit.Log?.Warning("Supernova: the edge glow (" + e.Message + ")."); return null; }
    }
}
