using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using S1API.Entities;
using S1API.Entities.Appearance;
using S1API.Map;
using ElleFen;
using ZenroLix;
using Object = UnityEngine.Object;

namespace DordeTia
{
    // The specific NPCs: one supplier and a handful of customers per lab. Everything
    // generic lives in ZenroLix; this is the content.
    internal static class LabNpcs
    {
        internal static LabSupplierNpc SupplierNpc;
        internal static readonly List<LabCustomerNpc> Customers = new List<LabCustomerNpc>();
        private static float _introAt = -1f;

        // The meet spots found per region, cached after the first lookup.
        private static readonly Dictionary<Region, List<Vector3>> SpotCache = new Dictionary<Region, List<Vector3>>();

        // Fixed meet spots per region, used when the loaded map gives none.
        private static readonly Dictionary<Region, Vector3[]> Known = new Dictionary<Region, Vector3[]>
        {
            [Region.Northtown] = new[] { V(-79.2f, -3.9f, 131.8f), V(-47.3f, -5.0f, 164.3f), V(-25.6f, -4.0f, 158.6f), V(-22.5f, -3.9f, 145.9f), V(-3.5f, -4.01f, 118.9f), V(-30.8f, 0.0f, 112.7f), V(-55.8f, 0.1f, 104.3f), V(-35.2f, 0.0f, 84.7f), V(-45.1f, 0.1f, 74.2f) },
            [Region.Westville] = new[] { V(-75.2f, -2.5f, 40.5f), V(-136.8f, -5.3f, 19.9f), V(-136.8f, -3.9f, 41.5f), V(-110.4f, -4.0f, 54.9f), V(-62.2f, -2.5f, 41.9f), V(-143.4f, -3.9f, 114.3f), V(-142.2f, -3.3f, 106.2f), V(-177.3f, -3.8f, 92.0f), V(-85.1f, -5.4f, 66.7f) },
            [Region.Downtown] = new[] { V(-10.1f, 0.0f, 88.5f), V(8.1f, 0.1f, 93.0f), V(46.7f, 0.0f, 101.5f), V(46.0f, 0.09f, 67.2f), V(-11.7f, 0.06f, 34.6f), V(0.9f, 0.0f, -5.3f), V(-32.7f, -2.4f, 16.8f) },
            [Region.Docks] = new[] { V(-73.3f, -2.4f, -49.6f), V(-97.3f, -2.5f, -37.2f), V(-54.6f, -2.4f, -85.2f), V(-10.4f, 0.0f, -115.6f), V(-11.3f, -4.46f, -2.3f) },
            [Region.Suburbia] = new[] { V(83.4f, 4.0f, -122.3f), V(80.3f, 0.0f, -21.0f), V(111.1f, 4.0f, -112.5f), V(19.6f, 0.0f, -83.4f), V(47.4f, 0.0f, -4.9f), V(75.7f, 4.0f, -77.9f), V(39.8f, 0.0f, -42.2f) },
            [Region.Uptown] = new[] { V(80.0f, 0.0f, 36.6f), V(123.7f, 0.1f, 22.8f), V(108.4f, 0.0f, 69.5f), V(71.7f, 0.09f, 24.6f), V(81.2f, 0.09f, 67.0f), V(136.1f, 0.0f, 31.1f) },
        };

        private static Vector3 V(float x, float y, float z)
        {
            return new Vector3(x, y, z);
        }

