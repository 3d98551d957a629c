// Stand-in for Unity's physics queries and camera: axis-aligned box colliders, ray casts and box
// overlaps on real geometry, and a fixed top-down orthographic camera.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
    }

    /// <summary>An axis-aligned box: rotation and scale are only data.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds { get { return new Bounds(transform.position + center, size); } }
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        static IEnumerable<Collider> Solid(QueryTriggerInteraction triggers)
        { return Object.FindObjectsOfType<Collider>().Where(c => c.enabled && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore)); }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        { return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, triggers); }
        /// <summary>Every collider whose box the ray enters within maxDistance, with the entered face's normal.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            direction = direction.normalized; var hits = new List<RaycastHit>();
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
            foreach (var collider in Solid(triggers)) {
                var b = collider.bounds; float[] min = { b.min.x, b.min.y, b.min.z }, max = { b.max.x, b.max.y, b.max.z };
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity; int axis = -1; bool miss = false;
                for (int i = 0; i < 3 && !miss; i++) {
                    if (Math.Abs(d[i]) < 1e-9f) { miss = o[i] < min[i] || o[i] > max[i]; continue; }
                    float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                    if (t1 > t2) { var t = t1; t1 = t2; t2 = t; }
                    if (t1 > enter) { enter = t1; axis = i; }
                    exit = Math.Min(exit, t2);
                }
                if (miss || axis < 0 || enter < 0 || enter > exit || enter > maxDistance) continue;
                var normal = new float[3]; normal[axis] = d[axis] > 0 ? -1 : 1;
                hits.Add(new RaycastHit { collider = collider, distance = enter, point = origin + direction * enter, normal = new Vector3(normal[0], normal[1], normal[2]) });
            }
            return hits.ToArray();
        }
        /// <summary>The colliders whose bounds meet the axis-aligned box; the orientation is only data.</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction triggers)
        { var box = new Bounds(center, halfExtents * 2f); return Solid(triggers).Where(c => c.bounds.Intersects(box)).ToArray(); }
        /// <summary>Bounds follow transforms here, so there is nothing to sync.</summary>
        public static void SyncTransforms() { }
    }

    /// <summary>A top-down orthographic camera: 10 pixels to a world unit, world (0,0,0) at the screen's centre, x to the right, z up the screen, at height 100.</summary>
    public class Camera : Behaviour
    {
        const float PixelsPerUnit = 10f, Height = 100f;
        public static Camera main { get { return allCameras.FirstOrDefault(); } }
        public static Camera[] allCameras { get { return Object.FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray(); } }
        public Ray ScreenPointToRay(Vector3 pixel)
        { return new Ray(new Vector3((pixel.x - Screen.width / 2f) / PixelsPerUnit, Height, (pixel.y - Screen.height / 2f) / PixelsPerUnit), Vector3.down); }
        public Vector3 WorldToScreenPoint(Vector3 world)
        { return new Vector3(world.x * PixelsPerUnit + Screen.width / 2f, world.z * PixelsPerUnit + Screen.height / 2f, Height - world.y); }
    }
}
