using System;
using System.Text;
using System.Collections.Generic;
using System.Collections;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Il2CppScheduleOne.UI.Phone;
using ZenroLix;
using ElleFen;

namespace DordeTia
{
    /// <summary>
    /// The phone's order screen shows its list inside a fixed window, so a long list runs out
    /// of sight.
    ///
    /// The list becomes a scroll view once the game has filled it and laid it out. The rows move
    /// into a new holder inside the same window. That window becomes the scroll area, with a bar
    /// at its edge. When the screen opens again over the same rows, it keeps its list and goes
    /// back to the top.
    /// </summary>
    internal static class LabOrderList
    {
        private const string RowsName = "WS_OrderRows";

        private static bool _dumped;

        public static void Patch(Harmony h)
        {
            try
            {
                h.Patch(AccessTools.Method(typeof(PhoneShopInterface), nameof(PhoneShopInterface.Open)),
                    postfix: new HarmonyMethod(typeof(LabOrderList), nameof(OpenPostfix)));
            }
            catch (Exception e)
            {
                Kit.Log?.Warning("Order list: couldn't hook the order screen (" + e.Message + ").");
            }
        }

        private static void OpenPostfix(PhoneShopInterface __instance)
        {
            // Any failure here is swallowed, so the game's own Open always finishes.
            try { if (__instance != null) MelonCoroutines.Start(Later(__instance)); }
            catch { }
        }

        // ---------------------------------------------------------------- the list

        /// <summary>Turns the list into a scroll view once its rows outgrow the window.</summary>
        private static void Fit(PhoneShopInterface shop)
        {
            var holder = shop.EntryContainer;

            // Opened again after the list was wrapped: rebuild it, stop any sliding and go back
            // to the top.
            if (holder.name == RowsName)
            {
                // The game may have refilled the holder since the last opening, so the layout is
                // rebuilt first and the content height is current before the position is reset.
                LayoutRebuilder.ForceRebuildLayoutImmediate(holder);
                var srAfter = holder.parent != null ? holder.parent.GetComponent<ScrollRect>() : null;
                // StopMovement drops any inertia left over from the last opening. A normalized
                // position of 1 is the top.
                if (srAfter != null) { srAfter.StopMovement(); srAfter.verticalNormalizedPosition = 1f; }
                if (FortifyApi.DevKeys)
                    Kit.Log?.Msg($"Order list: {holder.childCount} rows, {holder.rect.height:0} tall in {holder.parent?.TryCast<RectTransform>()?.rect.height ?? 0:0}, scroll sensitivity {srAfter?.scrollSensitivity ?? 0:0.#}.");
                return;
            }

            var vlg = holder.GetComponent<VerticalLayoutGroup>();
            // A window that already has a ScrollRect is left alone, so the list is never wrapped
            // twice.
            if (vlg == null || holder.GetComponent<ScrollRect>() != null) return;

            float view() => holder.rect.height;
            float natural = vlg.padding.top + vlg.padding.bottom;
            int rows = 0;

            // Every row is measured, not the gap between the first two, since rows differ in
            // height.
            for (int i = 0; i < holder.childCount; i++)
            {
                var c = holder.GetChild(i);
                // Inactive rows are skipped because the layout group leaves them out too.
                if (!c.gameObject.activeSelf) continue;
                var r = c.GetComponent<RectTransform>();
                if (r == null) continue;
                natural += r.rect.height;
                rows++;
            }
            // Spacing falls only between rows, so there are rows - 1 gaps; Max keeps an empty list
            // from counting a negative gap.
            natural += vlg.spacing * System.Math.Max(0, rows - 1);

            // One unit of slack, so rounding never wraps a list that just fits. Padding 10 and 10,
            // three rows of 40 and spacing 5 give 20 + 120 + 10 = 150; in a window of 150 the list
            // stays as it is.
            if (natural <= view() + 1f) return;

            Wrap(shop, holder, vlg);
            Kit.Log?.Msg($"Order list: {rows} rows, so the list scrolls.");
        }

