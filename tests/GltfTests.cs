// GltfLoader on a small .glb made here: one triangle under a moved and turned node, with a glowing material.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using SharpGLTF.Schema2;
using UnityEngine;
using Xunit;
using ZenroLix;
using N = System.Numerics;

namespace SupernovaMod.Tests
{
    public sealed class GltfTests : LabTest
    {
        public GltfTests(Lab lab) : base(lab) { }

        /// <summary>
        /// Copies the array's raw bytes, in the machine's byte order, into a byte array sized by
        /// Buffer.ByteLength: the nine position floats give 36 bytes and the three uint indices
        /// give 12.
        /// </summary>
        static byte[] Bytes<T>(T[] a) where T : struct
        {
            var b = new byte[System.Buffer.ByteLength(a)];
            System.Buffer.BlockCopy(a, 0, b, 0, b.Length);
            return b;
        }

        /// <summary>
        /// Puts the floats in a buffer view of their own and makes an accessor over it from byte 0:
        /// count elements of dims unnormalized floats, so 3 VEC3 covers the 9 position floats and 3
        /// VEC2 covers the 6 UV floats.
        /// </summary>
        static Accessor Vertices(ModelRoot m, float[] data, DimensionType dims, int count)
        {
            var a = m.CreateAccessor();
            a.SetVertexData(m.UseBufferView(Bytes(data), 0, null, 0, BufferMode.ARRAY_BUFFER), 0, count, dims, EncodingType.FLOAT, false);
            return a;
        }

        /// <summary>
        /// Builds a model with one orange material that glows green and one indexed triangle, under
        /// a node Root scaled by 2, turned 0.5 radians about the normalized (1, 1, 0) axis and
        /// moved to (1, 2, 3).
        /// </summary>
        static ArraySegment<byte> Glb()
        {
            var m = ModelRoot.CreateModel();
            var mat = m.CreateMaterial("nv_test_glow");
            mat.InitializePBRMetallicRoughness();
            // FindChannel returns a nullable channel, so .Value throws InvalidOperationException
            // when the material lacks it, which is why InitializePBRMetallicRoughness comes first.
            var baseColor = mat.FindChannel("BaseColor").Value;
            baseColor.Color = new N.Vector4(1f, 0.5f, 0.25f, 1f);
            var glow = mat.FindChannel("Emissive").Value;
            glow.Color = new N.Vector4(0f, 1f, 0f, 1f);
            var prim = m.CreateMesh("Tri").CreatePrimitive();
            prim.SetVertexAccessor("POSITION", Vertices(m, new[] { 1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f }, DimensionType.VEC3, 3));
            prim.SetVertexAccessor("TEXCOORD_0", Vertices(m, new[] { 0.25f, 0.25f, 0f, 0f, 1f, 1f }, DimensionType.VEC2, 3));
            var idx = m.CreateAccessor();
            idx.SetIndexData(m.UseBufferView(Bytes(new uint[] { 0, 1, 2 }), 0, null, 0, BufferMode.ELEMENT_ARRAY_BUFFER), 0, 3, IndexEncodingType.UNSIGNED_INT);
            prim.SetIndexAccessor(idx);
            prim.Material = mat;
            var root = m.UseScene("s").CreateNode("Root");
            root.LocalTransform = new SharpGLTF.Transforms.AffineTransform(new N.Vector3(2f, 2f, 2f),
                N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(new N.Vector3(1f, 1f, 0f)), 0.5f), new N.Vector3(1f, 2f, 3f));
            // LogicalParent is the mesh made by CreateMesh("Tri"), so the mesh sits on a nameless
            // child of Root, which the test looks up as Node.
            root.CreateNode(null).Mesh = prim.LogicalParent;
            return m.WriteGLB();
        }

