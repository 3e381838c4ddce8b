/*
 * Describes the whole Supernova lab as one value: a supplier, four customers, three supply items,
 * four products, a packaging and two stations with their recipes. Small helpers shorten colours,
 * vectors, property lists and recipe inputs, and two builders fill in the fields that every
 * product or every customer shares. The parts are tied together only by strings: recipes name
 * supply items by Id and products by Key, and each customer likes a property that some product
 * carries. Lab builds a new LabDef on every call, so each caller gets its own copy to change.
 */
using DordeTia;
using S1API.Products;
using UnityEngine;

namespace SupernovaMod
{
    /// <summary>Supernova's lab: two stations, three supplies, four products, a packaging, Vesper and four customers.</summary>
    internal static class Content
    {
        /// <summary>
        /// Red, green and blue run from 0 to 1, and the three-argument Unity Color has full
        /// opacity.
        /// </summary>
        private static Color C(float r, float g, float b) { return new Color(r, g, b); }
        private static Vector3 V(float x, float y, float z) { return new Vector3(x, y, z); }
        /// <summary>
        /// Makes one property object per name, in the order given: P("Calming", "Sedating") gives
        /// two.
        /// </summary>
        private static S1API.Properties.PropertyBase[] P(params string[] names) { return System.Array.ConvertAll(names, n => new S1API.Properties.PropertyBase(n)); }
        /// <summary>
        /// In names a supply item by its Id, such as nv_hydrogen, and Of names one of this lab's
        /// products by its Key, such as red-giant; each comes with the quantity the recipe asks
        /// for.
        /// </summary>
        private static InputSpec In(string item, int qty) { return new InputSpec { Item = item, Qty = qty }; }
        private static InputSpec Of(string product, int qty) { return new InputSpec { Product = product, Qty = qty }; }

