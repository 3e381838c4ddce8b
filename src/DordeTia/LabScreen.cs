/*
 * A modal IMGUI screen for one lab station. Show binds a station, suppresses game input and opens
 * the named menu. Update runs each frame and handles the close keys. Draw runs on each IMGUI pass:
 * it lays every widget out on a 1240 by 900 canvas scaled to the screen, and turns clicks into
 * calls on LabStations, LabWorkers and LabInv. All state is static and shared: the bound station,
 * the selected recipe, the scale and origin that Draw sets and R and F read, the throttled worker
 * labels, and one timed toast.
 */
using System;
using UnityEngine;

namespace DordeTia;

/// The machine's own screen: pick a recipe, see what it takes and what it makes, put a batch
/// in from your pockets.
internal static class LabScreen
{
    /// <summary>
    /// Show and Close must pass the same name to OpenMenu and CloseMenu.
    /// </summary>
    const string MenuName = "DordeTiacreen";
    /// <summary>
    /// Show refuses to run while this is true, and Update and Draw do nothing while it is false.
    /// </summary>
    public static bool Open;

    /// <summary>
    /// Close sets this to null, and Update and Draw both stop when it is null.
    /// </summary>
    static LabStations.Station _st;
    /// <summary>
    /// Show can set this from st.Recipe without clamping it, so Draw clamps it before indexing the
    /// recipes.
    /// </summary>
    static int _sel;            // the recipe shown
    /// <summary>
    /// _closeAt holds the frame on which a pending Escape close fires, and -1 means no close is
    /// pending.
    /// </summary>
    static int _openedFrame, _closeAt = -1;
    /// <summary>
    /// Update uses this time to ignore the use key for the first 0.3 seconds.
    /// </summary>
    static float _openedAt;

    /// <summary>
    /// These give the canvas's top-left corner in screen pixels; Draw recomputes them on every pass
    /// before any R call.
    /// </summary>
    static float _ox, _oy;
    /// <summary>
    /// A new toast replaces the old one and restarts the timer.
    /// </summary>
    static float _toastUntil;
    static string _toast;

    /// <summary>
    /// Accent follows the station definition; Bg and Row build a new Color on each read, and the
    /// others are fixed fields.
    /// </summary>
    static Color Accent => LabHost.Def.Accent;
    static Color Bg => new(0.055f, 0.060f, 0.065f, 0.97f);
    static Color Row => new(0.12f, 0.13f, 0.14f);
    static readonly Color Sub = new(0.70f, 0.72f, 0.75f);
    static readonly Color Dim = new(0.20f, 0.21f, 0.22f);
    static readonly Color Steel = new(0.27f, 0.29f, 0.32f);
    static readonly Color Good = new(0.45f, 0.85f, 0.5f);
    static readonly Color Bad = new(0.95f, 0.45f, 0.4f);
    static readonly Color Gold = new(0.95f, 0.75f, 0.3f);

    public static void Show(LabStations.Station st)
    {
        // A second Show while the screen is open is ignored, so the caller must Close first.
        if (Open || st == null) return;
        Open = true;
        _st = st;
        _closeAt = -1;
        _toast = null;
        // Setting this to zero forces the worker labels to refresh on the first Draw.
        _labelsAt = 0f;
        // While batches are queued, the running recipe is shown as it is. Otherwise the stored
        // index is clamped into range: with 3 recipes, 5 becomes 2. Math.Max keeps the upper bound
        // at 0 when there are no recipes.
        _sel = st.Queue.Count > 0 ? st.Recipe
            : Mathf.Clamp(st.Recipe, 0, Math.Max(0, st.Spec.Recipes.Length - 1));
        _openedFrame = Time.frameCount;
        _openedAt = Time.unscaledTime;
        ElleFen.FortifyApi.OpenMenu(MenuName);
        // Input suppression stays on until Close clears it; any error from Typing is swallowed.
        ZenroLix.InputUtil.Suppressed = true;
        try { ElleFen.FortifyApi.Typing(true); } catch { }
    }