        [Fact]
        public void GltfLoader_MirrorsXTurnsTrianglesRoundAndUsesTheKitsMaterials()
        {
            // The bytes are parsed back so the loader sees a model as read from a file, and the
            // result is built under a fresh parent that the finally block destroys even when an
            // assertion fails.
            var model = ModelRoot.ParseGLB(Glb(), new ReadSettings());
            var parent = new GameObject("glb_test").transform;
            try
            {
                // Build is private and static, so it is reached by reflection and given the
                // scene's first node and the parent; a renamed Build makes GetMethod return null
                // and the test fail here.
                typeof(GltfLoader).GetMethod("Build", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { First(model), parent });
                Transform root = parent.Find("Root"), node = root.Find("Node");
                var q = N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(new N.Vector3(1f, 1f, 0f)), 0.5f);
                // The expected values mirror the X axis: translation (1, 2, 3) becomes (-1, 2, 3),
                // the rotation keeps x and w but negates y and z, and the uniform scale 2 is
                // unchanged.
                Assert.Equal(new Vector3(-1f, 2f, 3f), root.localPosition);
                Assert.Equal(new Quaternion(q.X, -q.Y, -q.Z, q.W), root.localRotation);
                Assert.Equal(new Vector3(2f, 2f, 2f), root.localScale);
                UnityEngine.Mesh mesh = node.GetComponent<MeshFilter>().sharedMesh;
                // Only (1, 0, 0) changes, to (-1, 0, 0), since the other two vertices have x = 0.
                Assert.Equal(new[] { new Vector3(-1f, 0f, 0f), new Vector3(0f, 1f, 0f), new Vector3(0f, 0f, 1f) }, mesh.vertices.ToArray());
                // Mirroring flips handedness, so the winding is expected reversed: indices 0, 1, 2
                // come back as 0, 2, 1.
                Assert.Equal(new[] { 0, 2, 1 }, mesh.GetTriangles(0).ToArray());
                // V is expected flipped as 1 − v, so the first UV (0.25, 0.25) reads (0.25, 0.75).
                Assert.Equal(new Vector2(0.25f, 0.75f), mesh.uv[0]);
                UnityEngine.Material mat = node.GetComponent<MeshRenderer>().sharedMaterial;
                // The material must be the instance cached under glb_ plus the glTF material name,
                // not a copy of it.
                Assert.Same(Models.Cached("glb_nv_test_glow"), mat);
                Assert.Equal(new Color(1f, 0.5f, 0.25f, 1f), mat.color);
                Assert.True(mat.IsKeywordEnabled("_EMISSION"));
            }
            finally { UnityEngine.Object.Destroy(parent.gameObject); }
            Assert.Throws<FileNotFoundException>(() => GltfLoader.LoadEmbedded("SN_Nothing.glb", null));
        }

        [Fact]
        public void Combine_MergesPartsByMaterialAndKeepsWhatSitsUnderAMergedPart()
        {
            var root = new GameObject("combine_test").transform;
            try
            {
                UnityEngine.Material steel = Models.Mat("test_steel", Color.gray), glow = Models.Mat("test_glow", new Color(1f, 0f, 0f));
                // Two steel cubes sit directly under root, at the origin and one unit up, and a
                // glow cube is a child of the first one, 2 units along z.
                var arm = Models.Prim(UnityEngine.PrimitiveType.Cube, root, Vector3.zero, Vector3.one, steel);
                Models.Prim(UnityEngine.PrimitiveType.Cube, root, Vector3.up, Vector3.one, steel);
                var knob = Models.Prim(UnityEngine.PrimitiveType.Cube, arm.transform, new Vector3(0f, 0f, 2f), Vector3.one, glow);
                Models.Combine(root);
                // Combine is expected to merge the two steel cubes and destroy arm, which then
                // compares equal to null as destroyed Unity objects do, while knob survives
                // because its material differs.
                Assert.True(arm == null);
                Assert.True(knob != null);
                // Knob is moved up to root and keeps its world place: under arm at the origin with
                // unit scale, its local (0, 0, 2) was already (0, 0, 2).
                Assert.Equal((root, new Vector3(0f, 0f, 2f)), (knob.transform.parent, knob.transform.position));
                // Exactly two renderers are left, in this order: one for both steel cubes, then
                // the knob's glow.
                Assert.Equal(new[] { steel, glow }, root.GetComponentsInChildren<MeshRenderer>(true).ToArray().Select(r => r.sharedMaterial));
            }
            finally { UnityEngine.Object.Destroy(root.gameObject); }
        }

        /// <summary>
        /// Returns the default scene's first top-level node, which is Root in this model, or null
        /// when the scene has none.
        /// </summary>
        static Node First(ModelRoot m) { foreach (var n in m.DefaultScene.VisualChildren) return n; return null; }
    }
}
