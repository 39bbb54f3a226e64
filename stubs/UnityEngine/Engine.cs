// Stand-in for the Unity engine's input, physics, rendering and UI-root types, doing the plain work src/ relies on.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
public enum KeyCode {
    None, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    UpArrow = 273, DownArrow, RightArrow, LeftArrow,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    Mouse0 = 323, Mouse1
}

/// <summary>Keyboard state set by the host: held keys, and keys pressed this frame.</summary>
public static class Input {
    static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), pendingDown = new HashSet<KeyCode>(), releaseAfterFrame = new HashSet<KeyCode>();
    public static bool GetKey(KeyCode key) => held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    /// <summary>The key goes down at the next frame and stays down until Release.</summary>
    public static void Hold(KeyCode key) { if (held.Add(key)) pendingDown.Add(key); releaseAfterFrame.Remove(key); }
    public static void Release(KeyCode key) { held.Remove(key); pendingDown.Remove(key); }
    /// <summary>The key is down for the next frame only.</summary>
    public static void Press(KeyCode key) { Hold(key); pendingDown.Add(key); releaseAfterFrame.Add(key); }
    internal static void BeginFrame() { down.Clear(); down.UnionWith(pendingDown); pendingDown.Clear(); }
    internal static void EndFrame() { foreach (KeyCode key in releaseAfterFrame) held.Remove(key); releaseAfterFrame.Clear(); }
    internal static void Reset() { held.Clear(); down.Clear(); pendingDown.Clear(); releaseAfterFrame.Clear(); }
}

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

public struct LayerMask {
    /// <summary>
    /// Layer names are fixed by this table and a layer's number is its index here, whereas Unity
    /// takes them from the project's layer settings; a name not listed gives -1, and GetMask leaves
    /// it out of the mask.
    /// </summary>
    static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "PhysGrabObject", "Enemy", "StaticGrabObject", "Triggers" };
    public static int NameToLayer(string name) => Array.IndexOf(names, name);
    public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
}

public struct RaycastHit {
    public Vector3 point, normal;
    public float distance;
    public Collider collider;
    public Transform transform => collider ? collider.transform : null;
}

public static class Physics {
    public static bool queriesHitTriggers = true;
    public const int DefaultRaycastLayers = -5;

    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) {
        Ray ray = new Ray(origin, direction);
        bool hitTriggers = triggers == QueryTriggerInteraction.Collide || (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        List<RaycastHit> hits = new List<RaycastHit>();
        foreach (Collider c in Object.FindObjectsOfType<Collider>()) {
            if (!c.enabled || (layerMask & 1 << c.gameObject.layer) == 0 || (c.isTrigger && !hitTriggers)) continue;
            // Each hit's normal is the reversed ray direction in this stub, whereas Unity reports
            // the surface normal of the collider at the hit point.
            if (c.Intersect(ray, out float distance) && distance <= maxDistance)
                hits.Add(new RaycastHit { collider = c, distance = distance, point = ray.GetPoint(distance), normal = -ray.direction });
        }
        return hits.ToArray();
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction triggers) {
        RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, triggers);
        hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
        return hits.Length > 0;
    }
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => Raycast(origin, direction, out _, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
}

public abstract class Collider : Component {
    public bool enabled = true;
    public bool isTrigger;
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    internal abstract bool Intersect(Ray ray, out float distance);
    public abstract Vector3 ClosestPoint(Vector3 position);
}

public sealed class SphereCollider : Collider {
    public Vector3 center;
    public float radius = 0.5f;
    float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
    internal override bool Intersect(Ray ray, out float distance) {
        Vector3 c = transform.TransformPoint(center), oc = ray.origin - c;
        float r = WorldRadius, b = Vector3.Dot(oc, ray.direction), q = oc.sqrMagnitude - r * r, disc = b * b - q;
        distance = 0;
        // A ray whose origin is inside the sphere counts here as a hit at distance 0 (the box test
        // below does the same through Math.Max), whereas Unity's raycasts do not detect colliders
        // that contain the ray's origin.
        if (q <= 0) return true;
        if (disc < 0 || b > 0) return false;
        distance = -b - (float)Math.Sqrt(disc);
        return true;
    }
    public override Vector3 ClosestPoint(Vector3 position) {
        Vector3 c = transform.TransformPoint(center), d = position - c;
        return d.magnitude <= WorldRadius ? position : c + d.normalized * WorldRadius;
    }
}

public sealed class BoxCollider : Collider {
    public Vector3 center;
    public Vector3 size = Vector3.one;
    /// <summary>The slab test in the box's own space, so rotation and scale are honoured.</summary>
    internal override bool Intersect(Ray ray, out float distance) {
        Vector3 o = transform.InverseTransformPoint(ray.origin) - center;
        Vector3 d = transform.InverseTransformPoint(ray.origin + ray.direction) - center - o;
        float scale = d.magnitude; distance = 0;
        if (scale <= 0) return false;
        float near = float.NegativeInfinity, far = float.PositiveInfinity;
        float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, hs = { size.x / 2, size.y / 2, size.z / 2 };
        for (int i = 0; i < 3; i++) {
            if (Math.Abs(ds[i]) < 1e-9) { if (Math.Abs(os[i]) > hs[i]) return false; continue; }
            float t1 = (-hs[i] - os[i]) / ds[i], t2 = (hs[i] - os[i]) / ds[i];
            near = Math.Max(near, Math.Min(t1, t2)); far = Math.Min(far, Math.Max(t1, t2));
        }
        if (near > far || far < 0) return false;
        distance = Math.Max(0, near);
        return true;
    }
    public override Vector3 ClosestPoint(Vector3 position) {
        Vector3 l = transform.InverseTransformPoint(position) - center;
        Vector3 h = size / 2;
        return transform.TransformPoint(center + new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z)));
    }
}

public sealed class Rigidbody : Component {
    public bool isKinematic, useGravity = true, detectCollisions = true;
    public Vector3 velocity, angularVelocity;
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
}

public class Renderer : Component { public bool enabled = true; }
public sealed class MeshRenderer : Renderer { }

public sealed class Camera : Behaviour {
    /// <summary>The camera's forward ray; the viewport point is taken as the screen centre.</summary>
    public Ray ViewportPointToRay(Vector3 viewport) => new Ray(transform.position, transform.forward);
}

public sealed class Canvas : Behaviour {
    public RenderMode renderMode;
    public int sortingOrder;
}

public class Texture { }
public sealed class Texture2D : Texture {
    public static Texture2D whiteTexture { get; } = new Texture2D();
}
public class Material : Object { }
}
