// Stands in for the S1API modding library (a small replacement written from its callers in the mod): the NPC base
// class that mods derive their characters from, the prefab builder and the builders it hands out, and the supplier
// set-up that puts a supplier's stash at its dead drop. When the main scene loads, every non-abstract NPC subclass
// in the loaded mods is made into a game NPC (with its Customer or Supplier component) and then told it was created.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using S1API.Entities.Appearance;
using S1API.Entities.Customer;
using S1API.Entities.Relation;
using S1API.Entities.Schedule;
using S1API.Entities.Supplier;
using S1API.Internal.Entities;
using S1API.GameTime;
using S1API.Map;
using GameNPC = Il2CppScheduleOne.NPCs.NPC;
using GameCustomer = Il2CppScheduleOne.Economy.Customer;
using GameSupplier = Il2CppScheduleOne.Economy.Supplier;

namespace S1API.Entities
{
    public abstract class NPC
    {
        /// <summary>Each supplier type's set-up, as built from its prefab (read and changed by other mods).</summary>
        private static readonly Dictionary<Type, SupplierConfig> TypeToBuiltSupplierDefaults = new Dictionary<Type, SupplierConfig>();
        private static readonly List<NPC> Made = new List<NPC>();

        /// <summary>The game NPC this character is.</summary>
        internal GameNPC S1NPC;
        private NPCPrefabBuilder _prefab;

        public virtual bool IsPhysical => false;
        public virtual bool IsSupplier => false;
        public virtual bool IsCustomer => false;

        protected virtual void ConfigurePrefab(NPCPrefabBuilder builder) { }
        protected virtual void OnCreated() { }

        public string ID => S1NPC != null ? S1NPC.ID : null;
        public string FirstName => S1NPC != null ? S1NPC.FirstName : null;
        public string LastName => S1NPC != null ? S1NPC.LastName : null;
        public GameObject gameObject => S1NPC != null ? S1NPC.gameObject : null;
        public NPCAppearance Appearance { get; private set; }
        public NPCSchedule Schedule { get; private set; }
        public NPCRelationship Relationship { get; private set; }
        public NPCCustomer Customer { get; private set; }
        public NPCSupplier Supplier { get; private set; }

        /// <summary>This character texts the player (into the game NPC's conversation).</summary>
        public void SendTextMessage(string message, object[] responses = null, float responseDelay = 1f, bool network = true)
        {
            if (S1NPC == null || string.IsNullOrEmpty(message)) return;
            // Only the message goes out in this stub, and responses, responseDelay and network are
            // ignored, whereas the library offers the responses to the player as replies.
            S1NPC.MSGConversation.SendMessage(message);
            RefreshMessagingIcons();
        }

        /// <summary>Puts the character's picture on its conversation's contact card.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void RefreshMessagingIcons()
        {
            var card = S1NPC != null ? S1NPC.MSGConversation._sender : null;
            if (card != null && S1NPC.MugshotSprite != null) card._icon = S1NPC.MugshotSprite;
        }

        /// <summary>The main scene loaded: makes every mod's characters afresh (the old scene's are gone).</summary>
        internal static void CreateAll()
        {
            foreach (var old in Made) if (old.S1NPC != null) UnityEngine.Object.Destroy(old.S1NPC.gameObject);
            for (int i = GameCustomer.Locals.Count - 1; i >= 0; i--) if (GameCustomer.Locals[i] == null) GameCustomer.Locals.RemoveAt(i);
            Made.Clear();
            TypeToBuiltSupplierDefaults.Clear();
            NPCSchedule.Enabled.Clear();
            foreach (Type t in NpcTypes())
            {
                try
                {
                    var npc = (NPC)Activator.CreateInstance(t, true);
                    var b = new NPCPrefabBuilder();
                    npc.ConfigurePrefab(b);
                    npc.Build(b, t);
                    Made.Add(npc);
                }
                catch (Exception e) { MelonLogger.Warning("S1API: " + t.Name + " couldn't be made (" + (e.InnerException ?? e).Message + ")"); }
            }
            var everyone = UnityEngine.Object.FindObjectsOfType<GameNPC>();
            foreach (var n in Made)
                foreach (string id in n._prefab.Relation.Connections)
                    foreach (GameNPC o in everyone)
                        if (o != n.S1NPC && string.Equals(o.ID, id, StringComparison.OrdinalIgnoreCase)) n.S1NPC.RelationData.Connections.Add(o);
            foreach (var n in Made)
                if (TypeToBuiltSupplierDefaults.TryGetValue(n.GetType(), out var config)) SupplierRuntimeCoordinator.EnsureReady(config);
            foreach (var n in Made)
            {
                try { n.OnCreated(); }
                catch (Exception e) { MelonLogger.Warning("S1API: " + n.GetType().Name + ".OnCreated: " + e.Message); }
                n.RefreshMessagingIcons();
            }
        }