    public static void Close()
    {
        // Calling Close again does nothing.
        if (!Open) return;
        Open = false;
        _closeAt = -1;
        _st = null;
        ZenroLix.InputUtil.Suppressed = false;
        try { ElleFen.FortifyApi.Typing(false); } catch { }
        ElleFen.FortifyApi.CloseMenu(MenuName);
    }

    public static void Update()
    {
        if (!Open) return;
        // If the station or its P.Go object is gone, the screen closes itself.
        if (_st?.P?.Go == null) { Close(); return; }
        // While an Escape close is pending, all input is ignored. Escape pressed on frame 100
        // closes the screen on frame 103.
        if (_closeAt >= 0) { if (Time.frameCount >= _closeAt) Close(); return; }
        // Input is ignored for the first two frames after Show.
        if (Time.frameCount - _openedFrame < 2) return;
        if (ZenroLix.InputUtil.RawDown(KeyCode.Escape)) { _closeAt = Time.frameCount + 3; return; }
        // The use key closes at once rather than after a delay, but only after 0.3 seconds of
        // unscaled time.
        if (Time.unscaledTime - _openedAt > 0.3f
            && ZenroLix.InputUtil.RawDown(ElleFen.FortifyApi.UseKey)) Close();
    }

    /// <summary>
    /// These cache the three worker button labels; Draw refreshes them at most every 0.5 seconds,
    /// and setting _labelsAt to 0 forces a refresh.
    /// </summary>
    static string _wLabel = "", _sLabel = "", _oLabel = "";
    static float _labelsAt;

    /// <summary>
    /// Maps canvas units to screen pixels. With _s at 1.1 and _ox at 278, x=100 lands at pixel 388.
    /// </summary>
    static Rect R(float x, float y, float w, float h)
        => new(_ox + x * _s, _oy + y * _s, w * _s, h * _s);

    // Rects and text share one scale so every widget's size and every glyph's size move together.
    static float _s = 1f;

    /// <summary>
    /// Text never goes below 9 pixels: size 14 at scale 0.5 gives 7, which becomes 9.
    /// </summary>
    static int F(int size) => Mathf.Max(9, Mathf.RoundToInt(size * _s));

    static void Label(float x, float y, float w, float h, string text, int size, Color c,
                      TextAnchor a = TextAnchor.MiddleLeft, bool bold = true)
        => ZenroLix.Ui.Text(R(x, y, w, h), text, F(size), c, a, bold);

    /// <summary>
    /// Draws the button and returns true only when it is clicked while enabled. A disabled button
    /// is drawn Dim, gets no hover frame, and gets a frame only when selected.
    /// </summary>
    static bool Button(float x, float y, float w, float h, string label, Color col,
                       bool enabled = true, int size = 16, bool selected = false)
    {
        var r = R(x, y, w, h);
        bool hover = enabled && ZenroLix.Ui.Hover(r);
        var c = !enabled ? Dim : hover ? Color.Lerp(col, Color.white, 0.18f) : col;
        ZenroLix.Ui.Fill(r, c);
        if (hover || selected)
            ZenroLix.Ui.Frame(r, selected ? Accent : new Color(1f, 1f, 1f, 0.45f), Mathf.Max(1f, (selected ? 3f : 2f) * _s));
        if (label != null)
            ZenroLix.Ui.Text(r, label, F(size), enabled ? Color.white : new Color(.5f, .5f, .52f), TextAnchor.MiddleCenter);
        return enabled && ZenroLix.Ui.Click(r);
    }

    /// <summary>
    /// Draws a dark square with the sprite inset by 2 units on each side. If the sprite or its
    /// texture is null, or reading it throws, a half-size square in the fallback colour is drawn at
    /// the centre instead.
    /// </summary>
    static void Icon(float x, float y, float size, Sprite sp, Color fallback)
    {
        ZenroLix.Ui.Fill(R(x, y, size, size), new Color(0.08f, 0.085f, 0.09f));
        try { if (sp != null && sp.texture != null) { ZenroLix.Ui.Image(R(x + 2, y + 2, size - 4, size - 4), sp.texture); return; } } catch { }
        ZenroLix.Ui.Fill(R(x + size * 0.25f, y + size * 0.25f, size * 0.5f, size * 0.5f), fallback);
    }

