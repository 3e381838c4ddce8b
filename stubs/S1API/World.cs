// Stands in for the S1API modding library (a small replacement written from its callers in the mod): the map
// regions, dead drops, the clock, the online bank, the game's life cycle, plain icon drawing, and the small enums
// and value types the builders take. The dead drops, the clock and the bank are held here (the mod reads them only
// through this library); the host sets them up through the members marked "Host".
using System;
using System.Collections.Generic;
using UnityEngine;

namespace S1API.Map
{
    public enum Region { Northtown = 0, Westville = 1, Downtown = 2, Docks = 3, Suburbia = 4, Uptown = 5 }
}

namespace S1API.DeadDrops
{
    using S1API.Map;

    public sealed class DeadDropInstance
    {
        public string GUID { get; internal set; }
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        public Region Region { get; internal set; }
        public Vector3 Position { get; internal set; }
    }

    public static class DeadDropManager
    {
        private static readonly List<DeadDropInstance> Drops = new List<DeadDropInstance>();

        public static DeadDropInstance[] All => Drops.ToArray();

        /// <summary>Host: adds a dead drop to the world (a new GUID unless one is given).</summary>
        public static DeadDropInstance Add(string name, Region region, Vector3 position, string description, string guid = null)
        {
            var d = new DeadDropInstance { GUID = guid ?? Guid.NewGuid().ToString(), Name = name, Region = region,
                Position = position, Description = description };
            Drops.Add(d);
            return d;
        }

        /// <summary>The drop with that GUID (or, failing that, that name).</summary>
        internal static DeadDropInstance Get(string guidOrName)
            => Drops.Find(d => string.Equals(d.GUID, guidOrName, StringComparison.OrdinalIgnoreCase))
               ?? Drops.Find(d => string.Equals(d.Name, guidOrName, StringComparison.OrdinalIgnoreCase));
    }
}

namespace S1API.GameTime
{
    public enum Day { Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Sunday }

    /// <summary>The game clock: whole days gone by and the time of day as HHMM.</summary>
    public static class TimeManager
    {
        public static int ElapsedDays { get; private set; }
        public static int CurrentTime { get; private set; } = 700;

        public static int GetMinutesFrom24HourTime(int time) => time / 100 * 60 + time % 100;

        /// <summary>Host: sets the day count and the time of day (HHMM).</summary>
        public static void SetTime(int elapsedDays, int hhmm)
        {
            ElapsedDays = elapsedDays;
            CurrentTime = hhmm;
            S1API.Entities.NPCSchedule.FollowAll();
        }

        /// <summary>Host: lets game minutes pass, rolling over midnight into the next day.</summary>
        public static void PassMinutes(int minutes)
        {
            int total = ElapsedDays * 1440 + GetMinutesFrom24HourTime(CurrentTime) + minutes;
            SetTime(total / 1440, total % 1440 / 60 * 100 + total % 60);
        }
    }
}

namespace S1API.Money
{
    /// <summary>The player's online (bank) balance and its transactions.</summary>
    public static class Money
    {
        private static float _online;

        /// <summary>Every transaction made, oldest first (the host prints them).</summary>
        public static readonly List<(string Name, float Amount, string Note)> Transactions = new List<(string, float, string)>();

        public static float GetOnlineBalance() => _online;

        /// <summary>Adds unitAmount × quantity to the balance (a negative amount is a payment).</summary>
        public static void CreateOnlineTransaction(string transactionName, float unitAmount, float quantity, string transactionNote)
        {
            _online += unitAmount * quantity;
            Transactions.Add((transactionName, unitAmount * quantity, transactionNote));
        }

        /// <summary>Host: sets the balance.</summary>
        public static void SetOnlineBalance(float balance) => _online = balance;
    }
}

namespace S1API.Lifecycle
{
    public static class GameLifecycle
    {
        /// <summary>Raised when a save starts to load, before the game reads it.</summary>
        public static event Action OnPreLoad;

        internal static void RaisePreLoad() => OnPreLoad?.Invoke();
    }
}

