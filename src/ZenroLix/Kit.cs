using System;
using System.Collections.Generic;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;

namespace ZenroLix
{
    /// <summary>
    /// Runs when a placed piece is aimed at. The handler reads the use key itself, and its hint is
    /// drawn for the frame. False leaves the piece to the kit's own hint.
    /// </summary>
    internal delegate bool UseHandler(Placement.Placed p, RaycastHit hit, out string hint);

    /// <summary>
    /// Runs every frame the item is held, in place of the kit's own placing. Its hint is drawn for
    /// the frame.
    /// </summary>
    internal delegate bool PlaceHandler(ItemSpec spec, Camera cam, Player player, out string hint);

    /// <summary>
    /// The kit's shared state: the mod's log and prefix, the settings it reads, and the hooks a
    /// mod hangs its own behaviour on.
    /// </summary>
    internal static class Kit
    {
        public static MelonLogger.Instance Log { get; internal set; }

        // Starts every object, material and texture name the kit makes, so the mod's own are easy to
        // tell apart.
        public static string Prefix { get; internal set; } = "";

        // Read when the catalog registers its items, so the shop's prices change after a restart; the lab
        // also reads it at each call, when a worker restocks and when the supplier is made.
        public static Func<float> PriceMultiplier;

        // The game shops a mod's items are meant for. The kit stocks no shop itself, and an item marked
        // NotSold is sold some other way (the lab's, by its supplier).
        public static string[] Stores = Array.Empty<string>();

        public static readonly Dictionary<string, UseHandler> Use = new Dictionary<string, UseHandler>();
        public static readonly Dictionary<string, PlaceHandler> CustomPlace = new Dictionary<string, PlaceHandler>();

        // Created fires for a new piece and for each piece rebuilt from the save, Removed when one is
        // picked up.
        public static event Action<Placement.Placed> Created;
        public static event Action<Placement.Placed> Removed;

        // Null lets every piece be picked up, and a null Busy never blocks.
        public static Func<Placement.Placed, bool> CanPickUp;
        public static Func<bool> Busy;

        internal static bool IsBusy()
        {
            try { return Busy != null && Busy(); }
            catch { return false; }
        }

        internal static bool MayPickUp(Placement.Placed p)
        {
            try { return CanPickUp == null || CanPickUp(p); }
            catch { return false; }
        }

        internal static void OnCreated(Placement.Placed p) => Fire(Created, p, "setting up");
        internal static void OnRemoved(Placement.Placed p) => Fire(Removed, p, "removing");

        // Each handler runs on its own, so one that throws neither stops the others nor the kit.
        private static void Fire(Action<Placement.Placed> ev, Placement.Placed p, string what)
        {
            if (ev == null) return;
            foreach (Action<Placement.Placed> h in ev.GetInvocationList())
            {
                try { h(p); }
                catch (Exception e) { Log?.Warning(what + " " + p.Spec?.Name + ": " + e.Message); }
            }
        }
    }

    // Where a catalog item goes when it is placed. Only ground pieces exist so far.
    internal enum PlaceKind { Ground }
}
