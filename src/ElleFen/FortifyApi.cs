using System;
using System.Collections.Generic;
using Il2CppFishNet;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using MelonLoader;
using UnityEngine;
using ZenroLix;

namespace ElleFen;

/// <summary>
/// The game as a mod sees it, in one place: the save's own data, notices, who is hosting, keys,
/// the menu and typing locks, and the kit's materials and fills.
/// </summary>
internal static class FortifyApi {
    // Written to the kit's file in the save, read back when the save loads.
    internal static readonly Dictionary<string, string> Data = new();
    internal static MelonPreferences_Entry<bool> DevEntry;
    private static string _iconItem;

    /// <summary>The save's data has been read. Until then GetData knows nothing.</summary>
    public static bool DataReady { get; private set; }

    public static bool InGame {
        get {
            try { return LoadManager.InstanceExists && LoadManager.Instance.IsGameLoaded && Player.Local != null; }
            catch { return false; }
        }
    }

    public static bool IsHost => InstanceFinder.IsServer;
    public static bool IsGuest => InstanceFinder.IsClient && !InstanceFinder.IsServer;
    public static bool DevKeys => DevEntry != null && DevEntry.Value;
    public static KeyCode UseKey => KeyCode.E;

    public static string GetData(string key) => key != null && Data.TryGetValue(key, out var v) ? v : null;

    public static void SetData(string key, string value) {
        if (key == null) return;
        if (value == null) Data.Remove(key);
        else Data[key] = value;
    }

    internal static void Loaded(Dictionary<string, string> saved) {
        Data.Clear();
        if (saved != null) foreach (var kv in saved) Data[kv.Key] = kv.Value;
        DataReady = true;
    }

    internal static void Unloaded() {
        Data.Clear();
        DataReady = false;
    }

    /// <summary>Notices show that item's icon, looked up when one is sent.</summary>
    public static void SetNotifyIcon(string itemId) => _iconItem = itemId;

    /// <summary>Without the game's notices (the main menu), the text goes to the log.</summary>
    public static void Notify(string title, string text) {
        var nm = Singleton<NotificationsManager>.Instance;
        if (nm == null) { Log(title + ": " + text); return; }
        Sprite icon = null;
        try { icon = _iconItem != null ? Registry.GetItem(_iconItem)?.Icon : null; } catch { }
        nm.SendNotification(title, text, icon, 5f, true);
    }

    // Both go quiet while a screen is open.
    public static bool KeyDown(KeyCode key) => InputUtil.Down(key);
    public static bool KeyHeld(KeyCode key) => InputUtil.Held(key);

    /// <summary>The game counts the menu as open: the cursor is free, and the player can't move or look.</summary>
    public static void OpenMenu(string name) {
        var cam = PlayerSingleton<PlayerCamera>.Instance;
        if (cam != null) {
            cam.AddActiveUIElement(name);
            cam.FreeMouse();
            cam.SetCanLook(false);
        }
        var move = PlayerSingleton<PlayerMovement>.Instance;
        if (move != null) move.CanMove = false;
    }

    /// <summary>The locks stay while another of the game's screens is still open.</summary>
    public static void CloseMenu(string name) {
        var cam = PlayerSingleton<PlayerCamera>.Instance;
        if (cam != null) {
            cam.RemoveActiveUIElement(name);
            if (cam.activeUIElementCount > 0) return;
            cam.LockMouse();
            cam.SetCanLook(true);
        }
        var move = PlayerSingleton<PlayerMovement>.Instance;
        if (move != null) move.CanMove = true;
    }

    /// <summary>The game's typing flag, which keeps its own keys quiet. Written only where the field is there.</summary>
    public static void Typing(bool on) {
        if (Statics.Writable<GameInput>("IsTyping")) GameInput.IsTyping = on;
    }

    /// <summary>
    /// The key already starts with Kit.Prefix, and Models.Mat puts the prefix in front of the name
    /// itself, so it is taken off here. "nv_lamp_off" becomes Models.Mat("lamp_off").
    /// </summary>
    public static Material Mat(string key, Color color, float metallic, float smoothness) {
        var pre = Kit.Prefix ?? "";
        if (pre.Length > 0 && key.StartsWith(pre, StringComparison.Ordinal)) key = key.Substring(pre.Length);
        return Models.Mat(key, color, metallic, smoothness);
    }

    public static void UiFill(Rect r, Color c) => Ui.Fill(r, c);

    public static void Log(string msg) => Kit.Log?.Msg(msg);
}

/// <summary>Mouse buttons for ElleFen's callers, handed on to the kit's input.</summary>
internal static class Keys {
    public static bool MouseDown(int button) => InputUtil.MouseDown(button);
}