        // Meet points this lab's customers stand at: the city's own delivery-location
        // stands in the region, the fixed Known batch as a fallback, then a fixed batch
        // around the Northtown lair when nothing else is available.
        public static Vector3[] Spots(Region region, int index)
        {
            // Lists are cached per region even when they came from a fallback, so the map is
            // searched once per region per session.
            if (!SpotCache.TryGetValue(region, out List<Vector3> all) || all.Count == 0)
            {
                all = new List<Vector3>();
                try
                {
                    Map map = Object.FindObjectOfType<Map>();
                    Il2CppReferenceArray<DeliveryLocation> locs = map?.GetRegionData((EMapRegion)(int)region)?.RegionDeliveryLocations;
                    for (int i = 0; locs != null && i < locs.Length; i++)
                    {
                        DeliveryLocation d = locs[i];
                        if (d != null && d.CustomerStandPoint != null)
                            all.Add(d.CustomerStandPoint.position);
                    }
                }
                catch (Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: finding spots in {region} ({e.Message})."); }

                // Known spots are used only when the map yields no stand points at all.
                if (all.Count == 0 && Known.TryGetValue(region, out Vector3[] k))
                    all.AddRange(k);
                // Nothing found at all: a fixed batch near the Northtown lair stands in.
                if (all.Count == 0)
                {
                    all.Add(new Vector3(-53.6f, 1.065f, 67.8f));
                    all.Add(new Vector3(-28.06f, 1.065f, 62.07f));
                    all.Add(new Vector3(-42.0f, 1.065f, 65.0f));
                    all.Add(new Vector3(-60.0f, 1.065f, 62.0f));
                    Kit.Log?.Warning($"{LabHost.Def.Title}: no spots found in {region}; using Northtown.");
                }
                else if (FortifyApi.DevKeys) Kit.Log?.Msg($"{LabHost.Def.Title}: {all.Count} spots in {region}.");
                SpotCache[region] = all;
            }

            // The fallbacks mean a cached list always has at least one entry, so the modulo below
            // never divides by zero.
            int count = all.Count;

            // Each customer gets its own three spots: `2*index`, the one after it, and
            // the one three on, wrapping around the list.
            int a = index * 2;
            // Each customer takes spots 2i, 2i+1 and 2i+3, wrapped by count, so neighbours share
            // one: with 7 spots, index 0 gets 0, 1, 3 and index 1 gets 2, 3, 5. Index must be
            // non-negative, since a negative remainder would index out of range.
            return new[] { all[a % count], all[(a + 1) % count], all[(a + 3) % count] };
        }

        // Dev hotkey: log every delivery-location stand per region from the loaded map
        // data, then the supplier's state and every dead drop. Once per session.
        private static bool _dumped;
        public static void DevDump()
        {
            if (_dumped || !FortifyApi.DevKeys) return;
            try
            {
                Map map = Object.FindObjectOfType<Map>();
                // Returning before _dumped is set lets the dump run again on a later call.
                if (map == null) return;    // not loaded yet; try again next tick
                // Set before the loop so a partial failure still counts as the one dump.
                _dumped = true;
                foreach (EMapRegion r in Enum.GetValues(typeof(EMapRegion)))
                {
                    Il2CppReferenceArray<DeliveryLocation> locs = map.GetRegionData(r)?.RegionDeliveryLocations;
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; locs != null && i < locs.Length; i++)
                    {
                        Vector3? p = locs[i]?.CustomerStandPoint?.position;
                        if (p != null) sb.Append($" ({p.Value.x:0.0}f,{p.Value.y:0.00}f,{p.Value.z:0.0}f)");
                    }
                    Kit.Log?.Msg($"Spots {r}:{sb}");
                }
                // The supplier's status, order limit, shop and stash.
                LabSupplierNpc s = SupplierNpc;
                if (s != null)
                {
                    global::S1API.Shops.Shop shop = s.Supplier.Shop;
                    string limit = "?";
                    try
                    {
                        var comp = s.gameObject.GetComponent<Il2CppScheduleOne.Economy.Supplier>();
                        if (comp != null) limit = "$" + comp.GetDeadDropLimit().ToString("N0");
                    }
                    catch { }
                    Kit.Log?.Msg($"Supplier {s.FirstName}: {s.Supplier.Status}, order limit now {limit}, " +
                                 $"shop '{shop?.Name}' sells {string.Join(", ", shop?.GetItemIds() ?? new string[0])}. " +
                                 $"Stash: {StashWhere() ?? "(not a dead drop)"}.");
                }
                foreach (global::S1API.DeadDrops.DeadDropInstance d in global::S1API.DeadDrops.DeadDropManager.All)
                    Kit.Log?.Msg($"Drop {d.Name} [{d.Region}] ({d.Position.x:0},{d.Position.y:0},{d.Position.z:0}) " +
                                 $"'{d.Description}' {d.GUID}");
            }
            catch (Exception e) { _dumped = true; Kit.Log?.Warning("Spots dump: " + e.Message); }
        }

