/*
 * Drives staff members who run lab stations for the player. Every two seconds of unscaled time,
 * Update hands each station that has an assigned worker to Run. Run checks that the worker may
 * work here, finds the chosen supply and output shelves near the station, can buy low ingredients
 * with bank money, and walks the worker over. Once there, the worker unloads finished batches onto
 * the output shelf and loads new batches from the supply shelf. Purchase tallies, warning
 * cooldowns, restock times and the next tick time are static and cleared by Reset. The UI cycles
 * choices with NextWorker and NextShelf, and Write/Read save a job as a semicolon string.
 */
using System;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Storage;
using Il2CppSystem.Collections.Generic;
using ElleFen;
using ZenroLix;

namespace DordeTia
{
    // People do the job. A worker is a real staff member at one of
    // your places: they walk to the station, take each batch's ingredients
    // off the shelf you picked and put them into the machine, and
    // put what comes out on the shelf you picked.
    internal static class LabWorkers
    {
        /// <summary>
        /// Run loads up to this many minus what is already queued; with one batch queued it loads
        /// two more.
        /// </summary>
        public const int KeepLoaded = 3;       // batches a worker keeps on the go
        /// <summary>
        /// Shelves drops any storage farther than this from the station; NextShelf's hint quotes
        /// the same 30 m.
        /// </summary>
        const float ShelfRange = 30f;          // how far a shelf counts as at the station
        /// <summary>
        /// Seconds of unscaled time between Run passes; UI actions zero _next to skip the wait.
        /// </summary>
        const float Tick = 2f;
        /// <summary>
        /// Measured in AtStation with Time.time, which is scaled game time, not the unscaled time
        /// the tick uses.
        /// </summary>
        const float WalkGiveUp = 40f;          // after this, working from wherever they are

        /// <summary>
        /// When set, Issue counts every worker as on shift, whatever the employee's own OnShift
        /// reports.
        /// </summary>
        internal static bool DevOnShift;

        /// <summary>
        /// One station's worker assignment. Only Worker, Supply, Output, Restock and Recipe go
        /// through Write/Read; the other fields are runtime status rebuilt by Run and Say.
        /// </summary>
        internal sealed class Job
        {
            public int Recipe;                 // the recipe they run
            public bool Problem;               // the status is a problem
            /// <summary>
            /// The last problem text that went out; Say compares against it so the same problem is
            /// not notified twice.
            /// </summary>
            public string Told;
            public string Worker = "";         // staff id
            public string Supply = "";         // shelf it is loaded from
            public string Output = "";         // shelf made batches go to
            public bool Restock = true;        // buy in the bank when a shelf is low
            public string Status = "";
            /// <summary>
            /// Negative means no walk is under way; AtStation starts the clock on its first
            /// not-arrived call.
            /// </summary>
            public float WalkFrom = -1f;       // when they were told to come over
            /// <summary>
            /// Starting at -100 makes the first "now - OrderAt &gt; 6" check pass, so the first
            /// order goes out at once.
            /// </summary>
            public float OrderAt = -100f;      // when they were last sent / re-told
            public float ToldAt = -10000f;     // when the word went out
        }

        /// <summary>
        /// A storage entity near a station. Key is the buildable's GUID string, with "#index" added
        /// when one buildable holds several storages, so Job.Supply and Job.Output can find it
        /// again on a later call.
        /// </summary>
        internal sealed class Shelf
        {
            public string Key;
            public string Name;
            public StorageEntity S;
            public float Dist;
        }

        /// <summary>
        /// Item name to units placed since the last Report; Update reports when this is non-empty
        /// and _reportAt has passed.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, int> Bought =
            new System.Collections.Generic.Dictionary<string, int>();
        /// <summary>
        /// Warn key to the unscaled time until which that key stays silent.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, float> Warned =
            new System.Collections.Generic.Dictionary<string, float>();
        /// <summary>
        /// "shelfKey|itemId" to the unscaled time of the last restock; Restock skips that pair for
        /// 30 s after.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, float> RestockedAt =
            new System.Collections.Generic.Dictionary<string, float>();

        /// <summary>
        /// Unscaled time of the next Run pass.
        /// </summary>
        static float _next;
        /// <summary>
        /// Unscaled time after which Update may send the purchase summary.
        /// </summary>
        static float _reportAt;
        static float _boughtCost;

        /// <summary>
        /// Clears the tallies, warnings and restock times and zeroes _next, so the next Update runs
        /// a pass at once.
        /// </summary>
        public static void Reset()
        {
            Bought.Clear();
            _boughtCost = 0;
            Warned.Clear();
            RestockedAt.Clear();
            _next = 0f;
        }

        // === save =============================================================

        public static string Write(Job j)
        {
            // A job with neither a worker nor a supply shelf is saved as an empty string, so Read
            // on load yields null.
            if (j == null || (string.IsNullOrEmpty(j.Worker) && string.IsNullOrEmpty(j.Supply))) return "";
            // Layout is "w;worker;supply;output;restock;recipe". For example worker "ab", supply
            // "c#1", no output, restock on, recipe 2 gives "w;ab;c#1;;1;2".
            return "w;" + Clean(j.Worker) + ";" + Clean(j.Supply) + ";" +
                   Clean(j.Output) + ";" + (j.Restock ? 1 : 0) + ";" + j.Recipe;
        }

        public static Job Read(string s)
        {
            // Anything without the "w;" tag is not a job string.
            if (string.IsNullOrEmpty(s) || !s.StartsWith("w;", StringComparison.Ordinal)) return null;
            string[] a = s.Split(';');
            // Tag, worker, supply, output and restock must be there; a five-field string leaves
            // Recipe at 0.
            if (a.Length < 5) return null;
            // Any restock field other than exactly "0" reads as true.
            Job j = new Job { Worker = a[1], Supply = a[2], Output = a[3], Restock = a[4] != "0" };
            // A recipe field that fails to parse leaves Recipe at 0, since TryParse writes 0 on
            // failure.
            if (a.Length > 5) int.TryParse(a[5], out j.Recipe);
            return j;
        }

