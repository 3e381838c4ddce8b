// Stands in for the game's own player types (the game is a host program, not rebuilt here): the player, the
// pockets (hotbar slots, the one in hand), the player's camera with its UI locks, and the movement lock.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppSystem.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : Il2CppFishNet.Object.NetworkBehaviour
    {
        public static Player Local;
        public bool IsLocalPlayer;

        /// <summary>The player takes a product (the game calls this when one is used from the hand).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConsumeProduct(ProductItemInstance product) { }

        /// <summary>Uses one of a product from the pockets, as the game does; false if there is none.</summary>
        public bool Consume(string productID)
        {
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            if (Registry.GetItem<ProductDefinition>(productID) == null) return false;
            if (!(inv?.TakeOne(productID) is ProductItemInstance one)) return false;
            ConsumeProduct(one);
            return true;
        }

        /// <summary>Host helper: the local player at a spot, with pockets, movement and a main camera at eye height.</summary>
        public static Player SpawnLocal(Vector3 position)
        {
            var go = new GameObject("Player");
            go.transform.position = position;
            var p = go.AddComponent<Player>();
            p.IsLocalPlayer = true;
            Local = p;
            go.AddComponent<PlayerInventory>();
            go.AddComponent<PlayerMovement>();
            var body = go.AddComponent<BoxCollider>();
            body.center = new Vector3(0f, 0.9f, 0f);
            body.size = new Vector3(0.6f, 1.8f, 0.6f);
            var eye = new GameObject("PlayerCamera") { tag = "MainCamera" };
            eye.transform.SetParent(go.transform, false);
            eye.transform.localPosition = new Vector3(0f, 1.7f, 0f);
            eye.AddComponent<PlayerCamera>().Camera = eye.AddComponent<Camera>();
            return p;
        }
    }

    public class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public List<HotbarSlot> hotbarSlots = new List<HotbarSlot>();
        public HotbarSlot equippedSlot;
        public Equipping.Equippable Equippable;

        public PlayerInventory() { for (int i = 0; i < 8; i++) hotbarSlots.Add(new HotbarSlot()); }

        public List<ItemSlot> GetAllInventorySlots() { return new List<ItemSlot>(hotbarSlots); }

        private static bool Is(ItemSlot s, string id) { return s.ItemInstance != null && string.Equals(s.ItemInstance.ID, id, StringComparison.OrdinalIgnoreCase); }

        public uint GetAmountOfItem(string ID)
        {
            int n = 0;
            foreach (HotbarSlot s in hotbarSlots) if (Is(s, ID)) n += s.Quantity;
            return (uint)n;
        }

        public void RemoveAmountOfItem(string ID, uint amount = 1)
        {
            int left = (int)amount;
            foreach (HotbarSlot s in hotbarSlots)
                if (left > 0 && Is(s, ID)) { int n = Math.Min(left, s.Quantity); s.ChangeQuantity(-n); left -= n; }
        }

        public bool CanItemFitInInventory(ItemInstance item, int quantity = 1) { return ItemSlot.HowManyCanFit(hotbarSlots, item) >= quantity; }

        public void AddItemToInventory(ItemInstance item) { ItemSlot.Insert(hotbarSlots, item); }

        /// <summary>Host helper: holds the first stack of that item in hand (null or a missing item: nothing in hand).</summary>
        public bool Equip(string id)
        {
            equippedSlot = null;
            foreach (HotbarSlot s in hotbarSlots) if (Is(s, id)) { equippedSlot = s; return true; }
            return false;
        }

        /// <summary>Takes one of an item out of the pockets, from the hand first; null if there is none.</summary>
        public ItemInstance TakeOne(string id)
        {
            ItemSlot from = equippedSlot != null && Is(equippedSlot, id) ? equippedSlot : null;
            foreach (HotbarSlot s in hotbarSlots) if (from == null && Is(s, id)) from = s;
            if (from == null) return null;
            var one = from.ItemInstance.GetCopy(1);
            from.ChangeQuantity(-1);
            return one;
        }
    }

    public class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        public Camera Camera;
        public readonly System.Collections.Generic.List<string> activeUIElements = new System.Collections.Generic.List<string>();
        public int activeUIElementCount => activeUIElements.Count;

        public void FreeMouse() { }
        public void LockMouse() { }
        public void SetCanLook(bool c) { }
        public void AddActiveUIElement(string name) { if (!activeUIElements.Contains(name)) activeUIElements.Add(name); }
        public void RemoveActiveUIElement(string name) { activeUIElements.Remove(name); }
    }

    public class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public bool CanMove = true;
    }
}
