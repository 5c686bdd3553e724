// Stand-in for the Unity engine (not the engine): mesh colliders, raycasts and rigidbodies moved by
// a plain physics step (gravity and velocities, no contacts).
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Impulse }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public abstract Bounds bounds { get; }
        public abstract bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance);
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        /// <summary>
        /// convex is stored but never read: Raycast always tests the mesh's own triangles in this
        /// stub, whereas Unity tests the convex hull of a mesh collider marked convex.
        /// </summary>
        public bool convex;

        Vector3[] WorldVertices()
        {
            Matrix4x4 toWorld = transform.localToWorldMatrix;
            return sharedMesh.vertices.Select(toWorld.MultiplyPoint3x4).ToArray();
        }

        /// <summary>The world-space box around the mesh.</summary>
        public override Bounds bounds => sharedMesh == null ? new Bounds(transform.position, Vector3.zero) : Bounds.FromPoints(WorldVertices());

        /// <summary>The nearest of the mesh's triangles, either face, along the ray.</summary>
        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (sharedMesh == null) return false;
            Vector3[] v = WorldVertices();
            int[] tris = sharedMesh.triangles;
            float best = maxDistance;
            bool hit = false;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = v[tris[i]], e1 = v[tris[i + 1]] - a, e2 = v[tris[i + 2]] - a;
                Vector3 p = Vector3.Cross(ray.direction, e2);
                float det = Vector3.Dot(e1, p);
                if (Mathf.Abs(det) < 1e-8f) continue;
                Vector3 s = ray.origin - a;
                float u = Vector3.Dot(s, p) / det;
                Vector3 q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(ray.direction, q) / det;
                float t = Vector3.Dot(e2, q) / det;
                if (u < 0f || w < 0f || u + w > 1f || t < 0f || t > best) continue;
                best = t;
                hit = true;
                Vector3 n = Vector3.Cross(e1, e2).normalized;
                hitInfo = new RaycastHit { point = ray.GetPoint(t), normal = Vector3.Dot(n, ray.direction) > 0f ? -n : n, distance = t, collider = this };
            }
            return hit;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        /// <summary>The nearest hit among the enabled colliders on the mask's layers.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            bool any = false;
            var ray = new Ray(origin, direction);
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!c.enabled || ((1 << c.gameObject.layer) & layerMask) == 0) continue;
                if (c.Raycast(ray, out RaycastHit h, maxDistance) && (!any || h.distance < hitInfo.distance))
                {
                    hitInfo = h;
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Step applies no damping, so angular velocity never decays in this stub, unlike Unity,
        /// where a new Rigidbody's angular damping starts at 0.05.
        /// </summary>
        internal static void Step(float dt)
        {
            foreach (Rigidbody rb in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
            {
                if (rb.isKinematic) continue;
                if (rb.useGravity) rb.linearVelocity += gravity * dt;
                rb.transform.position += rb.linearVelocity * dt;
                float turn = rb.angularVelocity.magnitude * dt * Mathf.Rad2Deg;
                if (turn > 0f) rb.transform.rotation = Quaternion.AngleAxis(turn, rb.angularVelocity) * rb.transform.rotation;
            }
        }
    }

    public sealed class Rigidbody : Component
    {
        public float mass = 1f;
        public bool isKinematic;
        public bool useGravity = true;
        public Vector3 linearVelocity;
        /// <summary>Radians per second.</summary>
        public Vector3 angularVelocity;

        public void AddForce(Vector3 force, ForceMode mode) => linearVelocity += force / mass;

        // The stand-in takes the body as a unit sphere of its mass for the torque.
        public void AddTorque(Vector3 torque, ForceMode mode) => angularVelocity += torque / mass;
    }
}
