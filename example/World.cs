// The example's small game world, built in the stand-ins as the game's main scene and a new save would hold it:
// the managers, a ground, the base game's products and packagings, an owned property with a worker and two
// shelves, the player there with a camera, the map's regions with delivery spots, dead drops, the clock, the bank.
using Il2CppScheduleOne;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Storage;
using S1API.DeadDrops;
using UnityEngine;
using Property = Il2CppScheduleOne.Property.Property;
using Region = S1API.Map.Region;

namespace Example
{
    public static class World
    {
        public static Property Property;
        public static Player Player;
        public static Employee Worker;
        /// <summary>The property's shelves; `shelf` puts items on the first.</summary>
        public static StorageEntity[] Shelves;

        public static void Build()
        {
            GameSetup.CreateManagers();
            Il2CppFishNet.InstanceFinder.IsServer = Il2CppFishNet.InstanceFinder.IsHost = Il2CppFishNet.InstanceFinder.IsClient = true;
            UnityEngine.InputSystem.Mouse.current = new UnityEngine.InputSystem.Mouse();

            // The ground: its top at y = 0, so things can be placed on it and rays find it.
            var ground = new GameObject("Ground").AddComponent<BoxCollider>();
            ground.center = new Vector3(0f, -0.5f, 0f);
            ground.size = new Vector3(2000f, 1f, 2000f);

            var baggie = Packaging("baggie", "Baggie", 1, new Color(0.85f, 0.9f, 0.95f));
            var jar = Packaging("jar", "Jar", 5, new Color(0.55f, 0.75f, 0.6f));
            Product("ogkush", "OG Kush", EDrugType.Marijuana, 38f, new Color(0.3f, 0.6f, 0.2f), baggie, jar);
            Product("meth", "Meth", EDrugType.Methamphetamine, 70f, new Color(0.7f, 0.85f, 0.95f), baggie, jar);
            Product("cocaine", "Cocaine", EDrugType.Cocaine, 150f, new Color(0.95f, 0.95f, 0.95f), baggie, jar);

            Property = Property.Create("Workshop", Vector3.zero);
            Shelves = new[]
            {
                Property.AddStorage("Storage Rack A", 8, new Vector3(5f, 0f, 3f)),
                Property.AddStorage("Storage Rack B", 8, new Vector3(-5f, 0f, 3f)),
            };
            Worker = Property.Hire("chemist_toni", "Toni", "Reyes", EEmployeeType.Chemist, new Vector3(2f, 0f, -3f));
            Player = Player.SpawnLocal(new Vector3(0f, 0f, -2f));

            // Three delivery spots in each region of the map.
            var map = Map.Instance;
            foreach (MapRegionData r in map.Regions)
                for (int i = 0; i < 3; i++)
                    map.AddDeliveryLocation(r.Region, new Vector3(-500f + 200f * (int)r.Region + 12f * i, 0f, 400f + 9f * i));

            DeadDropManager.Add("Water Tower", Region.Uptown, new Vector3(520f, 0f, 380f), "at the foot of the water tower", "5b1f0c3e-8a47-4d2b-9e61-3c7a2f9d0e14");
            DeadDropManager.Add("Rail Yard", Region.Docks, new Vector3(100f, 0f, -260f), "under the rail yard's loading ramp", "a3c9e2d1-47f0-4b8e-b5d2-1e6f80c4a927");
            DeadDropManager.Add("Chapel Steps", Region.Uptown, new Vector3(470f, 0f, 455f), "beside the chapel steps", "0e7d4c2b-91a6-4f38-8d15-b62c3e9f7a40");
            DeadDropManager.Add("Old Bridge", Region.Northtown, new Vector3(-480f, 0f, 120f), "under the old bridge");

            S1API.GameTime.TimeManager.SetTime(0, 800);
            S1API.Money.Money.SetOnlineBalance(5000f);
        }

        // A base product: registered, known from the start, discovered and listed.
        private static void Product(string id, string name, EDrugType type, float price, Color c, params PackagingDefinition[] packs)
        {
            var p = ItemDefinition.Make<ProductDefinition>(id, name, 20);
            p.DrugType = type;
            p.Price = price;
            p.LegalStatus = Il2CppScheduleOne.Core.Items.Framework.ELegalStatus.ControlledSubstance;
            p.Icon = Icon(id, c);
            foreach (var pk in packs) p.ValidPackagings.Add(pk);
            Registry.Instance.AddToRegistry(p);
            var pm = ProductManager.Instance;
            pm.AllProducts.Add(p);
            pm.DefaultKnownProducts.Add(p);
            pm.DiscoverProduct(id);
            pm.SetProductListed(id, true);
        }

        // A packaging with its prefabs (held, stored, and the one product goes into), kept inactive.
        private static PackagingDefinition Packaging(string id, string name, int holds, Color c)
        {
            var d = ItemDefinition.Make<PackagingDefinition>(id, name, 20);
            d.Quantity = holds;
            d.BasePurchasePrice = 1f;
            d.Icon = Icon(id, c);
            d.Equippable = Prefab<Equippable>(id + "_Equippable", c);
            d.StoredItem = Prefab<StoredItem>(id + "_Stored", c);
            d.FunctionalPackaging = Prefab<FunctionalPackaging>(id + "_Functional", c);
            d.FunctionalPackaging.Definition = d;
            Registry.Instance.AddToRegistry(d);
            return d;
        }

        private static T Prefab<T>(string name, Color c) where T : Component, new()
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            go.name = name;
            go.transform.localScale = new Vector3(0.08f, 0.05f, 0.08f);
            go.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { color = c };
            go.SetActive(false);
            return go.AddComponent<T>();
        }

        // A plain square picture of one colour, not readable from the CPU, as the game's own icons are.
        private static Sprite Icon(string id, Color c)
        {
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = id + "_Icon" };
            var px = new Color32[32 * 32];
            for (int i = 0; i < px.Length; i++) px[i] = c;
            tex.SetPixels32(px);
            tex.Apply(false, true);
            var s = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
            s.name = id + "_Icon";
            return s;
        }
    }
}
