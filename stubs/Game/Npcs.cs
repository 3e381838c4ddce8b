// Stands in for the game's own NPC, economy and world types (the game is a host program, not rebuilt here):
// NPCs with their relations and text conversations, customers and their deals, suppliers and their stash,
// contracts, the map's regions and delivery spots, and the instanced foliage.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppSystem.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : Il2CppFishNet.Object.NetworkBehaviour
    {
        public string ID = "";
        public string FirstName = "";
        public string LastName = "";
        public EMapRegion Region;
        public NPCRelationData RelationData = new NPCRelationData();
        public Sprite MugshotSprite;
        private MSGConversation _convo;

        public string FullName => string.IsNullOrEmpty(LastName) ? FirstName : FirstName + " " + LastName;

        /// <summary>The NPC's text conversation, made on first use with a contact card from the NPC.</summary>
        public MSGConversation MSGConversation
        {
            get
            {
                return _convo ?? (_convo = new MSGConversation
                {
                    NPC = this,
                    _sender = new MessageContactInfo { _name = FullName, _npcId = ID, _icon = MugshotSprite }
                });
            }
        }
    }
}

namespace Il2CppScheduleOne.NPCs.Relation
{
    public class NPCRelationData : Il2CppSystem.Object
    {
        public bool Unlocked;
        public List<NPC> Connections = new List<NPC>();
        public Action onUnlocked;

        public void Unlock()
        {
            if (Unlocked) return;
            Unlocked = true;
            onUnlocked?.Invoke();
        }
    }
}

namespace Il2CppScheduleOne.Messaging
{
    /// <summary>A conversation's contact card.</summary>
    public class MessageContactInfo : Il2CppSystem.Object
    {
        public string _name;
        public string _npcId;
        public Sprite _icon;
    }

    /// <summary>A text conversation on the phone; every message sent is kept, and also listed in Sent for the host.</summary>
    public class MSGConversation : Il2CppSystem.Object
    {
        public MessageContactInfo _sender;
        /// <summary>The NPC on the other end.</summary>
        public NPC NPC;
        public readonly System.Collections.Generic.List<string> Messages = new System.Collections.Generic.List<string>();
        public static readonly System.Collections.Generic.List<(MSGConversation Conversation, string Text)> Sent =
            new System.Collections.Generic.List<(MSGConversation, string)>();

        public string ContactName => _sender != null ? _sender._name : "";

        public void SendMessage(string text)
        {
            Messages.Add(text);
            Sent.Add((this, text));
        }
    }
}

namespace Il2CppScheduleOne.Quests
{
    public class ContractInfo : Il2CppSystem.Object
    {
        public ProductList Products = new ProductList();
    }
}

namespace Il2CppScheduleOne.Economy
{
    public class Customer : Il2CppFishNet.Object.NetworkBehaviour
    {
        /// <summary>The game's roster of local customers, the ones it runs deals for.</summary>
        public static List<Customer> Locals = new List<Customer>();
        private NPC _npc;
        public POI _potentialCustomerPoI_k__BackingField;
        public ContractInfo OfferedContractInfo;
        /// <summary>How many of a product this customer asks for in a deal.</summary>
        public int OrderQuantity = 5;

        public NPC NPC
        {
            get { if (_npc == null) _npc = GetComponent<NPC>(); return _npc; }
        }

        /// <summary>The map marker that shows this NPC as someone who could become a customer.</summary>
        public void SetupPoI()
        {
            if (_potentialCustomerPoI_k__BackingField != null) return;
            var go = new GameObject("PotentialCustomerPoI");
            if (gameObject != null) go.transform.SetParent(transform, false);
            _potentialCustomerPoI_k__BackingField = go.AddComponent<POI>();
            UpdatePotentialCustomerPoI();
        }

