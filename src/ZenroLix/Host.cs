using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using ElleFen;
using HarmonyLib;
using Il2CppScheduleOne.Persistence;
using MelonLoader;
using UnityEngine;

namespace ZenroLix
{
    /// <summary>
    /// Sets the kit up for one mod and runs it: follows the game's saves in and out (the placed
    /// pieces and the per-save data live in one file in the save's folder), and does the kit's
    /// per-frame work and the hint.
    /// </summary>
    internal static class Host
    {
        // What the kit's file in a save's folder holds.
        internal sealed class SaveFile
        {
            public List<Placement.Record> Placed = new List<Placement.Record>();
            public Dictionary<string, string> Data = new Dictionary<string, string>();
        }

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

        // Set by the mod once its own set-up is done.
        public static bool Ok;

        private static string _folder, _title;
        private static Action _loaded, _unloaded;
        private static HarmonyLib.Harmony _harmony;
        // A save is loaded. Its pieces wait in _pending until the player is in the world.
        private static bool _live;
        private static List<Placement.Record> _pending;
        private static string _hint;
        private static int _hintFrame = -10;
        private static float _warnedAt = -100f;

        /// <summary>
        /// folder names the mod's settings category and its file in each save; stores, when given,
        /// replaces Kit.Stores. loaded runs once a save's pieces are back, unloaded when the save
        /// goes.
        /// </summary>
        public static void Init(MelonMod mod, string folder, string title, string prefix, string[] stores, Action loaded, Action unloaded)
        {
            Kit.Log = mod?.LoggerInstance ?? new MelonLogger.Instance(title);
            Kit.Prefix = prefix ?? "";
            if (stores != null) Kit.Stores = stores;
            _folder = folder;
            _title = title;
            _loaded = loaded;
            _unloaded = unloaded;
            var cat = MelonPreferences.GetCategory(folder) ?? MelonPreferences.CreateCategory(folder, title);
            FortifyApi.DevEntry = cat.CreateEntry("DevKeys", false, "Dev keys",
                "Test keys and reports for the mod's makers. Leave off to play.");
            // Hooks are added once, with a Harmony instance of the kit's own.
            if (_harmony != null) return;
            _harmony = new HarmonyLib.Harmony("ZenroLix." + folder);
            StorageGrid.Patch(_harmony);
            try
            {
                _harmony.Patch(AccessTools.Method(typeof(LoadManager), nameof(LoadManager.StartGame)), postfix: new HarmonyMethod(typeof(Host), nameof(Started)));
                _harmony.Patch(AccessTools.Method(typeof(LoadManager), nameof(LoadManager.ExitToMenu)), postfix: new HarmonyMethod(typeof(Host), nameof(Exited)));
                _harmony.Patch(AccessTools.Method(typeof(SaveManager), nameof(SaveManager.Save)), postfix: new HarmonyMethod(typeof(Host), nameof(Saved)));
            }
            catch (Exception e) { Kit.Log.Warning(title + ": couldn't follow the game's saves (" + e.Message + "), so placed pieces won't be kept."); }
        }

        private static string FilePath()
        {
            string dir = LoadManager.InstanceExists ? LoadManager.Instance.LoadedGameFolderPath : null;
            return string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, _folder + ".json");
        }

        // A save was loaded: its data is ready at once, and its pieces are rebuilt by Update once the
        // player is in the world. Loading over a loaded save first unloads that one.
        private static void Started()
        {
            try
            {
                if (_live) Unload();
                Catalog.Ensure();
                string path = FilePath();
                var file = path != null && File.Exists(path) ? JsonSerializer.Deserialize<SaveFile>(File.ReadAllText(path), Json) : null;
                file ??= new SaveFile();
                FortifyApi.Loaded(file.Data);
                _pending = file.Placed ?? new List<Placement.Record>();
                _live = true;
            }
            catch (Exception e) { Kit.Log?.Warning(_title + ": reading the save (" + e.Message + ")."); }
        }

        private static void Exited() { if (_live) Unload(); }

        // Pieces not rebuilt yet are written back as they were read.
        private static void Saved()
        {
            if (!_live) return;
            try
            {
                string path = FilePath();
                if (path == null) return;
                var file = new SaveFile { Placed = _pending ?? Placement.Records(), Data = new Dictionary<string, string>(FortifyApi.Data) };
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonSerializer.Serialize(file, Json));
            }
            catch (Exception e) { Kit.Log?.Warning(_title + ": writing the save (" + e.Message + ")."); }
        }

        private static void Unload()
        {
            _live = false;
            _pending = null;
            _hint = null;
            Placement.Clear();
            TreeCut.Reset();
            FortifyApi.Unloaded();
            try { _unloaded?.Invoke(); }
            catch (Exception e) { Kit.Log?.Warning(_title + ": unloading (" + e.Message + ")."); }
        }

        /// <summary>
        /// The kit's frame: the save's pieces once the player is in, trees, and the player's part
        /// (placing, using, picking up) unless Kit.Busy says no. False outside a game or before the
        /// mod is set up, and the mod's own update then waits too.
        /// </summary>
        public static bool Update()
        {
            if (!Ok || !FortifyApi.InGame) return false;
            try
            {
                if (_pending != null)
                {
                    var recs = _pending;
                    _pending = null;
                    Placement.Rebuild(recs);
                    if (recs.Count > 0) Kit.Log?.Msg(_title + ": " + recs.Count + " placed piece(s) back from the save.");
                    _loaded?.Invoke();
                }
                TreeCut.Update();
                string hint = Kit.IsBusy() ? null : Placement.Tick();
                if (hint != null) { _hint = hint; _hintFrame = Time.frameCount; }
            }
            catch (Exception e)
            {
                // At most one warning every 30 seconds.
                if (Time.unscaledTime - _warnedAt > 30f) { _warnedAt = Time.unscaledTime; Kit.Log?.Warning(_title + ": " + e.Message); }
            }
            return true;
        }

        /// <summary>
        /// This frame's hint, in a dark strip below the middle of the screen, and the pick-up bar
        /// under it.
        /// </summary>
        public static void DrawHint()
        {
            if (_hint != null && _hintFrame == Time.frameCount)
            {
                var r = new Rect(Screen.width * 0.5f - 420f, Screen.height * 0.68f, 840f, 30f);
                Ui.Fill(r, new Color(0f, 0f, 0f, 0.55f));
                Ui.Text(r, _hint, 16, Color.white);
            }
            PickupHold.Draw();
        }
    }
}
