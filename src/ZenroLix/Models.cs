/*
 * Builds procedural materials and models out of Unity primitives. Materials are made once per key
 * through Mat and cached in Mats, using the first lit shader LitShader finds. Models are assembled
 * under NewRoot objects that hang from the inactive, scene-persistent Root, so they stay hidden.
 * Prim and its Box and Rod wrappers place each part, and Combine then merges parts that share a
 * material. The remaining helpers add colliders, navmesh obstacles, point lights and 3D audio
 * sources to finished objects.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZenroLix
{
    // Procedural materials and primitive-built models. The lit shader is looked up
    // URP first, with Standard as the last resort.
    internal static class Models
    {
        /// <summary>
        /// Keyed by name only: the first Mat call for a key fixes its color and settings, and any
        /// later call with that key gets the same material back whatever arguments it passes.
        /// </summary>
        private static readonly Dictionary<string, Material> Mats = new Dictionary<string, Material>();
        private static GameObject _root;
        /// <summary>
        /// Filled on the first LitShader call and reused after that, so the shader lookup and the
        /// material scan run only once.
        /// </summary>
        private static Shader _litShader;

        public const float WallHeight = 2.4f;
        public const float WallThick = 0.25f;

        // A material already set up under this key, or null.
        internal static Material Cached(string key) => Mats.TryGetValue(key, out var m) ? m : null;

        // A plain framed square in the given color, for an object that has no
        // icon of its own.
        public static Sprite FallbackIcon(Color color)
        {
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var clear = new Color(0, 0, 0, 0);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Body covers x and y from 7 to 56 (50 pixels), and edge is the 4-pixel ring
                    // from 7 to 10 and from 53 to 56; the 7-pixel margin outside the body is left
                    // transparent.
                    bool body = x > 6 && x < 57 && y > 6 && y < 57;
                    bool edge = body && (x < 11 || x > 52 || y < 11 || y > 52);
                    // Color * 0.55f scales all four channels, alpha included, so an opaque color
                    // gives an edge with alpha 0.55.
                    tex.SetPixel(x, y, !body ? clear : edge ? color * 0.55f : color);
                }
            tex.Apply();
            // Both texture and sprite are flagged so Resources.UnloadUnusedAssets doesn't free
            // them while nothing else refers to them.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var s = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return s;
        }

        public static Transform Root
        {
            get
            {
                // Unity's null check is also true after the object has been destroyed, so the root
                // is rebuilt on demand.
                if (_root == null)
                {
                    _root = new GameObject(Kit.Prefix + "Templates");
                    // Inactive, so every template parented here stays hidden and idle;
                    // DontDestroyOnLoad keeps it alive across scene loads.
                    _root.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_root);
                }
                return _root.transform;
            }
        }

        private static Shader LitShader()
        {
            if (_litShader != null) return _litShader;
            _litShader = Shader.Find("Universal Render Pipeline/Lit");
            if (_litShader == null) _litShader = Shader.Find("Universal Render Pipeline/Simple Lit");
            // Third attempt: any already loaded material whose shader name contains "Lit", which
            // also catches lit shaders under other names.
            if (_litShader == null)
                foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                    if (m != null && m.shader != null && m.shader.name.Contains("Lit")) { _litShader = m.shader; break; }
            if (_litShader == null) _litShader = Shader.Find("Standard");
            return _litShader;
        }

        public static Material Mat(string key, Color color, float metallic = 0f, float smoothness = 0.3f, Color? emission = null)
        {
            // The m != null test rebuilds a cached material that Unity has since destroyed.
            if (Mats.TryGetValue(key, out var m) && m != null) return m;
            var mat = new Material(LitShader()) { name = Kit.Prefix + key, color = color };
            // The color initializer sets _Color; URP shaders read _BaseColor instead, and
            // _Glossiness is Standard's name for smoothness. HasProperty keeps each set to the
            // properties the shader actually has.
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", metallic);
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", smoothness);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", smoothness);
            if (emission.HasValue)
            {
                // The keyword turns emission on, so _EmissionColor takes effect; values above 1,
                // such as LedRed's (4, 0.2, 0.2), give HDR glow.
                mat.EnableKeyword("_EMISSION");
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", emission.Value);
                mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Mats[key] = mat;
            return mat;
        }

        // Shared materials. Internal (assembly-wide) so other pieces reuse the
        // same ones instead of defining their own.
        internal static Material Concrete => Mat("concrete", new Color(0.58f, 0.58f, 0.56f), 0f, 0.12f);
        internal static Material Mortar => Mat("mortar", new Color(0.42f, 0.42f, 0.41f), 0f, 0.05f);
        internal static Material SteelDark => Mat("steel_dark", new Color(0.20f, 0.21f, 0.23f), 0.8f, 0.45f);
        internal static Material SteelLight => Mat("steel_light", new Color(0.55f, 0.57f, 0.6f), 0.85f, 0.55f);
        internal static Material Housing => Mat("housing", new Color(0.86f, 0.86f, 0.84f), 0.1f, 0.5f);
        internal static Material BlackPlastic => Mat("black", new Color(0.05f, 0.05f, 0.06f), 0.2f, 0.6f);
        internal static Material LedRed => Mat("led_red", new Color(1f, 0.1f, 0.1f), 0f, 0.8f, new Color(4f, 0.2f, 0.2f));
        internal static Material LensWarm => Mat("lens_warm", new Color(1f, 0.96f, 0.85f), 0f, 0.9f, new Color(3f, 2.8f, 2.3f));
        internal static Material Chain => Mat("chain", new Color(0.52f, 0.54f, 0.57f), 0.7f, 0.4f);
        internal static Material Burlap => Mat("burlap", new Color(0.62f, 0.55f, 0.4f), 0f, 0.05f);
        internal static Material Hazard => Mat("hazard", new Color(0.95f, 0.75f, 0.1f), 0f, 0.3f);

        internal static GameObject NewRoot(string name)
        {
            var go = new GameObject(name);
            // worldPositionStays false keeps the new object at the root's local origin, and
            // inactive like the root.
            go.transform.SetParent(Root, false);
            return go;
        }

        internal static GameObject Prim(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Material mat, Vector3? euler = null, bool keepCollider = false)
        {
            var go = GameObject.CreatePrimitive(type);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = euler.HasValue ? Quaternion.Euler(euler.Value) : Quaternion.identity;
            go.transform.localScale = scale;
            var mr = go.GetComponent<MeshRenderer>();
            if (mr != null) mr.sharedMaterial = mat;
            // Colliders are dropped by default; DestroyImmediate removes them straight away rather
            // than at the end of the frame.
            if (!keepCollider) { var col = go.GetComponent<Collider>(); if (col != null) UnityEngine.Object.DestroyImmediate(col); }
            return go;
        }

        internal static GameObject Box(Transform p, Vector3 pos, Vector3 size, Material m, Vector3? euler = null)
            => Prim(PrimitiveType.Cube, p, pos, size, m, euler);

        /// <summary>
        /// Unity's cylinder primitive is 1 unit across and 2 units tall, so radius 0.05 and height
        /// 1 become a scale of (0.1, 0.5, 0.1).
        /// </summary>
        internal static GameObject Rod(Transform p, Vector3 pos, float radius, float height, Material m, Vector3? euler = null)
            => Prim(PrimitiveType.Cylinder, p, pos,
                new Vector3(radius * 2f, height * 0.5f, radius * 2f), m, euler);

        internal static void AddBoxCollider(GameObject go, Vector3 center, Vector3 size)
        {
            var c = go.AddComponent<BoxCollider>();
            c.center = center;
            c.size = size;
        }

        internal static void NavBlock(GameObject go, Vector3 center, Vector3 size)
            => AddNavObstacle(go, center, size);

        private static void AddNavObstacle(GameObject go, Vector3 center, Vector3 size)
        {
            // Guarded so it simply does nothing where the component can't be added.
            try
            {
                var ob = go.AddComponent<UnityEngine.AI.NavMeshObstacle>();
                ob.shape = UnityEngine.AI.NavMeshObstacleShape.Box;
                ob.center = center;
                ob.size = size;
                // Carving cuts the box out of the navmesh, so agents route around it instead of
                // only avoiding it locally.
                ob.carving = true;
            }
            catch { }
        }

        // Merges the parts that share a material into one mesh per material, one
        // renderer per unique material instead of tens of identical ones.
        public static void Combine(Transform root)
        {
            // Parts are grouped by the instance ID of their shared material, so only parts using
            // the very same material object merge.
            var groups = new Dictionary<int, List<MeshFilter>>();
            var mats = new Dictionary<int, Material>();
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.transform == root || mf.sharedMesh == null) continue;
                // The check runs in the first pass, before anything is changed, so one unreadable
                // mesh leaves the whole hierarchy untouched.
                if (!mf.sharedMesh.isReadable) return; // combining impossible; keep the pieces
                var mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || mr.sharedMaterial == null) continue;
                int id = mr.sharedMaterial.GetInstanceID();
                if (!groups.TryGetValue(id, out var list)) { list = new List<MeshFilter>(); groups[id] = list; mats[id] = mr.sharedMaterial; }
                list.Add(mf);
            }
            var worldToRoot = root.worldToLocalMatrix;
            foreach (var kv in groups)
            {
                // A lone part gains nothing from merging and is left as it is.
                if (kv.Value.Count < 2) continue;
                var combines = new Il2CppStructArray<CombineInstance>(kv.Value.Count);
                for (int i = 0; i < kv.Value.Count; i++)
                    combines[i] = new CombineInstance { mesh = kv.Value[i].sharedMesh, transform = worldToRoot * kv.Value[i].transform.localToWorldMatrix };
                // 32-bit indices let the merged mesh hold more than 65535 vertices.
                var mesh = new Mesh { name = "HTF_Combined", indexFormat = IndexFormat.UInt32 };
                // true, true: all parts merge into one submesh, using each CombineInstance's
                // matrix.
                mesh.CombineMeshes(combines, true, true);
                mesh.RecalculateBounds();
                mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
                var host = new GameObject("Combined_" + mats[kv.Key].name);
                host.transform.SetParent(root, false);
                host.AddComponent<MeshFilter>().sharedMesh = mesh;
                host.AddComponent<MeshRenderer>().sharedMaterial = mats[kv.Key];
                // The whole GameObject of each merged part goes; anything parented under it moves up
                // to the part's parent first, so parts of other groups aren't lost with it.
                foreach (var mf in kv.Value)
                {
                    // Walks backwards because each SetParent shifts the remaining child indices;
                    // worldPositionStays true keeps every moved child where it was in the world.
                    for (int c = mf.transform.childCount - 1; c >= 0; c--) mf.transform.GetChild(c).SetParent(mf.transform.parent, true);
                    UnityEngine.Object.DestroyImmediate(mf.gameObject);
                }
            }
        }

        // Every mesh whose name starts with one of the prefixes gets a MeshCollider
        // built from its own mesh.
        internal static void MeshColliders(GameObject root, params string[] prefixes)
        {
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                foreach (var pre in prefixes)
                {
                    // Ordinal compare is case-sensitive; the break gives each mesh at most one
                    // collider even when several prefixes match.
                    if (!mf.name.StartsWith(pre, StringComparison.Ordinal)) continue;
                    var mc = mf.gameObject.AddComponent<MeshCollider>();
                    mc.sharedMesh = mf.sharedMesh;
                    break;
                }
            }
        }

        internal static Light AddPointLight(Transform parent, string name, Vector3 local, float range, float intensity, Color color)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = range;
            l.intensity = intensity;
            l.color = color;
            // Shadows stay off on every point light added here.
            l.shadows = LightShadows.None;
            return l;
        }

        internal static AudioSource AddAudio(Transform parent, string name, Vector3 local, AudioClip clip, bool loop, bool playOnAwake, float volume, float maxDistance)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = loop;
            src.playOnAwake = playOnAwake;
            // Fully 3D, fading linearly from full volume at 1.5 units to silent at maxDistance.
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1.5f;
            src.maxDistance = maxDistance;
            // The requested volume is halved, so 0.8 plays at 0.4.
            src.volume = volume * 0.5f; // overall audio scale
            return src;
        }
    }
}
