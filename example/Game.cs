// The host's part of a running game: MelonLoader loads the mod, the main scene loads, a save starts, and then
// frames play (1/60 s each, a game minute each second), calling the mod's OnUpdate and OnGUI. What the game
// would show (the log, notifications, texts, bank transactions, new text on the screen) goes to Out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI;
using MelonLoader;
using UnityEngine;

namespace Example
{
    public sealed class Game
    {
        public readonly TextWriter Out;
        public MelonMod Mod;
        /// <summary>The save's folder (a new one under the temp folder).</summary>
        public string SaveFolder;
        private float _clock;
        private List<string> _seen = new List<string>();

        public Game(TextWriter output) { Out = output; }

        /// <summary>Everything up to the first frame in the game: the world, the mod, a second in the menu (the
        /// persistent managers are there already), then the save starting to load and the main scene.</summary>
        public void Start()
        {
            MelonLogger.Sink = line => Out.WriteLine(line);
            World.Build();
            LoadMod("SupernovaMod");
            SceneLoaded(0, "Menu");
            Frames(60);
            SaveFolder = Path.Combine(Path.GetTempPath(), "supernova-example", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(SaveFolder);
            OpenSave();
        }

        /// <summary>What MelonLoader does with a mod's assembly.</summary>
        public void LoadMod(string assembly) { Mod = MelonBase.Load(Assembly.Load(assembly)); }

        public void SceneLoaded(int index, string scene)
        {
            MelonEvents.OnSceneWasLoaded.Invoke(index, scene);
            Mod.OnSceneWasLoaded(index, scene);
        }

        /// <summary>Saves, leaves to the menu and loads the same save again: the main scene loads anew (S1API makes
        /// its characters again) and gets back who the player knows; the mod writes and reads its own file.</summary>
        public void Reload()
        {
            SaveManager.Instance.Save();
            LoadManager.Instance.ExitToMenu();
            Frame();
            OpenSave();
        }

        // The save starts to load, the main scene comes in and gets back who the player knows, and the first frame plays.
        private void OpenSave()
        {
            LoadManager.Instance.StartGame(SaveFolder);
            SceneLoaded(1, "Main");
            LoadManager.Instance.RestoreNPCs();
            Frame();
        }

        public void Frame()
        {
            Time.SetFrame(1f / 60f);
            if (LoadManager.Instance.IsGameLoaded) _clock += Time.deltaTime;
            for (; _clock >= 1f; _clock -= 1f) S1API.GameTime.TimeManager.PassMinutes(1);
            // As MelonLoader does, an exception from the mod is logged and the game goes on.
            try { Mod.OnUpdate(); } catch (Exception e) { MelonLogger.Error("OnUpdate: " + e); }
            MelonCoroutines.Process();
            GUI.BeginFrame();
            try { Mod.OnGUI(); } catch (Exception e) { MelonLogger.Error("OnGUI: " + e); }
            Input.NextFrame();
            Drain();
        }

        public void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }

        /// <summary>Prints the notices, texts and bank transactions since the last call.</summary>
        public void Drain()
        {
            var shown = NotificationsManager.Instance.Shown;
            foreach (var n in shown) Out.WriteLine("[notice] " + n.Title + ": " + n.Subtitle);
            shown.Clear();
            foreach (var m in MSGConversation.Sent) Out.WriteLine("[text] " + m.Conversation.ContactName + ": " + m.Text);
            MSGConversation.Sent.Clear();
            foreach (var t in S1API.Money.Money.Transactions)
                Out.WriteLine($"[bank] {t.Name}: {t.Amount:+0.00;-0.00} ({t.Note}), balance {S1API.Money.Money.GetOnlineBalance():0.00}");
            S1API.Money.Money.Transactions.Clear();
        }

