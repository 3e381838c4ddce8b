// The rules, branches and error paths the mod's work rests on, grouped by what they guard.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DordeTia;
using Example;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Storage;
using UnityEngine;
using Xunit;
using ZenroLix;
using TimeManager = S1API.GameTime.TimeManager;

namespace SupernovaMod.Tests
{
    public sealed class RuleTests : LabTest
    {
        public RuleTests(Lab lab) : base(lab) { }

        const string WaterTower = "5b1f0c3e-8a47-4d2b-9e61-3c7a2f9d0e14", RailYard = "a3c9e2d1-47f0-4b8e-b5d2-1e6f80c4a927",
            Chapel = "0e7d4c2b-91a6-4f38-8d15-b62c3e9f7a40";

        // A reactor as a save brings it back: its record's state text read by the station.
        static LabStations.Station Rebuilt(string text)
        {
            Placement.Rebuild(new List<Placement.Record> { new Placement.Record { Id = "nv_reactor", At = new[] { 0f, 0f, 8f }, Turn = new[] { 0f, 0f, 0f, 1f }, Text = text } });
            return LabStations.All[^1];
        }

        static string Nova => Def.Product("supernova").Id;
        static ProductDefinition Product(string id) => Registry.GetItem<ProductDefinition>(id);
        static StorageEntity RackA => World.Shelves[0];
        static void Shelve(ItemInstance i) => RackA.InsertItem(i);

        // --- the station state text -------------------------------------------------------------------------

        [Fact]
        public void StateText_ReadsEveryFieldAndWritesItBackTheSame()
        {
            const string text = "2|1|1234.5|3,2|eldelio.supernova:products/supernova=3=2;nv_void=-1=1|w;W1;S1;O1;0;2";
            var st = Rebuilt(text);
            Assert.Equal(1, st.Recipe);
            Assert.Equal(1234.5, st.Start);
            Assert.Equal(new[] { 3, 2 }, st.Queue);
            Assert.Equal(new[] { (Nova, 3, 2), ("nv_void", -1, 1) }, st.Tray.Select(r => (r.Id, r.Q, r.N)));
            Assert.Equal(("W1", "S1", "O1", false, 2), (st.Job.Worker, st.Job.Supply, st.Job.Output, st.Job.Restock, st.Job.Recipe));
            LabStations.Store(st);
            Assert.Equal(text, st.P.Text);
            // The separators are taken out of names; a job with neither worker nor supply shelf writes no field.
            st.Job.Supply = "Rack;A|1";
            LabStations.Store(st);
            Assert.EndsWith("|w;W1;RackA1;O1;0;2", st.P.Text);
            st.Job = new LabWorkers.Job();
            LabStations.Store(st);
            Assert.Equal(4, st.P.Text.Count(c => c == '|'));
        }

        [Theory]
        [InlineData("1|0|5|2|nv_void=1=1", 0, 0, false)]       // another version: idle and empty
        [InlineData("2|0|5|2", 0, 0, false)]                    // too few fields
        [InlineData("2|0|5||a=1;b=x=1;c=1=0;d=2=3", 0, 1, false)] // empty queue; bad and empty tray entries dropped
        [InlineData("2|0|5|1|d=2=3|w;a;b", 1, 1, false)]        // a worker field that is too short
        [InlineData("2|0|5|1|d=2=3|w;a;b;c;x", 1, 1, true)]     // five worker fields: restock on, recipe 0
        public void StateText_MalformedPartsAreDropped(string text, int queued, int tray, bool job)
        {
            var st = Rebuilt(text);
            Assert.Equal(queued, st.Queue.Count);
            Assert.Equal(tray, st.Tray.Count);
            Assert.Equal(job, st.Job != null);
            if (job) Assert.Equal(("a", true, 0), (st.Job.Worker, st.Job.Restock, st.Job.Recipe));
        }

        // --- batch timing -----------------------------------------------------------------------------------