        public static LabDef Lab()
        {
            // The supply items, the supplier, the customers, the packaging and the stations all
            // carry the nv_ Prefix in their ids, but product keys do not. Each customer likes one
            // property, and each of those properties is on exactly one product: Glowing on
            // Supernova for Margot, Calming on Red Giant for Quentin, Energizing on Pulsar for
            // Damon and Weightless on Black Hole for Ines. Vesper is built here rather than
            // through Customer, so she gets none of the customer defaults and has no spending or
            // order fields. StashText keeps a {where} placeholder.
            return new LabDef
            {
                Title = "Supernova", Folder = "Supernova", Prefix = "nv_", Ns = "eldelio.supernova", Short = "stellar",
                KindName = "Stellar", Template = "type:Marijuana",
                Compat = DrugType.Marijuana, InputType = DrugType.Marijuana,
                Accent = C(0.58f, 0.45f, 1f), Region = S1API.Map.Region.Uptown,
                DevKey = KeyCode.N, DevRow = 0,
                StashDrop = "5b1f0c3e-8a47-4d2b-9e61-3c7a2f9d0e14", OldStashDrop = "a3c9e2d1-47f0-4b8e-b5d2-1e6f80c4a927",
                SupplierIntro = "It's Vesper. I hear you've got a place and steady hands. I can get you a reactor, a gravity well and "
                    + "everything they run on. Order from me and it all goes in my stash.",
                StashText = "My stash is {where}. Everything you order from me turns up there.",
                Supplier = new PersonSpec
                {
                    Id = "nv_vesper", First = "Vesper", Last = "Vale", Gender = 0.8f, Height = 1.02f, Weight = 0.35f,
                    Skin = C(0.86f, 0.72f, 0.62f), Hair = "Avatar/Hair/Long", HairCol = C(0.08f, 0.07f, 0.1f),
                    Face = "Avatar/Face/Calm", Top = "Avatar/Top/Coat", TopCol = C(0.12f, 0.1f, 0.22f),
                    Bottom = "Avatar/Bottom/Jeans", BottomCol = C(0.1f, 0.1f, 0.12f), Shoes = "Avatar/Shoes/Boots", ShoeCol = C(0.05f, 0.05f, 0.05f),
                    Neck = "Avatar/Neck/Pendant", NeckCol = C(0.85f, 0.75f, 1f),
                },
                Customers = new[]
                {
                    Customer("nv_margot", "Margot", "Sinclair", 0.9f, C(0.93f, 0.8f, 0.7f), C(0.7f, 0.55f, 0.3f), C(0.75f, 0.1f, 0.25f),
                        900f, 2400f, 1, 3, S1API.GameTime.Day.Friday, 2000, S1API.Economy.CustomerStandard.VeryHigh, 0.8f, P("Glowing"),
                        "Margot Sinclair. Vesper says you make something that glows. I host, darling, and my guests expect to see stars."),
                    Customer("nv_quentin", "Quentin", "Ashby", 0.1f, C(0.9f, 0.78f, 0.68f), C(0.55f, 0.55f, 0.55f), C(0.3f, 0.2f, 0.15f),
                        500f, 1400f, 1, 2, S1API.GameTime.Day.Sunday, 1900, S1API.Economy.CustomerStandard.High, 0.6f, P("Calming"),
                        "Quentin Ashby. I'm told you can do a slow, warm evening. I pay well for the quiet ones."),
                    Customer("nv_damon", "Damon", "Kerr", 0.05f, C(0.62f, 0.45f, 0.34f), C(0.1f, 0.08f, 0.06f), C(0.1f, 0.35f, 0.6f),
                        300f, 1100f, 2, 5, S1API.GameTime.Day.Tuesday, 2300, S1API.Economy.CustomerStandard.Moderate, 0.9f, P("Energizing"),
                        "Damon. Kerr. Got your number from Vesper. I need to stay up. Whatever hums, I'm buying."),
                    Customer("nv_ines", "Ines", "Okoro", 0.85f, C(0.4f, 0.27f, 0.2f), C(0.05f, 0.04f, 0.04f), C(0.2f, 0.18f, 0.2f),
                        1500f, 4000f, 1, 1, S1API.GameTime.Day.Saturday, 2130, S1API.Economy.CustomerStandard.VeryHigh, 0.7f, P("Weightless"),
                        "This is Ines Okoro. I collect what nobody else can get. Show me something rare."),
                },
                Items = new[]
                {
                    new ItemDef { Id = "nv_hydrogen", Name = "Hydrogen Cell", Price = 40f, Stack = 10, Color = C(0.55f, 0.8f, 1f),
                        Description = "Fuel for the reactor. Every recipe burns some.", Model = "SN_Vial.glb", Tint = C(0.55f, 0.8f, 1f), Scale = 1f },
                    new ItemDef { Id = "nv_ions", Name = "Ion Salts", Price = 25f, Stack = 20, Color = C(1f, 0.75f, 0.35f),
                        Description = "Charged salts. The well spins them into pulsars.", Model = "SN_Vial.glb", Tint = C(1f, 0.75f, 0.35f), Scale = 0.8f,
                        IconTilt = V(0f, 0f, 20f), IconCopies = 3 },
                    new ItemDef { Id = "nv_void", Name = "Void Crystal", Price = 120f, Stack = 5, Color = C(0.35f, 0.2f, 0.6f),
                        Description = "A sliver of nothing. The reactor makes them; the well eats them.", Model = "SN_Crystal.glb", Scale = 1f },
                },
                Products = new[]
                {
                    Product("red-giant", "Red Giant", "Slow, warm and heavy. A star near the end of its life, and what a supernova is made from.",
                        48f, 0.2f, C(1f, 0.4f, 0.16f), true, P("Calming", "Sedating")),
                    Product("supernova", "Supernova", "A whole star going off at once. It glows in the bag.", 95f, 0.35f, C(1f, 0.82f, 0.45f), false, P("Euphoric", "Glowing")),
                    Product("pulsar", "Pulsar", "Spins and hums. Keeps you up for days.", 120f, 0.45f, C(0.35f, 0.75f, 1f), false, P("Energizing", "Focused")),
                    Product("black-hole", "Black Hole", "Everything falls in. Nothing in this town is worth more.", 260f, 0.6f, C(0.12f, 0.05f, 0.2f), false, P("Weightless", "Euphoric")),
                },
                Pack = new PackSpec { Id = "nv_capsule", Name = "Star Capsule", Template = "jar", Price = 12f, Model = "SN_Capsule.glb",
                    Description = "A sealed glass capsule that keeps the glow in.", Tint = C(0.58f, 0.45f, 1f) },
                Stations = new[]
                {
                    new StationSpec
                    {
                        // The recipes form a chain across both stations: weed and hydrogen make
                        // red giants, red giants make supernovas, and the well turns a supernova,
                        // a pulsar and a void crystal into a black hole. For two supernovas, 2
                        // weed and 1 hydrogen give 2 red giants, and 1 more hydrogen turns them
                        // into the 2 supernovas, so the total is 2 weed and 2 hydrogen, or 80
                        // spent on hydrogen at 40 each. Void crystals come only from this reactor,
                        // at 2 ion salts and 1 hydrogen each, but the well's first pulsar recipe
                        // and the black hole recipe each use one.
                        Id = "nv_reactor", Name = "Stellar Reactor", Verb = "Fusing", Price = 2400f, Model = "SN_Reactor.glb", Box = V(1.2f, 1.6f, 1.0f),
                        Description = "Fuses weed and hydrogen into red giants, and red giants into supernovas. Runs in game time.",
                        Spin = new[] { "Ring:y:120" }, Bob = new[] { "Plasma:0.04:1.6" }, Lamp = "Lamp", Busy = "Busy", Tray = "Tray",
                        Recipes = new[]
                        {
                            new RecipeSpec { Name = "Red Giant", OutProduct = "red-giant", OutQty = 2, Minutes = 60f,
                                Inputs = new[] { new InputSpec { AnyOfType = true, Label = "Any weed", Qty = 2 }, In("nv_hydrogen", 1) } },
                            new RecipeSpec { Name = "Supernova", OutProduct = "supernova", OutQty = 2, Minutes = 90f,
                                Note = "Two red giants, pushed until they blow.",
                                Inputs = new[] { Of("red-giant", 2), In("nv_hydrogen", 1) } },
                            new RecipeSpec { Name = "Void Crystal", OutItem = "nv_void", OutQty = 1, Minutes = 45f,
                                Inputs = new[] { In("nv_ions", 2), In("nv_hydrogen", 1) } },
                        },
                    },
                    new StationSpec
                    {
                        Id = "nv_well", Name = "Gravity Well", Verb = "Collapsing", Price = 3000f, Model = "SN_Well.glb", Box = V(1.4f, 1.2f, 1.4f),
                        Description = "Collapses what goes in into pulsars and black holes. Runs in game time.",
                        Spin = new[] { "Disk:y:45" }, Slide = new[] { "Gate:0.1:3" }, Lamp = "Lamp", Busy = "Busy", Tray = "Tray",
                        Recipes = new[]
                        {
                            new RecipeSpec { Name = "Pulsar", OutProduct = "pulsar", OutQty = 1, Quality = 2, Minutes = 120f,
                                Inputs = new[] { In("nv_ions", 3), In("nv_void", 1) } },
                            new RecipeSpec { Name = "Black Hole", OutProduct = "black-hole", OutQty = 1, Minutes = 240f,
                                Note = "Everything falls in. Nothing comes back out.",
                                Inputs = new[] { Of("supernova", 1), Of("pulsar", 1), In("nv_void", 1), In("nv_hydrogen", 2) } },
                            new RecipeSpec { Name = "Pulsar from Meth", OutProduct = "pulsar", OutQty = 2, Minutes = 90f,
                                Inputs = new[] { new InputSpec { AnyOfType = true, Type = DrugType.Methamphetamine, Label = "Any meth", Qty = 2 }, Of("supernova", 1) } },
                        },
                    },
                },
            };
        }

