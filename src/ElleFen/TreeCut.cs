/*
 * Hides trees that stand inside registered circular clearings, both the instanced ones drawn from
 * position textures and the rustle-sound objects named "Tree". Add and Remove only edit the
 * clearing map and raise a flag, and Update turns the flag into a single Apply. Apply first
 * captures any new tree textures, then rebuilds each texture from its backup, so trees under a
 * removed clearing reappear. It also re-enables the trunks it hid last time before hiding the
 * current set.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace ElleFen;

/// <summary>
/// Clears trees off a lot. The forest lives in the Instancing renderer, in RGBAFloat PositionData
/// textures with one texel per tree; a tree whose fourth value is zero isn't drawn. The original
/// texture data is kept, so every pass starts from it and Reset puts it back. Trunks that carry a
/// rustle sound are switched off on their own.
/// </summary>
internal static class TreeCut {
    /// <summary>
    /// Added to a clearing's radius for instanced trees: with radius 10, a tree up to 12.5 units
    /// away horizontally is hidden.
    /// </summary>
    private const float Pad = 2.5f;
    private const float TrunkPad = 2.5f;

    /// <summary>
    /// Keyed by the caller's string; adding an existing key replaces its circle rather than adding
    /// a second one.
    /// </summary>
    private static readonly Dictionary<string, (Vector3 Centre, float Radius)> Clearings = new();
    /// <summary>
    /// Keyed by texture instance id, so Find copies each texture only once; Trees is capped at
    /// backup length / 16 because each texel is four 4-byte floats.
    /// </summary>
    private static readonly Dictionary<int, (Texture2D Tex, byte[] Backup, int Trees)> Textures = new();
    private static readonly List<GameObject> Trunks = new();
    private static bool _dirty;

    public static void Add(string key, Vector3 centre, float radius) {
        if (key == null) return;
        Clearings[key] = (centre, radius);
        _dirty = true;
    }

    public static void Remove(string key) {
        if (key != null && Clearings.Remove(key)) _dirty = true;
    }

    /// <summary>Cheap when there's nothing to do - a flag check - so it can be called each frame.</summary>
    public static void Update() {
        if (!_dirty) return;
        _dirty = false;
        Apply();
    }

    /// <summary>
    /// Height is ignored. Example: centre (0, 0, 0), radius 10 and pad 2.5 against a point at x 12,
    /// z 0 gives 144 &lt; 156.25, so it is cleared.
    /// </summary>
    private static bool Cleared(float x, float z, float pad) {
        foreach (var g in Clearings.Values) {
            var dx = x - g.Centre.x;
            var dz = z - g.Centre.z;
            var r = g.Radius + pad;
            if (dx * dx + dz * dz < r * r) return true;
        }
        return false;
    }

    private static void Apply() {
        var felled = 0;
        var trunks = 0;
        try {
            Find();
            foreach (var kv in Textures) {
                var (tex, backup, trees) = kv.Value;
                if (tex == null) continue;
                // Float view of one texture: per tree, x sits at o, z at o + 2 and the draw flag
                // at o + 3.
                var px = new float[backup.Length / 4];
                Buffer.BlockCopy(backup, 0, px, 0, backup.Length);
                for (var i = 0; i < trees; i++) {
                    var o = i * 4;
                    // Trees already hidden in the backup stay hidden and are not counted as
                    // felled.
                    if (px[o + 3] <= 0f) continue;
                    if (!Cleared(px[o], px[o + 2], Pad)) continue;
                    px[o + 3] = 0f;
                    felled++;
                }
                var data = new byte[backup.Length];
                Buffer.BlockCopy(px, 0, data, 0, data.Length);
                tex.LoadRawTextureData(new Il2CppStructArray<byte>(data));
                tex.Apply(false, false);		// updateMipmaps=false, makeNoLongerReadable=false - must stay readable
            }
            // Every previously hidden trunk comes back first, since FindObjectsOfType skips
            // inactive objects and a trunk whose clearing was removed must reappear.
            foreach (var g in Trunks)
                if (g != null) g.SetActive(true);
            Trunks.Clear();
            // With no clearings left, trunks are restored and nothing is logged.
            if (Clearings.Count > 0) {
                foreach (var tree in UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.Map.FoliageRustleSound>()) {
                    if (tree == null || !tree.name.StartsWith("Tree", StringComparison.OrdinalIgnoreCase)) continue;
                    var p = tree.transform.position;
                    if (!Cleared(p.x, p.z, TrunkPad)) continue;
                    tree.gameObject.SetActive(false);
                    Trunks.Add(tree.gameObject);
                    trunks++;
                }
            }
        } catch (Exception e) {
            FortifyApi.Log("Trees: couldn't clear the lot (" + e.Message + ").");
            return;
        }
        if (Clearings.Count > 0)
            FortifyApi.Log($"Trees: {felled} tree(s) cleared off the lot ({trunks} trunk(s)).");
    }

    private static void Find() {
        var list = new List<Il2CppScheduleOne.Instancing.InstanceObjectData>();
        try {
            var mgr = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Instancing.InstancingManager>();
            var backed = mgr != null ? mgr.BackedInstanceObjects : null;
            for (var i = 0; backed != null && i < backed.Count; i++)
                if (backed[i] != null) list.Add(backed[i]);
        } catch { }
        foreach (var obj in list) {
            try {
                // Only instance sets whose id contains "tree" qualify; the texture must be
                // readable for GetRawTextureData and RGBAFloat for the float layout used in Apply.
                if ((obj.Id ?? "").IndexOf("tree", StringComparison.OrdinalIgnoreCase) < 0) continue;
                var tex = obj.PositionData;
                if (tex == null || !tex.isReadable || tex.format != TextureFormat.RGBAFloat) continue;
                var id = tex.GetInstanceID();
                if (Textures.ContainsKey(id)) continue;
                var raw = tex.GetRawTextureData();
                var backup = new byte[raw.Length];
                for (var i = 0; i < backup.Length; i++) backup[i] = raw[i];
                Textures[id] = (tex, backup, Math.Min(obj.InstanceCount, backup.Length / 16));
            } catch { }
        }
    }

    /// <summary>
    /// Textures are restored before being forgotten, so a later Apply recaptures them in their
    /// untouched state; clearing _dirty drops any pending pass.
    /// </summary>
    public static void Reset() {
        try {
            foreach (var kv in Textures) {
                var (tex, backup, _) = kv.Value;
                if (tex == null) continue;
                tex.LoadRawTextureData(new Il2CppStructArray<byte>(backup));
                tex.Apply(false, false);
            }
        } catch { }
        foreach (var g in Trunks)
            if (g != null) g.SetActive(true);
        Trunks.Clear();
        Textures.Clear();
        Clearings.Clear();
        _dirty = false;
    }
}
