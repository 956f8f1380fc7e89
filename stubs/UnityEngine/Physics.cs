// Plain stand-in of the Unity engine's physics, written from the mod's calls; not Unity's code.
// No physics engine: a dynamic body moves by its velocity each step, slowed by its damping and
// turned by its angular velocity; no gravity, collision or joint. Casts and overlaps test
// enabled BoxColliders as oriented boxes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RigidbodyConstraints { None = 0 }

    public enum RigidbodyInterpolation { None, Interpolate }

    public enum CollisionDetectionMode { Discrete, ContinuousDynamic }

    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public enum ConfigurableJointMotion { Locked, Limited, Free }

    public struct LayerMask
    {
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "static_solid", "vehicle", "piece_nonsolid", "viewblock", "smoke", "WaterVolume", "item"
        };

        public int value;

        /// <summary>
        /// The layer names come from the fixed list above in this stub, unlike Unity, which reads
        /// them from the project's layer settings. A name not in the list gives -1, as in Unity.
        /// </summary>
        public static int NameToLayer(string name)
        {
            return name == "" ? -1 : Array.IndexOf(Names, name);
        }

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string name in names) if (NameToLayer(name) >= 0) mask |= 1 << NameToLayer(name);
            return mask;
        }

        public static implicit operator int(LayerMask mask)
        {
            return mask.value;
        }

        public static implicit operator LayerMask(int value)
        {
            return new LayerMask { value = value };
        }
    }

    public sealed class PhysicsMaterial : Object
    {
        public PhysicsMaterial(string name)
        {
            this.name = name;
        }
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 centerOfMass { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float sleepThreshold { get; set; } = 0.005f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        /// <summary>
        /// Does nothing in this stub, which has no sleeping bodies, unlike Unity, which wakes a
        /// sleeping body so the physics step moves it again.
        /// </summary>
        public void WakeUp()
        {
        }

        /// <summary>
        /// Moves the transform at once in this stub, unlike Unity, which moves the body during the
        /// next physics step.
        /// </summary>
        public void MovePosition(Vector3 position)
        {
            this.position = position;
        }

        /// <summary>
        /// The change is added to the velocity at once, and even on a kinematic body, unlike Unity,
        /// which applies it in the next physics step and leaves kinematic bodies alone. For
        /// example, with mass 2 and fixedDeltaTime 0.02, a force of 10 adds 10 * (0.02 / 2) = 0.1
        /// to the velocity.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            float dt = Time.fixedDeltaTime, weight = Mathf.Max(0.0001f, mass);
            linearVelocity += mode == ForceMode.VelocityChange ? force
                : mode == ForceMode.Acceleration ? force * dt
                : mode == ForceMode.Impulse ? force / weight : force * (dt / weight);
        }

        internal void Step(float dt)
        {
            if (isKinematic) return;
            linearVelocity *= Mathf.Max(0f, 1f - linearDamping * dt);
            angularVelocity *= Mathf.Max(0f, 1f - angularDamping * dt);
            position += linearVelocity * dt;
            float turn = angularVelocity.magnitude * dt * Mathf.Rad2Deg;
            if (turn > 0f) rotation = Quaternion.AngleAxis(turn, angularVelocity) * rotation;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public struct JointSpring
    {
        public float spring;
        public float damper;
        public float targetPosition;
    }

    public struct WheelFrictionCurve
    {
        public float extremumSlip;
        public float extremumValue;
        public float asymptoteSlip;
        public float asymptoteValue;
        public float stiffness;
    }

    public sealed class WheelCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float mass { get; set; } = 20f;
        public float suspensionDistance { get; set; } = 0.3f;
        public JointSpring suspensionSpring { get; set; }
        public WheelFrictionCurve forwardFriction { get; set; }
        public WheelFrictionCurve sidewaysFriction { get; set; }
        public float steerAngle { get; set; }
        public float motorTorque { get; set; }
        public float brakeTorque { get; set; }
        internal (float speed, int below, int above) substeps;

        public void ConfigureVehicleSubsteps(float speedThreshold, int stepsBelowThreshold, int stepsAboveThreshold)
        {
            substeps = (speedThreshold, stepsBelowThreshold, stepsAboveThreshold);
        }
    }

    public struct SoftJointLimit
    {
        public float limit;
    }

    public struct SoftJointLimitSpring
    {
        public float spring;
        public float damper;
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
    }

    public sealed class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit linearLimit { get; set; }
        public SoftJointLimitSpring linearLimitSpring { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public struct ContactPoint
    {
        public Vector3 normal { get; internal set; }
    }

    public sealed class Collision
    {
        private readonly ContactPoint[] contacts = new ContactPoint[0];

        /// <summary>
        /// Always 0 in this stub, whose contact array is always empty, unlike Unity, which fills it
        /// with the collision's contact points.
        /// </summary>
        public int contactCount => contacts.Length;

        public ContactPoint GetContact(int index)
        {
            return contacts[index];
        }
    }

    public static class Physics
    {
        private static readonly HashSet<(Collider, Collider)> Ignored = new HashSet<(Collider, Collider)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool queriesHitTriggers { get; set; } = true;

        internal static void Reset()
        {
            Ignored.Clear();
        }

        internal static void Step(float dt)
        {
            foreach (Rigidbody body in Engine.Live<Rigidbody>()) body.Step(dt);
        }

        public static void SyncTransforms()
        {
        }

        /// <summary>
        /// Always false in this stub, unlike Unity, which reads the project's layer collision
        /// matrix and any changes made by IgnoreLayerCollision.
        /// </summary>
        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            return false;
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
        {
            return Ignored.Contains((collider1, collider2)) || Ignored.Contains((collider2, collider1));
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            Ignored.Remove((collider1, collider2));
            Ignored.Remove((collider2, collider1));
            if (ignore) Ignored.Add((collider1, collider2));
        }

        private static IEnumerable<BoxCollider> Boxes(int layerMask, QueryTriggerInteraction triggers)
        {
            bool withTriggers = triggers == QueryTriggerInteraction.Collide || (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (BoxCollider box in Engine.Live<BoxCollider>())
            {
                if (box.enabled && (layerMask & (1 << box.gameObject.layer)) != 0 && (withTriggers || !box.isTrigger)) yield return box;
            }
        }

        // A ray against an oriented box: the slab test in the box's own space. A ray that starts
        // inside a box does not hit it.
        private static bool Cast(BoxCollider box, Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Matrix4x4 toLocal = box.transform.worldToLocalMatrix;
            Vector3 start = toLocal.MultiplyPoint3x4(origin), step = toLocal.MultiplyVector(direction);
            Vector3 low = box.center - box.size * 0.5f, high = box.center + box.size * 0.5f;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = -1;
            float side = 0f;
            for (int i = 0; i < 3; i++)
            {
                float s = i == 0 ? start.x : i == 1 ? start.y : start.z, d = i == 0 ? step.x : i == 1 ? step.y : step.z;
                float min = i == 0 ? low.x : i == 1 ? low.y : low.z, max = i == 0 ? high.x : i == 1 ? high.y : high.z;
                if (Math.Abs(d) < 1e-9f)
                {
                    if (s < min || s > max) return false;
                    continue;
                }
                float t1 = (min - s) / d, t2 = (max - s) / d;
                float sign = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                if (t1 > near) { near = t1; axis = i; side = sign; }
                far = Math.Min(far, t2);
                if (near > far) return false;
            }
            if (axis < 0 || near < 0f || near > maxDistance) return false;
            Vector3 face = new Vector3(axis == 0 ? side : 0f, axis == 1 ? side : 0f, axis == 2 ? side : 0f);
            hit = new RaycastHit
            {
                point = origin + direction * near,
                normal = toLocal.transpose.MultiplyVector(face).normalized,
                distance = near,
                collider = box
            };
            return true;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            Vector3 unit = direction.normalized;
            foreach (BoxCollider box in Boxes(layerMask, queryTriggerInteraction))
            {
                if (count < results.Length && Cast(box, origin, unit, maxDistance, out RaycastHit hit)) results[count++] = hit;
            }
            return count;
        }

        /// <summary>
        /// The radius is ignored in this stub, which casts a thin ray along the centre line. Unity
        /// sweeps a whole sphere, so there it also hits boxes that lie up to the radius away from
        /// that line.
        /// </summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return RaycastNonAlloc(origin, direction, results, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (BoxCollider box in Boxes(layerMask, queryTriggerInteraction))
            {
                Matrix4x4 toWorld = box.transform.localToWorldMatrix;
                Vector3 local = toWorld.inverse.MultiplyPoint3x4(position);
                Vector3 low = box.center - box.size * 0.5f, high = box.center + box.size * 0.5f;
                Vector3 closest = new Vector3(Mathf.Clamp(local.x, low.x, high.x), Mathf.Clamp(local.y, low.y, high.y), Mathf.Clamp(local.z, low.z, high.z));
                if (count < results.Length && Vector3.Distance(toWorld.MultiplyPoint3x4(closest), position) <= radius) results[count++] = box;
            }
            return count;
        }
    }
}
