// Stand-in for UnityEngine's physics queries: rays, sphere casts, line casts and overlaps against the
// box, sphere and mesh colliders in the scene (a mesh is queried as the box of its bounds), with layer
// masks, triggers and Unity's rule that a cast starting inside a collider does not hit it. Nothing is
// simulated: bodies only move where their transforms are put.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction
{
    UseGlobal = 0,
    Ignore = 1,
    Collide = 2,
}

public enum RigidbodyInterpolation
{
    None = 0,
    Interpolate = 1,
    Extrapolate = 2,
}

public class Rigidbody : Component
{
    public RigidbodyInterpolation interpolation { get; set; }

    public Vector3 position
    {
        get => transform.position;
        // Moves the transform at once, whereas in Unity setting Rigidbody.position moves the
        // transform only after the next physics step.
        set => transform.position = value;
    }
}

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; set; }
}

public struct LayerMask
{
    // The game's layers at the game's numbers.
    private static readonly string[] Names =
    {
        "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
        "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "Default_small", "character_net",
        "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_ghost", "hitbox",
        "character_noenv", "vehicle", "piece_nonsolid", "smoke", "", "", "",
    };

    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (string layerName in layerNames)
        {
            int index = NameToLayer(layerName);
            if (index >= 0) mask |= 1 << index;
        }
        return mask;
    }

    public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);

    public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
}

public class Mesh : Object
{
    public int vertexCount { get; set; }
    public Bounds bounds { get; set; }
}