        // Dev hotkey: take the customer of ours nearest the player, unlock him if needed,
        // force a deal offer and log the result.
        public static void DevCustomer()
        {
            try
            {
                Il2CppScheduleOne.PlayerScripts.Player me = Il2CppScheduleOne.PlayerScripts.Player.Local;
                LabCustomerNpc best = null;
                float bestDist = float.MaxValue;
                foreach (LabCustomerNpc c in Customers)
                    if (c?.gameObject != null)
                    {
                        // With no local player every distance is 0, and the strict comparison
                        // below keeps the first live customer.
                        float dist = me != null ? (c.gameObject.transform.position - me.transform.position).sqrMagnitude : 0f;
                        if (dist < bestDist) { bestDist = dist; best = c; }
                    }
                if (best == null) { Kit.Log?.Msg($"Dev: no {LabHost.Def.Title} customers ({Customers.Count})."); return; }

                // Unlocked before the offer is forced, so the offer goes to an unlocked customer.
                if (!best.Relationship.IsUnlocked) best.Relationship.Unlock();

                bool opened = best.Customer.ForceDealOffer();
                Vector3 at = best.gameObject.transform.position;
                string offered = "";
                try
                {
                    var comp = best.gameObject.GetComponent<Il2CppScheduleOne.Economy.Customer>();
                    offered = comp?.OfferedContractInfo?.Products?.GetCommaSeperatedString() ?? "";
                }
                catch { }
                Kit.Log?.Msg($"Dev: {best.FirstName} {best.LastName} at {at}, deal offered {opened}: {offered}. Spots: {string.Join(" ", Spots(LabHost.Def.Region, 0))}");
                FortifyApi.Notify(LabHost.Def.Title, best.FirstName + " wants a deal (test).");
            }
            catch (Exception e) { Kit.Log?.Warning("Dev customer: " + e.Message); }
        }

        // The supplier's item catalogue: every station id, item id and the pack id of this lab.
        public static IEnumerable<string> SupplierItems()
        {
            LabDef d = LabHost.Def;
            foreach (StationSpec s in d.Stations) yield return s.Id;
            foreach (ItemDef i in d.Items) yield return i.Id;
            // The pack id is listed only when the lab defines a pack.
            if (d.Pack != null) yield return d.Pack.Id;
        }

        // The look every lab citizen shares: sex, build, skin, eyes, hair, face, clothes
        // and optional accessories.
        public static void Dress(NPCPrefabBuilder.AvatarDefaultsBuilder av, PersonSpec p)
        {
            av.Gender = p.Gender;
            av.Height = p.Height;
            av.Weight = p.Weight;
            av.SkinColor = p.Skin;
            av.LeftEyeLidColor = p.Skin;
            av.RightEyeLidColor = p.Skin;
            av.EyeBallTint = Color.white;
            av.PupilDilation = 0.7f;
            // Gender above 0.5 gets the smaller, thinner brows.
            av.EyebrowScale = p.Gender > 0.5f ? 0.85f : 1f;
            av.EyebrowThickness = p.Gender > 0.5f ? 0.6f : 0.9f;
            // A null hair path becomes an empty one.
            av.HairPath = p.Hair ?? "";
            av.HairColor = p.HairCol;
            av.WithFaceLayer(p.Face, Color.black);
            av.WithBodyLayer(p.Top, p.TopCol);
            av.WithBodyLayer(p.Bottom, p.BottomCol);
            av.WithAccessoryLayer(p.Shoes, p.ShoeCol);
            if (p.Head != null) av.WithAccessoryLayer(p.Head, p.HeadCol);     // hat / mask
            if (p.Chest != null) av.WithAccessoryLayer(p.Chest, p.ChestCol);  // bag / vest
            if (p.Neck != null) av.WithAccessoryLayer(p.Neck, p.NeckCol);     // necklace
        }

        // The supplier's stash, human-readable; null until it sits somewhere other than
        // its starting location.
        internal static string StashWhere()
        {
            try
            {
                GameObject go = SupplierNpc?.gameObject;
                Il2CppScheduleOne.Economy.Supplier comp = go != null ? go.GetComponent<Il2CppScheduleOne.Economy.Supplier>() : null;
                SupplierStash stash = comp != null ? comp.Stash : null;
                string d = stash != null ? stash.locationDescription : null;
                // Null also covers a missing description; the caller treats null as not placed
                // yet.
                if (string.IsNullOrWhiteSpace(d) || d.Contains("starting location")) return null;
                // The trailing full stop is cut so the text can sit inside StashText's sentence,
                // e.g. "behind the shed." becomes "behind the shed".
                return d.Trim().TrimEnd('.');
            }
            catch { return null; }
        }

        // The game NPCs behind our customers, rebuilt whenever the customer count changes.
        private static readonly List<Il2CppScheduleOne.NPCs.NPC> _gameNpcs = new List<Il2CppScheduleOne.NPCs.NPC>();
        private static int _gameNpcsFor = -1;

