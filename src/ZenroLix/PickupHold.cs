/*
 * Turns a right mouse button held over a target into a single pickup signal after 0.6 seconds, and
 * draws the hold's progress as a bar. Held expects to be called every frame with the current
 * target. It tracks the target's instance id, the hold start and the last frame it was called, and
 * restarts when the target changes, the button is released, a weapon is equipped, or calls stop
 * for more than two frames. Draw reads the same Progress and frame stamp. Statics separately
 * inspects an IL2CPP class's field flags.
 */
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.PlayerScripts;
using System;
using UnityEngine;
using ElleFen;
using UEvent = UnityEngine.Event;

namespace ZenroLix
{
    /// <summary>
    /// Right-click and hold over a placed piece to pick it up, with a thin bar
    /// filling below the middle of the screen.
    /// </summary>
    internal static class PickupHold
    {
        private const float Seconds = 0.6f;
        private static float _start = -1f;
        private static int _target;
        private static int _lastFrame = -10;

        public static float Progress { get; private set; }
        /// <summary>
        /// A last call to Held more than two frames ago counts as stale, which hides the bar once
        /// the caller stops checking.
        /// </summary>
        public static bool Showing => Progress > 0f && Time.frameCount - _lastFrame <= 2;

        public static bool Held(GameObject target)
        {
            int id = target != null ? target.GetInstanceID() : 0;
            int frame = Time.frameCount;
            // A gap of more than two frames counts as a new hold, even with the same target.
            bool skipped = frame - _lastFrame > 2;

            _lastFrame = frame;
            if (id == 0 || !MouseHeld() || HoldingWeapon())
            { _start = -1f; Progress = 0f; _target = id; return false; }
            if (_start < 0f || id != _target || skipped)
            {
                _target = id;
                Progress = 0f;
                // A hold only starts on the frame the button goes down, so keeping it pressed
                // while moving onto a new target does not start one.
                if (!ElleFen.Keys.MouseDown(1)) { _start = -1f; return false; }
                // It began this frame, so the first press is inside it.
                _start = Time.unscaledTime;
            }
            // For example, 0.3 s into the hold gives a Progress of 0.5.
            Progress = Mathf.Clamp01((Time.unscaledTime - _start) / Seconds);
            if (Progress < 1f) return false;
            // Completion returns true once and clears the start, so the next pickup needs a new
            // press.
            _start = -1f;
            Progress = 0f;
            return true;
        }

        private static bool MouseHeld()
        {
            try { return Input.GetMouseButton(1); }
            catch
            {
                // Falls back to the Input System mouse when the classic Input manager throws; if
                // both fail, the button counts as up.
                try { var m = UnityEngine.InputSystem.Mouse.current; return m != null && m.rightButton.isPressed; }
                catch { return false; }
            }
        }

        // No pickup while a ranged or melee weapon is equipped.
        private static bool HoldingWeapon()
        {
            try
            {
                Equippable eq = Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerInventory>.Instance?.Equippable;
                if (eq == null) return false;
                return eq.TryCast<Equippable_RangedWeapon>() != null
                    || eq.TryCast<Equippable_MeleeWeapon>() != null;
            }
            catch { return false; }
        }

        public static void Draw()
        {
            if (!Showing) return;
            const float w = 220f;
            float x = Screen.width * 0.5f - w * 0.5f;
            // The 220-pixel bar is centred and sits 40 pixels below 68% of the screen height, for
            // example at y 774.4 on a screen 1080 high.
            float y = Screen.height * 0.68f + 40f;
            FortifyApi.UiFill(new Rect(x, y, w, 8f), new Color(0f, 0f, 0f, 0.6f));
            FortifyApi.UiFill(new Rect(x, y, w * Progress, 8f), new Color(1f, 1f, 1f, 0.9f));
        }
    }

    internal static class Statics
    {
        /// <summary>
        /// Whether the IL2CPP class behind T has a static, non-constant field
        /// of that name.
        /// </summary>
        public static bool Writable<T>(string field)
        {
            try
            {
                IntPtr klass = Il2CppInterop.Runtime.Il2CppClassPointerStore<T>.NativeClassPtr;
                if (klass == IntPtr.Zero) return false;
                IntPtr f = Il2CppInterop.Runtime.IL2CPP.GetIl2CppField(klass, field);
                if (f == IntPtr.Zero) return false;
                int flags = Il2CppInterop.Runtime.IL2CPP.il2cpp_field_get_flags(f);
                // The first flag bit must be set and the second clear. A missing class pointer, an
                // unknown field or any exception reports false.
                return (flags & 0x0010) != 0 && (flags & 0x0040) == 0;
            }
            catch { return false; }
        }
    }
}
