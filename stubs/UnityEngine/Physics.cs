// Stand-in for Unity's physics queries (UnityEngine.dll): box colliders only, each on its
// GameObject's layer, with its centre, size and rotation given in world space. Rays and overlap
// boxes are worked out for real against them and honour the layer mask; a ray that starts inside
// a box does not hit it, as in Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        /// <summary>
        /// Nothing moves a body here: position changes only when code sets it, while Unity's
        /// physics simulation moves a Rigidbody each step.
        /// </summary>
        public Vector3 position;
    }

    public class Collider : Component
    {
        public bool isTrigger;
        public Rigidbody attachedRigidbody { get { return GetComponent<Rigidbody>(); } }
        public virtual Bounds bounds { get { return new Bounds(); } }
    }

    public class BoxCollider : Collider
    {
        /// <summary>
        /// Center and rotation are world-space here; in Unity, center is in the collider's local
        /// space and the rotation comes from its Transform.
        /// </summary>
        public Vector3 center;
        public Vector3 size = new Vector3(1, 1, 1);
        public Quaternion rotation = Quaternion.identity;
        /// <summary>
        /// These bounds carry only the centre, with zero size; Unity's Collider.bounds is the
        /// world-space box enclosing the collider.
        /// </summary>
        public override Bounds bounds { get { return new Bounds { center = center }; } }
    }

    public struct Bounds
    {
        public Vector3 center;
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
        public Rigidbody rigidbody { get { return collider != null ? collider.attachedRigidbody : null; } }
    }

    public static class Physics
    {
        public const int AllLayers = ~0;

        static float C(Vector3 v, int i) { return i == 0 ? v.x : i == 1 ? v.y : v.z; }

        static IEnumerable<BoxCollider> Boxes(int layerMask)
        {
            foreach (BoxCollider b in Object.FindObjectsOfType<BoxCollider>())
                if ((layerMask & (1 << b.gameObject.layer)) != 0) yield return b;
        }

        // Where a ray enters a box, worked out in the box's own frame (slab test).
        static bool Enter(BoxCollider b, Ray ray, float maxDistance, out float distance)
        {
            Quaternion inv = Quaternion.Inverse(b.rotation);
            Vector3 o = inv * (ray.origin - b.center), d = inv * ray.direction;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            distance = 0;
            for (int i = 0; i < 3; i++)
            {
                float h = C(b.size, i) / 2, oi = C(o, i), di = C(d, i);
                if (Math.Abs(di) < 1e-9f) { if (Math.Abs(oi) > h) return false; continue; }
                float t1 = (-h - oi) / di, t2 = (h - oi) / di;
                enter = Math.Max(enter, Math.Min(t1, t2));
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            distance = enter;
            return enter <= exit && enter >= 0 && enter <= maxDistance;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            float d;
            foreach (BoxCollider b in Boxes(layerMask))
                if (Enter(b, ray, maxDistance, out d))
                    hits.Add(new RaycastHit { point = ray.origin + ray.direction * d, distance = d, collider = b });
            return hits.ToArray();
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask)
        {
            return Fill(RaycastAll(ray, maxDistance, layerMask), results);
        }

        // As many as the buffer holds; how many.
        static int Fill<T>(T[] all, T[] results)
        {
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }

        // The nearest hit.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default(RaycastHit);
            bool found = false;
            foreach (RaycastHit h in RaycastAll(ray, maxDistance, layerMask))
                if (!found || h.distance < hitInfo.distance) { hitInfo = h; found = true; }
            return found;
        }

        /// <summary>
        /// Tests every layer; Unity's Linecast without a mask uses DefaultRaycastLayers, which
        /// leaves out the Ignore Raycast layer.
        /// </summary>
        public static bool Linecast(Vector3 start, Vector3 end)
        {
            RaycastHit hit;
            return Raycast(new Ray(start, end - start), out hit, Vector3.Distance(start, end), AllLayers);
        }

        // Boxes that overlap the turned box (separating axis test).
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask)
        {
            var found = new List<Collider>();
            Vector3[] a = Axes(orientation);
            float[] ha = { halfExtents.x, halfExtents.y, halfExtents.z };
            foreach (BoxCollider b in Boxes(layerMask))
            {
                Vector3[] bx = Axes(b.rotation);
                float[] hb = { b.size.x / 2, b.size.y / 2, b.size.z / 2 };
                var tests = new List<Vector3>(a);
                tests.AddRange(bx);
                foreach (Vector3 u in a) foreach (Vector3 v in bx) tests.Add(Vector3.Cross(u, v));
                bool apart = false;
                foreach (Vector3 l in tests)
                {
                    if (l.sqrMagnitude < 1e-9f) continue;
                    float ra = 0, rb = 0;
                    for (int i = 0; i < 3; i++) { ra += ha[i] * Math.Abs(Vector3.Dot(a[i], l)); rb += hb[i] * Math.Abs(Vector3.Dot(bx[i], l)); }
                    if (Math.Abs(Vector3.Dot(b.center - center, l)) > ra + rb) { apart = true; break; }
                }
                if (!apart) found.Add(b);
            }
            return found.ToArray();
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask)
        {
            return Fill(OverlapBox(center, halfExtents, orientation, layerMask), results);
        }

        static Vector3[] Axes(Quaternion q)
        {
            return new[] { q * new Vector3(1, 0, 0), q * new Vector3(0, 1, 0), q * new Vector3(0, 0, 1) };
        }
    }
}