        private static IEnumerable<Type> NpcTypes()
        {
            string me = typeof(NPC).Assembly.GetName().Name;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!Array.Exists(a.GetReferencedAssemblies(), n => n.Name == me)) continue;
                Type[] types;
                try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
                foreach (Type t in types)
                    if (t != null && !t.IsAbstract && t.IsSubclassOf(typeof(NPC))) yield return t;
            }
        }

        private void Build(NPCPrefabBuilder b, Type type)
        {
            _prefab = b;
            var go = new GameObject(b.Id ?? type.Name);
            go.transform.position = b.Spawn;
            S1NPC = go.AddComponent<GameNPC>();
            S1NPC.ID = b.Id ?? type.Name;
            S1NPC.FirstName = b.First ?? "";
            S1NPC.LastName = b.Last ?? "";
            if (b.Region.HasValue) S1NPC.Region = (Il2CppScheduleOne.Map.EMapRegion)(int)b.Region.Value;
            S1NPC.RelationData.Unlocked = b.Relation.Unlocked;
            // Its card in the phone's contacts, as the game keeps one for each character.
            new GameObject(S1NPC.ID + "_Contact").AddComponent<Il2CppScheduleOne.UI.Relations.RelationCircle>().AssignedNPC = S1NPC;
            Appearance = new NPCAppearance(this, b.Avatar);
            Schedule = new NPCSchedule(this, b.Plan);
            Relationship = new NPCRelationship(this);
            if (IsCustomer || b.CustomerData != null)
            {
                var c = go.AddComponent<GameCustomer>();
                GameCustomer.Locals.Add(c);
                Customer = new NPCCustomer(c);
            }
            if (IsSupplier || b.SupplierData != null)
            {
                var s = go.AddComponent<GameSupplier>();
                s.Stash = new GameObject(S1NPC.ID + "_Stash").AddComponent<Il2CppScheduleOne.Economy.SupplierStash>();
                var config = (b.SupplierData ?? new SupplierDataBuilder()).Config;
                config.Owner = s;
                TypeToBuiltSupplierDefaults[type] = config;
                Supplier = new NPCSupplier(this, s);
                string hint = config.UnlockHint;
                if (!string.IsNullOrEmpty(hint))
                    S1NPC.RelationData.onUnlocked += () =>
                    {
                        if (Singleton<Il2CppScheduleOne.UI.NotificationsManager>.InstanceExists)
                            Singleton<Il2CppScheduleOne.UI.NotificationsManager>.Instance.SendNotification(
                                S1NPC.FullName, hint.Replace("<NAME>", S1NPC.FirstName), S1NPC.MugshotSprite);
                    };
            }
        }
    }

    public sealed class NPCPrefabBuilder
    {
        internal string Id, First, Last;
        internal Vector3 Spawn;
        internal Region? Region;
        internal readonly AvatarDefaultsBuilder Avatar = new AvatarDefaultsBuilder();
        internal readonly NPCRelationshipDataBuilder Relation = new NPCRelationshipDataBuilder();
        internal readonly PrefabScheduleBuilder Plan = new PrefabScheduleBuilder();
        internal CustomerDataBuilder CustomerData;
        internal SupplierDataBuilder SupplierData;

        public NPCPrefabBuilder WithIdentity(string id, string firstName, string lastName) { Id = id; First = firstName; Last = lastName; return this; }
        public NPCPrefabBuilder WithAppearanceDefaults(Action<AvatarDefaultsBuilder> configure) { configure?.Invoke(Avatar); return this; }
        public NPCPrefabBuilder WithSpawnPosition(Vector3 position) { Spawn = position; return this; }
        public NPCPrefabBuilder WithRegion(Region region) { Region = region; return this; }
        public NPCPrefabBuilder EnsureCustomer() { CustomerData ??= new CustomerDataBuilder(); return this; }
        public NPCPrefabBuilder WithCustomerDefaults(Action<CustomerDataBuilder> configure) { EnsureCustomer(); configure?.Invoke(CustomerData); return this; }
        public NPCPrefabBuilder WithSupplierDefaults(Action<SupplierDataBuilder> configure) { configure?.Invoke(SupplierData ??= new SupplierDataBuilder()); return this; }
        public NPCPrefabBuilder WithRelationshipDefaults(Action<NPCRelationshipDataBuilder> configure) { configure?.Invoke(Relation); return this; }
        public NPCPrefabBuilder WithSchedule(Action<PrefabScheduleBuilder> configure) { configure?.Invoke(Plan); return this; }

        /// <summary>How the character looks: build, colours, hair and clothing layers.</summary>
        public sealed class AvatarDefaultsBuilder
        {
            public float Gender, Height = 1f, Weight, PupilDilation, EyebrowScale = 1f, EyebrowThickness = 1f;
            public Color SkinColor = new Color(0.8f, 0.65f, 0.5f, 1f), LeftEyeLidColor, RightEyeLidColor, EyeBallTint = Color.white, HairColor = Color.black;
            public string HairPath = "";
            public readonly List<AppearanceLayer> BodyLayers = new List<AppearanceLayer>();

            /// <summary>
            /// The path and colour are both dropped in this stub, while the library adds the layer
            /// to the avatar's face.
            /// </summary>
            public AvatarDefaultsBuilder WithFaceLayer(string path, Color color) { return this; }
            /// <summary>
            /// Only the colour is kept here, while the library also keeps the layer's path, which
            /// picks what is drawn on the body.
            /// </summary>
            public AvatarDefaultsBuilder WithBodyLayer(string path, Color color) { BodyLayers.Add(new AppearanceLayer(color)); return this; }
            /// <summary>
            /// Does nothing in this stub, unlike the library, which adds the accessory layer to the
            /// avatar.
            /// </summary>
            public AvatarDefaultsBuilder WithAccessoryLayer(string path, Color color) { return this; }
        }
    }

    /// <summary>The character's look; Build puts it on the character (here: its picture, drawn plainly from its
    /// colours: the first clothing layer behind, the hair on top, the face's skin in the middle).</summary>
    public class NPCAppearance
    {
        private readonly NPC _npc;
        internal NPCAppearance(NPC npc, NPCPrefabBuilder.AvatarDefaultsBuilder settings) { _npc = npc; Settings = settings; }
        public NPCPrefabBuilder.AvatarDefaultsBuilder Settings { get; }

        public void Build()
        {
            if (_npc.S1NPC == null) return;
            const int n = 16;
            Color back = Settings.BodyLayers.Count > 0 ? Settings.BodyLayers[0].Color : Color.gray;
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    px[y * n + x] = x >= 4 && x < 12 && y >= 3 && y < 13 ? (y >= 11 ? Settings.HairColor : Settings.SkinColor) : back;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = _npc.S1NPC.ID + "_Mugshot" };
            tex.SetPixels32(px);
            tex.Apply(false);
            _npc.S1NPC.MugshotSprite = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
        }
    }

    /// <summary>The character's day: it is at each stop of its route from that stop's start time.</summary>
    public class NPCSchedule
    {
        internal static readonly List<NPCSchedule> Enabled = new List<NPCSchedule>();
        private readonly NPC _npc;
        private readonly PrefabScheduleBuilder _plan;
        internal NPCSchedule(NPC npc, PrefabScheduleBuilder plan) { _npc = npc; _plan = plan; }

        public bool IsEnabled => Enabled.Contains(this);

        public void Enable()
        {
            if (!IsEnabled) Enabled.Add(this);
            Follow();
        }

        /// <summary>Stands the character at the stop it is at now (before the first stop of the day, the last one's).</summary>
        private void Follow()
        {
            if (_plan.Stops.Count == 0 || _npc.gameObject == null) return;
            int now = TimeManager.CurrentTime;
            (Vector3 To, int At) at = _plan.Stops[0], last = at;
            bool found = false;
            foreach (var s in _plan.Stops)
            {
                if (s.At >= last.At) last = s;
                if (s.At <= now && (!found || s.At >= at.At)) { at = s; found = true; }
            }
            // The stub puts the character straight at the stop, while the library's schedule makes
            // it walk there.
            _npc.gameObject.transform.position = found ? at.To : last.To;
        }

        internal static void FollowAll() { foreach (var s in Enabled) s.Follow(); }
    }

    public class NPCRelationship
    {
        public enum UnlockType { Recommendation = 0, DirectApproach = 1 }

        private readonly NPC _npc;
        internal NPCRelationship(NPC npc) { _npc = npc; }

        public bool IsUnlocked => _npc.S1NPC != null && _npc.S1NPC.RelationData.Unlocked;
        public void Unlock() { if (_npc.S1NPC != null) _npc.S1NPC.RelationData.Unlock(); }
    }

    public class NPCCustomer
    {
        private readonly GameCustomer _c;
        internal NPCCustomer(GameCustomer c) { _c = c; }

        /// <summary>The customer considers a deal now, through the game's own deal path; true if an offer went out.</summary>
        public bool ForceDealOffer() => _c != null && _c.TryOfferDeal(true);
    }

    public class NPCSupplier
    {
        public enum SupplierStatus { Locked, Available }

        private readonly NPC _npc;
        private readonly GameSupplier _s;

        internal NPCSupplier(NPC npc, GameSupplier s)
        {
            _npc = npc;
            _s = s;
            Shop = new S1API.Shops.Shop(npc.S1NPC.FullName, () => _s.OnlineShopItems);
        }

        /// <summary>What the supplier sells by phone (the game supplier's items).</summary>
        public S1API.Shops.Shop Shop { get; }
        public SupplierStatus Status => _npc.Relationship.IsUnlocked ? SupplierStatus.Available : SupplierStatus.Locked;

        /// <summary>The player knows the supplier now and can order.</summary>
        public void Unlock() => _npc.Relationship.Unlock();
    }
}