namespace S1API.Internal
{
    /// <summary>Ties this library to its host as it loads: the main scene's load makes the mods' characters, and a
    /// save starting to load raises the pre-load event.</summary>
    internal static class Hooks
    {
#pragma warning disable CA2255 // a library that ties itself to its host as it loads, as this one does
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Start()
        {
            MelonLoader.MelonEvents.OnSceneWasLoaded.Subscribe((index, scene) => { if (scene == "Main") global::S1API.Entities.NPC.CreateAll(); });
            Il2CppScheduleOne.Persistence.LoadManager.onPreLoad += global::S1API.Lifecycle.GameLifecycle.RaisePreLoad;
        }
    }
}

namespace S1API.Economy
{
    public enum CustomerStandard { VeryLow, Low, Moderate, High, VeryHigh }
}

namespace S1API.Properties
{
    /// <summary>A product property (an effect such as "Energizing"), known by its name.</summary>
    public class PropertyBase
    {
        public PropertyBase(string name) { Name = name; }
        public string Name { get; }
        public override string ToString() => Name;
    }
}

namespace S1API.Shops
{
    /// <summary>A shop: its name and the item ids it sells.</summary>
    public class Shop
    {
        private readonly Func<IEnumerable<string>> _items;
        internal Shop(string name, Func<IEnumerable<string>> items) { Name = name; _items = items; }
        public string Name { get; }
        public string[] GetItemIds() => new List<string>(_items()).ToArray();
    }
}

namespace S1API.Rendering
{
    public static class IconFactory
    {
        /// <summary>Draws the objects under root plainly: each mesh's box, seen from the front and filled with its
        /// material's colour (nearer boxes over farther ones), fitted into a square of size pixels on a clear
        /// background. Lights and spray cracks are decoration and left out.</summary>
        public static Sprite GenerateIconSprite(Transform root, int size, bool renderSprayCrack = false,
            bool allowLightLimiting = true, float lightCompensation = 1f)
        {
            if (root == null || size <= 0) return null;
            var boxes = new List<(Vector3 min, Vector3 max, Color c)>();
            Vector2 lo = new Vector2(float.MaxValue, float.MaxValue), hi = new Vector2(float.MinValue, float.MinValue);
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled || r.TryCast<ParticleSystemRenderer>() != null) continue;
                MeshFilter f = r.GetComponent<MeshFilter>();
                Mesh mesh = f != null ? f.sharedMesh : r.TryCast<SkinnedMeshRenderer>()?.sharedMesh;
                if (mesh == null) continue;
                Matrix4x4 m = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
                Bounds b = mesh.bounds;
                var box = new Bounds(m.MultiplyPoint3x4(b.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    box.Encapsulate(m.MultiplyPoint3x4(b.center + new Vector3((i & 1) == 0 ? -b.extents.x : b.extents.x,
                        (i & 2) == 0 ? -b.extents.y : b.extents.y, (i & 4) == 0 ? -b.extents.z : b.extents.z)));
                Color c = r.sharedMaterial != null ? r.sharedMaterial.color : Color.gray;
                boxes.Add((box.min, box.max, c * Mathf.Max(0f, lightCompensation)));
                lo = new Vector2(Mathf.Min(lo.x, box.min.x), Mathf.Min(lo.y, box.min.y));
                hi = new Vector2(Mathf.Max(hi.x, box.max.x), Mathf.Max(hi.y, box.max.y));
            }
            var px = new Color32[size * size];
            if (boxes.Count > 0)
            {
                boxes.Sort((a, b) => b.min.z.CompareTo(a.min.z));   // farthest first; the camera looks along +z
                float span = Mathf.Max(Mathf.Max(hi.x - lo.x, hi.y - lo.y), 0.0001f), k = size * 0.9f / span;
                Vector2 mid = (lo + hi) * 0.5f;
                foreach (var (min, max, c) in boxes)
                {
                    Color32 col = new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), 1f);
                    int x0 = Px(min.x - mid.x), x1 = Px(max.x - mid.x), y0 = Px(min.y - mid.y), y1 = Px(max.y - mid.y);
                    for (int y = Math.Max(0, y0); y <= Math.Min(size - 1, y1); y++)
                        for (int x = Math.Max(0, x0); x <= Math.Min(size - 1, x1); x++) px[y * size + x] = col;
                }
                int Px(float v) => (int)(size * 0.5f + v * k);
            }
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = root.name + "_Icon" };
            tex.SetPixels32(px);
            tex.Apply(false);
            Sprite s = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            s.name = tex.name;
            return s;
        }
    }
}
