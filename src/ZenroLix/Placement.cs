using System;
using System.Collections.Generic;
using ElleFen;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using Property = Il2CppScheduleOne.Property.Property;

namespace ZenroLix
{
    /// <summary>
    /// Pieces put down in the world: placing a held catalog item on the ground, finding a piece by
    /// aim or collider, using and picking it up, and the record each one keeps for the save.
    /// </summary>
    internal static class Placement
    {
        // Pieces are used within this distance of the camera, and the ground is placed on a little
        // further out.
        internal const float Reach = 3.5f;
        private const float PlaceReach = 5f;

        internal sealed class Placed
        {
            public ItemSpec Spec { get; internal set; }
            public GameObject Go { get; internal set; }
            // The piece's own state, written by its mod. UpdateRecord puts it in the saved record.
            public string Text { get; set; }
            // Whatever its mod keeps on it while it exists. Never saved.
            public object State { get; set; }
            internal Record Rec;
        }

        // What the save keeps of one piece: the spec id, position, rotation (x, y, z, w) and Text.
        internal sealed class Record
        {
            public string Id;
            public float[] At, Turn;
            public string Text;
        }

        private static readonly List<Placed> All = new List<Placed>();
        private static readonly Dictionary<int, Placed> ByGo = new Dictionary<int, Placed>();

        /// <summary>
        /// A ray from the camera along its view, up to range. A hit on the player's own body is
        /// stepped through, a few times at most.
        /// </summary>
        public static bool Aim(Camera cam, float range, Player player, out RaycastHit hit)
        {
            hit = default;
            if (cam == null) return false;
            Vector3 from = cam.transform.position, dir = cam.transform.forward;
            float left = range;
            for (int i = 0; i < 4 && left > 0f; i++)
            {
                if (!Physics.Raycast(from, dir, out hit, left, ~0, QueryTriggerInteraction.Ignore)) return false;
                if (player == null || hit.collider == null || !hit.collider.transform.IsChildOf(player.transform)) return true;
                from = hit.point + dir * 0.01f;
                left -= hit.distance + 0.01f;
            }
            return false;
        }

        // The piece the collider is part of, or null.
        public static Placed FindPlaced(Collider c)
        {
            for (var t = c != null ? c.transform : null; t != null; t = t.parent)
                if (ByGo.TryGetValue(t.gameObject.GetInstanceID(), out var p) && p.Go != null) return p;
            return null;
        }

        // Puts a piece down as it is, with no checks, nothing taken from the pockets and empty Text.
        public static Placed PlaceFree(ItemSpec spec, Vector3 position, Quaternion rotation)
            => Make(spec, position, rotation, "");

        // Copies the piece's Text and where it stands into the record the next save writes.
        public static void UpdateRecord(Placed p)
        {
            if (p?.Rec == null) return;
            p.Rec.Text = p.Text ?? "";
            if (p.Go == null) return;
            Vector3 v = p.Go.transform.position;
            Quaternion q = p.Go.transform.rotation;
            p.Rec.At = new[] { v.x, v.y, v.z };
            p.Rec.Turn = new[] { q.x, q.y, q.z, q.w };
        }

        // The nearest owned property whose origin is within radius, or null on nobody's land.
        public static Property PropertyAt(Vector3 position, float radius)
        {
            Property best = null;
            float bestD = radius;
            var owned = Property.OwnedProperties;
            for (int i = 0; owned != null && i < owned.Count; i++)
            {
                var pr = owned[i];
                if (pr == null) continue;
                float d = Vector3.Distance(pr.transform.position, position);
                if (d <= bestD) { best = pr; bestD = d; }
            }
            return best;
        }

        /// <summary>
        /// One frame of the player's part, returning the hint to show. A held item with its own
        /// CustomPlace handler is left to it. Otherwise a piece within reach is used or picked up,
        /// and a held ground item is placed where the player aims.
        /// </summary>
        internal static string Tick()
        {
            var pl = Player.Local;
            var cam = PlayerSingleton<PlayerCamera>.Instance?.Camera ?? Camera.main;
            if (pl == null || cam == null) return null;
            var slot = PlayerSingleton<PlayerInventory>.Instance?.equippedSlot;
            var held = Catalog.Get(slot?.ItemInstance?.ID);
            string hint = null;
            if (held != null && Kit.CustomPlace.TryGetValue(held.Id, out var custom) && custom != null)
            {
                custom(held, cam, pl, out hint);
                // The handler gives the hint; a piece aimed at is still picked up as with an empty hand.
                RaycastHit at;
                Hold(Aim(cam, Reach, pl, out at) ? FindPlaced(at.collider) : null);
                return hint;
            }
            RaycastHit hit;
            if (!Aim(cam, held != null ? PlaceReach : Reach, pl, out hit)) { PickupHold.Held(null); return null; }
            var p = FindPlaced(hit.collider);
            if (p != null) return Vector3.Distance(cam.transform.position, hit.point) <= Reach ? Aimed(p, hit) : null;
            PickupHold.Held(null);
            if (held == null || held.Kind != PlaceKind.Ground) return null;
            if (!InputUtil.MouseDown(0)) return held.Name + ": [Left Click] Place";
            PlaceFree(held, hit.point, Facing(hit.point, pl.transform.position, held.RotateStep));
            slot.ChangeQuantity(-1, false);
            return null;
        }