        /// <summary>
        /// Null becomes empty, and both separators are removed so a value can't shift the fields
        /// Read splits on.
        /// </summary>
        static string Clean(string s) { return (s ?? "").Replace(";", "").Replace("|", ""); }

        // === the place and its shelves ========================================

        // The property the station sits in (null if it's on nobody's land).
        public static Property PropertyOf(LabStations.Station st)
        {
            // Looks up the property within 12 units of the station's position; null when the
            // station has no placed object.
            if (st?.P?.Go == null) return null;
            return Placement.PropertyAt(st.P.Go.transform.position, 12f);
        }

        // Every storage rack / shelf placed near the station, nearest first.
        public static System.Collections.Generic.List<Shelf> Shelves(LabStations.Station st)
        {
            // Returns an empty list when the station is on no property, which callers show as "no
            // shelves".
            System.Collections.Generic.List<Shelf> list = new System.Collections.Generic.List<Shelf>();
            Property prop = PropertyOf(st);
            if (prop == null) return list;
            Vector3 here = st.P.Go.transform.position;

            try
            {
                // Each buildable can carry several StorageEntity children; inactive ones are
                // included by the true argument.
                foreach (BuildableItem b in prop.BuildableItems)
                {
                    if (b == null) continue;
                    try { if (b.IsDestroyed) continue; } catch { }
                    Il2CppArrayBase<StorageEntity> stores = b.GetComponentsInChildren<StorageEntity>(true);
                    if (stores == null || stores.Length == 0) continue;
                    // Falls back to a position string from Pos when the GUID can't be read, so the
                    // key is still fairly stable.
                    string bid; try { bid = b.GUID.ToString(); } catch { bid = Pos(b.transform.position); }
                    for (int i = 0; i < stores.Length; i++)
                    {
                        StorageEntity s = stores[i];
                        if (s == null) continue;
                        float d = Vector3.Distance(s.transform.position, here);
                        if (d > ShelfRange) continue;
                        string n = null;
                        // Display name is the storage's own name, else the buildable item's name,
                        // else "Storage".
                        try { n = s.StorageEntityName; } catch { }
                        if (string.IsNullOrEmpty(n))
                        {
                            try { n = b.ItemInstance?.Name; } catch { }
                        }
                        list.Add(new Shelf
                        {
                            Key = stores.Length > 1 ? bid + "#" + i : bid,
                            Name = string.IsNullOrEmpty(n) ? "Storage" : n,
                            S = s,
                            Dist = d
                        });
                    }
                }
            }
            catch (Exception e)
            {
                // An exception ends the scan, but shelves found before it are still sorted and
                // returned; the "shelves" warn key logs this at most once per half hour.
                Warn("shelves", "listing the shelves (" + e.Message + ")");
            }

            // Nearest first, so NextShelf cycles outward and NextWorker's fallback sh[0] is the
            // closest storage.
            list.Sort((a, b) => a.Dist.CompareTo(b.Dist));
            return list;
        }

