using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using S1API.Entities;
using ElleFen;
using ZenroLix;

namespace DordeTia
{
    // When another supplier's setup names the same stash dead drop as one of
    // this assembly's suppliers, ours is moved to the first free drop instead.
    internal static class StashRoute
    {
        /// <summary>
        /// The drop each supplier type had when first seen, recorded before any move. Every later
        /// Resolve restarts from it rather than from a drop it already moved to.
        /// </summary>
        private static readonly Dictionary<Type, string> Original = new Dictionary<Type, string>();
        private static bool _hooked, _bound;
        private static string _moved;

        public static void Hook(Harmony h)
        {
            if (_hooked) return;
            _hooked = true;
            try
            {
                MelonEvents.OnSceneWasLoaded.Subscribe((int _, string name) =>
                {
                    // A new scene re-arms BeforeReady and the dev test. Resolve only runs for the
                    // "Main" scene.
                    _bound = false;
                    _testAt = -1f;
                    _tested = false;
                    if (name == "Main") Resolve();
                });
            }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def?.Title + ": the supplier's stash won't move if another mod uses it (" + e.Message + ")."); }

            // S1API also finishes a supplier's setup in EnsureReady; looking
            // again before each one goes through keeps the rule ahead of it.
            try
            {
                var ready = typeof(S1API.Entities.NPC).Assembly
                    .GetType("S1API.Internal.Entities.SupplierRuntimeCoordinator")
                    ?.GetMethod("EnsureReady", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (ready != null && h != null)
                    h.Patch(ready, prefix: new HarmonyMethod(typeof(StashRoute), nameof(BeforeReady)));
            }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def?.Title + ": checking the supplier's stash as suppliers arrive (" + e.Message + ")."); }
        }

        // Runs for every kind of S1API NPC, so this has to be able to tell when
        // the one going through is one of ours.
        private static void BeforeReady(object config)
        {
            // Once one of this assembly's setups has gone through EnsureReady, the rest of the
            // scene skips the work.
            if (_bound) return;
            try
            {
                Resolve();
                var table = Configs();
                if (config == null || table == null) return;
                // This is reference equality, so only the exact setup object stored in the table
                // matches, and only under a key type from this assembly.
                foreach (DictionaryEntry e in table)
                    if (e.Value == config && e.Key is Type t && t.Assembly == typeof(StashRoute).Assembly)
                    {
                        _bound = true;
                        break;
                    }
            }
            catch { }
        }

        private static float _testAt = -1f;

        /// <summary>
        /// Null when the static field is missing or isn't an IDictionary; callers then do nothing.
        /// </summary>
        private static IDictionary Configs()
            => typeof(S1API.Entities.NPC).GetField("TypeToBuiltSupplierDefaults", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) as IDictionary;

        /// <summary>
        /// A null config gives a null property, which callers treat as nothing to move.
        /// </summary>
        private static PropertyInfo StashProp(object config)
            => config?.GetType().GetProperty("StashDeadDropGuid", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        // Dev check: a made-up supplier setup is placed on this supplier's drop,
        // Resolve() runs, the result is reported, and everything is put back.
        private static bool _tested;
        public static void DevTestOnce()
        {
            if (_tested || !FortifyApi.DevKeys) return;
            // Waits 30 seconds after the first call so the real setups are in place first.
            if (_testAt < 0f) { _testAt = UnityEngine.Time.unscaledTime + 30f; return; }
            if (UnityEngine.Time.unscaledTime < _testAt) return;
            _tested = true;
            string name = LabHost.Def?.Title;

            var table = Configs();
            Type labT = typeof(StashRoute).Assembly.GetTypes().FirstOrDefault(t => !t.IsAbstract && typeof(LabSupplierNpc).IsAssignableFrom(t));
            object own = table != null && labT != null && table.Contains(labT) ? table[labT] : null;
            var stash = StashProp(own);
            if (own == null || stash == null) { Kit.Log?.Msg("Dev stash test (" + name + "): no supplier setup to test."); return; }
            string before = stash.GetValue(own) as string;
            string rerouted = LabHost.Rerouted;
            string moved = _moved;
            // Probed against the drop this setup started on, which can have
            // been moved already.
            string baseline;
            if (!Original.TryGetValue(labT, out baseline) || string.IsNullOrEmpty(baseline)) baseline = before;
            Type probeT = typeof(StashRouteProbe);
            try
            {
                object probe;
                // If no usable constructor exists, an uninitialized object is used. Only its stash
                // property is ever set.
                try { probe = Activator.CreateInstance(own.GetType(), true); }
                catch { probe = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(own.GetType()); }
                StashProp(probe).SetValue(probe, baseline);
                // Stored under a private key type, so Resolve counts it as another supplier
                // holding the baseline drop.
                table[probeT] = probe;
                Resolve();
                string got = stash.GetValue(own) as string;
                // Passing means the stash ended on a different drop, compared case-insensitively
                // like the taken table.
                Kit.Log?.Msg(!string.Equals(got, baseline, StringComparison.OrdinalIgnoreCase)
                    ? $"Dev stash test ({name}): passed. With another mod's supplier at {DeadDrops.NameOf(baseline)}, {LabHost.Def.Supplier.First}'s stash would move to {DeadDrops.NameOf(got)}."
                    : $"Dev stash test ({name}): FAILED, with another supplier at {DeadDrops.NameOf(baseline)} the stash didn't move.");
            }
            catch (Exception e)
            {
                Kit.Log?.Warning($"Dev stash test ({name}): {e.Message}");
            }
            finally
            {
                // Always back to exactly how it was, whether the test ran to
                // the end or threw halfway.
                try { table.Remove(probeT); } catch { }
                try { stash.SetValue(own, before); } catch { }
                // Put back too, so the probe's move neither sticks nor suppresses the next real
                // move message.
                LabHost.Rerouted = rerouted;
                _moved = moved;
                Kit.Log?.Msg($"Dev stash test ({name}): put back; the stash stays {LabNpcs.StashWhere() ?? DeadDrops.NameOf(before)}.");
            }
        }

        public static void Resolve()
        {
            // Each of this assembly's suppliers starts from its original drop
            // and moves only if another supplier's setup uses that drop.
            try
            {
                var table = Configs();
                if (table == null) return;
                var labTypes = typeof(StashRoute).Assembly.GetTypes()
                    .Where(t => !t.IsAbstract && typeof(LabSupplierNpc).IsAssignableFrom(t)).ToList();
                if (labTypes.Count == 0) return;
                foreach (Type labT in labTypes)
                {
                object own = table.Contains(labT) ? table[labT] : null;
                var stash = StashProp(own);
                if (own == null || stash == null) continue;
                string our;
                // The first time a type is seen, its current drop becomes its original.
                if (!Original.TryGetValue(labT, out our)) Original[labT] = our = stash.GetValue(own) as string;
                if (string.IsNullOrEmpty(our)) continue;
                // Resetting to the original first undoes an earlier move once the other supplier
                // no longer uses that drop.
                stash.SetValue(own, our);
                LabHost.Rerouted = null;
                // The drop each other supplier is set up at, and which one.
                var taken = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Keys are case-insensitive, and the first supplier found keeps the name. If TypeX
                // holds "A" and TypeY holds "a", the table keeps A -> TypeX. Our own entry is
                // skipped.
                foreach (DictionaryEntry e in table)
                    if (e.Key != labT && e.Value != null
                        && StashProp(e.Value) is { } p && p.GetValue(e.Value) is string g && !string.IsNullOrEmpty(g) && !taken.ContainsKey(g))
                        taken[g] = (e.Key as Type)?.Name ?? "another supplier";
                if (!taken.TryGetValue(our, out string who)) continue;
                // Every drop in use goes in, plus our own. Null means no drop is left.
                string moved = DeadDrops.FirstFree(taken.Keys, our);
                if (moved == null) { Kit.Log?.Warning(LabHost.Def.Title + ": " + DeadDrops.NameOf(our) + " is used by another mod's supplier (" + who + ") and there's no free dead drop to move to."); continue; }
                stash.SetValue(own, moved);
                LabHost.Rerouted = moved;
                // Logged only when the destination changes, so repeated runs from each EnsureReady
                // stay quiet.
                if (_moved != moved) { _moved = moved; Kit.Log?.Msg(LabHost.Def.Title + ": another mod's supplier (" + who + ") keeps its stash at " + DeadDrops.NameOf(our) + ", so " + LabHost.Def.Supplier.First + "'s stash is at " + DeadDrops.NameOf(moved) + " instead."); }
                }
            }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def?.Title + ": checking the supplier's stash (" + e.Message + ")."); }
        }

        /// <summary>
        /// Empty on purpose; it exists only as a key no real supplier type can equal.
        /// </summary>
        private sealed class StashRouteProbe { }
    }
}
