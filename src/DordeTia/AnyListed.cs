using System;
using ElleFen;
using UnityEngine;
using ZenroLix;

namespace DordeTia
{
    /// <summary>
    /// Checks, a while after each save loads, that any product at all is listed for sale: with products
    /// discovered but none listed, customers have nothing to order, so the player is told once for that load.
    /// One lab per session does this, the first to call Init.
    /// </summary>
    internal static class AnyListed
    {
        private const string Slot = "EldeLio.Labs.AnyListed";
        private static bool _mine, _armed;
        private static float _at = -1f;

        public static void Init(string title)
        {
            try
            {
                // App domain data is seen by every lab in the session; the first to store its title owns the check.
                if (AppDomain.CurrentDomain.GetData(Slot) != null) return;
                AppDomain.CurrentDomain.SetData(Slot, title);
                _mine = true;
                Kit.Log?.Msg("Products for sale are checked after each load (set up by " + title + ").");
            }
            catch { }
        }

        public static void Loaded() { _armed = _mine; _at = -1f; }

        public static void Update()
        {
            if (!_armed || !FortifyApi.DataReady) return;
            // 12 s after the data is ready, so the products' own once-per-save unlisting has had its turn.
            if (_at < 0f) { _at = Time.unscaledTime + 12f; return; }
            if (Time.unscaledTime < _at) return;
            _armed = false;
            try
            {
                var listed = Il2CppScheduleOne.Product.ProductManager.ListedProducts;
                var found = S1API.Products.ProductManager.DiscoveredProducts;
                if (listed == null || listed.Count > 0 || found == null || found.Length == 0) return;
                FortifyApi.Notify(LabHost.Def.Title, "Nothing is listed for sale in your Product Manager, so customers have nothing to order. List something there to start selling.");
                Kit.Log?.Msg(LabHost.Def.Title + ": no product is listed for sale.");
            }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": checking the products for sale (" + e.Message + ")."); }
        }
    }
}