namespace S1API.Entities.Appearance
{
    /// <summary>A body layer: its colour (the picture drawn for the character reads it).</summary>
    public readonly struct AppearanceLayer
    {
        public AppearanceLayer(Color color) { Color = color; }
        public Color Color { get; }
    }
}

namespace S1API.Entities.Relation
{
    public sealed class NPCRelationshipDataBuilder
    {
        internal bool Unlocked;
        internal readonly List<string> Connections = new List<string>();

        /// <summary>
        /// The delta is ignored here, while the library uses it for the character's starting
        /// relationship.
        /// </summary>
        public NPCRelationshipDataBuilder WithDelta(float delta) { return this; }
        public NPCRelationshipDataBuilder SetUnlocked(bool unlocked) { Unlocked = unlocked; return this; }
        /// <summary>
        /// Ignored in this stub, while the library records the way the character can be unlocked.
        /// </summary>
        public NPCRelationshipDataBuilder SetUnlockType(NPCRelationship.UnlockType type) { return this; }
        public NPCRelationshipDataBuilder WithConnectionsById(IEnumerable<string> ids) { if (ids != null) Connections.AddRange(ids); return this; }
    }
}

namespace S1API.Entities.Schedule
{
    public sealed class PrefabScheduleBuilder
    {
        internal readonly List<(Vector3 To, int At)> Stops = new List<(Vector3, int)>();

