/*
 * Every three seconds, refreshes the map marker and contact cards of the given customers and then
 * of everyone connected to them. Contact cards are found by scene search, grouped by the native
 * pointer of the NPC they show, and the search is redone at most every 30 seconds. A shared set
 * keeps any NPC from being refreshed twice in one pass, so one who is both a customer and a
 * connection is handled as a customer. With dev keys on, a log report of the customers' state runs
 * twice and then stops; Reset clears the caches and timers for a fresh game.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Relations;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.Map;
using UnityEngine.AI;
using Il2CppScheduleOne.DevUtilities;

using MelonLoader;
using S1API.Products;
using UnityEngine;
using ZenroLix;

namespace DordeTia
{
    // Keeps our customers' map markers and contact cards up to date, every few seconds.
    internal static class LabMarks
    {
        /// <summary>
        /// The reset timers make the next Update search for cards at once and schedule the report
        /// afresh.
        /// </summary>
        public static void Reset() { Circles.Clear(); Done.Clear(); _circlesAt = -100; _next = 0; _reportAt = -1; _reports = 0; }

        private static float _next;
        private static bool _warned;   // one warning is enough
        private static int _reports;
        public static void Update(IList<NPC> ours)
        {
            // An empty or null list does nothing and doesn't advance the three-second timer.
            if (ours == null || ours.Count == 0 || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 3f;
            // A negative _reportAt means no report is scheduled; the first Update schedules one 25
            // seconds ahead.
            if (_reportAt < 0f) _reportAt = Time.unscaledTime + 25f;   // one check of the state once it's settled, not at every turn
            try
            {
                if (Time.unscaledTime - _circlesAt > 30f) FindCircles();
                // Done is keyed by native pointer, so a customer met again as someone's connection
                // is skipped and keeps the customer refresh.
                Done.Clear();
                // Our customers first, then everyone they're connected to.
                foreach (var m in ours) if (m != null && Done.Add(m.Pointer)) Refresh(m, true);
                foreach (var m in ours) { var cs = m != null ? m.RelationData?.Connections : null; if (cs == null) continue;
                    for (int i = 0; i < cs.Count; i++) { var c = cs[i]; if (c != null && Done.Add(c.Pointer)) Refresh(c, false); } }
                // Reports run at 25 seconds, then 150 seconds later; the second one bumps _reports
                // to 2, which sets the next time to float.MaxValue so no third runs.
                if (ElleFen.FortifyApi.DevKeys && Time.unscaledTime > _reportAt) { _reportAt = ++_reports < 2 ? Time.unscaledTime + 150f : float.MaxValue; Report(ours); }
            }
            catch (Exception e)
            {
                // Only the first failure is ever logged, from here or from Refresh.
                if (!_warned) { _warned = true; Kit.Log?.Warning(LabHost.Def.Title + ": showing the customers on the map (" + e.Message + ")."); }
            }
        }

        private static float _circlesAt = -100;
        private static float _reportAt = -1;

        /// <summary>
        /// Cards grouped by the native pointer of the NPC they show; more than one card can show
        /// the same NPC.
        /// </summary>
        private static readonly Dictionary<nint, List<RelationCircle>> Circles = new Dictionary<nint, List<RelationCircle>>();
        private static readonly HashSet<nint> Done = new();
        private static void Refresh(NPC n, bool ours)
        {
            try
            {
                var cust = n.GetComponent<Customer >();
                // Only our own customers get SetupPoI when they have no marker yet and their NPC
                // is set; connections just have an existing marker updated.
                if (cust != null){ if (ours && cust._potentialCustomerPoI_k__BackingField == null && cust.NPC  !=null) cust.SetupPoI(); cust.UpdatePotentialCustomerPoI(); }
                List<RelationCircle> rs;
                // Each of the NPC's cached cards recomputes its blackout.
                if (Circles.TryGetValue(n.Pointer, out rs)) foreach (var rc in rs) if (rc != null) rc.UpdateBlackout();
            }
            catch (Exception e) { if (!_warned){ _warned = true; Kit.Log?.Warning(LabHost.Def.Title + ": showing " + n?.FirstName + " on the map (" + e.Message + ").");}}
        }

        // The contact cards, by the NPC each one shows.
        private static void FindCircles()
        {
            _circlesAt = Time.unscaledTime; Circles.Clear();
            // Passing true includes inactive cards, so ones on closed phone screens are found too.
            var all = UnityEngine.Object.FindObjectsOfType<RelationCircle>(true);
            for (int i = 0; all != null && i < all.Length; i++)
            { var rc = all[i]; var n = rc != null ? rc.AssignedNPC : null; if (n == null) continue;
                if (!Circles.TryGetValue(n.Pointer, out var l)) Circles[n.Pointer] = l = new();
                l.Add(rc);
            }
        }

        // With dev keys on, logs each of our customers: whether they're known, who they know, their map marker and their contact cards.
        private static void Report(IList<NPC> ours)
        {
            FindCircles();
            var b = new StringBuilder(LabHost.Def.Title + ": customers on the map and in Contacts:");
            foreach (var m in ours)
            {
                if (m == null) continue;
                var rd = m.RelationData; var c = m.GetComponent<Customer >(); var pc = c != null ? c._potentialCustomerPoI_k__BackingField : null;
                int cards = Circles.TryGetValue(m.Pointer, out var rs) ? rs.Count  : 0;
                var pals = new  List<string>();
                var conns = rd?.Connections;
                for (int i = 0; conns != null && i < conns.Count; i++) { var x = conns[i]; if (x != null && x.RelationData != null && x.RelationData.Unlocked) pals.Add(x.FirstName); }
                // Unlocked customers are "a customer already"; others list the connections that
                // are unlocked; no relation data shows "?".
                string knows = rd == null ? "?" : rd.Unlocked ? "a customer already" : pals.Count > 0 ? "knows " + string.Join(", ", pals) + " (you know them)" : "knows nobody you know yet";
                b.Append($"\n  {m.FirstName} {m.LastName} [{m.Region}]: {knows}; map marker {(pc == null ? "none" : pc.enabled ? "SHOWN" : "hidden")}; contact cards {cards}");
            }
            Kit.Log?.Msg(b.ToString());
        }
    }
}
