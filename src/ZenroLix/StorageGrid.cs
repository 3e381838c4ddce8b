/*
 * Temporarily reshapes the shared storage menu's slot grid to a fixed column count and moves its
 * close button down to clear the extra rows. It keeps the original layout so it can be put back.
 * Columns saves the original constraint, count and button position only on its first call after a
 * restore, so repeated calls never overwrite them with changed values. Restore writes them back
 * and clears the saved state. A Harmony prefix runs Restore ahead of the menu's open and close
 * methods, so Columns must be applied after opening.
 */
using HarmonyLib;
using Il2CppScheduleOne.UI;
using System;
using UnityEngine;
using UnityEngine.UI;
using UEvent = UnityEngine.Event;

namespace ZenroLix
{
    internal static class StorageGrid
    {
        private static bool _changed, _btnMoved, _patched;
        private static GridLayoutGroup.Constraint _constraintWas;
        private static int _countWas;
        private static Vector2 _btnWas;

        public static void Patch(HarmonyLib.Harmony h)
        {
            if (_patched || h == null) return;
            // The flag is set before patching, so a failed attempt is not retried.
            _patched = true;
            try
            {
                var before = new HarmonyMethod(typeof(StorageGrid), nameof(Before));
                int patched = 0;
                // Every declared overload with these names gets the prefix.
                foreach (var m in HarmonyLib.AccessTools.GetDeclaredMethods(typeof(StorageMenu)))
                    if (m.Name == "Open" || m.Name == "Close" || m.Name == "CloseMenu")
                    { h.Patch(m, prefix: before); patched++; }
                if (patched == 0)
                    Kit.Log?.Warning("Storage screen: nothing to hook, so its layout is put back when ours closes only.");
            }
            catch (Exception e) { Kit.Log?.Warning("Storage screen: " + e.Message); }
        }

        // The game's storage menu is shared, so our layout is put back before
        // it opens or closes.
        private static void Before() => Restore();

        public static void Columns(StorageMenu menu, int cols, int slots)
        {
            GridLayoutGroup grid = menu?.SlotGridLayout;
            if (grid == null || cols < 1) return;
            if (!_changed)
            {
                _constraintWas = grid.constraint;
                _countWas = grid.constraintCount;
                _changed = true;
            }
            // For example, 10 slots in 4 columns makes 3 rows, which moves the button down two
            // cell heights plus spacing; zero slots gives no move.
            int rows = Mathf.CeilToInt((float)slots / cols);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = cols;
            RectTransform btn = menu.CloseButtonContainer;
            if (btn == null) return;
            if (!_btnMoved)
            {
                _btnWas = btn.anchoredPosition;
                _btnMoved = true;
            }
            btn.anchoredPosition = _btnWas - new Vector2(0f,
                Mathf.Max(0, rows - 1) * (grid.cellSize.y + grid.spacing.y));
        }

        public static void Restore()
        {
            if (!_changed && !_btnMoved) return;
            try
            {
                var menu = Il2CppScheduleOne.DevUtilities.Singleton<StorageMenu>.Instance;
                GridLayoutGroup grid = menu != null ? menu.SlotGridLayout : null;
                if (_changed && grid != null)
                {
                    grid.constraint = _constraintWas;
                    grid.constraintCount = _countWas;
                }
                RectTransform btn = menu != null ? menu.CloseButtonContainer : null;
                if (_btnMoved && btn != null) btn.anchoredPosition = _btnWas;
            }
            catch { }
            // Saved state is dropped even when the menu is gone or writing back throws.
            _changed = _btnMoved = false;
        }
    }
}
