// Stands in for the game's own UI types (the game is a host program, not rebuilt here): the storage screen, the
// notifications, the phone's order screen and Product Manager, and the contact cards. They hold what is shown;
// nothing is drawn.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using Il2CppSystem.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Storage;

namespace Il2CppScheduleOne.UI
{
    /// <summary>The screen that shows a storage's slots in a grid.</summary>
    public class StorageMenu : Singleton<StorageMenu>
    {
        private GridLayoutGroup _grid;
        private RectTransform _close;

        public GridLayoutGroup SlotGridLayout { get { Build(); return _grid; } }
        public RectTransform CloseButtonContainer { get { Build(); return _close; } }

        private void Build()
        {
            if (_grid != null) return;
            _grid = Phone.PhoneShopInterface.NewRect("SlotGrid", transform, new Vector2(400f, 300f)).gameObject.AddComponent<GridLayoutGroup>();
            _grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            _grid.constraintCount = 4;
            _grid.cellSize = new Vector2(80f, 80f);
            _grid.spacing = new Vector2(10f, 10f);
            _close = Phone.PhoneShopInterface.NewRect("CloseButtonContainer", transform, new Vector2(120f, 40f));
            _close.anchoredPosition = new Vector2(0f, -180f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(StorageEntity entity) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close() { }
    }

    /// <summary>The pop-up notices; each one shown is kept in Shown for the host to print.</summary>
    public class NotificationsManager : Singleton<NotificationsManager>
    {
        public readonly System.Collections.Generic.List<(string Title, string Subtitle, Sprite Icon)> Shown =
            new System.Collections.Generic.List<(string, string, Sprite)>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f, bool playSound = true)
        {
            Shown.Add((title, subtitle, icon));
        }
    }
}

namespace Il2CppScheduleOne.UI.Phone
{
    /// <summary>The phone's order screen: a window (EntryContainer, laid out by a vertical group) with a row per item.</summary>
    public class PhoneShopInterface : PlayerSingleton<PhoneShopInterface>
    {
        public RectTransform Container;
        public RectTransform EntryContainer;
        public Button ConfirmButton;
        public Text OrderTotalLabel;

        internal static RectTransform NewRect(string name, Transform parent, Vector2 size)
        {
            var rt = new GameObject(name).AddComponent<RectTransform>();
            if (parent != null) rt.SetParent(parent, false);
            rt.sizeDelta = size;
            return rt;
        }

        private void Build()
        {
            if (Container != null) return;
            Container = NewRect("Container", transform, new Vector2(420f, 640f));
            EntryContainer = NewRect("EntryContainer", Container, new Vector2(400f, 360f));
            var vlg = EntryContainer.gameObject.AddComponent<VerticalLayoutGroup>();
            vlg.spacing = 4f;
            vlg.padding = new RectOffset(6, 6, 6, 6);
            vlg.childForceExpandHeight = false;
            ConfirmButton = NewRect("ConfirmButton", Container, new Vector2(200f, 50f)).gameObject.AddComponent<Button>();
            OrderTotalLabel = NewRect("OrderTotal", Container, new Vector2(200f, 30f)).gameObject.AddComponent<Text>();
        }

        /// <summary>Opens the screen on a shop's items: a row (56 high) for each, named after the item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(string shopName, List<ItemDefinition> items)
        {
            Build();
            while (EntryContainer.childCount > 0) Destroy(EntryContainer.GetChild(0).gameObject);
            for (int i = 0; items != null && i < items.Count; i++)
                if (items[i] != null) NewRect(items[i].Name, EntryContainer, new Vector2(0f, 56f));
            OrderTotalLabel.text = "$0";
        }
    }
}

namespace Il2CppScheduleOne.UI.Phone.ProductManagerApp
{
    /// <summary>The Product Manager: a row per discovered product, made once, with the product's picture of that moment.</summary>
    public class ProductManagerApp : PlayerSingleton<ProductManagerApp>
    {
        public List<ProductEntry> entries = new List<ProductEntry>();
        public List<ProductEntry> favouriteEntries = new List<ProductEntry>();

        public void SetOpen(bool open)
        {
            if (open) Refresh();
        }

        /// <summary>Adds a row for each discovered product that has none yet.</summary>
        public void Refresh()
        {
            foreach (ProductDefinition p in ProductManager.DiscoveredProducts)
            {
                bool have = false;
                foreach (ProductEntry e in entries) if (e != null && e.Definition == p) have = true;
                if (have || p == null) continue;
                var go = new GameObject("Entry_" + p.ID);
                if (gameObject != null) go.transform.SetParent(transform, false);
                var entry = go.AddComponent<ProductEntry>();
                entry.Definition = p;
                entry.Icon = go.AddComponent<Image>();
                entry.Icon.sprite = p.Icon;
                entries.Add(entry);
            }
        }
    }

    public class ProductEntry : MonoBehaviour
    {
        public ProductDefinition Definition;
        public Image Icon;
    }
}

namespace Il2CppScheduleOne.UI.Relations
{
    /// <summary>An NPC's card in the contacts app, blacked out while the player knows neither them nor anyone they know.</summary>
    public class RelationCircle : MonoBehaviour
    {
        public NPCs.NPC AssignedNPC;
        public bool Blackout = true;

        public void UpdateBlackout()
        {
            var rd = AssignedNPC != null ? AssignedNPC.RelationData : null;
            bool known = rd != null && rd.Unlocked;
            if (rd != null) foreach (NPCs.NPC c in rd.Connections) if (c != null && c.RelationData.Unlocked) known = true;
            Blackout = !known;
        }
    }
}
