// Stands in for the game's own core types (the game is a host program, not rebuilt here): the item registry,
// the singleton bases, save and load, the typing flag, FishNet's network role and the legal status.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne
{
    /// <summary>The item registry: every item definition by its id (ids compare ignoring case).</summary>
    public class Registry : PersistentSingleton<Registry>
    {
        private readonly System.Collections.Generic.Dictionary<string, ItemDefinition> _items =
            new System.Collections.Generic.Dictionary<string, ItemDefinition>(StringComparer.OrdinalIgnoreCase);

        public static ItemDefinition GetItem(string ID)
        {
            if (!InstanceExists || ID == null) return null;
            return Instance._items.TryGetValue(ID, out var d) && d != null ? d : null;
        }

        public static T GetItem<T>(string ID) where T : ItemDefinition { return GetItem(ID) as T; }

        public static bool ItemExists(string ID) { return GetItem(ID) != null; }

        public Il2CppSystem.Collections.Generic.List<ItemDefinition> GetAllItems()
        {
            return new Il2CppSystem.Collections.Generic.List<ItemDefinition>(_items.Values);
        }

        public void AddToRegistry(ItemDefinition item)
        {
            if (item != null && !string.IsNullOrEmpty(item.ID)) _items[item.ID] = item;
        }
    }

    /// <summary>The game's input flag: true while the player types into a text field.</summary>
    public class GameInput : MonoBehaviour
    {
        public static bool IsTyping;
    }

    /// <summary>Host helper (not a game type): makes the game's managers, as the main scene would.</summary>
    public static class GameSetup
    {
        public static void CreateManagers()
        {
            var go = new GameObject("Managers");
            go.AddComponent<Registry>();
            go.AddComponent<Persistence.LoadManager>();
            go.AddComponent<Persistence.SaveManager>();
            go.AddComponent<Product.ProductManager>();
            go.AddComponent<UI.NotificationsManager>();
            go.AddComponent<UI.StorageMenu>();
            go.AddComponent<Map.Map>();
            go.AddComponent<Instancing.InstancingManager>();
            var phone = new GameObject("Phone");
            phone.AddComponent<UI.Phone.PhoneShopInterface>();
            phone.AddComponent<UI.Phone.ProductManagerApp.ProductManagerApp>();
        }
    }
}

namespace Il2CppScheduleOne.DevUtilities
{
    // Each singleton's Instance is set when the component is made (as in Awake); the host may also set it.
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; set; }
        public static bool InstanceExists => Instance != null;
        protected Singleton() { Instance = (T)this; }
    }

    public abstract class PersistentSingleton<T> : Singleton<T> where T : PersistentSingleton<T> { }

    public abstract class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance { get; set; }
        public static bool InstanceExists => Instance != null;
        protected PlayerSingleton() { Instance = (T)this; }
    }

    public abstract class NetworkSingleton<T> : Il2CppFishNet.Object.NetworkBehaviour where T : NetworkSingleton<T>
    {
        public static T Instance { get; set; }
        protected NetworkSingleton() { Instance = (T)this; }
    }
}

namespace Il2CppScheduleOne.Persistence
{
    /// <summary>The current save's folder; StartGame loads a save (the kit hooks it to read its own file).</summary>
    public class LoadManager : PersistentSingleton<LoadManager>
    {
        public string LoadedGameFolderPath = "";
        public bool IsGameLoaded;
        /// <summary>Raised at the start of loading a save, before the folder and the loaded flag change.</summary>
        public static event Action onPreLoad;

        /// <summary>The characters the loaded save says the player knows.</summary>
        public readonly System.Collections.Generic.HashSet<string> SavedUnlocked = new System.Collections.Generic.HashSet<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartGame(string folder)
        {
            onPreLoad?.Invoke();
            LoadedGameFolderPath = folder ?? "";
            IsGameLoaded = true;
            SavedUnlocked.Clear();
            string file = Path.Combine(LoadedGameFolderPath, "Game.txt");
            if (File.Exists(file))
                foreach (string l in File.ReadAllLines(file)) if (l.StartsWith("npc ")) SavedUnlocked.Add(l.Substring(4));
        }

        /// <summary>Once the main scene is in, its characters get back what the save knows of them.</summary>
        public void RestoreNPCs()
        {
            foreach (var n in UnityEngine.Object.FindObjectsOfType<NPCs.NPC>())
                if (n.ID != null && SavedUnlocked.Contains(n.ID)) n.RelationData.Unlocked = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExitToMenu() { IsGameLoaded = false; }
    }

    /// <summary>Writes the game's own data (here: what the pockets hold and who the player knows) into the current save's folder.</summary>
    public class SaveManager : PersistentSingleton<SaveManager>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            string dir = LoadManager.InstanceExists ? LoadManager.Instance.LoadedGameFolderPath : null;
            if (string.IsNullOrEmpty(dir)) return;
            Directory.CreateDirectory(dir);
            var lines = new System.Collections.Generic.List<string>();
            var inv = PlayerSingleton<PlayerScripts.PlayerInventory>.Instance;
            if (inv != null)
                foreach (ItemSlot s in inv.GetAllInventorySlots())
                    if (s.ItemInstance != null) lines.Add(s.ItemInstance.ID + " " + s.Quantity);
            foreach (var n in UnityEngine.Object.FindObjectsOfType<NPCs.NPC>())
                if (n.RelationData != null && n.RelationData.Unlocked) lines.Add("npc " + n.ID);
            File.WriteAllLines(Path.Combine(dir, "Game.txt"), lines);
        }
    }
}

namespace Il2CppFishNet
{
    /// <summary>The network role of this game instance (single player: host, server and client at once).</summary>
    public static class InstanceFinder
    {
        public static bool IsServer = true, IsHost = true, IsClient = true;
    }
}

namespace Il2CppFishNet.Object
{
    public class NetworkBehaviour : UnityEngine.MonoBehaviour { }
}

// An item's legal status (a product definition carries one).
namespace Il2CppScheduleOne.Core.Items.Framework { public enum ELegalStatus { Legal, ControlledSubstance } }