public abstract class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }

    public Rigidbody? attachedRigidbody => GetComponentInParent<Rigidbody>();

    /// <summary>The collider's shape in the world: a box (centre, rotation, half sizes) or a sphere.</summary>
    internal abstract void Shape(out Vector3 centre, out Quaternion rotation, out Vector3 half, out float radius);

    public Bounds bounds
    {
        get
        {
            Shape(out Vector3 c, out Quaternion r, out Vector3 h, out float radius);
            if (radius > 0f) return new Bounds(c, Vector3.one * (2f * radius));
            Bounds b = new Bounds(c, Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(c + r * new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
            return b;
        }
    }

    /// <summary>The point of the surface nearest to p, and p's signed distance to the surface (negative inside).</summary>
    internal float Distance(Vector3 p, out Vector3 closest, out Vector3 normal)
    {
        Shape(out Vector3 c, out Quaternion r, out Vector3 h, out float radius);
        if (radius > 0f)
        {
            Vector3 away = p - c;
            normal = away.magnitude > 1e-6f ? away / away.magnitude : Vector3.up;
            closest = c + normal * radius;
            return away.magnitude - radius;
        }
        Vector3 q = Quaternion.Inverse(r) * (p - c);
        Vector3 d = new Vector3(Math.Abs(q.x) - h.x, Math.Abs(q.y) - h.y, Math.Abs(q.z) - h.z);
        int axis = d.x >= d.y && d.x >= d.z ? 0 : d.y >= d.z ? 1 : 2;
        Vector3 local;
        float distance;
        if (d.x <= 0f && d.y <= 0f && d.z <= 0f)
        {
            float side = axis == 0 ? Math.Sign(q.x) * h.x : axis == 1 ? Math.Sign(q.y) * h.y : Math.Sign(q.z) * h.z;
            local = axis == 0 ? new Vector3(side, q.y, q.z) : axis == 1 ? new Vector3(q.x, side, q.z) : new Vector3(q.x, q.y, side);
            distance = Math.Max(d.x, Math.Max(d.y, d.z));
        }
        else
        {
            local = new Vector3(Mathf.Clamp(q.x, -h.x, h.x), Mathf.Clamp(q.y, -h.y, h.y), Mathf.Clamp(q.z, -h.z, h.z));
            distance = (q - local).magnitude;
        }
        closest = c + r * local;
        Vector3 face = axis == 0 ? new Vector3(Math.Sign(q.x), 0, 0) : axis == 1 ? new Vector3(0, Math.Sign(q.y), 0) : new Vector3(0, 0, Math.Sign(q.z));
        normal = distance > 1e-4f ? (p - closest) / (p - closest).magnitude : r * face;
        return distance;
    }

    /// <summary>Where a sphere of the given radius moving from o along the unit direction first touches
    /// the surface, found by stepping the distance to it over its rate of fall.</summary>
    internal bool Cast(Vector3 o, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
    {
        hit = default;
        float t = 0f;
        // Inside, or on the surface and leaving it: the cast does not cross it.
        float start = Distance(o, out _, out Vector3 outward);
        if (start < radius || (start - radius < 1e-4f && Vector3.Dot(outward, direction) >= 0f)) return false;
        for (int i = 0; i < 200 && t <= maxDistance; i++)
        {
            Vector3 at = o + direction * t;
            float d = Distance(at, out Vector3 closest, out Vector3 normal);
            if (d - radius < 1e-4f)
            {
                hit = new RaycastHit { point = closest, normal = normal, distance = t, collider = this };
                return true;
            }
            // On a convex shape the distance falls ever slower along the ray, so a step of the distance over
            // its rate of fall never passes the surface; where it does not fall, it never reaches it.
            float closing = -Vector3.Dot(normal, direction);
            if (closing <= 0f) return false;
            t += Math.Max((d - radius) / closing, 1e-4f);
        }
        return false;
    }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    internal override void Shape(out Vector3 centre, out Quaternion rotation, out Vector3 half, out float radius)
    {
        Vector3 scale = transform.lossyScale;
        centre = transform.TransformPoint(center);
        rotation = transform.rotation;
        half = new Vector3(Math.Abs(size.x * scale.x), Math.Abs(size.y * scale.y), Math.Abs(size.z * scale.z)) * 0.5f;
        radius = 0f;
    }
}

public class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;

    internal override void Shape(out Vector3 centre, out Quaternion rotation, out Vector3 half, out float r)
    {
        Vector3 scale = transform.lossyScale;
        centre = transform.TransformPoint(center);
        rotation = transform.rotation;
        half = Vector3.zero;
        r = radius * Math.Max(Math.Abs(scale.x), Math.Max(Math.Abs(scale.y), Math.Abs(scale.z)));
    }
}

public class MeshCollider : Collider
{
    public Mesh? sharedMesh { get; set; }
    public bool convex { get; set; }

    internal override void Shape(out Vector3 centre, out Quaternion rotation, out Vector3 half, out float radius)
    {
        Bounds b = sharedMesh != null ? sharedMesh.bounds : default;
        Vector3 scale = transform.lossyScale;
        centre = transform.TransformPoint(b.center);
        rotation = transform.rotation;
        half = new Vector3(Math.Abs(b.size.x * scale.x), Math.Abs(b.size.y * scale.y), Math.Abs(b.size.z * scale.z)) * 0.5f;
        radius = 0f;
    }
}

public static class Physics
{
    /// <summary>
    /// UseGlobal counts as Collide, so triggers are hit unless Ignore is passed, and there is no
    /// Physics.queriesHitTriggers setting to change that as Unity has.
    /// </summary>
    private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers) =>
        EngineLoop.Live.Where(g => !g.Destroyed && g.activeInHierarchy && (layerMask & (1 << g.layer)) != 0)
            .SelectMany(g => g.Components.OfType<Collider>())
            .Where(c => c.enabled && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

    private static IEnumerable<RaycastHit> Hits(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
    {
        Vector3 unit = direction.normalized;
        if (unit == Vector3.zero) yield break;
        foreach (Collider c in Colliders(layerMask, triggers))
            if (c.Cast(origin, unit, radius, maxDistance, out RaycastHit hit) && hit.distance <= maxDistance)
                yield return hit;
    }

    private static bool Nearest(IEnumerable<RaycastHit> hits, out RaycastHit hitInfo)
    {
        hitInfo = default;
        bool any = false;
        foreach (RaycastHit hit in hits)
            if (!any || hit.distance < hitInfo.distance)
            {
                hitInfo = hit;
                any = true;
            }
        return any;
    }

    /// <summary>
    /// The default mask ~0 takes in the Ignore Raycast layer, while Unity's Raycast, SphereCast,
    /// Linecast and CheckSphere default to every layer but that one.
    /// </summary>
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
        int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Nearest(Hits(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
        int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Nearest(Hits(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = ~0,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = ~0,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Linecast(start, end, out _, layerMask, queryTriggerInteraction);

    public static bool CheckSphere(Vector3 position, float radius, int layerMask = ~0,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Colliders(layerMask, queryTriggerInteraction).Where(c => c.Distance(position, out _, out _) <= radius).ToArray();
}