        // Clears all state for a new session.
        public static void Reset()
        {
            SupplierNpc = null;
            Customers.Clear();
            _introAt = -1f;
            _introDone = false;
            _gameNpcs.Clear();
            // -1 matches no count, so the next LinkLocals rebuilds the list.
            _gameNpcsFor = -1;
            Locals.Reset();
            LabMarks.Reset();
        }

        // Hand the customers' game NPCs to the locals machinery and the lab marks.
        private static void LinkLocals()
        {
            // With no customers, neither Locals nor LabMarks is updated.
            if (Customers.Count == 0) return;
            // Only a change in count rebuilds the list; the same count keeps the earlier NPCs.
            if (_gameNpcsFor != Customers.Count)
            {
                _gameNpcsFor = Customers.Count;
                _gameNpcs.Clear();
                foreach (LabCustomerNpc c in Customers)
                {
                    Il2CppScheduleOne.NPCs.NPC game = c?.gameObject != null ? c.gameObject.GetComponent<Il2CppScheduleOne.NPCs.NPC>() : null;
                    if (game != null) _gameNpcs.Add(game);
                }
            }
            Locals.Keep(_gameNpcs, LabHost.Def.Title);
            LabMarks.Update(_gameNpcs);
        }

        // Every 2 s (unscaled), host only, until done: unlock the supplier, send the
        // welcome / stash text.
        private static float _next;
        private static bool _introDone;
        public static void Update()
        {
            LinkLocals();
            // LinkLocals runs every frame; only the supplier texts are throttled.
            if (_introDone || Time.unscaledTime < _next) return;
            // Unscaled time keeps the 2 s tick running when the game's time scale changes.
            _next = Time.unscaledTime + 2f;

            LabSupplierNpc npc = SupplierNpc;
            if (npc == null || !FortifyApi.IsHost) return;
            try
            {
                LabDef d = LabHost.Def;

                // Unlocking is cheap and idempotent: do it on sight so his order shop exists.
                if (!npc.Relationship.IsUnlocked)
                {
                    npc.Supplier.Unlock();
                    // Start the arrival clock from the unlock.
                    if (_introAt < 0f) _introAt = Time.unscaledTime + 6f;
                    // Returning here leaves the texts to a later tick, after the unlock has taken
                    // effect.
                    return;
                }
                // A supplier already unlocked, as on a loaded save, still waits 6 s before
                // texting.
                if (_introAt < 0f) _introAt = Time.unscaledTime + 6f;
                if (Time.unscaledTime < _introAt) return;

                // Kept in save data, so the intro is texted once per save, not once per session.
                if (FortifyApi.GetData("Intro") != "1")
                {
                    npc.SendTextMessage(d.SupplierIntro, null, 1f);
                    FortifyApi.SetData("Intro", "1");
                    Kit.Log?.Msg(d.Title + ": " + d.Supplier.First + " texted you.");
                    // The stash text follows at least 4 s later; with the 2 s tick that is roughly
                    // 4 to 6 s.
                    _introAt = Time.unscaledTime + 4f;      // breathing room for the stash text
                    return;
                }
                string stashed = FortifyApi.GetData("Stash");
                // Saves holding the bare flag "1" are read as the old drop name, or the current
                // one, before comparing.
                if (stashed == "1") stashed = d.OldStashDrop ?? d.StashDrop;   // older saves
                // The text is sent again whenever the stored drop differs, ignoring case, from the
                // lab's current stash drop.
                if (!string.Equals(stashed, LabHost.StashDrop, StringComparison.OrdinalIgnoreCase))
                {
                    string where = StashWhere();
                    // A null location is retried for 40 s after the intro clock; after that the
                    // code records the stash anyway with a warning.
                    if (where == null && Time.unscaledTime - _introAt < 40f) return;   // shop/drop not synced yet: retry
                    if (where != null && !string.IsNullOrEmpty(d.StashText))
                    {
                        npc.SendTextMessage(d.StashText.Replace("{where}", where), null, 1f);  // we know where it is
                        Kit.Log?.Msg($"{d.Title}: {d.Supplier.First}'s stash is {where}.");
                    }
                    else Kit.Log?.Warning($"{d.Title}: {d.Supplier.First}'s stash isn't at a dead drop.");
                    // Stored even when no text went out, so a failed lookup is not retried in
                    // later sessions; "1" stands in when the lab has no stash drop.
                    FortifyApi.SetData("Stash", LabHost.StashDrop ?? "1");               // remember regardless
                }
                _introDone = true;
            }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": the supplier (" + e.Message + ").");  _introDone = true; }
        }
    }
}
