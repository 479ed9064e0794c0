// Stand-in for Unity's colliders, Rigidbody, Physics/Physics2D raycasts and LayerMask (no physics engine here):
// colliders keep their shapes; a raycast tests the ray against the shapes of the active colliders in the scene
// (box, sphere, mesh triangles; 2D box and polygon; a 3D box or sphere the ray starts in is not hit). Nothing
// moves and no contacts are reported; 3D and 2D triggers are (their bounds overlapping), through the frame loop.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class LayerMask
    {
        static readonly string[] builtIn = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

        // Only Unity's built-in layers are known here (the project's own layer names are not).
        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < builtIn.Length; i++) if (builtIn[i] != null && builtIn[i] == layerName) return i;
            return -1;
        }

        internal const int IgnoreRaycastLayer = 2;
    }

    public class Rigidbody : Component
    {
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
    }

    public struct RaycastHit
    {
        internal Collider colliderField;
        internal Vector2 uv;
        internal bool hasUV;

        public Collider collider => colliderField;
        public Transform transform => colliderField != null ? colliderField.transform : null;
        /// <summary>
        /// Internal here, while Unity's RaycastHit exposes point and distance as public properties.
        /// </summary>
        internal Vector3 point;
        internal float distance;

        // Only a MeshCollider hit has texture coordinates (as in Unity); others read zero.
        public Vector2 textureCoord => hasUV ? uv : Vector2.zero;
    }

    public struct RaycastHit2D
    {
        internal Collider2D colliderField;

        public Collider2D collider => colliderField;

        public static implicit operator bool(RaycastHit2D hit) => hit.colliderField != null;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Bounds bounds => transform != null ? Renderer.ToWorld(transform, LocalBounds()) : LocalBounds();

        internal abstract Bounds LocalBounds();

        // Hit along a ray in this collider's local space: p(s) = o + s * d; s is also the world distance.
        internal abstract bool LocalRaycast(Vector3 o, Vector3 d, out float s, out Vector2 uv, out bool hasUV);

        internal bool Live => this && enabled && gameObject != null && gameObject.activeInHierarchy
            && gameObject.layer != LayerMask.IgnoreRaycastLayer;

        internal static bool BoxRaycast(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float s)
        {
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, mins = { min.x, min.y, min.z }, maxs = { max.x, max.y, max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-12f)
                {
                    if (os[i] < mins[i] || os[i] > maxs[i]) { s = 0; return false; }
                    continue;
                }
                float a = (mins[i] - os[i]) / ds[i], b = (maxs[i] - os[i]) / ds[i];
                if (a > b) { var t = a; a = b; b = t; }
                tMin = Math.Max(tMin, a);
                tMax = Math.Min(tMax, b);
                if (tMin > tMax) { s = 0; return false; }
            }
            if (tMax < 0) { s = 0; return false; }
            s = Math.Max(tMin, 0f);
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds LocalBounds() => new Bounds(center, size);

        internal override bool LocalRaycast(Vector3 o, Vector3 d, out float s, out Vector2 uv, out bool hasUV)
        {
            uv = Vector2.zero; hasUV = false;
            var b = LocalBounds();
            // As in Unity, a ray that starts inside the box does not hit it.
            return BoxRaycast(o, d, b.min, b.max, out s) && s > 0f;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override Bounds LocalBounds() => new Bounds(center, Vector3.one * (radius * 2f));

        internal override bool LocalRaycast(Vector3 o, Vector3 d, out float s, out Vector2 uv, out bool hasUV)
        {
            uv = Vector2.zero; hasUV = false; s = 0;
            // The sphere is tested in the collider's local space, so a non-uniform scale makes it
            // an ellipsoid here, while Unity keeps a sphere whose radius is scaled by the largest
            // axis of the scale.
            var m = o - center;
            float a = d.sqrMagnitude, b = 2f * (m.x * d.x + m.y * d.y + m.z * d.z), c = m.sqrMagnitude - radius * radius;
            if (a <= 0f) return false;
            float disc = b * b - 4f * a * c;
            if (disc < 0f) return false;
            float sq = (float)Math.Sqrt(disc), s0 = (-b - sq) / (2f * a), s1 = (-b + sq) / (2f * a);
            if (s0 < 0f) return false; // behind, or the ray starts inside (no hit, as in Unity)
            s = s0;
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        Mesh meshField;

        // Unset: the mesh of the MeshFilter beside it, as Unity fills it in.
        internal Mesh sharedMesh
        {
            get
            {
                if (meshField != null) return meshField;
                var mf = gameObject != null ? gameObject.GetComponent<MeshFilter>() : null;
                return mf != null ? mf.sharedMesh : null;
            }
            set => meshField = value;
        }

        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : new Bounds();

        // Ray against each triangle; texture coordinates interpolated at the nearest hit.
        internal override bool LocalRaycast(Vector3 o, Vector3 d, out float s, out Vector2 uv, out bool hasUV)
        {
            s = float.MaxValue; uv = Vector2.zero; hasUV = false;
            var mesh = sharedMesh;
            if (mesh == null) return false;
            var v = mesh.vertices;
            var tri = mesh.triangles;
            var uvs = mesh.uv;
            bool found = false;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                int i0 = tri[i], i1 = tri[i + 1], i2 = tri[i + 2];
                if (i0 >= v.Length || i1 >= v.Length || i2 >= v.Length) continue;
                if (!Triangle(o, d, v[i0], v[i1], v[i2], out float t, out float bu, out float bv) || t >= s) continue;
                s = t;
                found = true;
                if (uvs.Length == v.Length)
                {
                    uv = uvs[i0] * (1f - bu - bv) + uvs[i1] * bu + uvs[i2] * bv;
                    hasUV = true;
                }
            }
            return found;
        }

        static bool Triangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t, out float u, out float v)
        {
            t = u = v = 0;
            Vector3 e1 = b - a, e2 = c - a;
            Vector3 p = Cross(d, e2);
            float det = Dot(e1, p);
            // Both faces of a triangle are hit, since only the size of det is checked and not its
            // sign, while Unity's raycasts by default miss the back faces of a mesh collider.
            if (Math.Abs(det) < 1e-12f) return false;
            float inv = 1f / det;
            Vector3 tv = o - a;
            u = Dot(tv, p) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 q = Cross(tv, e1);
            v = Dot(d, q) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Dot(e2, q) * inv;
            return t >= 0f;
        }

        static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public abstract class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }

        public Bounds bounds => transform != null ? Renderer.ToWorld(transform, LocalBounds()) : LocalBounds();

        internal abstract Bounds LocalBounds();
        internal abstract bool ContainsLocal(Vector2 p);
        // Entry distance along a local 2D ray (o + s * d), or false.
        internal abstract bool LocalRaycast(Vector2 o, Vector2 d, out float s);

        internal bool Live => this && enabled && gameObject != null && gameObject.activeInHierarchy
            && gameObject.layer != LayerMask.IgnoreRaycastLayer;
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;

        internal override Bounds LocalBounds() => new Bounds(offset, size);

        internal override bool ContainsLocal(Vector2 p) =>
            Math.Abs(p.x - offset.x) <= size.x / 2f && Math.Abs(p.y - offset.y) <= size.y / 2f;

        internal override bool LocalRaycast(Vector2 o, Vector2 d, out float s)
        {
            var b = LocalBounds();
            return Collider.BoxRaycast(new Vector3(o.x, o.y, 0f), new Vector3(d.x, d.y, 0f),
                new Vector3(b.min.x, b.min.y, -1f), new Vector3(b.max.x, b.max.y, 1f), out s);
        }
    }

    public class PolygonCollider2D : Collider2D
    {
        Vector2[] pointsField = new Vector2[0];

        public Vector2[] points
        {
            get => (Vector2[])pointsField.Clone();
            set => pointsField = value == null ? new Vector2[0] : (Vector2[])value.Clone();
        }

        internal override Bounds LocalBounds()
        {
            if (pointsField.Length == 0) return new Bounds(offset, Vector3.zero);
            Vector2 lo = pointsField[0], hi = pointsField[0];
            foreach (var p in pointsField)
            {
                lo = new Vector2(Math.Min(lo.x, p.x), Math.Min(lo.y, p.y));
                hi = new Vector2(Math.Max(hi.x, p.x), Math.Max(hi.y, p.y));
            }
            var b = new Bounds();
            b.SetMinMax(lo + offset, hi + offset);
            return b;
        }

        internal override bool ContainsLocal(Vector2 p)
        {
            p -= offset;
            bool inside = false;
            for (int i = 0, j = pointsField.Length - 1; i < pointsField.Length; j = i++)
            {
                Vector2 a = pointsField[i], b = pointsField[j];
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside;
        }

        internal override bool LocalRaycast(Vector2 o, Vector2 d, out float s)
        {
            s = float.MaxValue;
            if (ContainsLocal(o)) { s = 0f; return true; }
            bool found = false;
            for (int i = 0, j = pointsField.Length - 1; i < pointsField.Length; j = i++)
            {
                Vector2 a = pointsField[j] + offset, e = pointsField[i] - pointsField[j];
                float den = d.x * e.y - d.y * e.x;
                if (Math.Abs(den) < 1e-12f) continue;
                Vector2 ao = a - o;
                float t = (ao.x * e.y - ao.y * e.x) / den, u = (ao.x * d.y - ao.y * d.x) / den;
                if (t >= 0f && u >= 0f && u <= 1f && t < s) { s = t; found = true; }
            }
            return found;
        }
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) => Raycast(ray.origin, ray.direction, out hitInfo, float.PositiveInfinity);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            var hits = Cast(origin, direction, maxDistance);
            if (hits.Count == 0) return false;
            hitInfo = hits[0];
            return true;
        }

        /// <summary>
        /// Hits come sorted nearest first here, while Unity's RaycastAll returns them in no
        /// guaranteed order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance) => Cast(ray.origin, ray.direction, maxDistance).ToArray();

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance)
        {
            var hits = new List<RaycastHit>();
            var dir = direction.normalized;
            if (dir == Vector3.zero) return hits;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.Live) continue;
                var t = c.transform;
                var lo = t.InverseTransformPoint(origin);
                var ld = t.InverseTransformPoint(origin + dir) - lo;
                if (!c.LocalRaycast(lo, ld, out float s, out Vector2 uv, out bool hasUV) || s > maxDistance) continue;
                hits.Add(new RaycastHit { colliderField = c, uv = uv, hasUV = hasUV, point = origin + dir * s, distance = s });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        // Unity's OnTriggerEnter/OnTriggerStay/OnTriggerExit, each frame: a trigger and another collider whose world
        // bounds overlap, under different Rigidbodies or one under none; each collider's GameObject, and its
        // Rigidbody's, is told of the other.
        internal static void SendTriggers()
        {
            var live = new List<Collider>();
            // Live also leaves out colliders on the Ignore Raycast layer, so they never report
            // triggers here, while in Unity that layer affects only raycasts and still gets
            // trigger messages.
            foreach (var c in Object.FindObjectsOfType<Collider>())
                if (c.Live) live.Add(c);
            var now = new HashSet<(Collider, Collider)>();
            foreach (var t in live)
            {
                if (!t.isTrigger) continue;
                Bounds a = t.bounds;
                var ra = t.GetComponentInParent<Rigidbody>();
                foreach (var c in live)
                {
                    Bounds b = c.bounds;
                    var rb = c.GetComponentInParent<Rigidbody>();
                    if (c.gameObject == t.gameObject || ra == rb) continue;
                    if (a.min.x > b.max.x || b.min.x > a.max.x || a.min.y > b.max.y || b.min.y > a.max.y || a.min.z > b.max.z || b.min.z > a.max.z) continue;
                    now.Add((t, c));
                    now.Add((c, t));
                }
            }
            var before = touching;
            touching = now;
            foreach (var p in now) Send(p.Item1, before.Contains(p) ? "OnTriggerStay" : "OnTriggerEnter", p.Item2);
            foreach (var p in before) if (!now.Contains(p) && p.Item1 && p.Item2) Send(p.Item1, "OnTriggerExit", p.Item2);
        }

        internal static void ResetTriggers() => touching.Clear();

        static void Send(Collider to, string message, Collider other)
        {
            var rbGo = to.GetComponentInParent<Rigidbody>()?.gameObject;
            // Unity also sends trigger messages to disabled MonoBehaviours, so whether a component
            // is reached here depends on what Runnable checks.
            foreach (var mb in to.gameObject.GetComponents<MonoBehaviour>()) if (mb.Runnable) mb.Call(message, other);
            if (rbGo != null && rbGo != to.gameObject)
                foreach (var mb in rbGo.GetComponents<MonoBehaviour>()) if (mb.Runnable) mb.Call(message, other);
        }
    }

    public static class Physics2D
    {
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction) => Raycast(origin, direction, float.PositiveInfinity);

        // A zero direction asks which collider covers the point; of several, the one nearest the camera (lowest z).
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance)
        {
            var best = default(RaycastHit2D);
            float bestS = float.MaxValue, bestZ = float.MaxValue;
            var dir = direction.normalized;
            foreach (var c in Object.FindObjectsOfType<Collider2D>())
            {
                if (!c.Live) continue;
                var t = c.transform;
                float z = t.position.z;
                Vector2 lo = t.InverseTransformPoint(new Vector3(origin.x, origin.y, z));
                float s;
                if (dir == Vector2.zero)
                {
                    if (!c.ContainsLocal(lo)) continue;
                    s = 0f;
                }
                else
                {
                    Vector2 ld = (Vector2)t.InverseTransformPoint(new Vector3(origin.x + dir.x, origin.y + dir.y, z)) - lo;
                    if (!c.LocalRaycast(lo, ld, out s) || s > distance) continue;
                }
                if (s < bestS || (s == bestS && z < bestZ))
                {
                    bestS = s;
                    bestZ = z;
                    best = new RaycastHit2D { colliderField = c };
                }
            }
            return best;
        }

        static HashSet<(Collider2D, Collider2D)> touching = new HashSet<(Collider2D, Collider2D)>();

        // Unity's OnTriggerEnter2D/OnTriggerStay2D/OnTriggerExit2D, each frame: a trigger and another 2D collider
        // of another GameObject whose world bounds overlap (z aside); each of the two is told of the other.
        internal static void SendTriggers()
        {
            var live = new List<Collider2D>();
            foreach (var c in Object.FindObjectsOfType<Collider2D>())
                if (c && c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy) live.Add(c);
            var now = new HashSet<(Collider2D, Collider2D)>();
            foreach (var t in live)
            {
                if (!t.isTrigger) continue;
                Bounds a = t.bounds;
                foreach (var c in live)
                {
                    Bounds b = c.bounds;
                    if (c.gameObject == t.gameObject || a.min.x > b.max.x || b.min.x > a.max.x || a.min.y > b.max.y || b.min.y > a.max.y) continue;
                    now.Add((t, c));
                    now.Add((c, t));
                }
            }
            var before = touching;
            touching = now;
            foreach (var p in now) Send(p.Item1, before.Contains(p) ? "OnTriggerStay2D" : "OnTriggerEnter2D", p.Item2);
            foreach (var p in before) if (!now.Contains(p) && p.Item1 && p.Item2) Send(p.Item1, "OnTriggerExit2D", p.Item2);
        }

        internal static void ResetTriggers() => touching.Clear();

        static void Send(Collider2D to, string message, Collider2D other)
        {
            foreach (var mb in to.gameObject.GetComponents<MonoBehaviour>()) if (mb.Runnable) mb.Call(message, other);
        }
    }
}
