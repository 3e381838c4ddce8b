using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;

namespace ZenroLix
{
    /// <summary>
    /// Keeps a mod's customers among the game's own local customers, the roster it runs deals for.
    /// One the roster has lost is put back.
    /// </summary>
    internal static class Locals
    {
        // The customers put back this session, so each is logged once.
        private static readonly HashSet<IntPtr> Kept = new HashSet<IntPtr>();

        // Cheap when nothing is missing, so it can be called each frame.
        public static void Keep(IList<NPC> npcs, string title)
        {
            var roster = Customer.Locals;
            if (npcs == null || roster == null) return;
            foreach (var npc in npcs)
            {
                var c = npc != null ? npc.GetComponent<Customer>() : null;
                if (c == null || roster.Contains(c)) continue;
                roster.Add(c);
                if (Kept.Add(c.Pointer)) Kit.Log?.Msg(title + ": " + npc.FullName + " is one of the locals again.");
            }
        }

        public static void Reset() { Kept.Clear(); }
    }
}
