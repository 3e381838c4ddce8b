using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using GltfMaterial = SharpGLTF.Schema2.Material;
using GltfMesh = SharpGLTF.Schema2.Mesh;
using GltfNode = SharpGLTF.Schema2.Node;
using UnityEngine.Rendering;
using Vector3N = System.Numerics.Vector3;
using Vector4N = System.Numerics.Vector4;

namespace ZenroLix
{
    /// <summary>
    /// Builds a model from a .glb embedded in the mod: its nodes with their names and transforms,
    /// each node's mesh, and the kit's own materials. glTF is right-handed and Unity left-handed,
    /// so x is mirrored and every triangle's winding is turned round.
    /// </summary>
    internal static class GltfLoader
    {
        /// <summary>
        /// The file is the resource's name, which is its file name ("SN_Mote.glb"). The model's root
        /// is made a child of parent and returned. A model with nodes only gives empty objects.
        /// </summary>
        public static GameObject LoadEmbedded(string file, Transform parent)
        {
            SharpGLTF.Schema2.ModelRoot model;
            using (var s = typeof(GltfLoader).Assembly.GetManifestResourceStream(file))
            {
                if (s == null) throw new FileNotFoundException("no embedded model called " + file);
                model = SharpGLTF.Schema2.ModelRoot.ReadGLB(s, new SharpGLTF.Schema2.ReadSettings());
            }
            var root = new GameObject(Path.GetFileNameWithoutExtension(file));
            root.transform.SetParent(parent, false);
            var scene = model.DefaultScene ?? (model.LogicalScenes.Count > 0 ? model.LogicalScenes[0] : null);
            if (scene != null)
                foreach (var n in scene.VisualChildren) Build(n, root.transform);
            return root;
        }

        private static void Build(GltfNode node, Transform parent)
        {
            var go = new GameObject(string.IsNullOrEmpty(node.Name) ? "Node" : node.Name);
            go.transform.SetParent(parent, false);
            var t = node.LocalTransform;
            // Mirroring x turns a rotation's y and z round as well.
            go.transform.localPosition = new Vector3(-t.Translation.X, t.Translation.Y, t.Translation.Z);
            go.transform.localRotation = new Quaternion(t.Rotation.X, -t.Rotation.Y, -t.Rotation.Z, t.Rotation.W);
            go.transform.localScale = new Vector3(t.Scale.X, t.Scale.Y, t.Scale.Z);
            if (node.Mesh != null) AddMesh(go, node.Mesh);
            foreach (var c in node.VisualChildren) Build(c, go.transform);
        }

        // One Unity mesh per node, with a submesh and a material for each glTF primitive.
        private static void AddMesh(GameObject go, GltfMesh m)
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int[]>();
            var mats = new List<Material>();
            bool allNormals = true;
            foreach (var p in m.Primitives)
            {
                var pos = p.GetVertexAccessor("POSITION")?.AsVector3Array();
                if (pos == null) continue;
                var nrm = p.GetVertexAccessor("NORMAL")?.AsVector3Array();
                var uv = p.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array();
                allNormals &= nrm != null;
                int start = verts.Count;
                for (int i = 0; i < pos.Count; i++)
                {
                    verts.Add(new Vector3(-pos[i].X, pos[i].Y, pos[i].Z));
                    norms.Add(nrm != null ? new Vector3(-nrm[i].X, nrm[i].Y, nrm[i].Z) : Vector3.up);
                    // glTF measures v from the top of the image, Unity from the bottom.
                    uvs.Add(uv != null ? new Vector2(uv[i].X, 1f - uv[i].Y) : Vector2.zero);
                }
                var idx = new List<int>();
                foreach (var (a, b, c) in p.GetTriangleIndices()) { idx.Add(start + a); idx.Add(start + c); idx.Add(start + b); }
                tris.Add(idx.ToArray());
                mats.Add(Mat(p.Material));
            }
            if (tris.Count == 0) return;
            var mesh = new Mesh { name = string.IsNullOrEmpty(m.Name) ? go.name : m.Name };
            // 16-bit indices stop at 65535 vertices.
            if (verts.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
            mesh.vertices = verts.ToArray();
            mesh.normals = norms.ToArray();
            mesh.uv = uvs.ToArray();
            mesh.subMeshCount = tris.Count;
            for (int i = 0; i < tris.Count; i++) mesh.SetTriangles(tris[i], i);
            if (!allNormals) mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = mats.ToArray();
        }

        /// <summary>
        /// Keyed "glb_" + the glTF material's name, so models that share a material share one, and
        /// Models.Cached finds it. Colours stay linear, as glTF has them.
        /// </summary>
        private static Material Mat(GltfMaterial m)
        {
            if (m == null) return Models.Mat("glb_default", Color.white, 0f, 0.5f);
            var c = Param(m, "BaseColor", "RGBA", Vector4N.One);
            // Unset, glTF's metallic and roughness are both 1.
            float metal = Param(m, "MetallicRoughness", "MetallicFactor", 1f);
            float rough = Param(m, "MetallicRoughness", "RoughnessFactor", 1f);
            var e = Param(m, "Emissive", "RGB", Vector3N.Zero) * Param(m, "Emissive", "EmissiveStrength", 1f);
            Color? glow = e.X + e.Y + e.Z > 0f ? new Color(e.X, e.Y, e.Z) : null;
            string name = string.IsNullOrEmpty(m.Name) ? "mat" + m.LogicalIndex : m.Name;
            return Models.Mat("glb_" + name, new Color(c.X, c.Y, c.Z, c.W), metal, 1f - rough, glow);
        }

        // A material parameter by channel and name ("BaseColor", "RGBA"), or the fallback.
        private static T Param<T>(GltfMaterial m, string channel, string name, T fallback)
        {
            var ch = m.FindChannel(channel);
            if (ch.HasValue)
                foreach (var p in ch.Value.Parameters)
                    if (p.Name == name && p.Value is T v) return v;
            return fallback;
        }
    }
}