        // Its Use handler speaks for it if it has one. Holding right click picks it up when
        // Kit.CanPickUp allows.
        private static string Aimed(Placed p, RaycastHit hit)
        {
            string hint = null;
            bool free = Kit.MayPickUp(p);
            if (!Kit.Use.TryGetValue(p.Spec.Id, out var use) || use == null || !use(p, hit, out hint))
                hint = p.Spec.Name + (free ? "    [Hold Right Click] Pick up" : "");
            Hold(p);
            return hint;
        }

        // Use may have opened a screen, and then the hold waits.
        private static void Hold(Placed p)
        {
            if (p == null || !Kit.MayPickUp(p) || Kit.IsBusy()) PickupHold.Held(null);
            else if (PickupHold.Held(p.Go)) PickUp(p);
        }

        // The piece goes back into the pockets, or stays where it is when they're full.
        private static void PickUp(Placed p)
        {
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            ItemInstance one = Registry.GetItem(p.Spec.Id)?.GetDefaultInstance(1);
            if (inv == null || one == null || !inv.CanItemFitInInventory(one, 1))
            {
                FortifyApi.Notify(p.Spec.Name, "No room in your pockets to pick it up.");
                return;
            }
            inv.AddItemToInventory(one);
            Kit.OnRemoved(p);
            Forget(p);
            UnityEngine.Object.Destroy(p.Go);
        }

        /// <summary>
        /// Turned so its front (+z) faces the player, snapped to the spec's step. With step 90 and
        /// the player at the origin, a piece at (0.3, 0, 2.5) turns 180 degrees.
        /// </summary>
        private static Quaternion Facing(Vector3 at, Vector3 player, float step)
        {
            Vector3 d = player - at;
            float yaw = d.x * d.x + d.z * d.z < 1e-6f ? 0f : Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            if (step > 0f) yaw = Mathf.Round(yaw / step) * step;
            return Quaternion.Euler(0f, yaw, 0f);
        }

        private static Placed Make(ItemSpec spec, Vector3 position, Quaternion rotation, string text)
        {
            var go = UnityEngine.Object.Instantiate(Catalog.Template(spec), position, rotation);
            go.name = Kit.Prefix + spec.Id;
            go.SetActive(true);
            var p = new Placed { Spec = spec, Go = go, Text = text ?? "", Rec = new Record { Id = spec.Id } };
            All.Add(p);
            ByGo[go.GetInstanceID()] = p;
            UpdateRecord(p);
            if (spec.Kind == PlaceKind.Ground)
            {
                // Workers path round the piece, and trees under it go.
                Bounds b = Footprint(go);
                Models.NavBlock(go, b.center, b.size);
                TreeCut.Add(Key(go), position, Mathf.Max(b.extents.x, b.extents.z));
            }
            Kit.OnCreated(p);
            return p;
        }

        private static string Key(GameObject go) => Kit.Prefix + "piece_" + go.GetInstanceID();

        // The box colliders' extent in the piece's own space, or a point at its origin without any.
        private static Bounds Footprint(GameObject go)
        {
            var b = new Bounds(Vector3.zero, Vector3.zero);
            bool any = false;
            foreach (var c in go.GetComponentsInChildren<BoxCollider>(true))
                for (int i = 0; i < 2; i++)
                {
                    var pt = go.transform.InverseTransformPoint(c.transform.TransformPoint(c.center + c.size * (i == 0 ? -0.5f : 0.5f)));
                    if (!any) { b = new Bounds(pt, Vector3.zero); any = true; }
                    else b.Encapsulate(pt);
                }
            return b;
        }

        private static void Forget(Placed p)
        {
            All.Remove(p);
            if (p.Go != null) { ByGo.Remove(p.Go.GetInstanceID()); TreeCut.Remove(Key(p.Go)); }
        }

        internal static List<Record> Records() => All.ConvertAll(p => p.Rec);

        // Rebuilds the saved pieces, each firing Created with its Text. A record whose item the
        // catalog no longer has is dropped.
        internal static void Rebuild(List<Record> recs)
        {
            foreach (var r in recs)
            {
                var spec = Catalog.Get(r?.Id);
                if (spec == null || r.At == null || r.At.Length < 3 || r.Turn == null || r.Turn.Length < 4)
                {
                    Kit.Log?.Warning("Placed pieces: '" + r?.Id + "' isn't in the catalog any more, so it was left out.");
                    continue;
                }
                try { Make(spec, new Vector3(r.At[0], r.At[1], r.At[2]), new Quaternion(r.Turn[0], r.Turn[1], r.Turn[2], r.Turn[3]), r.Text); }
                catch (Exception e) { Kit.Log?.Warning("Placed pieces: " + spec.Name + " (" + e.Message + ")."); }
            }
        }

        // The save went: every piece goes with it, firing nothing.
        internal static void Clear()
        {
            foreach (var p in All) if (p.Go != null) UnityEngine.Object.Destroy(p.Go);
            All.Clear();
            ByGo.Clear();
        }
    }
}