        /// <summary>Shown while the NPC is not a customer yet but knows someone who is.</summary>
        public void UpdatePotentialCustomerPoI()
        {
            var poi = _potentialCustomerPoI_k__BackingField;
            if (poi == null || NPC == null) return;
            var rd = NPC.RelationData;
            bool known = false;
            foreach (NPC c in rd.Connections) if (c != null && c.RelationData.Unlocked) known = true;
            poi.enabled = !rd.Unlocked && known;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<ProductDefinition> GetOrderableProducts()
        {
            return new List<ProductDefinition>(ProductManager.ListedProducts);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<Il2CppSystem.Tuple<ProductDefinition, int>> GetOrderableProductsWithQuantities()
        {
            var l = new List<Il2CppSystem.Tuple<ProductDefinition, int>>();
            foreach (ProductDefinition p in GetOrderableProducts()) l.Add(new Il2CppSystem.Tuple<ProductDefinition, int>(p, OrderQuantity));
            return l;
        }

        /// <summary>The customer asks for a deal by text.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OfferContract(ContractInfo info)
        {
            OfferedContractInfo = info;
            if (NPC != null) NPC.MSGConversation.SendMessage("Hey, could you get me " + info.Products.GetCommaSeperatedString() + "?");
        }

        /// <summary>The customer considers a deal, as the game does: only a customer the player knows (unless forced),
        /// an offer still open lapses, the first product it can order is asked for, and the offer goes out. True if an
        /// offer is now open.</summary>
        public bool TryOfferDeal(bool force)
        {
            OfferedContractInfo = null;
            if (NPC == null || (!force && !NPC.RelationData.Unlocked)) return false;
            var wanted = GetOrderableProductsWithQuantities();
            if (wanted.Count == 0 || wanted[0].Item1 == null) return false;
            var info = new ContractInfo();
            info.Products.entries.Add(new ProductList.Entry { ProductID = wanted[0].Item1.ID, Quantity = wanted[0].Item2 });
            OfferContract(info);
            return OfferedContractInfo != null;
        }

        /// <summary>The customer is given a product to try.</summary>
        public void GiveSample(ProductItemInstance product)
        {
            if (product != null && NPC != null) product.ApplyEffectsToNPC(NPC);
        }
    }

    public class Supplier : Il2CppFishNet.Object.NetworkBehaviour
    {
        private NPC _npc;
        public SupplierStash Stash;
        public float MinOrderLimit = 500f, MaxOrderLimit = 2500f;
        /// <summary>The ids of what the supplier sells through the phone.</summary>
        public List<string> OnlineShopItems = new List<string>();

        public NPC NPC
        {
            get { if (_npc == null) _npc = GetComponent<NPC>(); return _npc; }
        }

        /// <summary>The most an order may cost: the higher limit once the player knows the supplier.</summary>
        public float GetDeadDropLimit() { return NPC != null && NPC.RelationData.Unlocked ? MaxOrderLimit : MinOrderLimit; }
    }

    public class SupplierStash : MonoBehaviour
    {
        public string locationDescription = "at the supplier's starting location";
    }

    /// <summary>A spot where customers wait for a delivery.</summary>
    public class DeliveryLocation : MonoBehaviour
    {
        public Transform CustomerStandPoint;
    }
}

namespace Il2CppScheduleOne.Map
{
    public enum EMapRegion { Northtown, Westville, Downtown, Docks, Suburbia, Uptown }

    public class MapRegionData : Il2CppSystem.Object
    {
        public EMapRegion Region;
        public Il2CppReferenceArray<DeliveryLocation> RegionDeliveryLocations = new Il2CppReferenceArray<DeliveryLocation>(0);
    }

    public class Map : DevUtilities.NetworkSingleton<Map>
    {
        public MapRegionData[] Regions = Array.ConvertAll((EMapRegion[])Enum.GetValues(typeof(EMapRegion)),
            r => new MapRegionData { Region = r });

        public MapRegionData GetRegionData(EMapRegion region)
        {
            foreach (MapRegionData d in Regions) if (d.Region == region) return d;
            return null;
        }

        /// <summary>Host helper: a delivery location in a region, with the customer's stand point at a spot.</summary>
        public DeliveryLocation AddDeliveryLocation(EMapRegion region, Vector3 standPoint)
        {
            var d = GetRegionData(region);
            var go = new GameObject(region + " delivery " + d.RegionDeliveryLocations.Length);
            go.transform.position = standPoint;
            var loc = go.AddComponent<DeliveryLocation>();
            var stand = new GameObject("CustomerStandPoint");
            stand.transform.SetParent(go.transform, false);
            loc.CustomerStandPoint = stand.transform;
            var all = d.RegionDeliveryLocations.ToArray();
            Array.Resize(ref all, all.Length + 1);
            all[all.Length - 1] = loc;
            d.RegionDeliveryLocations = all;
            return loc;
        }
    }

    /// <summary>A point of interest: a marker on the map, shown while enabled.</summary>
    public class POI : MonoBehaviour { }

    /// <summary>The rustle sound placed on trees and bushes (the trees' GameObjects are named "Tree...").</summary>
    public class FoliageRustleSound : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Instancing
{
    public class InstancingManager : MonoBehaviour
    {
        public List<InstanceObjectData> BackedInstanceObjects = new List<InstanceObjectData>();
    }

    /// <summary>One kind of instanced object: its positions are kept in a float texture, 16 bytes per instance.</summary>
    public class InstanceObjectData : ScriptableObject
    {
        public string Id = "";
        public Texture2D PositionData;
        public int InstanceCount;
    }
}
