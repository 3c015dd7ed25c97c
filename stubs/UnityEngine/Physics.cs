// Stand-in for the Unity engine's physics queries over box colliders: rays, capsules, spheres, layers.
// Written from what the plugin and the game stand-in call; not Unity's own code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct LayerMask
{
    // The stand-in's fixed layer table.
    private static readonly string[] Layers = ["Default", "static_solid", "terrain", "piece", "vehicle", "character"];

    /// <summary>
    /// The layer table in this stub holds only six fixed names, so every other name gives -1 and
    /// every layer number stays below 6, where Unity reads the names set in the project's own layer
    /// settings.
    /// </summary>
    public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);

    public static int GetMask(params string[] layerNames) =>
        layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
}

public struct RaycastHit
{
    public Vector3 point;
    public Vector3 normal;
    public float distance;
    public Collider collider;
}

public sealed class Rigidbody : Component
{
    /// <summary>
    /// In this stub the velocity is only stored: nothing here moves the body, applies gravity or
    /// collides it, unlike Unity's Rigidbody, which the physics simulation drives every step.
    /// </summary>
    public Vector3 linearVelocity { get; set; }
}

public abstract class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public abstract Bounds bounds { get; }
    internal abstract float Distance(Vector3 point);
    internal abstract bool Ray(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit);

    internal float Distance(Vector3 a, Vector3 b)
    {
        // Distance to a box is convex along a segment, so a ternary search finds its least.
        float lo = 0f, hi = 1f;
        for (var i = 0; i < 40; i++)
        {
            float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
            if (Distance(Vector3.Lerp(a, b, m1)) < Distance(Vector3.Lerp(a, b, m2))) hi = m2;
            else lo = m1;
        }
        return Distance(Vector3.Lerp(a, b, (lo + hi) / 2f));
    }
}

public sealed class BoxCollider : Collider
{
    private Vector3 _center, _size = Vector3.one;
    // The world pose, read again whenever any transform has moved since.
    private int _version = -1;
    private Vector3 _mid, _half;
    private Quaternion _rot;
    private Bounds _bounds;

    public Vector3 center { get => _center; set { _center = value; _version = -1; } }
    public Vector3 size { get => _size; set { _size = value; _version = -1; } }

    public override Bounds bounds { get { Pose(); return _bounds; } }

    private void Pose()
    {
        if (_version == Transform.Version) return;
        _version = Transform.Version;
        _mid = transform.TransformPoint(_center);
        _rot = transform.rotation;
        var s = Vector3.Scale(_size, transform.lossyScale) * 0.5f;
        _half = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
        var ext = Vector3.zero;
        foreach (var axis in new[] { Vector3.right * _half.x, Vector3.up * _half.y, Vector3.forward * _half.z })
        {
            var w = _rot * axis;
            ext += new Vector3(Mathf.Abs(w.x), Mathf.Abs(w.y), Mathf.Abs(w.z));
        }
        _bounds = new Bounds(_mid, ext * 2f);
    }

    private Vector3 Local(Vector3 p) => Quaternion.Inverse(_rot) * (p - _mid);

    internal override float Distance(Vector3 point)
    {
        Pose();
        var l = Local(point);
        return new Vector3(Mathf.Max(Mathf.Abs(l.x) - _half.x, 0f), Mathf.Max(Mathf.Abs(l.y) - _half.y, 0f),
            Mathf.Max(Mathf.Abs(l.z) - _half.z, 0f)).magnitude;
    }

    internal override bool Ray(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
    {
        Pose();
        hit = default;
        Vector3 o = Local(origin), d = Quaternion.Inverse(_rot) * direction;
        float near = float.NegativeInfinity, far = float.PositiveInfinity;
        var axis = 0;
        for (var i = 0; i < 3; i++)
        {
            if (Mathf.Abs(d[i]) < 1e-8f)
            {
                if (Mathf.Abs(o[i]) > _half[i] + 1e-4f) return false;
                continue;
            }
            float t1 = (-_half[i] - o[i]) / d[i], t2 = (_half[i] - o[i]) / d[i];
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > near) { near = t1; axis = i; }
            far = Mathf.Min(far, t2);
        }
        // A ray that starts inside a box doesn't hit it, as in the engine.
        if (near > far || near < 0f || near > maxDistance) return false;
        var n = Vector3.zero;
        n[axis] = d[axis] > 0f ? -1f : 1f;
        hit = new RaycastHit { point = origin + direction * near, normal = _rot * n, distance = near, collider = this };
        return true;
    }
}

public static class Physics
{
    private static IEnumerable<Collider> Query(int mask, QueryTriggerInteraction q) =>
        Loop.Colliders.Where(c => c.enabled && (mask & 1 << c.gameObject.layer) != 0
            && !(c.isTrigger && q == QueryTriggerInteraction.Ignore) && c.gameObject.activeInHierarchy);

    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
        int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var hits = new List<RaycastHit>();
        var dir = direction.normalized;
        foreach (var c in Query(layerMask, queryTriggerInteraction))
            if (c.Ray(origin, dir, maxDistance, out var hit)) hits.Add(hit);
        return hits.ToArray();
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
        int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
        return hits.Length > 0;
    }

    /// <summary>
    /// Only box colliders exist in this stub, so both overlap tests measure distance to boxes
    /// alone, where Unity tests every collider shape, including spheres, capsules and meshes.
    /// </summary>
    public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = ~0,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        // Boxes whose world box is out of reach are passed over before the exact test.
        var reach = new Bounds(point0, Vector3.zero);
        reach.Encapsulate(point1);
        reach.Expand(radius * 2f);
        return Query(layerMask, queryTriggerInteraction)
            .Where(c => c.bounds.Intersects(reach) && c.Distance(point0, point1) <= radius).ToArray();
    }

    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Query(layerMask, queryTriggerInteraction).Where(c => c.Distance(position) <= radius).ToArray();

    // Colliders read their pose again after any move, so there is nothing left to push.
    public static void SyncTransforms() { }
}
