// One test for each thing the mod does, each through the mod as the example starts and drives it.
using System.Diagnostics;
using System.IO;
using System.Linq;
using DordeTia;
using Example;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.UI.Phone.ProductManagerApp;
using Il2CppScheduleOne.UI.Relations;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace SupernovaMod.Tests
{
    public sealed class JobTests : LabTest
    {
        public JobTests(Lab lab) : base(lab) { }

        [Fact]
        public void StartRegistersSettingsItemsAndPatches()
        {
            // Each setting named here must be registered in the Supernova preferences category.
            var cat = MelonPreferences.GetCategory("Supernova");
            foreach (string e in new[] { "PriceMultiplier", "TimeMultiplier", "WorkersWalk", "SupplierStash", "Starstruck" })
                Assert.NotNull(cat.GetEntry(e));
            foreach (string id in new[] { "nv_reactor", "nv_well", "nv_hydrogen", "nv_ions", "nv_void" })
            {
                // Each item must be in both the kit's catalog and the game's registry, with an
                // icon the lab can show.
                Assert.NotNull(ZenroLix.Catalog.Get(id));
                Assert.True(Lab.Shows(Registry.GetItem(id).Icon));
                Assert.Equal(256, Registry.GetItem(id).Icon.texture.width);   // drawn from its model, not the plain square
            }
            // This is the reactor's price at the default multiplier, and the next test's $4800 is
            // this times 2.
            Assert.Equal(2400f, Registry.GetItem("nv_reactor").BasePurchasePrice);
            // A patch on Customer.OfferContract must be owned by the Harmony id EldeLio.Supernova.
            var owners = Harmony.GetPatchInfo(AccessTools.Method(typeof(Customer), "OfferContract")).Owners;
            Assert.Contains("EldeLio.Supernova", owners);
        }

        [Fact]
        public void SettingsChangeWhatTheirDescriptionsSay()
        {
            // Read from the user's preferences file when the game starts: the stash and the shop's prices.
            string dir = Directory.CreateTempSubdirectory("supernova-prefs").FullName;
            try
            {
                Directory.CreateDirectory(Path.Combine(dir, "UserData"));
                // PriceMultiplier = 2 doubles 2400 to 4800 (and the well to 6000, so its base is
                // 3000), and SupplierStash picks the Rail Yard drop whose description the shop
                // quotes.
                File.WriteAllText(Path.Combine(dir, "UserData", "MelonPreferences.cfg"), "[Supernova]\nSupplierStash = \"Rail Yard\"\nPriceMultiplier = 2\n");
                var run = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(System.AppContext.BaseDirectory, "Example.dll"))
                    { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true });
                // Both commands are written and the stream is closed up front, so the child reads
                // them and then end of input.
                run.StandardInput.Write("phone shop\nquit\n");
                run.StandardInput.Close();
                // Output is read to its end before WaitForExit, so a child that fills the pipe
                // cannot leave the wait hanging.
                Assert.Contains("stash under the rail yard's loading ramp): Stellar Reactor $4800, Gravity Well $6000", run.StandardOutput.ReadToEnd());
                run.WaitForExit();
            }
            finally { Directory.Delete(dir, true); }

            // Changed while playing: batch times, and a worker loads from where they stand.
            L.Run("set TimeMultiplier 0.5", "set WorkersWalk false");
            // At TimeMultiplier 0.5 the first reactor recipe takes 30 minutes, so at 1 it takes
            // 60, which is what the midnight test counts on.
            Assert.Equal(30f, LabStations.Minutes(Def.Station("nv_reactor").Recipes[0]));
            var st = L.Place("nv_reactor");
            // The worker is put at (2, 0, -3) so the later check can show that, with WorkersWalk
            // false, they loaded without moving.
            Vector3 stands = World.Worker.transform.position = new Vector3(2f, 0f, -3f);
            // Opens the station's screen, assigns the worker with the Worker: none button and
            // closes it.
            L.Run("key E", "frames 2", "click Worker: none", "key Escape");
            var supply = LabWorkers.Find(LabWorkers.Shelves(st), st.Job.Supply).S;
            // 2 ogkush and 1 Hydrogen Cell are exactly one batch of the first recipe, as the
            // screen test shows with 4 and 2 making two.
            supply.InsertItem(Registry.GetItem("ogkush").GetDefaultInstance(2));
            supply.InsertItem(Registry.GetItem("nv_hydrogen").GetDefaultInstance(1));
            // After 130 frames that batch is queued and the worker is still where they were put.
            L.Run("frames 130");
            Assert.Single(st.Queue);
            Assert.Equal(stands, World.Worker.transform.position);
            // An unknown drop name leaves the default drop in place and logs the valid names.
            L.Run("set SupplierStash Nowhere");
            Assert.Equal(Def.StashDrop, LabHost.StashDrop);
            Assert.Contains("there's no dead drop called 'Nowhere' (try one of: Water Tower, Rail Yard, Chapel Steps, Old Bridge)", L.Out.ToString());
        }

        [Fact]
        public void SupplierTextsIntroAndStashOncePerSaveAndSellsTheGear()
        {
            // The supplier starts unlocked and sells the five lab items plus the capsule, in that
            // order, with an 8000 dead-drop limit and the default Water Tower stash.
            var vesper = L.Game(LabNpcs.SupplierNpc);
            Assert.True(vesper.RelationData.Unlocked);
            var sup = vesper.GetComponent<Supplier>();
            Assert.Equal(new[] { "nv_reactor", "nv_well", "nv_hydrogen", "nv_ions", "nv_void", "nv_capsule" }, sup.OnlineShopItems.ToArray());
            Assert.Equal(8000f, sup.GetDeadDropLimit());
            Assert.Equal("at the foot of the water tower", sup.Stash.locationDescription);
            // A save that hasn't had the texts yet gets each once; the next load of it gets neither again.
            ElleFen.FortifyApi.SetData("Intro", null);
            ElleFen.FortifyApi.SetData("Stash", null);
            // 1 − load expects one intro and one stash text after the first load and none in the
            // conversation after the second; 900 frames give the texts time to arrive.
            for (int load = 0; load < 2; load++)
            {
                L.Run("load");
                L.G.Frames(60 * 15);
                var said = L.Game(LabNpcs.SupplierNpc).MSGConversation.Messages;
                Assert.Equal(1 - load, said.Count(m => m.StartsWith("It's Vesper.")));
                Assert.Equal(1 - load, said.Count(m => m == "My stash is at the foot of the water tower. Everything you order from me turns up there."));
            }
        }

        [Fact]
        public void CustomersStayLocalsAndSayHelloOnceUnlocked()
        {
            // The four customers are compared sorted by id, so their order in LabNpcs does not
            // matter.
            Assert.Equal(new[] { "nv_damon", "nv_ines", "nv_margot", "nv_quentin" }, LabNpcs.Customers.Select(c => c.ID).OrderBy(i => i));
            var quentin = L.Game(LabNpcs.Customers.First(c => c.ID == "nv_quentin"));
            Assert.Equal(Il2CppScheduleOne.Map.EMapRegion.Uptown, quentin.Region);
            var c = quentin.GetComponent<Customer>();
            // Quentin is taken out of Customer.Locals and must be back within one frame.
            Customer.Locals.Remove(c);
            L.G.Frame();
            Assert.Contains(c, Customer.Locals);

            // Nobody known yet: Margot's map marker is hidden and her contact card dark.
            var margot = L.Game(LabNpcs.Customers.First(c => c.ID == "nv_margot"));
            // With every customer locked, none is known, so none can refer Margot.
            foreach (var n in LabNpcs.Customers) L.Game(n).RelationData.Unlocked = false;
            L.Run("frames 200");
            var marker = margot.GetComponent<Customer>()._potentialCustomerPoI_k__BackingField;
            var card = Object.FindObjectsOfType<RelationCircle>(true).Single(rc => rc.AssignedNPC == margot);
            Assert.False(marker.enabled);
            Assert.True(card.Blackout);

            // With Quentin's hello flag cleared, unlocking him sends exactly one hello, and 300
            // more frames send no second one.
            ElleFen.FortifyApi.SetData("Hello_nv_quentin", null);
            int before = quentin.MSGConversation.Messages.Count(m => m.StartsWith("Quentin Ashby."));
            L.Run("unlock Quentin", "frames 300");
            Assert.Equal(before + 1, quentin.MSGConversation.Messages.Count(m => m.StartsWith("Quentin Ashby.")));
            L.Run("frames 300");
            Assert.Equal(before + 1, quentin.MSGConversation.Messages.Count(m => m.StartsWith("Quentin Ashby.")));
            // Margot knows Quentin, and isn't a customer yet: her map marker shows, and her contact card lights up.
            Assert.True(marker.enabled);
            Assert.False(card.Blackout);
        }

        [Fact]
        public void ProductsAreDiscoveredListedUnlistedAndToldOf()
        {
            var nova = Def.Product("supernova");
            var red = Def.Product("red-giant");
            // As in a save where neither has been made yet.
            foreach (var p in new[] { nova, red })
            {
                ProductManager.DiscoveredProducts.Remove(Registry.GetItem<ProductDefinition>(p.Id));
                ProductManager.Instance.SetProductListed(p.Id, false);
            }
            // Clearing First_supernova and counting the earlier texts lets the test expect exactly
            // one new message.
            ElleFen.FortifyApi.SetData("First_supernova", null);
            var vesper = L.Game(LabNpcs.SupplierNpc).MSGConversation.Messages;
            int told = vesper.Count(m => m.StartsWith("Your first Supernova."));
            // Made at a reactor: Red Giants, then Supernovas from the ones given.
            var st = L.Place("nv_reactor");
            // That is one first-recipe batch (2 ogkush, 1 cell) plus a spare cell; at 0.05 a
            // 60-minute batch takes 3 minutes, so 5 finish it.
            L.Run("give ogkush 2", "give nv_hydrogen 2", "set TimeMultiplier 0.05");
            LabStations.Load(st, 0, 1);
            L.Run("minutes 5", "give " + red.Id + " 2");
            // Recipe 1 is expected to load one batch from the two Red Giants just given.
            Assert.Equal(1, LabStations.Load(st, 1, 1));
            L.Run("minutes 6");
            var found = S1API.Products.ProductManager.DiscoveredProducts.Select(p => p.ID).ToList();
            Assert.Contains(nova.Id, found);
            Assert.Contains(red.Id, found);
            // Making a Supernova lists it for sale, while the Red Giant made on the way stays
            // unlisted.
            Assert.Contains(ProductManager.ListedProducts, p => p.ID == nova.Id);
            Assert.DoesNotContain(ProductManager.ListedProducts, p => p.ID == red.Id);
            L.G.Frames(60 * 5);
            Assert.Equal(told + 1, vesper.Count(m => m.StartsWith("Your first Supernova.")));
            var kind = S1API.Products.ProductKind.All.Single(k => k.ID == "eldelio.supernova:stellar").Metadata;
            Assert.Equal("Stellar", kind.DisplayName);
            Assert.NotNull(kind.Icon);
            Assert.True(Lab.Shows(Registry.GetItem(nova.Id).Icon));
            // The Supernova must have its own icon, not ogkush's sprite.
            Assert.NotSame(Registry.GetItem("ogkush").Icon, Registry.GetItem(nova.Id).Icon);

            // An earlier version's listing of the base product is taken off, once per save.
            ProductManager.Instance.SetProductListed(red.Id, true);
            // With the flag cleared and LabProducts reset, 660 frames must unlist Red Giant and
            // say so; relisted and reloaded, it stays listed because the flag is now set.
            ElleFen.FortifyApi.SetData("Unlisted:red-giant", null);
            LabProducts.Reset();
            Assert.Contains("Red Giant aren't listed for sale any more", L.Run("frames 660"));
            Assert.DoesNotContain(ProductManager.ListedProducts, p => p.ID == red.Id);
            ProductManager.Instance.SetProductListed(red.Id, true);
            L.Run("load");
            L.G.Frames(660);
            Assert.Contains(ProductManager.ListedProducts, p => p.ID == red.Id);
            // Red Giant is left unlisted for the tests that follow.
            ProductManager.Instance.SetProductListed(red.Id, false);
        }

        [Fact]
        public void PackagingIsClonedAndStampsThePackedProductsPicture()
        {
            var cap = Registry.GetItem<PackagingDefinition>("nv_capsule");
            Assert.Equal("Star Capsule", cap.Name);
            Assert.Equal(5, cap.Quantity);
            // The clone's FunctionalPackaging must point back at the clone itself.
            Assert.Same(cap, cap.FunctionalPackaging.Definition);
            Assert.Equal("nv_PackIcon", cap.Icon.name);
            // A product with a picture of its own: packed, it shows in the capsule's bottom right corner.
            string nova = Def.Product("supernova").Id;
            var prod = Registry.GetItem<ProductDefinition>(nova);
            Sprite was = prod.Icon;
            Assert.True(Lab.Shows(ProductIconManager.GetIcon(nova, "nv_capsule")));
            // An 8×8 texture in one solid colour, so any pixel of the stamped corner must be
            // exactly (200, 40, 20, 255).
            var tex = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            tex.SetPixels32(Enumerable.Repeat(new Color32(200, 40, 20, 255), 64).ToArray());
            tex.Apply();
            prod.Icon = Sprite.Create(tex, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
            try
            {
                Sprite packed = ProductIconManager.GetIcon(nova, "nv_capsule");
                Assert.Equal("nv_Packed_" + nova, packed.name);
                Color32[] px = LabPack.Read(packed, out int w, out _);
                // With rows counted from the bottom, as Unity stores pixels, index w/4·w + 3w/4 is
                // row w/4, column 3w/4, inside the bottom-right quarter; for w = 256 that is index
                // 16576.
                Assert.Equal(new Color32(200, 40, 20, 255), px[w / 4 * w + w * 3 / 4]);
                // Index (w − 1)·w is the first pixel of the top row, away from the stamp, and must
                // match the capsule's own icon; both images are read at that index, so they share
                // the width w.
                Assert.Equal(LabPack.Read(cap.Icon, out _, out _)[(w - 1) * w], px[(w - 1) * w]);
            }
            finally { prod.Icon = was; }
            // Six rows, one per item the supplier sells, and the list's ScrollRect must scroll
            // vertically.
            Assert.Contains("Order list: 6 rows, so the list scrolls.", L.Run("phone shop"));
            var rows = PlayerSingleton<Il2CppScheduleOne.UI.Phone.PhoneShopInterface>.Instance.EntryContainer;
            Assert.Equal(6, rows.childCount);
            Assert.True(rows.parent.GetComponent<UnityEngine.UI.ScrollRect>().vertical);
        }

        [Fact]
        public void ProductManagerRowsShowTheirOwnPicture()
        {
            L.Run("phone products");
            var row = PlayerSingleton<ProductManagerApp>.Instance.entries[0];
            // The row is given meth's picture, and within 960 frames the mod must restore the
            // product's own icon.
            row.Icon.sprite = Registry.GetItem("meth").Icon;
            L.Run("frames 960");
            Assert.Same(row.Definition.Icon, row.Icon.sprite);
        }

        [Fact]
        public void MessageContactCardsAreSetRight()
        {
            var damon = L.Game(LabNpcs.Customers.First(c => c.ID == "nv_damon"));
            // Damon's card is gone when he texts hello.
            damon.MSGConversation._sender = null;
            damon.RelationData.Unlocked = false;
            ElleFen.FortifyApi.SetData("Hello_nv_damon", null);
            L.Run("unlock Damon", "frames 300");
            Assert.Equal("Damon Kerr", damon.MSGConversation._sender._name);
            Assert.Equal("nv_damon", damon.MSGConversation._sender._npcId);
        }

        [Fact]
        public void WithNothingListedThePlayerIsToldAfterALoad()
        {
            // The listed products are copied first and put back in finally, so later tests still
            // see them.
            var listed = ProductManager.ListedProducts.ToList();
            ProductManager.ListedProducts.Clear();
            try { Assert.Contains("[notice] Supernova: Nothing is listed for sale in your Product Manager", L.Run("load", "minutes 15")); }
            finally { foreach (var p in listed) ProductManager.ListedProducts.Add(p); }
        }

        [Fact]
        public void StationsArePlacedUsedPickedUpAndKeptBySaves()
        {
            var st = L.Place("nv_well");
            // While the well is idle, the look-at prompt shows its name, its state and both
            // actions.
            Assert.Contains("Gravity Well: idle    [E] Open    [Hold Right Click] Pick up", L.Screen());
            L.Run("key E");
            Assert.True(LabScreen.Open);
            L.Run("key Escape", "frames 5");
            Assert.False(LabScreen.Open);
            // Holding right mouse for 40 frames picks the well up: no station remains and one
            // nv_well is in the inventory.
            L.Run("hold Mouse1", "frames 40", "release Mouse1");
            Assert.Empty(LabStations.All);
            Assert.Equal(1, L.Count("nv_well"));

            // A lab item in hand: away from the stations it says where it goes; at one, the station takes over.
            L.Run("give nv_void 1", "equip nv_void", "look 0 1.7 -10");
            Assert.Contains("Void Crystal: load it at a Gravity Well (look at it and press E).", L.Screen());
            st = L.Place("nv_well");
            L.Run("give nv_ions 3", "equip nv_ions");
            Assert.Contains("Gravity Well: idle", L.Screen());
            // Three ions load one batch of the well's first recipe.
            Assert.Equal(1, LabStations.Load(st, 0, 1));
            // The station's text is kept so it can be compared after a load, which must bring back
            // the one busy well with the same text; a busy well no longer offers Pick up.
            string text = st.P.Text;
            L.Run("load");
            var back = Assert.Single(LabStations.All);
            Assert.Equal(text, back.P.Text);
            Assert.Contains("Gravity Well: collapsing Pulsar (1 batch)", L.Screen());
            Assert.DoesNotContain("Pick up", L.Screen());
        }

        [Fact]
        public void TheScreenLoadsFromPocketsAndHandsOutWhatIsMade()
        {
            var st = L.Place("nv_reactor");
            L.Run("key E", "frames 2");
            Assert.Contains("Not enough in your pockets.", L.Screen());
            // One Heavenly and one Standard ogkush count together as the 2 needed; mixed, they
            // give the Premium shown below, which the queue holds as 3.
            L.Run("give ogkush 1 Heavenly", "give ogkush 1 Standard", "give nv_hydrogen 1", "frames 2");
            Assert.Contains("you have 2", L.Screen());
            L.Run("click Load 1 batch", "set TimeMultiplier 0.05", "frames 2");
            Assert.Equal(new[] { 3 }, st.Queue);
            Assert.Contains("Fusing: Red Giant, 1 batch to go (Premium)", L.Screen());
            // Loading used everything, so the screen again says the pockets are short.
            Assert.Contains("Not enough in your pockets.", L.Screen());
            L.Run("minutes 4");
            // At 0.05 the batch takes 3 minutes, so 4 are enough, and it yields 2 Red Giants.
            Assert.Contains("Ready: 2 x Red Giant (Premium)", L.Screen());
            L.Run("click Take everything");
            Assert.Empty(st.Tray);
            Assert.Equal(2, L.Count(Def.Product("red-giant").Id));
            L.Run("give ogkush 4", "give nv_hydrogen 2", "frames 2", "click Load all I can (2)");
            Assert.Equal(2, st.Queue.Count);
            // E also closes the screen.
            L.Run("key E", "frames 5");
            Assert.False(LabScreen.Open);
        }

        [Fact]
        public void BatchesRunInGameTimeAcrossMidnightAndShowIt()
        {
            // The next day at 23:30, a 60-minute batch runs past midnight.
            S1API.GameTime.TimeManager.SetTime(S1API.GameTime.TimeManager.ElapsedDays + 1, 2330);
            var st = L.Place("nv_reactor");
            // The lamp starts on a material other than LampOn.
            Assert.NotSame(st.LampOn, st.Lamp.sharedMaterial);
            L.Run("give ogkush 2", "give nv_hydrogen 1");
            LabStations.Load(st, 0, 1);
            // Halfway through, at 00:00, the station is busy and lit, and its tray parts are
            // hidden.
            L.Run("minutes 30");
            Assert.True(st.Busy.activeSelf);
            Assert.Same(st.LampOn, st.Lamp.sharedMaterial);
            Assert.All(st.TrayParts, t => Assert.False(t.gameObject.activeSelf));
            var ring = LabModels.Find(st.P.Go.transform, "Ring");
            Quaternion turned = ring.localRotation;
            // While the station is busy, the ring turns between frames.
            L.Run("frames 10");
            Assert.NotEqual(turned, ring.localRotation);
            // After 61 minutes in all the time is 00:31, so CurrentTime / 100 gives hour 0; the
            // batch is done, the lamp is off, the ring is back at identity and 2 are ready on a
            // shown tray.
            string log = L.Run("minutes 31");
            Assert.Contains("[notice] Supernova: The Stellar Reactor is done: 2 ready to take.", log);
            Assert.Equal(0, S1API.GameTime.TimeManager.CurrentTime / 100);
            Assert.False(st.Busy.activeSelf);
            Assert.NotSame(st.LampOn, st.Lamp.sharedMaterial);
            Assert.Equal(Quaternion.identity, ring.localRotation);
            Assert.All(st.TrayParts, t => Assert.True(t.gameObject.activeSelf));
            Assert.Equal(2, st.ReadyCount);
        }

        [Fact]
        public void AWorkerKeepsTheStationGoingFromTheShelves()
        {
            var st = L.Place("nv_reactor");
            string log = L.Run("key E", "frames 2", "click Worker: none", "key Escape", "frames 5");
            // Clicking Worker: none assigns the lab's worker, who is stored by id.
            Assert.Equal(LabWorkers.Id(World.Worker), st.Job.Worker);
            var supply = LabWorkers.Find(LabWorkers.Shelves(st), st.Job.Supply).S;
            // Six Premium ogkush and no cells make three batches' worth, so the worker has to buy
            // cells.
            supply.InsertItem(new ProductItemInstance(Registry.GetItem<ProductDefinition>("ogkush"), 6, EQuality.Premium, null));
            log += L.Run("frames 300");
            Assert.Contains("Supernova: restocked 6x Hydrogen Cell on the Storage Rack", log);
            // The balance must be 4760 after $240 for 6 cells, $40 each.
            Assert.Equal(4760f, S1API.Money.Money.GetOnlineBalance());
            // 6 ogkush make 3 queued batches, and none is left on the shelf.
            Assert.Equal(3, st.Queue.Count);
            Assert.Equal(0, LabWorkers.HaveIn(Def.Station("nv_reactor").Recipes[0].Inputs[0], supply.ItemSlots.ToList()));
            log += L.Run("set TimeMultiplier 0.05", "minutes 20");
            // 20 minutes at 0.05 is more than the 9 that three batches take, and their 6 Red
            // Giants end up on the supply shelf.
            Assert.Equal(6, supply.ItemSlots.Where(s => s.ItemInstance?.ID == Def.Product("red-giant").Id).Sum(s => s.Quantity));
            Assert.Contains("[notice] Workers restocked: 6x Hydrogen Cell: $240 from the bank.", log);
            // Off shift, the worker stops and the station waits, with a notice saying so.
            World.Worker.OnShift = false;
            Assert.Contains("[notice] Supernova: Stellar Reactor: Toni is off shift. The station waits until they're back.", L.Run("frames 130"));
        }

        [Fact]
        public void StarstruckStacksDosesChangesKindFadesAndTheSettingGatesIt()
        {
            var st = L.Place("nv_reactor");
            Assert.NotNull(LabModels.Find(st.P.Go.transform, "Plasma").Find("nv_Light"));
            var core = ZenroLix.Models.Cached("glb_nv_pulse_core");
            L.Run("frames 200");
            // The shared core material's emission colour is sampled 20 frames apart and must
            // differ.
            Color glow = core.GetColor("_EmissionColor");
            L.Run("frames 20");
            Assert.NotEqual(glow, core.GetColor("_EmissionColor"));
            // Sparks when a batch comes out ready nearby, and over a customer given one nearby.
            int Sparks() => Object.FindObjectsOfType<Transform>().Where(t => t.name == "nv_Sparks").Sum(t => t.childCount);
            L.Run("give ogkush 2", "give nv_hydrogen 1", "set TimeMultiplier 0.05");
            LabStations.Load(st, 0, 1);
            while (st.Queue.Count > 0) L.G.Frame();
            L.Run("frames 40");
            Assert.NotEqual(0, Sparks());
            L.Run("frames 200");
            Assert.Equal(0, Sparks());
            string nova = Def.Product("supernova").Id, hole = Def.Product("black-hole").Id;
            // Damon is put 4 units from the reactor, so the sample lands nearby.
            L.Game(LabNpcs.Customers.First(c => c.ID == "nv_damon")).transform.position = new Vector3(0f, 0f, 4f);
            L.Run("give " + nova + " 4", "give " + hole + " 1", "sample Damon " + nova);
            Assert.NotEqual(0, Sparks());
            // Each Supernova consumed adds a dose, a Black Hole ends the effect, and 101 minutes
            // let it fade.
            Assert.Contains("starstruck for a while (dose 1)", L.Run("consume " + nova, "frames 30"));
            // The glow is a picture drawn over the whole screen.
            bool Glow() => GUI.Pictures.Any(p => p.rect.width == Screen.width && p.rect.height == Screen.height);
            Assert.True(Glow());
            Assert.Contains("starstruck for a while (dose 2)", L.Run("consume " + nova));
            Assert.Contains("the stars fall into a black hole", L.Run("consume " + hole));
            Assert.Contains("the stars fade.", L.Run("minutes 101"));
            Assert.False(Starstruck.Active);
            // With Starstruck off, consuming a Supernova starts nothing and draws no glow.
            L.Run("set Starstruck false", "consume " + nova, "frames 30");
            Assert.False(Starstruck.Active);
            Assert.False(Glow());
        }

        [Fact]
        public void DevKeysPlaceGiveAndOpenTheStations()
        {
            // The first Ctrl+N places two stations, gives 2 cells and logs the drops; the second
            // opens the screen, where Dev: give all adds 5 more, 7 in all.
            string log = L.Run("set DevKeys true", "hold LeftControl", "key N", "release LeftControl");
            Assert.Contains("Dev: 2 Supernova stations placed.", log);
            Assert.Contains("Dev: Supernova supplies.", log);
            Assert.Contains("Drop Rail Yard [Docks] (100,0,-260) 'under the rail yard's loading ramp'", log);
            Assert.Equal(2, LabStations.All.Count);
            Assert.Equal(2, L.Count("nv_hydrogen"));
            L.Run("hold LeftControl", "key N", "release LeftControl");
            Assert.True(LabScreen.Open);
            L.Run("click Dev: give all");
            Assert.Equal(7, L.Count("nv_hydrogen"));
            // Within 31 minutes the dev stash test has run and the customer list is logged.
            log = L.Run("key Escape", "minutes 31");
            Assert.Contains("Dev stash test (Supernova): passed.", log);
            Assert.Contains("Supernova: customers on the map and in Contacts:", log);
        }
    }
}
