/*
 * Draws OnGUI widgets from cached GUIStyles. Colour fills use small generated textures, text
 * styles are shared per size, anchor, weight and wrap, and images reuse one style per texture.
 * Capture must run each frame before drawing, so that Hover, Click and Button see that frame's
 * mouse position and press. A press is latched and consumed by the first Click that contains the
 * mouse.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UEvent = UnityEngine.Event;

namespace ZenroLix
{
    /// <summary>
    /// Immediate-mode drawing helpers for OnGUI: solid fills, frames, text,
    /// images and buttons, drawn through GUI.Label with cached GUIStyles, plus
    /// the mouse position and a click captured once per frame.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Text styles keyed by size, anchor, bold and wrap; colour is set on each draw rather than
        /// kept in the key.
        /// </summary>
        private static readonly Dictionary<int, GUIStyle> Styles = new();
        /// <summary>
        /// Solid-colour styles keyed by packed RGBA bytes, each owning a generated texture.
        /// </summary>
        private static readonly Dictionary<int, GUIStyle> Solid = new();

        // One cached style per image, keyed by its native pointer.
        private static readonly Dictionary<IntPtr, GUIStyle> Pictures = new();
        private static Vector2 _mouse;
        /// <summary>
        /// A left press latched by Capture until Click consumes it or more than one frame has
        /// passed.
        /// </summary>
        private static bool _click;
        private static int _clickFrame;

        public static void Capture()
        {
            _mouse = MouseGui();
            // A press at frame 100 is still usable at frame 101 and is cleared by the Capture at
            // frame 102 or later.
            if (InputUtil.MouseDown(0)) { _click = true; _clickFrame = Time.frameCount; }
            else if (_click && Time.frameCount - _clickFrame > 1) _click = false;
        }

        // The classic Input manager is read first, and the Input System's mouse
        // only if that throws. Both measure from the bottom of the screen while
        // OnGUI measures from the top, hence the flip.
        private static Vector2 MouseGui()
        {
            Vector2 m = default;
            bool got = false;
            try { m = Input.mousePosition; got = true; } catch { }
            if (!got)
            {
                try
                {
                    var mouse = UnityEngine.InputSystem.Mouse.current;
                    if (mouse != null) m = mouse.position.ReadValue();
                }
                catch { }
            }
            // If both sources fail, m stays zero and the result is the bottom-left corner, (0,
            // Screen.height).
            return new Vector2(m.x, Screen.height - m.y);
        }

        public static Vector2 MousePos { get { return _mouse; } }

        public static bool Hover(Rect r) { return r.Contains(_mouse); }

        public static bool Click(Rect r)
        {
            // Consuming the latch means only the first containing rect checked in a frame reacts,
            // even where rects overlap.
            if (!_click || !r.Contains(_mouse)) return false;
            _click = false;
            return true;
        }

        // A style whose background is a small solid texture of the colour.
        private static GUIStyle SolidStyle(Color c)
        {
            // Channels are clamped and rounded, so 0.5 becomes 128 and anything above 1 becomes
            // 255.
            int r = (int)(Math.Clamp(c.r, 0f, 1f) * 255f + 0.5f);
            int g = (int)(Math.Clamp(c.g, 0f, 1f) * 255f + 0.5f);
            int b = (int)(Math.Clamp(c.b, 0f, 1f) * 255f + 0.5f);
            int a = (int)(Math.Clamp(c.a, 0f, 1f) * 255f + 0.5f);
            // One style per distinct colour, keyed by its RGBA bytes.
            int key = (r << 24) | (g << 16) | (b << 8) | a;
            // A cached style is reused only while its texture still exists; if the texture was
            // destroyed, the style is rebuilt.
            if (Solid.TryGetValue(key, out var cached) && cached != null && cached.normal.background != null) return cached;

            // Past 600 colours the cache is emptied and its textures destroyed.
            if (Solid.Count > 600)
            {
                foreach (var style in Solid.Values)
                    if (style != null && style.normal.background != null)
                        UnityEngine.Object.Destroy(style.normal.background);
                Solid.Clear();
            }
            // A 2×2 texture of one colour is enough for a flat background.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            var px = new Il2CppStructArray<Color32>(new[] { new Color32((byte)r, (byte)g, (byte)b, (byte)a), new Color32((byte)r, (byte)g, (byte)b, (byte)a), new Color32((byte)r, (byte)g, (byte)b, (byte)a), new Color32((byte)r, (byte)g, (byte)b, (byte)a) });
            tex.SetPixels32(px);
            tex.Apply();
            // This flag keeps Unity's unused-asset sweep from freeing the texture while the style
            // holds it.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var solid = new GUIStyle { normal = { background = tex }, border = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0) };
            Solid[key] = solid;
            return solid;
        }

        public static void Fill(Rect r, Color c)
        {
            // Nearly transparent colours draw nothing and create no texture.
            if (c.a <= 0.003f) return;
            GUI.Label(r, "", SolidStyle(c));
        }

        // Draws the texture as a style background through GUI.Label.
        public static void Image(Rect r, Texture2D tex)
        {
            if (tex == null) return;
            // These styles only reference the caller's textures and are never evicted or destroyed
            // here.
            if (!Pictures.TryGetValue(tex.Pointer, out var style) || style == null)
            {
                style = new GUIStyle();
                style.normal.background = tex;
                style.border = new RectOffset(0, 0, 0, 0);
                style.padding = new RectOffset(0, 0, 0, 0);
                Pictures[tex.Pointer] = style;
            }
            GUI.Label(r, "", style);
        }

        // Drawn with Graphics.DrawTexture, during Repaint only.
        public static void Picture(Rect r, Texture tex)
        {
            if (tex == null) return;
            UEvent e = UEvent.current;
            // Layout and input events draw nothing.
            if (e == null || e.type != EventType.Repaint) return;
            Graphics.DrawTexture(r, tex);
        }

        public static void Frame(Rect r, Color c, float t = 2f)
        {
            // The four strips of thickness t lie inside r, so the frame does not enlarge the rect.
            Fill(new Rect(r.x, r.y, r.width, t), c);
            Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
            Fill(new Rect(r.x, r.y, t, r.height), c);
            Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        public static void Text(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleCenter,
            bool bold = true, bool wrap = true)
        {
            // Anchor values stay below 9, so anchor·4 plus the two flag bits never reaches 64 and
            // each combination gets its own key. For example, size 17, MiddleCenter, bold and
            // wrapped gives 1088+16+2+1 = 1107.
            int key = size * 64 + (int)a * 4 + (bold ? 2 : 0) + (wrap ? 1 : 0);
            if (!Styles.TryGetValue(key, out var st) || st == null)
            {
                // The style is copied from GUI.skin.label, so it must first be built during OnGUI.
                st = new GUIStyle(GUI.skin.label)
                {
                    fontSize = size,
                    alignment = a,
                    fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                    wordWrap = wrap
                };
                Styles[key] = st;
            }
            st.normal.textColor = c;
            GUI.Label(r, s ?? "", st);
        }

        public static bool Button(Rect r, string label, bool enabled = true, bool selected = false, int size = 17)
        {
            bool hover = enabled && Hover(r);
            // The fill is chosen in priority order: disabled, then selected, then hover, then
            // idle.
            Color fill = !enabled ? new Color(0.18f, 0.18f, 0.2f, 0.9f)
                : selected ? new Color(0.85f, 0.65f, 0.20f, 0.97f)
                : hover ? new Color(0.36f, 0.32f, 0.46f, 0.97f)
                : new Color(0.24f, 0.22f, 0.30f, 0.95f);
            Fill(r, fill);
            // The border's opacity is 0.55 on hover, 0.25 when idle and 0.08 when disabled.
            Frame(r, enabled ? new Color(1, 1, 1, hover ? 0.55f : 0.25f) : new Color(1, 1, 1, 0.08f), 2);
            Text(r, label, size, !enabled ? new Color(0.5f, 0.5f, 0.55f) : (selected ? Color.black : Color.white));
            // A disabled button never consumes the click, which leaves it for other rects.
            return enabled && Click(r);
        }
    }
}