        /// <summary>
        /// Case-insensitive substring test on a storage name; NextWorker uses it to prefer
        /// shelf-like storage over other containers as the default supply.
        /// </summary>
        static bool IsShelf(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string[] words = { "rack", "shelf", "shelves", "storage", "safe", "pantry", "cabinet", "locker", "crate" };
            for (int i = 0; i < words.Length; i++)
                if (name.IndexOf(words[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Linear search; null for an empty key or no match, which callers treat as unpicked or
        /// gone.
        /// </summary>
        public static Shelf Find(System.Collections.Generic.List<Shelf> list, string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            foreach (Shelf s in list) if (s.Key == key) return s;
            return null;
        }

        // === the people =======================================================

        public static System.Collections.Generic.List<Employee> Staff(Property prop)
        {
            // Copies the property's employee list into a managed list, skipping nulls; a read
            // error yields what was gathered so far.
            System.Collections.Generic.List<Employee> list = new System.Collections.Generic.List<Employee>();
            try
            {
                List<Employee> l = prop?.Employees;
                for (int i = 0; l != null && i < l.Count; i++) if (l[i] != null) list.Add(l[i]);
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Searches every owned property, not only the station's, so Issue can tell "no longer
        /// staff" apart from "works elsewhere".
        /// </summary>
        public static Employee FindWorker(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            try
            {
                List<Property> owned = Property.OwnedProperties;
                for (int p = 0; owned != null && p < owned.Count; p++)
                    foreach (Employee e in Staff(owned[p]))
                        if (Id(e) == id) return e;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The GUID string, else ID, else empty; this is the form stored in Job.Worker and compared
        /// in every lookup.
        /// </summary>
        public static string Id(Employee e)
        {
            if (e == null) return "";
            try { return e.GUID.ToString(); } catch { }
            try { return e.ID ?? ""; } catch { }
            return "";
        }

        /// <summary>
        /// Full name, else first name, else the word "Worker".
        /// </summary>
        public static string NameOf(Employee e)
        {
            try { string n = e.FullName; if (!string.IsNullOrEmpty(n)) return n; } catch { }
            try { return e.FirstName; } catch { }
            return "Worker";
        }

        /// <summary>
        /// First name when there is one, otherwise whatever NameOf gives.
        /// </summary>
        public static string First(Employee e)
        {
            try { string n = e.FirstName; if (!string.IsNullOrEmpty(n)) return n; } catch { }
            return NameOf(e);
        }

        /// <summary>
        /// The employee type's enum name, or "worker" when it can't be read.
        /// </summary>
        public static string RoleOf(Employee e)
        {
            try { return e.EmployeeType.ToString(); } catch { return "worker"; }
        }

        // === the loop =========================================================

        public static void Update()
        {
            // The summary check runs before the tick gate, so it can fire between worker passes.
            if (Bought.Count > 0 && Time.unscaledTime >= _reportAt) Report();

            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + Tick;
            // On a guest client no worker logic runs.
            if (FortifyApi.IsGuest) return;
            foreach (LabStations.Station st in LabStations.All)
            {
                // Stations without a job, a placed object or a worker are left alone.
                if (st?.Job == null || st.P?.Go == null || string.IsNullOrEmpty(st.Job.Worker)) continue;
                // Each station's errors are caught separately so one failing station does not stop
                // the rest; the warn key carries the station's spec id.
                try { Run(st); }
                catch (Exception e) { Warn("run" + st.Spec.Id, "a worker at the " + st.Spec.Name + " (" + e.Message + ")"); }
            }
        }

        // The recipe a job runs (its own pick, else whatever the station is set to).
        public static RecipeSpec RecipeOf(LabStations.Station st)
        {
            // Uses the job's own recipe when a job exists, else the station's, clamped into range:
            // 5 with three recipes gives index 2. Null when the station has no recipes.
            RecipeSpec[] r = st.Spec.Recipes;
            if (r.Length == 0) return null;
            return r[Mathf.Clamp(st.Job?.Recipe ?? st.Recipe, 0, r.Length - 1)];
        }

        /// <summary>
        /// One pass for one station. Order matters: property, worker, shelves and recipe must all
        /// check out before anything is bought, walked or moved, and each early return leaves a
        /// status for the panel.
        /// </summary>
        static void Run(LabStations.Station st)
        {
            Job j = st.Job;
            Property prop = PropertyOf(st);
            // Returned before the worker is looked up, so this status wins over any worker
            // problem.
            if (prop == null) { Say(st, "Workers only work at places you own.", true); return; }

            Employee emp = FindWorker(j.Worker);
            string who = emp != null ? First(emp) : "Your worker";

            // A non-null reason blocks work; WalkFrom is reset so a later walk gets a fresh 40 s
            // allowance.
            string why = Issue(emp, prop, who);
            if (why != null) { Say(st, why, true); j.WalkFrom = -1f; return; }

            System.Collections.Generic.List<Shelf> shelves = Shelves(st);
            Shelf supply = Find(shelves, j.Supply);
            if (supply == null) { Say(st, "Pick the shelf " + who + " takes the supplies from.", true); return; }
            // Without a chosen output shelf, made batches go back onto the supply shelf.
            Shelf made = Find(shelves, j.Output) ?? supply;

            // Clamped the same way as RecipeOf, so LoadFrom gets an index in range; Max(0, …)
            // keeps the bound valid when there are no recipes, and then r is null and the pass
            // ends.
            int recipeIx = Mathf.Clamp(j.Recipe, 0, System.Math.Max(0, st.Spec.Recipes.Length - 1));
            RecipeSpec r = RecipeOf(st);
            if (r == null) return;

            // Restocking comes before CanMake so stock bought this pass can already be loaded.
            if (j.Restock) Restock(st, r, supply, prop);

            bool unload = st.Tray.Count > 0;
            // The queue holds another recipe's batches; nothing new loads until it empties,
            // because LoadFrom keeps one recipe per machine.
            bool switching = st.Queue.Count > 0 && st.Recipe != recipeIx;
            // With KeepLoaded 3 and two queued, want is 1; a queue of three or more gives zero or
            // less, so nothing loads.
            int want = switching ? 0 : KeepLoaded - st.Queue.Count;   // batches worth loading now
            // Shelf contents are only counted when there is room to load.
            int can = want > 0 ? CanMake(r, supply.S) : 0;
            bool load = want > 0 && can > 0;

            // Nothing to move: any walk is called off and the status says whether the station is
            // busy, switching or starved.
            if (!unload && !load)
            {
                j.WalkFrom = -1f;
                if (st.Queue.Count > 0)
                {
                    Say(st, switching
                        ? who + " lets the " + (st.Current?.Name) + " finish, then switches to " + r.Name + "."
                        : who + " keeps the " + st.Spec.Name + " going: " + r.Name + ", supplies from the " + supply.Name + ".");
                }
                else
                {
                    // An empty queue with nothing loadable is a problem and names what is short,
                    // such as "2 more" of an input.
                    Say(st, who + " is waiting for supplies on the " + supply.Name + ": " + Missing(r, supply.S) + ".", true);
                }
                return;
            }

            // They get there first.
            if (!AtStation(emp, st, j))
            {
                Say(st, who + " is on the way to the " + st.Spec.Name + ".");
                return;
            }
            // Arrival ends the walk clock so the next trip starts fresh; MarkIsWorking errors are
            // ignored.
            j.WalkFrom = -1f;
            try { emp.MarkIsWorking(); } catch { }

            if (unload)
            {
                // Batches that don't fit stay in the tray, and the full-shelf problem keeps
                // showing until room frees up.
                int n = Unload(st, made.S);
                if (n > 0) Kit.Log?.Msg(LabHost.Def.Title + ": " + who + " put " + n + " on the " +
                                        made.Name + " from the " + st.Spec.Name + ".");
                if (st.Tray.Count > 0)
                    Say(st, "The " + made.Name + " is full: " + st.ReadyCount + " waiting at the station.", true);
            }

            if (load)
            {
                // May load fewer than asked when a take fails partway; LoadFrom then rolls that
                // batch back and stops.
                int n = LoadFrom(st, recipeIx, Math.Min(want, can), supply.S);
                if (n > 0)
                {
                    Say(st, who + " loaded " + n + " batch" + (n == 1 ? "" : "es") + " of " + r.Name + " from the " + supply.Name + ".");
                    Kit.Log?.Msg(LabHost.Def.Title + ": " + who + " loaded " + n + " batch(es) of " +
                                 r.Name + " into the " + st.Spec.Name + " from the " + supply.Name + ".");
                }
            }
        }

        // === the word out =====================================================

        // A problem is told once, until it changes.
        static void Say(LabStations.Station st, string text, bool problem = false)
        {
            // Status is always replaced. Only problems notify, once per distinct text; a normal
            // status clears Told, so a problem that comes back later is told again.
            Job j = st.Job;
            j.Status = text;
            j.Problem = problem;
            if (!problem) { j.Told = null; return; }
            if (j.Told == text) return;
            j.Told = text;
            j.ToldAt = Time.unscaledTime;
            // These two problems show in the panel only, without a notification.
            if (text.StartsWith("Pick", StringComparison.Ordinal) || text.StartsWith("Workers only", StringComparison.Ordinal)) return;
            try { FortifyApi.Notify(LabHost.Def.Title, st.Spec.Name + ": " + text); } catch { }
        }

        // === getting over =====================================================

        static bool AtStation(Employee e, LabStations.Station st, Job j)
        {
            // With walking turned off, or while the worker is already busy at a task, they count
            // as at the station.
            if (!LabHost.WorkersWalk) return true;
            try { if (e.IsAnyWorkInProgress()) return true; } catch { }

            Vector3 pos;
            // If the worker's position can't be read, the work goes ahead where they are.
            try { pos = e.transform.position; } catch { return true; }
            // Arrived means under 2.2 horizontally and under 2.5 vertically from the spot: 2.0
            // across and 1.0 up counts.
            Vector3 target = Front(st, pos);
            // Close by the feet is enough.
            if (Vector3.Distance(new Vector3(pos.x, target.y, pos.z), target) < 2.2f
                && Mathf.Abs(pos.y - target.y) < 2.5f) return true;

            // Sent. If they don't get there in time, they work from wherever they are.
            float now = Time.time;
            // The first not-arrived call starts the walk clock and resets OrderAt so a destination
            // is sent right away.
            if (j.WalkFrom < 0f) { j.WalkFrom = now; j.OrderAt = -100f; }
            // Past the give-up time the worker loads and unloads from wherever they stand.
            if (now - j.WalkFrom > WalkGiveUp)
            {
                if (FortifyApi.DevKeys)
                    ZenroLix.Kit.Log?.Msg("Dev: " + First(e) + " didn't reach the " + st.Spec.Name + " in " +
                                         WalkGiveUp.ToString("0") + " s (" + Vector3.Distance(pos, target).ToString("0.0") +
                                         " m away); working it anyway.");
                return true;
            }
            // The destination is re-sent at most once per six seconds of game time, in case the
            // worker stopped or was sent elsewhere.
            if (now - j.OrderAt > 6f)
            {
                j.OrderAt = now;
                try { e.SetDestination(target, false); }
                catch (Exception ex) { ZenroLix.Kit.Log?.Msg(LabHost.Def.Title + ": a worker can't be sent over (" + ex.Message + ")."); return true; }
                if (FortifyApi.DevKeys)
                    ZenroLix.Kit.Log?.Msg("Dev: sent " + First(e) + " to the " + st.Spec.Name + " (" +
                                         Vector3.Distance(pos, target).ToString("0.0") + " m away).");
            }
            return false;
        }

        // A spot beside the station, on whichever side is nearest the worker.
        static Vector3 Front(LabStations.Station st, Vector3 from)
        {
            // Four candidate spots, 0.65 past each half-extent of the station box on its front,
            // back, right and left; a box 2 deep gives front and back spots 1.65 from its centre.
            // The one nearest the worker wins by squared distance.
            Transform t = st.P.Go.transform;
            Vector3 b = st.Spec.Box;
            Vector3[] pts =
            {
                t.position + t.forward * (b.z * 0.5f + 0.65f),
                t.position - t.forward * (b.z * 0.5f + 0.65f),
                t.position + t.right * (b.x * 0.5f + 0.65f),
                t.position - t.right * (b.x * 0.5f + 0.65f)
            };
            Vector3 best = pts[0];
            float bd = float.MaxValue;
            foreach (Vector3 p in pts)
            {
                float d = (p - from).sqrMagnitude;
                if (d < bd) { bd = d; best = p; }
            }
            return best;
        }

        // === the shelves ======================================================

        static System.Collections.Generic.List<ItemSlot> SlotsOf(StorageEntity s)
        {
            // A managed list of the storage's non-null slots; a null storage or read error gives
            // an empty or partial list.
            System.Collections.Generic.List<ItemSlot> l = new System.Collections.Generic.List<ItemSlot>();
            try
            {
                List<ItemSlot> slots = s?.ItemSlots;
                for (int i = 0; slots != null && i < slots.Count; i++) if (slots[i] != null) l.Add(slots[i]);
            }
            catch { }
            return l;
        }

        /// <summary>
        /// Item IDs are compared ordinally, ignoring case.
        /// </summary>
        static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        // What there is to work with on a shelf for one input.
        public static int HaveIn(InputSpec i, System.Collections.Generic.List<ItemSlot> slots)
        {
            // Item inputs count slot quantities whose ID matches. Product inputs count bags that
            // LabInv.Matches accepts, each weighted by LabInv.Per: three bags at 5 each count as
            // 15.
            int have = 0;
            foreach (ItemSlot slot in slots)
            {
                ItemInstance item = slot.ItemInstance;
                if (item == null) continue;
                if (i.Item != null) { if (Same(item.ID, i.Item)) have += slot.Quantity; continue; }
                Il2CppScheduleOne.Product.ProductItemInstance pi = item.TryCast<Il2CppScheduleOne.Product.ProductItemInstance>();
                if (LabInv.Matches(i, pi)) have += pi.Quantity * LabInv.Per(pi);
            }
            return have;
        }

        public static int CanMake(RecipeSpec r, StorageEntity s)
        {
            // The fewest runs any input allows, capped at 99. Needing 2 and 3 with 7 and 10 on the
            // shelf gives min(3, 3) = 3 batches. A recipe with no inputs can make none.
            if (r == null || r.Inputs.Length == 0) return 0;
            System.Collections.Generic.List<ItemSlot> slots = SlotsOf(s);
            int n = 99;
            foreach (InputSpec i in r.Inputs) n = Math.Min(n, HaveIn(i, slots) / Math.Max(1, i.Qty));
            return n;
        }

        /// <summary>
        /// Lists the shortfall per input, e.g. "1 more" of one and "4 more" of another, or
        /// "nothing" when all are there.
        /// </summary>
        static string Missing(RecipeSpec r, StorageEntity s)
        {
            System.Collections.Generic.List<ItemSlot> slots = SlotsOf(s);
            var need = new System.Collections.Generic.List<string>();
            foreach (InputSpec i in r.Inputs)
            {
                int have = HaveIn(i, slots);
                if (have < i.Qty) need.Add((i.Qty - have) + " more " + LabInv.NameOf(i));
            }
            return need.Count > 0 ? string.Join(", ", need) : "nothing";
        }

        // Plain items by id, or else product bags cut apart.
        // Either all of `n` come off, or nothing does.
        static bool TakeFrom(InputSpec i, int n, ref int qsum, ref int qn, StorageEntity s)
        {
            // The total is checked first, so the item path below never takes part of n.
            System.Collections.Generic.List<ItemSlot> slots = SlotsOf(s);
            if (HaveIn(i, slots) < n) return false;

            // Plain items come off slot by slot until n units are gone.
            if (i.Item != null)
            {
                int left = n;
                foreach (ItemSlot slot in slots)
                {
                    if (left <= 0) break;
                    ItemInstance item = slot.ItemInstance;
                    if (item == null || !Same(item.ID, i.Item)) continue;
                    int take = Math.Min(slot.Quantity, left);
                    slot.ChangeQuantity(-take, false);
                    left -= take;
                }
                return left <= 0;
            }

            // Product bags: the smallest grams first, so a nearly-empty bag goes before a full one.
            var cuts = new System.Collections.Generic.List<Cut>();
            var bags = new System.Collections.Generic.List<(ItemSlot, Il2CppScheduleOne.Product.ProductItemInstance, int)>();
            foreach (ItemSlot slot in slots)
            {
                Il2CppScheduleOne.Product.ProductItemInstance pi = slot.ItemInstance?.TryCast<Il2CppScheduleOne.Product.ProductItemInstance>();
                if (LabInv.Matches(i, pi)) bags.Add((slot, pi, LabInv.Per(pi)));
            }
            // Sorted by amount per bag, smallest first.
            bags.Sort((a, b) => a.Item3.CompareTo(b.Item3));

            int want = n;
            foreach ((ItemSlot slot, Il2CppScheduleOne.Product.ProductItemInstance pi, int per) in bags)
            {
                if (want <= 0) break;
                // Bags needed, rounded up and capped by the stack: want 7 at 5 per bag opens two
                // bags.
                int take = Math.Min(pi.Quantity, (want + per - 1) / per);     // whole bags we break open
                if (take <= 0) continue;
                // Continuing the example: 10 opened, 7 used, 3 loose left over.
                int grams = take * per;
                int used = Math.Min(grams, want);
                int left = grams - used;

                ProductDefinition def = pi.Definition?.TryCast<ProductDefinition>();
                if (left > 0)
                {
                    // Loose leftovers must be recreated from the product definition, so a bag
                    // without one can't be split.
                    if (def == null) continue;
                    // The loose grams left over go back on the shelf.
                    bool opened = slot.Quantity == take;
                    int roomFor = 0;
                    try { roomFor = s.HowManyCanFit(new Il2CppScheduleOne.Product.ProductItemInstance(def, left, pi.Quality, null)); }
                    catch { }
                    // This stack is skipped; later, larger bags may still cover the amount.
                    if (!opened && roomFor < left) continue;       // a bag left over, nowhere to put the loose grams
                }

                cuts.Add(new Cut {
                    Slot = slot, Items = take, Used = used, Left = left,
                    Def = def, Q = (int)pi.Quality,
                    Pack = pi.AppliedPackaging
                });
                want -= used;
            }
            // Not enough could be planned, so nothing on the shelf has changed yet.
            if (want > 0) return false;

            // Cut, then put the loose grams and the opened container back.
            foreach (Cut c in cuts)
            {
                // Quality is summed weighted by the amount used, so LoadFrom can average it across
                // all inputs.
                c.Slot.ChangeQuantity(-c.Items, false);
                qsum += c.Q * c.Used;
                qn += c.Used;
                if (c.Left > 0 && c.Def != null)
                {
                    // Loose leftovers go back at the original quality; insert errors are ignored.
                    try { s.InsertItem(new Il2CppScheduleOne.Product.ProductItemInstance(c.Def, c.Left, (EQuality)c.Q, null), true); } catch { }
                }
                if (c.Pack != null)
                {
                    try
                    {
                        // The emptied packaging goes back as items only when there is room for it.
                        ItemInstance box = c.Pack.GetDefaultInstance(c.Items);
                        if (box != null && s.CanItemFit(box, c.Items)) s.InsertItem(box, true);
                    }
                    catch { }
                }
            }
            return true;
        }

        /// <summary>
        /// One planned removal from a bag slot: bags taken, amount used, amount left loose, and
        /// what is needed to rebuild the leftovers and the packaging.
        /// </summary>
        sealed class Cut
        {
            public ItemSlot Slot;
            public int Items, Used, Left;
            public ProductDefinition Def;
            public int Q;
            public Il2CppScheduleOne.Product.Packaging.PackagingDefinition Pack;
        }

        static int LoadFrom(LabStations.Station st, int recipe, int n, StorageEntity s)
        {
            // An out-of-range recipe or a queue of another recipe loads nothing.
            if (recipe < 0 || recipe >= st.Spec.Recipes.Length) return 0;
            if (st.Queue.Count > 0 && st.Recipe != recipe) return 0;       // one recipe per machine at a time
            RecipeSpec r = st.Spec.Recipes[recipe];

            int loaded = 0;
            for (int b = 0; b < n; b++)
            {
                // Rechecked each batch, since earlier batches used up shelf stock.
                if (CanMake(r, s) < 1) break;

                int qsum = 0, qn = 0;
                bool ok = true;
                // What the shelf held before this batch, put back if a later input can't be taken.
                var held = new System.Collections.Generic.List<(ItemSlot, ItemInstance)>();
                // Each slot's current item is recorded with GetCopy, and cleared slots as null,
                // before any input is taken.
                foreach (ItemSlot slot in SlotsOf(s)) held.Add((slot, slot.ItemInstance?.GetCopy(slot.Quantity)));
                foreach (InputSpec i in r.Inputs)
                {
                    // Inputs are taken in recipe order; the first that can't be fully taken ends
                    // the batch.
                    if (!TakeFrom(i, i.Qty, ref qsum, ref qn, s)) { ok = false; break; }
                }
                if (!ok)
                {
                    // Every slot is put back as it was before this batch, undoing inputs already
                    // taken; earlier batches stay loaded.
                    foreach ((ItemSlot slot, ItemInstance item) in held) { if (item != null) slot.SetStoredItem(item); else slot.ClearStoredInstance(); }
                    Warn("take" + st.Spec.Id, "a worker couldn't take everything for a batch of " + r.Name);
                    break;
                }

                // Average quality of the product used, rounded and clamped to 0–4: 2 units at 3
                // and 1 at 1 give 7/3 ≈ 2. With only plain items, qn is 0 and the recipe's own
                // quality is used.
                int q = qn > 0 ? Mathf.Clamp(Mathf.RoundToInt(qsum / (float)qn), 0, 4) : r.Quality;
                st.Recipe = recipe;
                // The timer starts only when the machine was idle or had no start time; otherwise
                // running batches keep their timing.
                if (st.Queue.Count == 0 || st.Start < 0) st.Start = LabStations.Now;
                st.Queue.Add(q);
                loaded++;
            }
            // Saving, redrawing and the sound happen once per call, not per batch.
            if (loaded > 0)
            {
                LabStations.Store(st);
                LabStations.Show(st);
                LabHost.Sound(st.P, true);
            }
            return loaded;
        }

        /// <summary>
        /// Moves each tray entry onto the shelf in stack-limit pieces while there is room, counting
        /// down the entry's amount. The guard caps it at 64 pieces per entry per pass.
        /// </summary>
        static int Unload(LabStations.Station st, StorageEntity s)
        {
            int put = 0;
            foreach (LabStations.Ready rd in st.Tray)
            {
                ItemDefinition def = null;
                try { def = Registry.GetItem(rd.Id); } catch { }
                // Entries whose item ID isn't in the registry stay in the tray.
                if (def == null) continue;
                ProductDefinition pd = def.TryCast<ProductDefinition>();
                int stack = Math.Max(1, def.StackLimit);
                int guard = 0;
                while (rd.N > 0 && guard++ < 64)
                {
                    int q = Math.Min(stack, rd.N);
                    ItemInstance inst = Make(def, pd, rd.Q, q);
                    int fit = 0;
                    try { fit = s.HowManyCanFit(inst); } catch { }
                    if (fit <= 0) break;                            // shelf full: the rest waits
                    // When only part fits, a smaller instance is made for just that much.
                    if (fit < q) { q = fit; inst = Make(def, pd, rd.Q, q); }
                    if (inst == null) break;
                    s.InsertItem(inst, true);
                    rd.N -= q;
                    put += q;
                }
            }
            // Only fully moved entries leave the tray; the rest wait for the next pass.
            st.Tray.RemoveAll(x => x.N <= 0);
            if (put > 0) { LabStations.Store(st); LabStations.Show(st); }
            return put;
        }

        /// <summary>
        /// Products get the quality clamped to 0–4, with a negative quality meaning 2; other items
        /// use their default instance. Null on any exception.
        /// </summary>
        static ItemInstance Make(ItemDefinition def, ProductDefinition pd, int quality, int q)
        {
            try
            {
                if (pd != null)
                    return new Il2CppScheduleOne.Product.ProductItemInstance(pd, q,
                        (EQuality)Mathf.Clamp(quality < 0 ? 2 : quality, 0, 4), null);
                return def.GetDefaultInstance(q);
            }
            catch { return null; }
        }

        // === buying stock =====================================================

        static void Restock(LabStations.Station st, RecipeSpec r, Shelf supply, Property prop)
        {
            // Only plain-item inputs are bought; product inputs are never restocked.
            foreach (InputSpec i in r.Inputs)
            {
                if (i.Item == null) continue;
                ItemDef def = LabHost.Def.Item(i.Item);
                if (def == null) continue;

                string rkey = supply.Key + "|" + i.Item;
                // Each shelf-and-item pair is restocked at most once per 30 s.
                if (RestockedAt.TryGetValue(rkey, out float at) && Time.unscaledTime - at < 30f) continue;

                System.Collections.Generic.List<ItemSlot> slots = SlotsOf(supply.S);
                int have = HaveIn(i, slots);
                // With Qty 2, buying starts below 6 on the shelf.
                if (have >= i.Qty * 3) continue;                        // three runs' worth is on the shelf

                ItemDefinition idef = null;
                try { idef = Registry.GetItem(i.Item); } catch { }
                if (idef == null) continue;

                // Tops up to six runs: Qty 2 with 4 on the shelf wants 8, then trimmed to what
                // fits.
                int want = i.Qty * 3 * 2 - have;                        // back up to six runs' worth
                int fit = 0;
                try { fit = supply.S.HowManyCanFit(idef.GetDefaultInstance(1)); } catch { }
                want = Math.Min(want, fit);
                // The warning and its notification repeat at most once per half hour per shelf and
                // item.
                if (want <= 0) { Warn("full" + supply.Key + i.Item, "no room on the " + supply.Name + " to restock " + idef.Name, true); continue; }

                // Unit price times the optional price multiplier, never below zero; an unreadable
                // balance counts as 0.
                float cost = Mathf.Max(0f, def.Price * (Kit.PriceMultiplier?.Invoke() ?? 1f));
                float bal = 0; try { bal = S1API.Money.Money.GetOnlineBalance(); } catch { }
                // Trimmed to what the bank covers: balance 50 at 12 each buys 4.
                if (cost > 0 && bal < cost * want) want = (int)(bal / cost);
                if (want <= 0) { Warn("bank" + i.Item, "not enough in the bank to restock " + idef.Name + " for the " + st.Spec.Name, true); continue; }

                int left = want, placed = 0;
                while (left > 0)
                {
                    int q = Math.Min(Math.Max(1, idef.StackLimit), left);
                    ItemInstance item = idef.GetDefaultInstance(q);
                    if (item == null) break;
                    supply.S.InsertItem(item, true);
                    left -= q;
                    placed += q;
                }
                if (placed > 0)
                {
                    RestockedAt[rkey] = Time.unscaledTime;
                    if (cost > 0)
                    {
                        // One bank transaction for the whole purchase, with the negative unit
                        // price and the count placed.
                        try { S1API.Money.Money.CreateOnlineTransaction("Restock: " + idef.Name, -cost, placed, LabHost.Def.Title + " at " + prop?.PropertyName); }
                        catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": restock payment (" + e.Message + ")."); }
                    }
                    Bought.TryGetValue(idef.Name, out int t);
                    Bought[idef.Name] = t + placed;
                    _boughtCost += cost * placed;
                    // The first purchase after a summary sets a 20 s gathering window; later
                    // purchases don't push it back.
                    if (_reportAt < Time.unscaledTime) _reportAt = Time.unscaledTime + 20f;
                    Kit.Log?.Msg(LabHost.Def.Title + ": restocked " + placed + "x " + idef.Name + " on the " + supply.Name +
                                 " ($" + (cost * placed).ToString("N0") + ").");
                }
            }
        }

        /// <summary>
        /// One notification lists every item bought and the total spent, then the tallies reset and
        /// the next summary waits at least 60 s.
        /// </summary>
        static void Report()
        {
            var parts = new System.Collections.Generic.List<string>();
            foreach (System.Collections.Generic.KeyValuePair<string, int> kv in Bought)
                parts.Add(kv.Value + "x " + kv.Key);
            try { FortifyApi.Notify("Workers restocked", string.Join(", ", parts) + ": $" + _boughtCost.ToString("N0") + " from the bank."); } catch { }
            Bought.Clear();
            _boughtCost = 0;
            _reportAt = Time.unscaledTime + 60f;
        }

        /// <summary>
        /// Logs at most once per key per 1800 s of unscaled time; with tell, also notifies with the
        /// first letter capitalized. text must not be empty.
        /// </summary>
        static void Warn(string key, string text, bool tell = false)
        {
            if (Warned.TryGetValue(key, out float keep) && Time.unscaledTime < keep) return;
            Warned[key] = Time.unscaledTime + 1800f;                    // once a half hour
            Kit.Log?.Msg(LabHost.Def.Title + ": " + text + ".");
            if (tell) { try { FortifyApi.Notify(LabHost.Def.Title, char.ToUpperInvariant(text[0]) + text.Substring(1) + "."); } catch { } }
        }

        /// <summary>
        /// A position string to one decimal, used as a shelf key when the buildable's GUID can't be
        /// read.
        /// </summary>
        static string Pos(Vector3 p) { return "p" + p.x.ToString("0.0") + "_" + p.y.ToString("0.0") + "_" + p.z.ToString("0.0"); }

        // === dev: stock a shelf for testing ===================================

        public static void DevStock(LabStations.Station st)
        {
            // Puts six runs' worth of each input at quality 3 on the supply shelf, stopping per
            // input once it no longer fits. The item is found by its ID, else the named product,
            // else any product of the input's type. Zeroing _next makes the worker act on the next
            // Update.
            Job j = st?.Job;
            Shelf s = j == null ? null : Find(Shelves(st), j.Supply);
            if (s == null) { Kit.Log?.Msg("Dev stock: pick a worker and a supply shelf first."); return; }
            RecipeSpec r = RecipeOf(st);
            if (r == null) return;
            foreach (InputSpec i in r.Inputs)
            {
                int want = i.Qty * 3 * 2;
                string key = i.Item ?? (i.Product != null ? LabHost.Def.Product(i.Product)?.Id : LabInv.AnyOfTypeId(i.Type ?? LabHost.Def.InputType));
                ItemDefinition idef = null;
                try { idef = Registry.GetItem(key); } catch { }
                if (idef == null) continue;
                ProductDefinition pd = idef.TryCast<ProductDefinition>();
                int stack = Math.Max(1, idef.StackLimit);
                while (want > 0)
                {
                    int q = Math.Min(stack, want);
                    ItemInstance inst = Make(idef, pd, 3, q);
                    if (inst == null || !s.S.CanItemFit(inst, q)) break;
                    s.S.InsertItem(inst, true);
                    want -= q;
                }
                Kit.Log?.Msg("Dev stock: " + (i.Qty * 3 * 2 - want) + "x " + idef.Name + " on the " + s.Name + ".");
            }
            _next = 0f;
        }

        // === choosing in the UI ================================================

        public static string NextWorker(LabStations.Station st, int selectedRecipe)
        {
            Property prop = PropertyOf(st);
            if (prop == null) return "Workers only work at places you own. Put the station down at one of yours.";
            System.Collections.Generic.List<Employee> staff = Staff(prop);
            if (staff.Count == 0) return "Nobody works at this place yet. Hire a worker, give them a bed here, then pick them.";

            // Creates the job on first pick with the recipe chosen in the panel.
            Job j = st.Job ?? (st.Job = new Job { Recipe = selectedRecipe });
            int ix = -1;
            // If the current worker isn't on this staff, ix stays -1 and cycling starts at the
            // first employee.
            for (int i = 0; i < staff.Count; i++) if (Id(staff[i]) == j.Worker) ix = i;
            int next = ix + 1;
            // Stepping past the last employee clears the worker, so cycling includes a "no worker"
            // choice.
            if (next >= staff.Count)
            {
                j.Worker = ""; j.Status = ""; j.Told = null; LabStations.Store(st);
                return "No worker: the station only runs when you load it.";
            }
            Employee e = staff[next];
            j.Worker = Id(e);
            j.Recipe = selectedRecipe;
            j.Told = null;
            // When no supply shelf is set or it is gone, the first shelf-like name is picked, else
            // the nearest storage.
            if (string.IsNullOrEmpty(j.Supply) || Find(Shelves(st), j.Supply) == null)
            {
                System.Collections.Generic.List<Shelf> sh = Shelves(st);
                Shelf guess = sh.Find(x => IsShelf(x.Name));
                j.Supply = guess != null ? guess.Key : (sh.Count > 0 ? sh[0].Key : "");
            }
            j.Status = "";
            _next = 0f;
            LabStations.Store(st);
            return NameOf(e) + " (" + RoleOf(e) + ") runs the " + st.Spec.Name + " now.";
        }

        /// <summary>
        /// Output cycles through the shelves plus a "none" step that sends made batches to the
        /// supply shelf. Supply wraps back to the nearest shelf, since there is no empty choice for
        /// it.
        /// </summary>
        public static string NextShelf(LabStations.Station st, bool output)
        {
            System.Collections.Generic.List<Shelf> list = Shelves(st);
            if (list.Count == 0) return "No shelves near this station. Put a storage rack within 30 m of it.";
            Job j = st.Job ?? (st.Job = new Job { Recipe = Math.Max(0, st.Recipe) });
            string cur = output ? j.Output : j.Supply;
            int ix = -1;
            // An unknown or empty current key leaves ix at -1, so the first, nearest shelf comes
            // next.
            for (int i = 0; i < list.Count; i++) if (list[i].Key == cur) ix = i;
            int next = ix + 1;
            if (output)
            {
                if (next >= list.Count) { j.Output = ""; LabStations.Store(st); return "What's made goes on the supply shelf."; }
                j.Output = list[next].Key;
            }
            else
            {
                if (next >= list.Count) next = 0;       // no third choice
                j.Supply = list[next].Key;
            }
            _next = 0f;
            LabStations.Store(st);
            Shelf s = list[next];
            return output ? "What's made goes on the " + s.Name + " (" + s.Dist.ToString("0") + " m away)."
                          : "Supplies come from the " + s.Name + " (" + s.Dist.ToString("0") + " m away).";
        }

        // === labels for the panel ==============================================

        public static string WorkerLabel(LabStations.Station st)
        {
            // "gone" means the saved id matches no employee on any owned property.
            Job j = st.Job;
            if (j == null || string.IsNullOrEmpty(j.Worker)) return "Worker: none";
            Employee e = FindWorker(j.Worker);
            return e != null ? "Worker: " + NameOf(e) + " (" + RoleOf(e) + ")" : "Worker: gone (pick another)";
        }

        /// <summary>
        /// An empty output key shows the supply-shelf fallback Run uses; a saved key no longer near
        /// the station shows as gone.
        /// </summary>
        public static string ShelfLabel(LabStations.Station st, bool output)
        {
            Job j = st.Job;
            string key = j == null ? null : (output ? j.Output : j.Supply);
            if (output && string.IsNullOrEmpty(key)) return "Goes to: the supply shelf";
            if (string.IsNullOrEmpty(key)) return "Supplies from: pick a shelf";
            Shelf s = Find(Shelves(st), key);
            string where = s != null ? s.Name + " (" + s.Dist.ToString("0") + " m)" : "a shelf that's gone";
            return (output ? "Goes to: " : "Supplies from: ") + where;
        }

        // What keeps the worker from the station (null when nothing does). The dev shift button counts as on shift.
        static string Issue(Employee emp, Property prop, string who)
        {
            // Checked in order: still staff anywhere, staff at this property, then on shift.
            if (emp == null) return who + " isn't one of your staff any more. Pick another worker.";
            string id = Id(emp);
            if (!Staff(prop).Exists(e => Id(e) == id)) return who + " works at another of your places, not this one.";
            // If OnShift can't be read, only the dev switch decides.
            bool on = DevOnShift; try { on = on || emp.OnShift; } catch { }
            return on ? null : who + " is off shift. The station waits until they're back.";
        }
    }
}
