// Stand-in for Unity's UnityEngine physics queries (the engine, not rebuilt here): colliders as data and
// Physics.Raycast against the box colliders of active objects. No simulation.
namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component { }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class MeshCollider : Collider
    {
        /// <summary>
        /// The mesh is thrown away and Raycast tests only box colliders, so a mesh collider never
        /// stops a ray in this stub, unlike Unity, where it does.
        /// </summary>
        public Mesh sharedMesh { set { } }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        /// <summary>The nearest BoxCollider of an active object along the ray (boxes may be rotated and scaled).</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return false;
            float best = maxDistance;
            bool hit = false;
            // The trigger setting is ignored here: this stub's colliders have no trigger flag, so
            // every active box on a masked layer can be hit.
            foreach (BoxCollider box in Object.All<BoxCollider>())
            {
                GameObject go = box.gameObject;
                if (go is null || !go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                Matrix4x4 w2l = box.transform.worldToLocalMatrix;
                Vector3 o = w2l.MultiplyPoint3x4(origin) - box.center, d = w2l.MultiplyVector(dir);
                Vector3 half = box.size * 0.5f;
                float tin = 0f, tout = best;
                int axis = -1;
                bool miss = false;
                for (int a = 0; a < 3 && !miss; a++)
                {
                    float oa = a == 0 ? o.x : a == 1 ? o.y : o.z, da = a == 0 ? d.x : a == 1 ? d.y : d.z;
                    float h = Mathf.Abs(a == 0 ? half.x : a == 1 ? half.y : half.z);
                    if (Mathf.Abs(da) < 1e-9f) { miss = oa < -h || oa > h; continue; }
                    float t1 = (-h - oa) / da, t2 = (h - oa) / da;
                    if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                    if (t1 > tin) { tin = t1; axis = a; }
                    if (t2 < tout) tout = t2;
                    miss = tin > tout;
                }
                // A ray that starts inside a box does not hit it, as in Unity.
                if (miss || axis < 0 || tin > best) continue;
                best = tin;
                hit = true;
                hitInfo = new RaycastHit
                {
                    collider = box, point = origin + dir * tin, distance = tin
                };
            }
            return hit;
        }
    }
}