        /// <summary>The character waits for deals at its stops.</summary>
        public PrefabScheduleBuilder EnsureDealSignal() { return this; }
        public PrefabScheduleBuilder WalkTo(Vector3 destination, int startTime) { Stops.Add((destination, startTime)); return this; }
    }
}

namespace S1API.Entities.Customer
{
    using S1API.Economy;
    using S1API.Products;
    using S1API.Properties;

    /// <summary>A customer's settings: spending, orders, standards, affinities and liked properties (nothing here
    /// reads them, so each is dropped).</summary>
    public sealed class CustomerDataBuilder
    {
        public CustomerDataBuilder WithSpending(float min, float max) { return this; }
        public CustomerDataBuilder WithOrdersPerWeek(int min, int max) { return this; }
        public CustomerDataBuilder WithPreferredOrderDay(Day day) { return this; }
        public CustomerDataBuilder WithOrderTime(int hhmm) { return this; }
        public CustomerDataBuilder WithStandards(CustomerStandard standards) { return this; }
        public CustomerDataBuilder AllowDirectApproach(bool allow) { return this; }
        public CustomerDataBuilder GuaranteeFirstSample(bool guarantee) { return this; }
        public CustomerDataBuilder WithMutualRelationRequirement(float min, float max) { return this; }
        public CustomerDataBuilder WithCallPoliceChance(float chance) { return this; }
        public CustomerDataBuilder WithDependence(float baseAddiction, float dependenceMultiplier) { return this; }
        public CustomerDataBuilder WithAffinities(IEnumerable<(DrugType drugType, float affinity)> affinities) { return this; }
        public CustomerDataBuilder WithPreferredProperties(params PropertyBase[] properties) { return this; }
    }
}

