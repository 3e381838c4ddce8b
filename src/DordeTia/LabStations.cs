/*
 * Runs timed recipe batches on placed props. OnCreated rebuilds a Station from the placement's
 * text and the model's named children, then registers it in All. Load takes ingredients and queues
 * batches. Update animates working stations every frame and, about once per real second, moves
 * finished batches into the tray. Each change is written back through Store and redrawn by Show,
 * while Take empties the tray into the inventory. The All list and the _next throttle are shared
 * by every station.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using UnityEngine;
using ElleFen;
using static ZenroLix.Placement;

namespace DordeTia
{
  /* =====================================================================
   *  Stations.
   *
   *  A station is a placed prop that turns ingredients into an output over
   *  in-game minutes. State lives on the placement:
   *    "2|recipe|startTime|q,q,q|id=q=n;...|worker"
   *  start -1 = idle.
   * ===================================================================== */
  static class LabStations
  {
    /// <summary>
    /// One stack of finished output waiting to be taken: its id, its quality (-1 for plain items,
    /// see Finish) and its count.
    /// </summary>
    internal sealed class Ready { public string Id; public int Q; public int N; }
    /// <summary>
    /// Kind 0 spins about Axis at A degrees per second; Kind 1 bobs down and Kind 2 slides right by
    /// up to A units over a period of B seconds. Home is the resting rotation or position that Show
    /// restores when the station goes idle.
    /// </summary>
    internal sealed class Anim { public Transform T; public Vector3 Home; public int Kind; public char Axis; public float A, B; }

    /// <summary>
    /// Runtime state of one station, linked to its placement through P.State.
    /// </summary>
    internal sealed class Station
    {
      public Placed P; public StationSpec Spec;
      public int Recipe;
      public readonly List<int> Queue = new List<int>();  //quality of each batch left to run
      public double Start = -1;                       //current batch's start, in game minutes
      /// <summary>
      /// Stacks are merged by id and quality in Finish, so each pair appears at most once.
      /// </summary>
      public readonly List<Ready> Tray = new List<Ready>();
      public readonly List<Anim> Anims = new List<Anim>();
      /// <summary>
      /// LampOn keeps the lamp's own material so Show can swap between it and LampOff.
      /// </summary>
      public Renderer Lamp; public Material LampOn; public GameObject Busy; public Transform[] TrayParts;
      /// <summary>
      /// The values Show last drew, so Update redraws only when working state or tray count has
      /// changed. ShownTray starts at -1, which is never a real count.
      /// </summary>
      public bool ShownOn; public int ShownTray = -1;
      public LabWorkers.Job Job;

      /// <summary>
      /// An index out of range, such as one from a bad saved string, gives null rather than
      /// throwing.
      /// </summary>
      public RecipeSpec Current { get { return Recipe >= 0 && Recipe < Spec.Recipes.Length ? Spec.Recipes[Recipe] : null; } }
      /// <summary>
      /// A queue with Start -1 is not yet working; the next Update pass stamps its start time.
      /// </summary>
      public bool Working { get { return Queue.Count > 0 && Start >= 0; } }
      /// <summary>
      /// Total item count across all stacks, not the number of stacks.
      /// </summary>
      public int ReadyCount { get { int n = 0; foreach (var r in Tray) n += r.N; return n; } }
    }

    public static readonly List<Station> All = new List<Station>();

    public static void Reset() { All.Clear(); }

    //Game time in minutes, across days - so a batch survives the overnight clock skip
    public static double Now
    {
      get
      {
        // Whole days times 1440 plus the minutes of the current day. Any exception gives -1, which
        // callers treat as an unknown time and skip.
        try { return S1API.GameTime.TimeManager.ElapsedDays * 1440.0 + S1API.GameTime.TimeManager.GetMinutesFrom24HourTime(S1API.GameTime.TimeManager.CurrentTime); }
        catch { return -1; }
      }
    }

    /// <summary>
    /// For example, a 30-minute recipe at TimeMult 0.5 takes 15 minutes; at 0.01 the floor of 0.05
    /// gives 1.5. A null recipe counts as 60 minutes, and the result is never below 1.
    /// </summary>
    public static float Minutes(RecipeSpec r) { return Mathf.Max(1f, (r != null ? r.Minutes : 60f) * Mathf.Max(0.05f, LabHost.TimeMult)); }   //in game minutes

    public static float Progress(Station st)
    {
      // Start moves forward one batch length per finished batch, so progress always refers to the
      // batch at the head of the queue.
      RecipeSpec r = st.Current; if (!st.Working || r == null) return 0f;
      double now = Now; if (now < 0) return 0f;
      return Mathf.Clamp01((float)((now - st.Start) / Minutes(r)));
    }

    public static void OnCreated(Placed p)
    {
      // Only placements whose spec id resolves to a station spec and that have a game object get a
      // Station.
      StationSpec spec = LabHost.Def.Station(p != null ? p.Spec?.Id : null);
      if (spec == null || p.Go == null) return;
      Station st = new Station { P = p, Spec = spec };
      // State is parsed before visuals are gathered so the Show call at the end draws the loaded
      // state.
      Parse(st, p.Text);

      Transform root = p.Go.transform;
      Collect(st, root, spec.Spin, 0); Collect(st, root, spec.Bob, 1); Collect(st, root, spec.Slide, 2);

      Transform lamp = LabModels.Find(root, spec.Lamp);
      if (lamp != null) { st.Lamp = lamp.GetComponentInChildren<Renderer>();  if (st.Lamp != null) st.LampOn = st.Lamp.sharedMaterial; }
      Transform busy = LabModels.Find(root, spec.Busy);
      if (busy != null) st.Busy = busy.gameObject;
      Transform tray = LabModels.Find(root, spec.Tray);
      if (tray != null)
      {
        var kids = new List<Transform>();
        for (int i = 0; i < tray.childCount; i++) kids.Add(tray.GetChild(i));
        // Each child of the tray becomes one fill step; a tray with no children acts as a single
        // step.
        st.TrayParts = kids.Count > 0 ? kids.ToArray() : new Transform[] { tray };
      }

      // P.State is how OnRemoved, CanPickUp and TryUse find this station.
      p.State = st; All.Add(st);
      Show(st);
    }

    /// <summary>
    /// Spin entries read "name:axis:degrees", bob and slide entries "name:amount:period". Missing
    /// fields keep the defaults of axis y, 90 and 2, and names with no match in the model are
    /// skipped.
    /// </summary>
    static void Collect(Station st, Transform root, string[] parts, int kind)
    {
      if (parts == null) return;
      foreach (string line in parts)
      {
        var f = line.Split(':');
        Transform t = LabModels.Find(root, f[0]); if (t == null) continue;
        Anim a = new Anim { T = t, Home = kind == 0 ? t.localEulerAngles : t.localPosition, Kind = kind, Axis = 'y', A = 90, B = 2f };
        if (kind == 0) { if (f.Length > 1 && f[1].Length > 0) a.Axis = f[1][0]; if (f.Length > 2) float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out a.A); }
        else { if (f.Length > 1) float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out a.A); if (f.Length > 2) float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out a.B); }
        st.Anims.Add(a);
      }
    }

    public static void OnRemoved(Placed p) { var st = p?.State as Station; if (st != null) All.Remove(st); }
    /// <summary>
    /// Pickup is refused while batches are queued or output is waiting; placements without a
    /// Station can always be picked up.
    /// </summary>
    public static bool CanPickUp(Placed p) { var st = p?.State as Station; return st == null || (st.Queue.Count == 0 && st.Tray.Count == 0); }

    // ---------- string ----------
    static void Parse(Station st, string text)
    {
      if (string.IsNullOrEmpty(text)) return;
      var f = text.Split('|');
      // Needs at least five fields and the leading "2"; otherwise the whole string is ignored and
      // the station keeps its defaults.
      if (f.Length < 5 || f[0] != "2") return;
      int.TryParse(f[1], out st.Recipe);
      double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out st.Start);
      // An empty queue field splits into one empty string that fails to parse, so the queue stays
      // empty.
      foreach (string s in f[3].Split(',')) { int q; if (int.TryParse(s, out q)) st.Queue.Add(q); }
      foreach (string t in f[4].Split(';'))
      {
        var kv = t.Split('=');
        int q, n;
        // Only well-formed id=q=n entries with a positive count are kept.
        if (kv.Length == 3 && int.TryParse(kv[1], out q) && int.TryParse(kv[2], out n) && n > 0) st.Tray.Add(new Ready { Id = kv[0], Q = q, N = n });
      }
      if (f.Length > 5) st.Job = LabWorkers.Read(f[5]);
    }

    public static void Store(Station st)
    {
      // The inverse of Parse. Recipe 1 started at 3270, with batches of quality 2 and 3 and four
      // of item a at quality -1, gives "2|1|3270|2,3|a=-1=4"; the worker field is added only when
      // non-empty.
      var sb = new StringBuilder("2|");
      sb.Append(st.Recipe).Append('|').Append(st.Start.ToString(CultureInfo.InvariantCulture)).Append('|');
      sb.Append(string.Join(",", st.Queue)).Append('|');
      for (int i = 0; i < st.Tray.Count; i++) { if (i > 0) sb.Append(';'); sb.Append(st.Tray[i].Id).Append('=').Append(st.Tray[i].Q).Append('=').Append(st.Tray[i].N); }
      string w = LabWorkers.Write(st.Job);
      if (w.Length > 0) sb.Append('|').Append(w);
      st.P.Text = sb.ToString();
      ZenroLix.Placement.UpdateRecord(st.P);
    }

    // ---------- use ----------
    public static bool TryUse(Placed p, RaycastHit hit, out string hint)
    {
      // Returns false for props that are not stations, so the caller can handle them another way.
      hint = null; var st = p.State as Station; if (st == null) return false;
      RecipeSpec r = st.Current;
      string line = st.Working && r != null
          ? st.Spec.Verb.ToLowerInvariant() + " " + r.Name + " (" + st.Queue.Count + " batch" + (st.Queue.Count == 1 ? "" : "es") + "), " + (Progress(st) * 100f).ToString("0") + "%"
          : "idle";
      string tray = st.ReadyCount > 0 ? ", " + st.ReadyCount + " ready to take" : "";
      string pick = CanPickUp(p) ? "    [Hold Right Click] Pick up" : "";
      string who = "";
      if (st.Job != null && !string.IsNullOrEmpty(st.Job.Worker))
      {
        var w = LabWorkers.FindWorker(st.Job.Worker);
        who = w != null ? ", run by " + LabWorkers.First(w) : "";
      }
      hint = st.Spec.Name + ": " + line + tray + who + "    [" + FortifyApi.UseKey + "] Open" + pick;
      // The hint is still returned on the frame the use key opens the station screen.
      if (FortifyApi.KeyDown(FortifyApi.UseKey)) LabScreen.Show(st);
      return true;
    }

    //How many batches of a recipe the inventory could make right now
    public static int CanMake(RecipeSpec r)
    {
      // Each input allows have divided by qty batches, and the smallest wins, capped at 99.
      // Needing 3 A with 10 held and 1 B with 2 held gives min(3, 2) = 2. A recipe with no inputs
      // always yields 0.
      int n = 99;
      foreach (var i in r.Inputs) n = Math.Min(n, LabInv.Have(i) / Math.Max(1, i.Qty));
      if (r.Inputs.Length == 0) return 0;
      return n;
    }

    //Queue n more batches, taking the ingredients off the player now
    public static int Load(Station st, int recipe, int n)
    {
      // A bad index, or switching recipe while batches are still queued, queues nothing.
      if (recipe < 0 || recipe >= st.Spec.Recipes.Length) return 0;
      if (st.Queue.Count > 0 && st.Recipe != recipe) return 0;
      RecipeSpec r = st.Spec.Recipes[recipe];
      int made = 0;
      for (int b = 0; b < n; b++)
      {
        // Stock is rechecked before every batch, so a request for more than can be made stops
        // early; the return value is how many were queued.
        if (CanMake(r) < 1) break;
        //take the inputs first - weighted, so a multi-quantity input counts by how much was weighed
        int qsum = 0, qn = 0; bool ok = true;
        foreach (var i in r.Inputs) if (!LabInv.Take(i, i.Qty, ref qsum, ref qn)) { ok = false; break; }
        if (!ok) { if (ZenroLix.Kit.Log != null) ZenroLix.Kit.Log.Warning(LabHost.Def.Title + ": couldn't take everything for a batch of " + r.Name + "."); break; }
        //quality is the average of the weighed inputs, snapped to 0-4
        int q = qn > 0 ? Mathf.Clamp(Mathf.RoundToInt((float)qsum / qn), 0, 4) : r.Quality;
        st.Recipe = recipe;
        if (st.Queue.Count == 0 || st.Start < 0) st.Start = Now;   //a batch only starts now if nothing else was running
        st.Queue.Add(q);
        made++;
      }
      // Saving, redrawing and the sound happen only when at least one batch was queued.
      if (made > 0) { Store(st); Show(st); LabHost.Sound(st.P, true); }
      return made;
    }

    //move the finished output into the player's inventory
    public static int Take(Station st)
    {
      int moved = 0;
      for (int i = 0; i < st.Tray.Count; i++)
      {
        var r = st.Tray[i];
        // Give may accept fewer than N; the rest stays on the tray, and only stacks that were
        // fully given are removed.
        int given = LabInv.Give(r.Id, r.Q, r.N);
        r.N -= given; moved += given;
      }
      st.Tray.RemoveAll(r => r.N <= 0);
      if (moved > 0) { Store(st); Show(st); }
      return moved;
    }

    //the current batch is done; add its output to the tray
    static void Finish(Station st, int q)
    {
      // Product output gets the batch quality and is counted through LabProducts.Made; a plain
      // item uses quality -1. An unknown product id drops the output.
      var r = st.Current; if (r == null) return;
      string id = null; int quality = -1;
      if (r.OutProduct != null) { var prod = LabHost.Def.Product(r.OutProduct); if (prod == null) return; id = prod.Id; quality = q; LabProducts.Made(prod); }
      else id = r.OutItem;
      if (id == null) return;
      foreach (var t in st.Tray) if (t.Id == id && t.Q == quality) { t.N += r.OutQty; return; }
      st.Tray.Add(new Ready { Id = id, Q = quality, N = r.OutQty });
    }

    // ---------- tick ----------
    static float _next;
    internal static float TimeScale = 1f;
    /// <summary>
    /// Every frame it animates working stations; at most once per real second it finishes due
    /// batches and saves.
    /// </summary>
    public static void Update()
    {
      float dt = Time.deltaTime;
      foreach (var st in All)
      {
        if (st.P?.Go == null || !st.Working) continue;
        float t = Time.time;
        foreach (var a in st.Anims)
        {
          if (a.T == null) continue;
          if (a.Kind == 0) { var axis = a.Axis == 'x' ? Vector3.right : a.Axis == 'z' ? Vector3.forward : Vector3.up; a.T.Rotate(axis, a.A * dt, Space.Self); }
          else { float s = (Mathf.Sin(t * Mathf.PI * 2f / Mathf.Max(0.1f, a.B)) * 0.5f + 0.5f); a.T.localPosition = a.Home + (a.Kind == 1 ? Vector3.down : Vector3.right) * (a.A * s); }
        }
      }
      // Uses unscaled time so the completion check keeps its pace whatever the frame time scale.
      if (Time.unscaledTime < _next) return;
      _next = Time.unscaledTime + 1f;
      double nowm = Now;
      if (nowm < 0) return;
      foreach (var st in All)
      {
        if (st.P?.Go == null) continue;
        bool changed = false;
        if (st.Queue.Count > 0 && st.Start < 0) { st.Start = nowm; changed = true; }   //a batch starts the moment nothing blocks it
        RecipeSpec r = st.Current;
        // Catches up several batches after a time jump. With 15-minute batches, Start 3270 and now
        // 3305, one batch ends (Start 3285), a second ends (Start 3300), and the loop stops with 5
        // minutes carried into the next batch.
        while (r != null && st.Queue.Count > 0 && st.Start >= 0 && nowm - st.Start >= Minutes(r))
        {
          Finish(st, st.Queue[0]);
          st.Queue.RemoveAt(0);
          st.Start += Minutes(r);
          changed = true;
          // Once the queue is empty the station goes idle and LabHost.Done is called.
          if (st.Queue.Count == 0) { st.Start = -1; LabHost.Done(st); }
        }
        if (changed) { Store(st); Show(st); }
        else if (st.ShownOn != st.Working || st.ShownTray != st.ReadyCount) Show(st);
      }
    }

    internal static void Show(Station st)
    {
      bool on = st.Working;
      st.ShownOn = on; st.ShownTray = st.ReadyCount;
      if (st.Lamp != null) st.Lamp.sharedMaterial = on && st.LampOn != null ? st.LampOn : LampOff;
      if (st.Busy != null) st.Busy.SetActive(on);
      // Going idle puts animated parts back in their home pose.
      if (!on) foreach (var a in st.Anims) { if (a.T == null) continue; if (a.Kind == 0) a.T.localEulerAngles = a.Home; else a.T.localPosition = a.Home; }
      if (st.TrayParts != null)
      {
        int n = st.ReadyCount;
        // The tray piles up as product lands - roughly a full batch per part (the biggest batch sets the scale).
        int maxOut = 0; foreach (var r in st.Spec.Recipes) maxOut = Math.Max(maxOut, r.OutQty);
        // With a biggest batch of 4 and 3 parts, 2 ready shows ceil(1.5) = 2 parts and 5 ready
        // clamps to 3. Any positive count shows at least one part.
        int show = n <= 0 ? 0 : Mathf.Clamp(Mathf.CeilToInt(n / (float)Math.Max(1, maxOut) * st.TrayParts.Length), 1, st.TrayParts.Length);
        for (int i = 0; i < st.TrayParts.Length; i++) if (st.TrayParts[i] != null) st.TrayParts[i].gameObject.SetActive(i < show);
      }
    }

    /// <summary>
    /// Dark grey material looked up by a prefixed name each time it is read.
    /// </summary>
    static Material LampOff { get { return FortifyApi.Mat(ZenroLix.Kit.Prefix + "lamp_off", new Color(0.18f, 0.18f, 0.2f), 0f, 0.5f); } }
    /// <summary>
    /// Clearing _next makes the next Update run the completion pass at once instead of up to a
    /// second later.
    /// </summary>
    public static void DevHour() { foreach (var st in All) if (st.Start >= 0) st.Start -= 60; _next = 0; if (ZenroLix.Kit.Log != null) ZenroLix.Kit.Log.Msg("Dev: an hour on every station."); }  //an hour of game time on every running station
    /// <summary>
    /// Moves Start back by the whole queue's length plus a minute, so the next pass's catch-up loop
    /// finishes every queued batch.
    /// </summary>
    public static void DevFinish(Station st) { if (st?.Current != null && st.Start >= 0) { st.Start -= Minutes(st.Current) * st.Queue.Count + 1; _next = 0; } }
  }
}