        /// <summary>
        /// All products share one model, scale and set of angles and differ only by tint.
        /// cookedWith sets both Base and UnlistOnce, and only Red Giant passes true.
        /// </summary>
        private static ProductSpec Product(string key, string name, string text, float price, float addictive, Color tint, bool cookedWith,
            S1API.Properties.PropertyBase[] properties)
        {
            return new ProductSpec
            {
                Key = key, Name = name, Description = text, Price = price, Addictiveness = addictive, Base = cookedWith, UnlistOnce = cookedWith, Properties = properties,
                Model = "SN_Star.glb", Tint = tint, Scale = 1f, BagScale = 0.8f, Euler = V(0f, 30f, 0f), IconEuler = V(20f, 30f, 0f),
            };
        }

        /// <summary>
        /// Every customer gets the same height, weight, face, clothes and trouser and shoe colours.
        /// Only the name, gender, skin, hair and top colours, taste and order fields differ. Hair
        /// length follows gender: a value above 0.5 gives long hair. So Margot (0.9) and Ines
        /// (0.85) have long hair, and Quentin (0.1) and Damon (0.05) have short hair. Spending and
        /// order counts come in min/max pairs, and Ines has 1 as both her minimum and maximum
        /// orders.
        /// </summary>
        private static PersonSpec Customer(string id, string first, string last, float gender, Color skin, Color hair, Color top,
            float minSpend, float maxSpend, int minOrders, int maxOrders, S1API.GameTime.Day day, int time,
            S1API.Economy.CustomerStandard standards, float affinity, S1API.Properties.PropertyBase[] likes, string hello)
        {
            return new PersonSpec
            {
                Id = id, First = first, Last = last, Gender = gender, Height = 1f, Weight = 0.5f, Skin = skin,
                Hair = gender > 0.5f ? "Avatar/Hair/Long" : "Avatar/Hair/Short", HairCol = hair, Face = "Avatar/Face/Calm",
                Top = "Avatar/Top/Shirt", TopCol = top, Bottom = "Avatar/Bottom/Trousers", BottomCol = C(0.12f, 0.12f, 0.14f),
                Shoes = "Avatar/Shoes/Smart", ShoeCol = C(0.06f, 0.05f, 0.05f),
                MinSpend = minSpend, MaxSpend = maxSpend, MinOrders = minOrders, MaxOrders = maxOrders, OrderDay = day, OrderTime = time,
                Standards = standards, Affinity = affinity, Likes = likes, Hello = hello,
            };
        }
    }
}