namespace S1API.Entities.Supplier
{
    public sealed class SupplierDataBuilder
    {
        internal readonly SupplierConfig Config = new SupplierConfig();

        public SupplierDataBuilder WithOrderLimits(float minimum, float maximum) { Config.MinOrderLimit = minimum; Config.MaxOrderLimit = maximum; return this; }
        public SupplierDataBuilder WithDeliveryItem(string itemId) { Config.DeliveryItems.Add(itemId); return this; }
        public SupplierDataBuilder WithStashDeadDrop(string deadDropGuid) { Config.StashDeadDropGuid = deadDropGuid; return this; }
        /// <summary>
        /// The message is dropped here, while the library keeps it for the character's
        /// recommendation text.
        /// </summary>
        public SupplierDataBuilder WithRecommendationMessage(string message) { return this; }
        public SupplierDataBuilder WithUnlockHint(string hint) { Config.UnlockHint = hint; return this; }
    }
}

namespace S1API.Internal.Entities
{
    /// <summary>A supplier's set-up as built from its prefab.</summary>
    internal sealed class SupplierConfig
    {
        public string StashDeadDropGuid { get; set; }
        public float MinOrderLimit { get; set; } = -1f;
        public float MaxOrderLimit { get; set; } = -1f;
        public List<string> DeliveryItems { get; } = new List<string>();
        public string UnlockHint { get; set; }
        internal GameSupplier Owner;
    }

    internal static class SupplierRuntimeCoordinator
    {
        /// <summary>Finishes a supplier's set-up on the game's supplier: its order limits, what it sells, and its stash
        /// put at the dead drop the set-up names.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void EnsureReady(SupplierConfig config)
        {
            GameSupplier s = config?.Owner;
            if (s == null) return;
            if (config.MinOrderLimit >= 0f) s.MinOrderLimit = config.MinOrderLimit;
            if (config.MaxOrderLimit >= 0f) s.MaxOrderLimit = config.MaxOrderLimit;
            s.OnlineShopItems.Clear();
            foreach (string id in config.DeliveryItems) s.OnlineShopItems.Add(id);
            var drop = S1API.DeadDrops.DeadDropManager.Get(config.StashDeadDropGuid);
            if (drop == null || s.Stash == null) return;
            s.Stash.locationDescription = drop.Description;
            s.Stash.transform.position = drop.Position;
        }
    }
}