        [Fact]
        public void Batches_FinishAcrossMidnightAfterALongSkipKeepingTheLeftover()
        {
            TimeManager.SetTime(TimeManager.ElapsedDays + 1, 2300);
            double start = LabStations.Now;
            var st = Rebuilt("2|0|" + start + "|2,2,2|");
            TimeManager.PassMinutes(150);   // slept past midnight: two of three 60-minute batches are over
            L.G.Frames(61);
            Assert.Equal(new[] { (Def.Product("red-giant").Id, 2, 4) }, st.Tray.Select(r => (r.Id, r.Q, r.N)));
            Assert.Equal(new[] { 2 }, st.Queue);
            Assert.Equal(start + 120, st.Start);
            Assert.Contains("The Stellar Reactor is done: 6 ready to take.", L.Run("minutes 30"));
            Assert.Equal(-1, st.Start);
            // A queue read back without a start time starts at the next check.
            var idle = Rebuilt("2|0|-1|2|");
            L.G.Frames(61);
            Assert.InRange(LabStations.Now - idle.Start, 0, 1);
        }

        [Theory]
        [InlineData(60f, "0.01", 3f)]    // the multiplier goes no lower than 0.05
        [InlineData(10f, "0.05", 1f)]    // and a batch takes a minute at least
        public void Batches_TakeTheRecipesMinutesTimesTheSetting(float minutes, string mult, float expected)
        {
            L.Run("set TimeMultiplier " + mult);
            Assert.Equal(expected, LabStations.Minutes(new RecipeSpec { Minutes = minutes }), 3);
        }

        // --- what goes in -----------------------------------------------------------------------------------

        [Fact]
        public void Take_WeighsQualityByUnitsUsedAndGivesLooseChangeBack()
        {
            var well = L.Place("nv_well");
            LabInv.GiveProduct(Product(Nova), 4, 2, null);                       // 2 loose, Heavenly
            LabInv.GiveProduct(Product(Nova), 1, 1, LabPack.Def);                // a capsule of 5, Poor
            var input = new InputSpec { Product = "supernova", Qty = 3 };
            int qsum = 0, qn = 0;
            Assert.False(LabInv.Take(input, 8, ref qsum, ref qn));               // short: nothing is taken
            Assert.Equal(7, LabInv.Have(input));
            Assert.True(LabInv.Take(input, 3, ref qsum, ref qn));
            Assert.Equal((9, 3), (qsum, qn));                                    // 2 x 4 + 1 x 1 over 3 units: Premium
            Assert.Equal(4, LabInv.Have(input));                                 // the opened capsule's other 4, loose
            Assert.Equal(1, L.Count("nv_capsule"));                              // and the empty capsule
            // With no product going in, the batch has the recipe's own quality.
            L.Run("give nv_ions 3", "give nv_void 1");
            LabStations.Load(well, 0, 1);
            Assert.Equal(new[] { 2 }, well.Queue);
        }

        [Fact]
        public void CanMake_IsTheScarcestInputsBatchesCappedAt99()
        {
            var none = new RecipeSpec { Inputs = new InputSpec[0] };
            var weed = new RecipeSpec { Inputs = new[] { new InputSpec { AnyOfType = true, Qty = 1 } } };
            var red = Def.Station("nv_reactor").Recipes[0];
            LabInv.Give("ogkush", 2, 105);
            L.Run("give nv_hydrogen 1");
            Assert.Equal((0, 99, 1), (LabStations.CanMake(none), LabStations.CanMake(weed), LabStations.CanMake(red)));
            Shelve(new ProductItemInstance(Product("ogkush"), 100, EQuality.Standard, null));
            Shelve(Registry.GetItem("nv_hydrogen").GetDefaultInstance(3));
            Assert.Equal((0, 0, 99, 3), (LabWorkers.CanMake(null, RackA), LabWorkers.CanMake(none, RackA), LabWorkers.CanMake(weed, RackA), LabWorkers.CanMake(red, RackA)));
        }

        // --- workers ----------------------------------------------------------------------------------------

        // A worker at the station runs one of its recipes from rack A, without walking.
        LabStations.Station Staffed(string id, int recipe, bool restock)
        {
            var st = L.Place(id);
            L.Run("set WorkersWalk false");
            st.Job = new LabWorkers.Job { Worker = LabWorkers.Id(World.Worker), Supply = LabWorkers.Shelves(st).Single(s => s.S == RackA).Key, Recipe = recipe, Restock = restock };
            LabWorkers.Reset();
            return st;
        }