    /// <summary>
    /// Rounds to whole minutes and raises negatives to 0. For example 135 becomes "2 h 15 min", and
    /// 59.6 rounds to 60, which becomes "1 h".
    /// </summary>
    public static string Dur(float m)
    {
        int mins = Mathf.Max(0, Mathf.RoundToInt(m));
        if (mins < 60) return mins + " min";
        int hours = mins / 60;
        mins %= 60;
        return mins != 0 ? hours + " h " + mins + " min" : hours + " h";
    }

    /// <summary>
    /// The toast stays up for 5 seconds of unscaled time.
    /// </summary>
    static void Toast(string s) { _toast = s; _toastUntil = Time.unscaledTime + 5f; }

    public static void Draw()
    {
        if (!Open || _st == null) return;
        // Fits a 1920 by 1080 layout, times 1.1, clamped to between 0.5 and 2. At 1920 by 1080, _s
        // is 1.1 and the canvas is 1364 by 990 pixels, centred with _ox at 278 and _oy at 45.
        _s = Mathf.Clamp(Mathf.Min(Screen.height / 1080f, Screen.width / 1920f) * 1.1f, 0.5f, 2f);
        _ox = (Screen.width - 1240f * _s) * 0.5f;
        _oy = (Screen.height - 900f * _s) * 0.5f;
        var st = _st; var spec = st.Spec;

        ZenroLix.Ui.Fill(R(0, 0, 1240, 900), Bg);
        ZenroLix.Ui.Frame(R(0, 0, 1240, 900), Accent, Mathf.Max(1f, 2f * _s));
        ZenroLix.Ui.Fill(R(0, 0, 1240, 6), Accent);

        Label(28, 16, 800, 44, spec.Name.ToUpperInvariant(), 30, Color.white);
        Label(28, 56, 1000, 22,
            LabHost.Def.Title + ". Load a batch from your pockets, or let one of your workers run it. It works in game time and keeps "
            + "what it makes until it's taken.", 14, Sub, TextAnchor.MiddleLeft, false);
        // Close releases the station, so returning here stops drawing for the rest of this pass.
        if (Button(1080, 18, 132, 40, "Close (Esc)", Steel, size: 15)) { Close(); return; }

        // The recipes.
        Label(28, 96, 330, 24, "RECIPES", 14, Accent);
        for (int i = 0; i < spec.Recipes.Length; i++)
        {
            var r = spec.Recipes[i];
            float y = 124 + i * 76;
            bool sel = i == _sel;
            var rr = R(28, y, 330, 68);
            bool hv = ZenroLix.Ui.Hover(rr);
            ZenroLix.Ui.Fill(rr, sel ? new Color(Accent.r * 0.35f, Accent.g * 0.35f, Accent.b * 0.35f) : hv ? new Color(0.17f, 0.18f, 0.20f) : Row);
            if (sel) ZenroLix.Ui.Frame(rr, Accent, Mathf.Max(1f, 2f * _s));
            Icon(36, y + 8, 52, LabInv.IconOfOutput(r), Accent);
            Label(98, y + 6, 254, 30, r.Name, 17, Color.white);
            Label(98, y + 34, 254, 26, "Makes " + r.OutQty + ", " + Dur(LabStations.Minutes(r)) + " a batch", 13, Sub, TextAnchor.MiddleLeft, false);
            // A green strip marks the recipe that is currently running.
            if (st.Queue.Count > 0 && st.Recipe == i) ZenroLix.Ui.Fill(R(28, y, 5, 68), Good);
            if (ZenroLix.Ui.Click(rr))
            {
                // A click changes only what is shown, unless a worker holds the station with a
                // different recipe; then the change is saved through Store.
                _sel = i;
                // A worker on this station switches to it now.
                if (st.Job != null && !string.IsNullOrEmpty(st.Job.Worker) && st.Job.Recipe != i)
                {
                    st.Job.Recipe = i; LabStations.Store(st);
                    Toast("Your worker makes " + r.Name + " from now on.");
                }
            }
        }

        // The chosen recipe's recipe.
        var rec = spec.Recipes.Length == 0 ? null : spec.Recipes[Mathf.Clamp(_sel, 0, spec.Recipes.Length - 1)];
        ZenroLix.Ui.Fill(R(384, 96, 828, 470), Row);
        if (rec != null)
        {
            Label(404, 104, 788, 34, rec.Name, 24, Color.white);
            if (!string.IsNullOrEmpty(rec.Note)) Label(404, 136, 788, 22, rec.Note, 14, Sub, TextAnchor.MiddleLeft, false);

            Label(404, 166, 300, 22, "TAKES, EACH BATCH", 13, Accent);
            float y = 192;
            // The number of whole batches the pockets can make; it decides which load buttons are
            // enabled.
            int can = LabStations.CanMake(rec);
            // Recipes with more than 3 inputs use rows 36 units tall at a 42-unit step, instead of
            // 46 and 54.
            bool many = rec.Inputs.Length > 3;
            float rh = many ? 36 : 46, step = many ? 42 : 54;
            foreach (var ing in rec.Inputs)
            {
                int have = LabInv.Have(ing);
                bool enough = have >= ing.Qty;
                Icon(404, y, rh, LabInv.IconOf(ing), Steel);
                Label(462, y, 420, rh, ing.Qty + " x " + LabInv.NameOf(ing), many ? 16 : 18, Color.white);
                Label(952, y, 240, rh, "you have " + have, many ? 15 : 16, enough ? Good : Bad, TextAnchor.MiddleRight);
                y += step;
            }
            y += 6;
            Label(404, y, 300, 22, "MAKES", 13, Accent);
            y += 26;
            Icon(404, y, 46, LabInv.IconOfOutput(rec), Accent);
            // Product outputs are named through the definition, which can give null; item outputs
            // are named through LabInv.
            string outName = rec.OutProduct != null ? LabHost.Def.Product(rec.OutProduct)?.Name : LabInv.ItemName(rec.OutItem);
            Label(462, y, 460, 46, rec.OutQty + " x " + outName, 18, Color.white);
            // Quality follows the inputs when a product goes in; otherwise the recipe's own quality is shown.
            bool qualFollows = false;
            // Quality follows the inputs if any input is a product or has AnyOfType set.
            foreach (var ing in rec.Inputs) if (ing.Product != null || ing.AnyOfType) { qualFollows = true; break; }
            // Outputs that are not products show no quality line.
            string qLine = rec.OutProduct == null ? "" : qualFollows ? "quality: as good as what goes in" : "quality: " + LabInv.QualityName(rec.Quality);
            Label(882, y, 310, 46, qLine, 14, Sub, TextAnchor.MiddleRight, false);

            // Load. Either one batch at a time, or as many as the pockets hold.
            y += 62;
            // While a different recipe is queued, the load buttons are hidden; the running recipe
            // can still be loaded, since then st.Recipe equals _sel.
            if (st.Queue.Count > 0 && st.Recipe != _sel)
            {
                Label(404, y, 788, 40, "Busy with " + st.Current?.Name + ". Wait for it to finish to start another recipe (you can still"
                    + " load more of that one).", 15, Gold, TextAnchor.MiddleLeft, false);
            }
            else
            {
                // Load returns the number of batches it loaded, and Loaded turns that number into
                // a toast.
                if (Button(404, y, 210, 46, "Load 1 batch", Accent * 0.8f + Color.black * 0.2f, can >= 1, 17, false))
                    Loaded(LabStations.Load(st, _sel, 1), rec);
                if (Button(628, y, 210, 46, "Load 5 batches", Steel, can >= 5, 17, false))
                    Loaded(LabStations.Load(st, _sel, 5), rec);
                // Load all is capped at 50. If can is 73, it loads 50; if can is 0, the button is
                // disabled and shows no count.
                int max = Math.Min(can, 50);
                if (Button(852, y, 230, 46, max > 0 ? "Load all I can (" + max + ")" : "Load all I can",
                    Steel, max >= 1, 17, false))
                    Loaded(LabStations.Load(st, _sel, max), rec);
                if (can < 1) Label(1096, y, 96, 46, "Not enough in your pockets.", 14, Bad, TextAnchor.MiddleLeft, false);
            }
        }

        // The worker.
        ZenroLix.Ui.Fill(R(28, 584, 1184, 106), Row);
        Label(48, 592, 120, 22, "WORKER", 13, Accent);
        var job = st.Job;
        bool hasW = job != null && !string.IsNullOrEmpty(job.Worker);

        // These allocate (a world search, string formatting), so they run on a beat, not every IMGUI
        // pass. Clicking a button re-reads them the same instant.
        if (Time.unscaledTime >= _labelsAt)
        {
            // Re-arms the half-second throttle before the world search runs.
            _labelsAt = Time.unscaledTime + 0.5f;
            _wLabel = LabWorkers.WorkerLabel(st);
            _sLabel = LabWorkers.ShelfLabel(st, false);
            _oLabel = LabWorkers.ShelfLabel(st, true);
        }
        Label(150, 592, 1040, 22,
            !hasW ? "Give the station to one of your workers: they keep it loaded from a shelf and put what's made on a shelf."
                : "Keeps up to " + LabWorkers.KeepLoaded + " batches of " + LabWorkers.RecipeOf(st)?.Name + " loaded from a shelf and puts what's made on a shelf."
                  + " Click a recipe to change it.", 13, Sub, TextAnchor.MiddleLeft, false);
        // The worker button is always enabled; its result becomes a toast, and zeroing _labelsAt
        // refreshes the labels on the next pass.
        if (Button(48, 620, 330, 40, _wLabel, hasW ? Accent * 0.65f + Color.black * 0.35f : Steel, true, 15))
        { Toast(LabWorkers.NextWorker(st, _sel)); _labelsAt = 0; }
        // The shelf buttons are disabled until a worker is assigned.
        if (Button(392, 620, 330, 40, _sLabel, Steel, hasW, 15))
        { Toast(LabWorkers.NextShelf(st, false)); _labelsAt = 0; }
        if (Button(736, 620, 290, 40, _oLabel, Steel, hasW, 15))
        { Toast(LabWorkers.NextShelf(st, true)); _labelsAt = 0; }
        // Without a job this defaults to on, and the button is disabled then, so job is only
        // dereferenced when a worker exists.
        bool restock = job?.Restock ?? true;
        if (Button(1040, 620, 152, 40, restock ? "Restock: on" : "Restock: off", restock ? Good * 0.55f + Color.black * 0.45f : Steel, hasW, 15))
        { job.Restock = !restock; LabStations.Store(st); Toast(job.Restock ? "The lab's own supplies on the supply shelf are bought from the bank when they run low. What goes in from you never is." : "Restock off: keep the supply shelf stocked yourself."); }
        // The status text is gold when job.Problem is set, and green otherwise.
        if (hasW && !string.IsNullOrEmpty(job.Status))
            Label(48, 664, 1144, 22, job.Status, 14, job.Problem ? Gold : Good, TextAnchor.MiddleLeft, false);

        // This station: what it's doing and what it has made.
        ZenroLix.Ui.Fill(R(28, 704, 1184, 168), Row);
        Label(48, 712, 400, 22, "AT THE STATION", 13, Accent);
        var cur = st.Current;
        if (st.Working && cur != null)
        {
            float p = LabStations.Progress(st);
            // Remaining time is the unfinished part of this batch plus every other queued batch,
            // all timed by the current recipe. With 30 minutes per batch, p at 0.4 and 3 queued,
            // that is 0.6 × 30 + 2 × 30 = 78, shown as "1 h 18 min".
            float left = (1f - p) * LabStations.Minutes(cur) + (st.Queue.Count - 1) * LabStations.Minutes(cur);
            // st.Queue[0] is passed to QualityName as the quality of the batch in progress.
            Label(48, 736, 700, 30, spec.Verb + ": " + cur.Name + ", " + st.Queue.Count + " batch" + (st.Queue.Count == 1 ? "" : "es")
                + " to go (" + LabInv.QualityName(st.Queue[0]) + ")", 18, Color.white);
            var bar = R(48, 772, 620, 18);
            ZenroLix.Ui.Fill(bar, new Color(0.06f, 0.06f, 0.07f));
            // The filled part of the bar is p times the bar's width.
            ZenroLix.Ui.Fill(new Rect(bar.x, bar.y, bar.width * p, bar.height), Accent);
            Label(680, 766, 420, 30, (p * 100f).ToString("0") + "% of this batch, about " + Dur(left) + " for all", 14, Sub, TextAnchor.MiddleLeft, false);
        }
        else Label(48, 736, 900, 30, "Idle. Pick a recipe and load a batch.", 18, Sub, TextAnchor.MiddleLeft, false);

        if (st.Tray.Count > 0)
        {
            var sb = new System.Text.StringBuilder("Ready: ");
            for (int i = 0; i < st.Tray.Count; i++)
            {
                var ready = st.Tray[i]; if (i > 0) sb.Append(", ");
                sb.Append(ready.N).Append(" x ").Append(LabInv.ItemName(ready.Id));
                // An entry with a negative Q is listed without a quality.
                if (ready.Q >= 0) sb.Append(" (").Append(LabInv.QualityName(ready.Q)).Append(')');
            }
            Label(48, 804, 880, 40, sb.ToString(), 16, Good, TextAnchor.MiddleLeft, true);
            if (Button(940, 802, 252, 46, "Take everything", Accent * 0.8f + Color.black * 0.2f, true, 17, false))
            {
                // Take returns how many it moved; if anything is left in the tray afterwards, the
                // toast reports that the pockets are full.
                int total = LabStations.Take(st);
                Toast(total <= 0 ? "No room in your pockets." : (st.Tray.Count > 0 ? "Took " + total + ". Your pockets are full; the rest stays here." : "Took " + total + "."));
            }
        }
        else
            Label(48, 804, 700, 40, "Nothing ready yet.", 15, Sub, TextAnchor.MiddleLeft, false);

        // The toast is drawn only until its time runs out.
        if (_toast != null && Time.unscaledTime < _toastUntil)
            Label(28, 874, 1184, 22, _toast, 15, Gold, TextAnchor.MiddleCenter);

        // These buttons appear only when FortifyApi.DevKeys is true.
        if (ElleFen.FortifyApi.DevKeys)
        {
            if (Button(462, 60, 140, 28, LabWorkers.DevOnShift ? "Dev: shift ON" : "Dev: shift off", Dim, true, 12))
                LabWorkers.DevOnShift = !LabWorkers.DevOnShift;
            if (Button(612, 60, 140, 28, "Dev: stock shelf", Dim, true, 12))
                LabWorkers.DevStock(st);
            if (Button(762, 60, 140, 28, "Dev: finish", Dim, true, 12))
                LabStations.DevFinish(st);
            if (Button(912, 60, 140, 28, "Dev: give all", Dim, true, 12))
                LabHost.DevGiveAll();
            // The screen closes before DevCustomer is called.
            if (Button(1062, 60, 140, 28, "Dev: customer", Dim, true, 12))
                { Close(); LabNpcs.DevCustomer(); }
        }
    }

    /// <summary>
    /// Turns a batch count from Load into a toast; 0 or less is reported as not enough in the
    /// pockets.
    /// </summary>
    static void Loaded(int n, RecipeSpec r)
    {
        if (n <= 0) { Toast("Not enough in your pockets for a batch."); return; }
        Toast("Loaded " + n + " batch" + (n == 1 ? "" : "es") + " of " + r.Name + ".");
    }
}
