using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Phone.ProductManagerApp;
using UnityEngine;
using ZenroLix;

namespace DordeTia
{
    /// <summary>
    /// Puts each product's current picture on its rows in the phone's product manager, where a row
    /// still shows a picture from before the product's own was drawn.
    /// </summary>
    internal static class LabPmPictures
    {
        private const string Slot = "EldeLio.Labs.ProductManagerPictures";

        private static float _next;
        private static float _fastUntil;
        private static int _errors;

        /// <summary>A save was loaded: check soon, and every couple of seconds for the next four
        /// minutes.</summary>
        public static void Loaded()
        {
            _fastUntil = Time.unscaledTime + 240f;
            _next = Time.unscaledTime + 2f;
        }

        public static void Update()
        {
            // Past five errors, or once another lab holds the slot (99), this stops for the
            // session.
            if (_errors > 5 || Time.unscaledTime < _next) return;
            // Before Loaded has run, _fastUntil is 0, so checks come every 15 seconds.
            _next = Time.unscaledTime + (Time.unscaledTime < _fastUntil ? 2f : 15f);
            if (!Mine()) { _errors = 99; return; } // another lab already does this

            try
            {
                ProductManagerApp pm = PlayerSingleton<ProductManagerApp>.Instance;
                if (pm == null) return;

                // Names from both lists are gathered into one log line.
                var names = new System.Collections.Generic.List<string>();
                Fix(pm.entries, names);
                Fix(pm.favouriteEntries, names);
                if (names.Count > 0) Kit.Log?.Msg("Product Manager: put the right picture on " + string.Join(", ", names)
                    + " (drawn after the list was made, so it was showing the product it was made from).");
            }
            catch (Exception e) { if (++_errors > 5) Kit.Log?.Warning(LabHost.Def.Title + ": Product Manager pictures (" + e.Message + ")."); }
        }

        /// <summary>Sets each row's picture to its product's own where it shows another.</summary>
        private static void Fix(Il2CppSystem.Collections.Generic.List<ProductEntry> list, System.Collections.Generic.List<string> names)
        {
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                ProductEntry e = list[i];
                if (e == null || e.Icon == null) continue;
                Il2CppScheduleOne.Product.ProductDefinition d = e.Definition;
                Sprite ours = d?.Icon;
                if (ours == null) continue;
                Sprite shown = e.Icon.sprite;
                // Sprites are compared by native pointer: only the very same sprite object counts
                // as already right.
                if (shown != null && shown.Pointer == ours.Pointer) continue;
                e.Icon.sprite = ours;
                if (Told.Add(d.ID)) names.Add(d.Name); // each product is named in the log once
            }
        }

        private static readonly System.Collections.Generic.HashSet<string> Told =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Whether this lab is the one that does this: the first to claim the shared slot
        /// in the app domain.</summary>
        private static bool Mine()
        {
            try
            {
                string mine = LabHost.Def.Ns;
                string got = AppDomain.CurrentDomain.GetData(Slot) as string;
                // App domain data is seen by every assembly loaded in it, so the first lab to
                // store its Ns owns the slot. A throw counts as owning it.
                if (got == null) { AppDomain.CurrentDomain.SetData(Slot, mine); return true; }
                return got == mine;
            }
            catch { return true; }
        }
    }
}