        static string Shelf() => string.Join(", ", RackA.ItemSlots.Select(s => s.ItemInstance is ProductItemInstance p
            ? p.ID + "x" + p.Quantity + "q" + (int)p.Quality + p.AppliedPackaging?.ID : s.ItemInstance?.ID + "x" + s.Quantity));

        [Theory]
        [InlineData(0)]     // the supernova can't be cut
        [InlineData(1)]     // its loose grams take the last free slot, so the pulsar can't be cut: the supernova goes back
        public void Worker_TakesNothingWhenAnInputCantBeCut(int free)
        {
            const int recipe = 1;
            var st = Staffed("nv_well", recipe, false);
            // Two capsules each of supernova and pulsar on a full rack: opening one leaves 4 loose with nowhere to go.
            Shelve(new ProductItemInstance(Product(Nova), 2, EQuality.Premium, LabPack.Def));
            Shelve(new ProductItemInstance(Product(Def.Product("pulsar").Id), 2, EQuality.Standard, LabPack.Def));
            Shelve(Registry.GetItem("nv_void").GetDefaultInstance(1));
            Shelve(Registry.GetItem("nv_hydrogen").GetDefaultInstance(2));
            while (RackA.HowManyCanFit(Product("ogkush").GetDefaultInstance(1)) > 0)
                Shelve(new ProductItemInstance(Product("ogkush"), 20, EQuality.Standard, null));
            foreach (ItemSlot s in RackA.ItemSlots.Where(s => s.ItemInstance?.ID == "ogkush").Take(free)) s.SetStoredItem(null);
            string before = Shelf();
            Assert.Contains("a worker couldn't take everything for a batch of " + st.Spec.Recipes[recipe].Name, L.Run("frames 130"));
            Assert.Empty(st.Queue);
            Assert.Equal(before, Shelf());
        }

        [Theory]
        [InlineData(2, 5000f, "1", 4, 160f)]   // tops the rack up to six batches' worth
        [InlineData(3, 5000f, "1", 0, 0f)]     // three batches' worth is enough
        [InlineData(2, 100f, "1", 2, 80f)]     // cut to what the bank can pay
        [InlineData(2, 30f, "1", 0, 0f)]       // nothing it can pay for
        [InlineData(2, 5000f, "0", 4, 0f)]     // free at a multiplier of 0
        public void Restock_BuysUpToSixBatchesWorthThatTheBankCanPayFor(int have, float balance, string mult, int bought, float paid)
        {
            Staffed("nv_reactor", 0, true);
            Shelve(Registry.GetItem("nv_hydrogen").GetDefaultInstance(have));
            S1API.Money.Money.SetOnlineBalance(balance);
            string log = L.Run("set PriceMultiplier " + mult, "frames 130");
            Assert.Equal(have + bought, RackA.ItemSlots.Where(s => s.ItemInstance?.ID == "nv_hydrogen").Sum(s => s.Quantity));
            Assert.Equal(balance - paid, S1API.Money.Money.GetOnlineBalance());
            if (bought == 0 && have < 3) Assert.Contains("[notice] Supernova: Not enough in the bank to restock Hydrogen Cell for the Stellar Reactor.", log);
        }

        // --- the supplier's stash ---------------------------------------------------------------------------