        private static void Wrap(PhoneShopInterface shop, RectTransform view, VerticalLayoutGroup old)
        {
            // The rows go into a new holder inside the window, and the window turns into the
            // scroll view.
            var go = new GameObject(RowsName) { layer = view.gameObject.layer };
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(view, false);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = Vector2.zero;
            // Anchored across the top with its pivot on the top edge, so a taller holder grows
            // downward. The height here is only a start; the fitter replaces it.
            rt.sizeDelta = new Vector2(0f, view.rect.height);

            // The rows keep their layout: a copy of the group they started with.
            var vlg = go.AddComponent<VerticalLayoutGroup>();
            // A new RectOffset, so the two groups never share one padding.
            vlg.padding = new RectOffset(old.padding.left, old.padding.right, old.padding.top, old.padding.bottom);
            vlg.spacing = old.spacing;
            vlg.childAlignment = old.childAlignment;
            vlg.childControlWidth = old.childControlWidth;
            vlg.childControlHeight = old.childControlHeight;
            vlg.childForceExpandWidth = old.childForceExpandWidth;
            vlg.childForceExpandHeight = old.childForceExpandHeight;
            vlg.childScaleWidth = old.childScaleWidth;
            vlg.childScaleHeight = old.childScaleHeight;
            vlg.reverseArrangement = old.reverseArrangement;

            // And the content size fitter, which sets how tall the holder is.
            var csf = go.AddComponent<ContentSizeFitter>();
            csf.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            // The holder's height follows its rows, and a holder taller than the window is what
            // gives the scroll range.
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // The old group is switched off, so it no longer lays out the window.
            old.enabled = false;

            // Captured before anything moves, because reparenting while walking the children
            // would skip some of them.
            var kids = new List<Transform>();
            for (int i = 0; i < view.childCount; i++)
            {
                var ch = view.GetChild(i);
                // The new holder is already a child of the window and must not be moved into
                // itself.
                if (ch != rt.transform) kids.Add(ch);
            }
            foreach (var t in kids)
                t.SetParent(rt, false);

            var sr = view.gameObject.AddComponent<ScrollRect>();
            sr.content = rt;
            sr.viewport = view;
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.inertia = true;
            sr.decelerationRate = 0.135f;
            // Set once, when the list is wrapped; a later opening keeps this value.
            sr.scrollSensitivity = Sensitivity(view);

            Bar(view, sr);

            // From now on the game fills the new holder, and the next opening finds it by its
            // name.
            shop.EntryContainer = rt;
            // The content must have its real height before the position is set, or the top would
            // be worked out against the old size.
            LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
            sr.verticalNormalizedPosition = 1f;
        }

        /// <summary>The sensitivity of another list on the same canvas, times six.</summary>
        private static float Sensitivity(Transform view)
        {
            float notch = 1f;
            try
            {
                var canvas = view.GetComponentInParent<Canvas>();
                if (canvas != null)
                    foreach (var sr in canvas.GetComponentsInChildren<ScrollRect>(true))
                        if (sr != null && sr.transform != view && sr.scrollSensitivity > 0.1f) { notch = sr.scrollSensitivity; break; }
            }
            catch { }
            // With no other list on the canvas this gives 6; a list at 10 gives 60.
            return notch * 6f;
        }

        private static void Bar(RectTransform view, ScrollRect sr)
        {
            // A bar at the edge, because the screens in this game don't show one.
            var go = new GameObject("WS_OrderBar");
            go.layer = view.gameObject.layer;
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(view, false);
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 0.5f);
            // 8 wide, and 8 shorter than the window, so 4 clear at the top and at the bottom.
            rt.sizeDelta = new Vector2(8f, -8f);
            // Drawn 3 in from the window's right edge.
            rt.anchoredPosition = new Vector2(-3f, 0f);
            go.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.08f);

            var area = new GameObject("Area") { layer = go.layer };
            var ar = area.AddComponent<RectTransform>();
            ar.SetParent(rt, false);
            ar.anchorMin = Vector2.zero;
            ar.anchorMax = Vector2.one;
            ar.sizeDelta = Vector2.zero;

            var hd = new GameObject("Handle") { layer = go.layer };
            var hr = hd.AddComponent<RectTransform>();
            hr.SetParent(ar, false);
            // The Scrollbar sets the handle's anchors, so a zero size makes the handle fill what
            // they span.
            hr.sizeDelta = Vector2.zero;
            var img = hd.AddComponent<Image>();
            img.color = new Color(0f, 0f, 0f, 0.35f);