        /// <summary>Prints the text on screen that wasn't there after the last call (the hint, a screen opening).</summary>
        public void ShowNewText()
        {
            var now = new List<string>();
            foreach (var d in GUI.Drawn) now.Add(Flat(d.text));
            foreach (string t in now) if (!_seen.Contains(t)) Out.WriteLine("[gui] " + t);
            _seen = now;
        }

        /// <summary>The last frame's GUI text, one label a line, with where it is (top-left GUI pixels).</summary>
        public void PrintScreen()
        {
            if (GUI.Drawn.Count + GUI.Pictures.Count == 0) Out.WriteLine("(nothing on screen)");
            foreach (var d in GUI.Drawn) Out.WriteLine($"  ({d.rect.x:0},{d.rect.y:0}) {Flat(d.text)}");
            foreach (var p in GUI.Pictures)
                Out.WriteLine($"  ({p.rect.x:0},{p.rect.y:0}) picture '{p.texture.name}' {p.texture.width}x{p.texture.height}, {p.rect.width:0}x{p.rect.height:0} in {p.color}");
        }

        /// <summary>Every active object within r metres of the player, the ground left out, as a tree under its root:
        /// name, local position and rotation, and its light and its renderer's material where it has them.</summary>
        public void PrintScene(float r)
        {
            Vector3 at = Il2CppScheduleOne.PlayerScripts.Player.Local.transform.position;
            var roots = new List<Transform>();
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
                if (t.parent == null && t.name != "Ground" && Near(t, at, r)) roots.Add(t);
            if (roots.Count == 0) Out.WriteLine("(nothing within " + r + " m)");
            foreach (var t in roots) PrintTree(t, at, r, "  ");
        }

        // Whether it or an active part of it is within r of the point.
        private static bool Near(Transform t, Vector3 at, float r)
        {
            if (!t.gameObject.activeInHierarchy) return false;
            if (Vector3.Distance(t.position, at) <= r) return true;
            for (int i = 0; i < t.childCount; i++) if (Near(t.GetChild(i), at, r)) return true;
            return false;
        }

        private void PrintTree(Transform t, Vector3 at, float r, string indent)
        {
            string line = $"{indent}{t.name} at {t.localPosition} turned {t.localEulerAngles}";
            var light = t.GetComponent<Light>();
            if (light != null) line += $", light {light.color} range {light.range} intensity {light.intensity}";
            var m = t.GetComponent<Renderer>()?.sharedMaterial;
            if (m != null) line += $", material {m.name} {m.color}"
                + (m.HasProperty("_EmissionColor") && m.IsKeywordEnabled("_EMISSION") ? " emission " + m.GetColor("_EmissionColor") : "");
            Out.WriteLine(line);
            for (int i = 0; i < t.childCount; i++)
                if (Near(t.GetChild(i), at, r)) PrintTree(t.GetChild(i), at, r, indent + "  ");
        }

        /// <summary>Clicks the middle of the last frame's label holding the text; false when there is none.</summary>
        public bool Click(string text)
        {
            // The label that says just that, else the first holding it in that case, else in any case.
            Rect? at = null;
            for (int pass = 0; pass < 3 && at == null; pass++)
                foreach (var d in GUI.Drawn)
                {
                    string t = Flat(d.text);
                    if (at == null && (pass == 0 ? t.Equals(text, StringComparison.OrdinalIgnoreCase)
                        : t.IndexOf(text, pass == 1 ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase) >= 0)) at = d.rect;
                }
            if (at == null) return false;
            Rect r = at.Value;
            Input.SetMousePosition(new Vector3(r.x + r.width / 2f, Screen.height - (r.y + r.height / 2f), 0f));
            Press(KeyCode.Mouse0);
            return true;
        }

        /// <summary>A key (or mouse button) down for one frame, then up for the next.</summary>
        public void Press(KeyCode key)
        {
            Input.SetKey(key, true);
            Frame();
            Input.SetKey(key, false);
            Frame();
        }

        private static string Flat(string s) { return s.Replace("\r", "").Replace("\n", " / "); }
    }
}