        [Fact]
        public void Stash_MovesToTheFirstFreeDropWhileAnotherSupplierHoldsIt()
        {
            var table = (IDictionary)typeof(S1API.Entities.NPC).GetField("TypeToBuiltSupplierDefaults", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            object own = table[typeof(VesperNpc)];
            var stash = own.GetType().GetProperty("StashDeadDropGuid");
            var others = new[] { typeof(int), typeof(long), typeof(short), typeof(byte) };
            void Hold(int i, string guid) { var o = Activator.CreateInstance(own.GetType(), true); stash.SetValue(o, guid); table[others[i]] = o; }
            try
            {
                Hold(0, WaterTower.ToUpperInvariant());
                L.Run();
                StashRoute.Resolve();
                Assert.Equal(RailYard, stash.GetValue(own));
                Assert.Equal(RailYard, LabHost.StashDrop);
                Hold(1, RailYard); Hold(2, Chapel); Hold(3, DeadDrops.Guid("Old Bridge"));
                StashRoute.Resolve();
                Assert.Equal(WaterTower, stash.GetValue(own));
                string log = L.Out.ToString();
                Assert.Contains("another mod's supplier (Int32) keeps its stash at Water Tower, so Vesper's stash is at Rail Yard instead.", log);
                Assert.Contains("Water Tower is used by another mod's supplier (Int32) and there's no free dead drop to move to.", log);
            }
            finally
            {
                foreach (var t in others) table.Remove(t);
                StashRoute.Resolve();
            }
            Assert.Equal(WaterTower, stash.GetValue(own));
            Assert.Null(LabHost.Rerouted);
            Assert.Equal("no-such-guid", DeadDrops.NameOf("no-such-guid"));
        }

        // --- the screen -------------------------------------------------------------------------------------

        [Theory]
        [InlineData(45.4f, "45 min")]
        [InlineData(59.6f, "1 h")]
        [InlineData(125f, "2 h 5 min")]
        [InlineData(-3f, "0 min")]
        public void Dur_SaysHoursAndMinutes(float minutes, string text) => Assert.Equal(text, LabScreen.Dur(minutes));

        // --- customers --------------------------------------------------------------------------------------

        [Fact]
        public void Offers_OfOurProductsComeOnceInTenMinutesPerCustomer()
        {
            ProductManager.Instance.SetProductListed(Nova, true);
            L.Run("unlock Damon", "unlock Ines");
            Assert.Contains("[text] Damon Kerr: Hey, could you get me", L.Run("deal Damon"));
            Assert.Contains("Damon Kerr offers no deal", L.Run("deal Damon"));
            Assert.Contains("[text] Ines Okoro: Hey, could you get me", L.Run("deal Ines"));
            L.G.Frames(60 * 300);
            Assert.Contains("Damon Kerr offers no deal", L.Run("deal Damon"));   // held back, and the clock goes on from the first
            L.G.Frames(60 * 300 - 4);   // each command above played one frame: this ask comes exactly 600 s after the first
            Assert.Contains("[text] Damon Kerr: Hey, could you get me", L.Run("deal Damon"));
        }

        [Fact]
        public void Orderable_OurCustomersOrderOnlyOursWhileAnyIsListed()
        {
            var ours = L.Game(LabNpcs.Customers[0]).GetComponent<Customer>();
            var stranger = new GameObject("stranger").AddComponent<Il2CppScheduleOne.NPCs.NPC>();
            stranger.ID = "stranger";
            var theirs = stranger.gameObject.AddComponent<Customer>();
            var listed = Def.Products.Select(p => ProductManager.ListedProducts.Any(l => l.ID == p.Id)).ToArray();
            try
            {
                ProductManager.Instance.SetProductListed(Nova, true);
                Assert.Equal(new[] { Nova }, ours.GetOrderableProducts().Select(p => p.ID));
                Assert.Contains(theirs.GetOrderableProducts(), p => p.ID == "ogkush");
                foreach (var p in Def.Products) ProductManager.Instance.SetProductListed(p.Id, false);
                Assert.Contains(ours.GetOrderableProducts(), p => p.ID == "ogkush");
            }
            finally
            {
                for (int i = 0; i < listed.Length; i++) ProductManager.Instance.SetProductListed(Def.Products[i].Id, listed[i]);
                UnityEngine.Object.Destroy(stranger.gameObject);
            }
        }

        [Theory]
        [InlineData("2", 7500f, 11500f)]    // the dearest station x 1.2 x the setting, up to the next 500; the most 4000 over the least
        [InlineData("-1", 0f, 8000f)]       // a negative multiplier counts as 0, and the most is 8000 at least
        public void Supplier_OrderLimitsFollowTheDearestStationAndThePrices(string mult, float min, float max)
        {
            try
            {
                L.Run("set PriceMultiplier " + mult);
                L.Run("load");
                var sup = L.Game(LabNpcs.SupplierNpc).GetComponent<Supplier>();
                Assert.Equal((min, max), (sup.MinOrderLimit, sup.MaxOrderLimit));
            }
            finally { L.Run("set PriceMultiplier 1"); L.Run("load"); }
        }
    }
}
