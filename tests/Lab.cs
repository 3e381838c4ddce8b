// The one started game every test shares (the mod and its stand-ins are static), and the tidying each test starts from.
using System.IO;
using System.Linq;
using DordeTia;
using Example;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SupernovaMod.Tests
{
    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<Lab> { }

    /// <summary>The game as the example starts it, with what it prints kept for the tests to read.</summary>
    public sealed class Lab : System.IDisposable
    {
        public readonly StringWriter Out = new StringWriter();
        public readonly Game G;

        public Lab() { G = new Game(Out); G.Start(); }

        public void Dispose() { try { Directory.Delete(G.SaveFolder, true); } catch (IOException) { } }

        /// <summary>Runs example commands and returns what the game printed meanwhile.</summary>
        public string Run(params string[] lines)
        {
            Out.GetStringBuilder().Clear();
            foreach (string l in lines) Program.Run(G, l);
            return Out.ToString();
        }

        /// <summary>No screen, no pieces placed, empty pockets and shelves, the settings as shipped, the player back
        /// at the door looking at the floor in front, a minute after the test before.</summary>
        public void Fresh()
        {
            LabScreen.Close();
            foreach (KeyCode k in new[] { KeyCode.Mouse1, KeyCode.LeftControl }) Input.SetKey(k, false);
            ZenroLix.Placement.Clear();
            LabStations.Reset(); LabWorkers.Reset();
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            foreach (ItemSlot s in inv.hotbarSlots) s.SetStoredItem(null);
            inv.equippedSlot = null;
            foreach (var sh in World.Shelves) foreach (ItemSlot s in sh.ItemSlots) s.SetStoredItem(null);
            foreach (var (k, v) in new[] { ("TimeMultiplier", "1"), ("PriceMultiplier", "1"), ("WorkersWalk", "true"),
                ("SupplierStash", ""), ("DevKeys", "false"), ("Starstruck", "true") })
                MelonPreferences.SetFromText(k, v);
            SupernovaMod.Starstruck.End();
            LabWorkers.DevOnShift = false;
            World.Worker.OnShift = true;
            S1API.Money.Money.SetOnlineBalance(5000f);
            Time.SetFrame(60f);   // a minute on, past an earlier test's restock and report windows
            Run("at 0 0 -2", "look 0 0 0.5");
        }

        /// <summary>Places a station on the floor just in front of the player, as holding it and clicking does.</summary>
        internal LabStations.Station Place(string id)
        {
            Run("give " + id + " 1", "equip " + id, "look 0 0 0.5", "key Mouse0", "look 0 0.8 0.5");
            return LabStations.All[LabStations.All.Count - 1];
        }

        /// <summary>The GUI text drawn in the last frame, one label a line.</summary>
        public string Screen() => string.Join("\n", GUI.Drawn.Select(d => d.text));

        /// <summary>Whether a picture shows anything: some pixel isn't fully transparent.</summary>
        public static bool Shows(Sprite s) => LabPack.Read(s, out _, out _).Any(p => p.a > 0);

        /// <summary>How many of an item the pockets hold.</summary>
        public int Count(string id) => (int)PlayerSingleton<PlayerInventory>.Instance.GetAmountOfItem(id);

        /// <summary>The game's NPC behind an S1API character.</summary>
        public NPC Game(S1API.Entities.NPC n) => n.gameObject.GetComponent<NPC>();
    }

    [Collection("game")]
    public abstract class LabTest
    {
        protected readonly Lab L;
        protected LabTest(Lab lab) { L = lab; lab.Fresh(); }
        protected static LabDef Def => LabHost.Def;
    }
}