            var sb = go.AddComponent<Scrollbar>();
            sb.handleRect = hr;
            sb.targetGraphic = img;
            // Bottom to top, so a value of 1 is the top, as for the list's position.
            sb.direction = Scrollbar.Direction.BottomToTop;
            sr.verticalScrollbar = sb;
            // The bar hides itself when the rows fit.
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }

        // -------------------------------------------------------------- diagnostics

        private static void Dump(PhoneShopInterface shop)
        {
            var sb = new StringBuilder();
            sb.Append($"Order screen: {Screen.width}x{Screen.height}, rows {shop.EntryContainer.childCount}\n");
            var canvas = shop.EntryContainer.GetComponentInParent<Canvas>();
            if (canvas != null)
                sb.Append($"Canvas '{canvas.name}' mode {canvas.renderMode} scale {canvas.scaleFactor:0.###}\n");
            Corners(sb, "list", shop.EntryContainer);
            if (shop.Container != null) Corners(sb, "container", shop.Container.GetComponent<RectTransform>());
            if (shop.ConfirmButton != null) Corners(sb, "confirm", shop.ConfirmButton.GetComponent<RectTransform>());
            if (shop.OrderTotalLabel != null) Corners(sb, "total", shop.OrderTotalLabel.rectTransform);

            // And the chain of parents the list sits in, with their layout components.
            var root = shop.Container != null ? shop.Container.transform : shop.transform;
            sb.Append("Up from the list:");
            // The walk stops at the root's parent, so the root is the last name listed.
            for (var t = shop.EntryContainer.transform; t != null && t != root.parent; t = t.parent) sb.Append(" < ").Append(t.name);
            sb.Append('\n');
            // At most seven levels below the root are logged.
            Node(sb, root, 0, 7, shop.EntryContainer.transform);

            Kit.Log?.Msg(sb.ToString());
        }

        private static void Corners(StringBuilder sb, string what, RectTransform rt)
        {
            if (rt == null) return;
            var corners = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(4);
            rt.GetWorldCorners(corners);
            var cam = rt.GetComponentInParent<Canvas>()?.worldCamera;   // null for ScreenSpaceOverlay
            // Index 0 of the world corners is bottom-left and index 2 is top-right.
            var bl = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);   // bottom-left
            var tr = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);   // top-right
            sb.Append($"  {what}: screen ({bl.x:0},{bl.y:0})-({tr.x:0},{tr.y:0}) rect {rt.rect.width:0}x{rt.rect.height:0}\n");
        }

        private static void Node(StringBuilder sb, Transform t, int depth, int max, Transform list)
        {
            // Two spaces of indent for each level.
            sb.Append(new string(' ', depth * 2)).Append(t.name);
            if (!t.gameObject.activeSelf) sb.Append(" (off)");
            var r = t.GetComponent<RectTransform>();
            if (r != null)
                sb.Append($" {r.rect.width:0}x{r.rect.height:0} a({r.anchorMin.x:0.##},{r.anchorMin.y:0.##})-({r.anchorMax.x:0.##},{r.anchorMax.y:0.##}) p({r.pivot.x:0.##},{r.pivot.y:0.##}) at({r.anchoredPosition.x:0},{r.anchoredPosition.y:0}) sd({r.sizeDelta.x:0},{r.sizeDelta.y:0})");

            var comps = new List<string>();
            foreach (var c in t.GetComponents<Component>())
            {
                if (c == null) continue;
                var n = c.GetIl2CppType().Name;
                // These appear on nearly every node, so they are left out of the list.
                if (n is "RectTransform" or "Transform" or "CanvasRenderer") continue;
                if (c.TryCast<HorizontalOrVerticalLayoutGroup>() is { } hvlg) n += $"(sp {hvlg.spacing:0} pad {hvlg.padding.top}/{hvlg.padding.bottom} ctrlH {hvlg.childControlHeight} expH {hvlg.childForceExpandHeight})";
                if (c.TryCast<ContentSizeFitter>() is { } csf) n += $"(v {csf.verticalFit})";
                if (c.TryCast<LayoutElement>() is { } le) n += $"(min {le.minHeight:0} pref {le.preferredHeight:0} flex {le.flexibleHeight:0} ignore {le.ignoreLayout})";
                if (c.TryCast<ScrollRect>() is { } sr) n += $"(v {sr.vertical} content {(sr.content != null ? sr.content.name : "-")} viewport {(sr.viewport != null ? sr.viewport.name : "-")} sens {sr.scrollSensitivity:0})";
                comps.Add(n);
            }
            if (comps.Count > 0) sb.Append(" [").Append(string.Join(", ", comps)).Append(']');
            sb.Append('\n');
            if (depth >= max) return;
            var count = t.childCount;
            for (int i = 0; i < count; i++)
            {
                // Past the list's first row, the rest are only counted.
                if (t == list && i >= 1) { sb.Append(new string(' ', (depth + 1) * 2)).Append($"... {count - 1} more rows\n"); return; }
                Node(sb, t.GetChild(i), depth + 1, max, list);
            }
        }

        private static IEnumerator Later(PhoneShopInterface shop)
        {
            yield return null;     // after its own layout has had a pass over the rows
            try
            {
                // The screen may be gone after the one-frame wait.
                if (shop == null || shop.EntryContainer == null) yield break;
                // Logged only once per run, on the first opening.
                if (FortifyApi.DevKeys && !_dumped) { _dumped = true; Dump(shop); }
                Fit(shop);
            }
            catch (Exception e)
            {
                Kit.Log?.Warning("Order list: " + e.Message);
            }
        }
    }
}
