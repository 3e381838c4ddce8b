using System;
using System.Collections.Generic;
using System.Linq;

namespace DordeTia
{
    /// <summary>The game's dead drops by name and GUID; names are matched without case.</summary>
    internal static class DeadDrops
    {
        private static List<S1API.DeadDrops.DeadDropInstance> All()
        {
            try { return S1API.DeadDrops.DeadDropManager.All?.Where(d => d != null).ToList() ?? new List<S1API.DeadDrops.DeadDropInstance>(); }
            catch { return new List<S1API.DeadDrops.DeadDropInstance>(); }
        }

        /// <summary>The GUID of the drop with this name, or null.</summary>
        public static string Guid(string name)
        {
            var d = All().FirstOrDefault(x => string.Equals(x.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));
            return d?.GUID;
        }

        /// <summary>Every drop's name, for telling the player what there is.</summary>
        public static string Names
        {
            get { var n = All().Select(d => d.Name).ToList(); return n.Count > 0 ? string.Join(", ", n) : "none yet"; }
        }

        /// <summary>The drop's name; the GUID itself when no drop has it.</summary>
        public static string NameOf(string guid)
        {
            return All().FirstOrDefault(d => string.Equals(d.GUID, guid, StringComparison.OrdinalIgnoreCase))?.Name ?? guid;
        }

        /// <summary>The GUID of the first drop that is neither taken nor our own; null when none is left.</summary>
        public static string FirstFree(IEnumerable<string> taken, string own)
        {
            var used = new HashSet<string>(taken ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (own != null) used.Add(own);
            return All().FirstOrDefault(d => d.GUID != null && !used.Contains(d.GUID))?.GUID;
        }
    }
}
