/*
 * Turns rider input into bike motion on a Rigidbody and keeps the bike upright on the ground.
 * BikeRules holds pure, side-effect-free rules: input and rider checks, steering, target speed,
 * acceleration, lean and yaw, with limits authored in km/h and converted to m/s. BikeStability
 * raycasts below both wheel positions for a ground normal and height, then turns, rights or
 * speed-limits the body. BikeDrive replaces the body's velocity with the stepped speed along a
 * heading. BikePhysics makes the owner simulate the body and makes other peers hold it kinematic,
 * and the two Harmony prefixes feed that role into ZSyncTransform's owner and client sync.
 */
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace PedalBike
{
    // Valheim measures speed in m/s; the limits are authored in km/h.
    internal static class BikeRules
    {
        /// <summary>
        /// Maximum front-wheel steering angle in degrees. It also normalises handling loss and
        /// clamps the yaw calculation.
        /// </summary>
        internal const float SteerLimit = 45f;
        /// <summary>
        /// Distance in metres between the wheel contacts, used as L in the lean and yaw formulas.
        /// </summary>
        internal const float Wheelbase = 1.9f;
        internal const float Radius = 0.46f;
        internal const float LeanLimit = 45f;
        /// <summary>
        /// Cap in km/h on the configured normal speed.
        /// </summary>
        internal const float CruiseLimitKmh = 37f;
        /// <summary>
        /// Cap in km/h on the configured sprint speed; 42 / 3.6 = 11.666667 m/s, the hard-coded
        /// planar limit used elsewhere in this file.
        /// </summary>
        internal const float SpeedLimitKmh = 42f;

        internal static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        /// <summary>
        /// Drive and steer must lie in [-1, 1], and sprint must be exactly 0 or 1. The Finite
        /// checks reject NaN and infinity before the range tests.
        /// </summary>
        internal static bool InputValid(float drive, float steer, float sprint)
        {
            return Finite(drive) && Finite(steer) && Finite(sprint) && Math.Abs(drive) <= 1f && Math.Abs(steer) <= 1f
                && (sprint == 0f || sprint == 1f);
        }

        /// <summary>
        /// The actor must be nonzero, be the current rider, be owned by the sender, be alive and be
        /// within 8 m.
        /// </summary>
        internal static bool RiderAllowed(long actor, long rider, long sender, long actorOwner, float distance, bool alive)
        {
            return actor != 0L && actor == rider && sender == actorOwner && alive
                && Finite(distance) && distance >= 0f && distance <= 8f;
        }

        /// <summary>
        /// Like RiderAllowed, but the seat must be empty or already held by this actor, and the
        /// range is tighter at 3.5 m.
        /// </summary>
        internal static bool MountAllowed(long actor, long rider, long sender, long actorOwner, float distance, bool alive)
        {
            return actor != 0L && (rider == 0L || rider == actor) && sender == actorOwner && alive
                && Finite(distance) && distance >= 0f && distance <= 3.5f;
        }

        /// <summary>
        /// A zero last time counts as never seen. For example, with now 10.4, last 10.0 is fresh,
        /// while 9.0 or 10.5 is not.
        /// </summary>
        internal static bool Fresh(float now, float last)
        {
            return Finite(now) && Finite(last) && last > 0f && now >= last && now - last < 1f;
        }

        internal static float Clamp(float v, float min, float max) { return Math.Max(min, Math.Min(max, v)); }

        /// <summary>
        /// Moves toward input × 45° at 120°/s, with dt capped at 0.1, so one call turns at most 12°
        /// and never overshoots. For example, value 0, input 1 and dt 0.02 give 2.4.
        /// </summary>
        internal static float Steer(float value, float input, float dt)
        {
            float target = Clamp(input, -1f, 1f) * SteerLimit;
            float step = 120f * Math.Max(0f, Math.Min(0.1f, dt));
            return value < target ? Math.Min(target, value + step) : Math.Max(target, value - step);
        }

        /// <summary>
        /// Reverse input past a 0.1 dead zone counts as a brake only while moving forward faster
        /// than 0.25 m/s.
        /// </summary>
        internal static bool Braking(float input, float speed) { return input < -0.1f && speed > 0.25f; }

        /// <summary>
        /// Takes the larger of the steering fraction and the slope fraction, where 25° of slope
        /// saturates, and scales it to at most 2 km/h. For example, steer 22.5° and slope 5° give
        /// max(0.5, 0.2) × 2 = 1 km/h.
        /// </summary>
        internal static float HandlingLossKmh(float steer, float slopeDegrees)
        {
            return 2f * Math.Max(Math.Abs(Clamp(steer, -SteerLimit, SteerLimit)) / SteerLimit, Clamp(slopeDegrees, 0f, 25f) / 25f);
        }

        /// <summary>
        /// Returns m/s, and the input's size does not scale the result. Any negative input gives a
        /// fixed 3 km/h reverse. For example, a boost with sprint 50 and full steer gives (42 − 2)
        /// / 3.6 ≈ 11.11 m/s.
        /// </summary>
        internal static float Target(float input, bool boost, float normal, float sprint, float steer, float slopeDegrees = 0f)
        {
            if (input == 0f) return 0f;
            if (input < 0f) return -0.8333334f;
            float limit = boost ? Math.Min(SpeedLimitKmh, sprint) : Math.Min(CruiseLimitKmh, normal);
            return Math.Max(0f, limit - HandlingLossKmh(steer, slopeDegrees)) / 3.6f;
        }

        internal static float StepSpeed(float current, float target, bool powered, bool brake, float dt)
        {
            // Bad input leaves the speed unchanged, or returns 0 when the current speed itself is
            // not finite.
            if (!Finite(current) || !Finite(target) || !Finite(dt) || dt <= 0f)
            {
                return Finite(current) ? current : 0f;
            }
            float goal = brake ? 0f : target;
            // Coasting keeps the current speed; this method applies no drag.
            if (!brake && !powered) return current;
            // Braking changes speed at 6 m/s² and powered driving at 4 m/s², with dt capped at
            // 0.05. For example, current 5, target 10 and dt 0.1 give 5.2.
            float step = (brake ? 6f : 4f) * Math.Min(0.05f, dt);
            return current < goal ? Math.Min(goal, current + step) : Math.Max(goal, current - step);
        }

        /// <summary>
        /// Steady-turn balance angle atan(v²·tan(steer) / (L·g)), negated and clamped to ±45°, and
        /// 0 when airborne. For example, v 5 and steer 10° give about −13.3°.
        /// </summary>
        internal static float Lean(float speed, float steering, bool grounded)
        {
            if (!grounded) return 0f;
            return -Clamp((float)(Math.Atan(speed * speed * (float)Math.Tan(steering * Math.PI / 180d) / Wheelbase / 9.81) * 180d / Math.PI),
                -LeanLimit, LeanLimit);
        }

        /// <summary>
        /// The turn rate in degrees per second is v / L · tan(steer), with speed clamped to ±42
        /// km/h and the rate to ±90. For example, v 5, steer 10° and dt 0.02 give about 26.6°/s, so
        /// 0.53°. A negative speed turns the other way.
        /// </summary>
        internal static float YawDelta(float speed, float steer, float dt)
        {
            if (!Finite(speed) || !Finite(steer) || !Finite(dt) || dt <= 0f) return 0f;
            float rate = Clamp((float)(Clamp(speed, -11.666667f, 11.666667f) / Wheelbase
                * Math.Tan(Clamp(steer, -SteerLimit, SteerLimit) * Math.PI / 180d) * 180d / Math.PI), -90f, 90f);
            return rate * Math.Min(0.05f, dt);
        }

        /// <summary>
        /// The root may sit at most 0.2 m above the highest ground hit; a root below the ground
        /// also passes.
        /// </summary>
        internal static bool HasParkingSupport(float rootY, float highestGroundY)
        {
            return Finite(rootY) && Finite(highestGroundY) && rootY - highestGroundY <= 0.2f;
        }

        /// <summary>
        /// An upDot above 0.9998 allows roughly 1.15° of tilt.
        /// </summary>
        internal static bool CanPark(bool contact, bool support, float totalSpeed, float upDot)
        {
            return contact && support && Finite(totalSpeed) && totalSpeed >= 0f && totalSpeed < 0.2f
                && Finite(upDot) && upDot > 0.9998f;
        }

        /// <summary>
        /// Per-second cost scaled by dt, which is capped at 0.05 like the motion steps.
        /// </summary>
        internal static float Effort(float dt, bool sprint, float normalCost, float fastCost)
        {
            if (!Finite(dt) || dt <= 0f) return 0f;
            return Math.Min(0.05f, dt) * (sprint ? fastCost : normalCost);
        }

        /// <summary>
        /// Exact, case-sensitive match against the keyboard and joystick use, auto-run, run and
        /// jump names.
        /// </summary>
        internal static bool Reserved(string name)
        {
            return name == "Use" || name == "JoyUse" || name == "AutoRun" || name == "JoyAutoRun"
                || name == "Run" || name == "JoyRun" || name == "Jump" || name == "JoyJump";
        }
    }

    internal static class BikeStability
    {
        /// <summary>
        /// Physics never rotates the body; rotation comes only from MoveRotation or direct
        /// assignment.
        /// </summary>
        internal const RigidbodyConstraints RidingConstraints = RigidbodyConstraints.FreezeRotation;
        /// <summary>
        /// One shared, non-reentrant buffer; hits beyond 32 per ray are dropped.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];

        /// <summary>
        /// Flattens the heading onto the horizontal. When the bike points nearly straight up or
        /// down (projected length under 0.1), it derives the heading from the right axis instead,
        /// and falls back to world forward as a last resort.
        /// </summary>
        internal static Vector3 Forward(Quaternion rotation)
        {
            Vector3 forward = Vector3.ProjectOnPlane(rotation * Vector3.forward, Vector3.up);
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.Cross(rotation * Vector3.right, Vector3.up);
            return forward.sqrMagnitude < 0.01f ? Vector3.forward : forward.normalized;
        }

        /// <summary>
        /// Accepts a normal only if it is long enough and its unit y exceeds 0.55, which means a
        /// slope under about 56.6°. The negated comparisons also send NaN to world up.
        /// </summary>
        internal static Vector3 SafeUp(Vector3 normal)
        {
            if (!(normal.sqrMagnitude > 0.1f) || !(normal.normalized.y > 0.55f)) return Vector3.up;
            return normal.normalized;
        }

        /// <summary>
        /// Keeps the current heading and tilts the up axis onto the ground normal.
        /// </summary>
        internal static Quaternion Upright(Quaternion rotation, Vector3 normal)
        {
            Vector3 up = SafeUp(normal);
            return Quaternion.LookRotation(Vector3.ProjectOnPlane(Forward(rotation), up).normalized, up);
        }

        /// <summary>
        /// Casts downward from 0.65 m above points 1 m ahead and 0.9 m behind, matching the wheel
        /// offsets, reaching 0.95 m below the root. It skips the bike's own colliders, characters,
        /// item drops and steep faces, and keeps the nearest hit per wheel. The two normals are
        /// summed and then normalised by SafeUp, and height is the higher contact point, which
        /// stays −infinity when nothing is found.
        /// </summary>
        internal static bool Probe(Transform root, out Vector3 normal, out float height)
        {
            Vector3 forward = Forward(root.rotation);
            Vector3 sum = Vector3.zero;
            bool found = false;
            height = float.NegativeInfinity;
            for (int wheel = 0; wheel < 2; wheel++)
            {
                float offset = wheel == 0 ? 1f : -0.9f;
                int count = Physics.RaycastNonAlloc(root.position + forward * offset + Vector3.up * 0.65f, Vector3.down,
                    Hits, 1.6f, -1, QueryTriggerInteraction.Ignore);
                float nearest = float.PositiveInfinity;
                int best = -1;
                for (int i = 0; i < count; i++)
                {
                    Collider hit = Hits[i].collider;
                    if (hit && !hit.transform.IsChildOf(root) && !hit.GetComponentInParent<Character>()
                        && !hit.GetComponentInParent<ItemDrop>() && !(Hits[i].normal.y <= 0.55f) && Hits[i].distance < nearest)
                    {
                        nearest = Hits[i].distance;
                        best = i;
                    }
                }
                if (best >= 0)
                {
                    found = true;
                    sum += Hits[best].normal;
                    height = Mathf.Max(height, Hits[best].point.y);
                }
            }
            normal = found ? SafeUp(sum) : Vector3.up;
            return found;
        }

        internal static void Recover(Rigidbody body, bool support, Vector3 normal, float height)
        {
            // Tipped means more than 60° between the body's up axis and the ground up.
            bool tipped = Vector3.Dot(body.rotation * Vector3.up, SafeUp(normal)) < 0.5f;
            body.constraints = RidingConstraints;
            body.angularVelocity = Vector3.zero;
            // Velocity is cleared only when a toppled bike rests on support, so a bike dropping
            // through the air keeps falling.
            if (support && tipped) body.linearVelocity = Vector3.zero;
            body.rotation = Upright(body.rotation, support ? normal : Vector3.up);
            if (support)
            {
                Vector3 position = body.position;
                // Lifts to 0.12 m above the ground, only upward and by at most 0.6 m. For example,
                // a root at 1.0 over ground at 1.3 rises 0.42 m, and over ground at 2.0 it rises
                // 0.6 m.
                position.y += Mathf.Clamp(height + 0.12f - position.y, 0f, 0.6f);
                body.position = position;
            }
        }

        /// <summary>
        /// The body must be dynamic with gravity on before Recover, then it is woken so the mount
        /// starts simulating.
        /// </summary>
        internal static void BeforeMount(Rigidbody body, bool support, Vector3 normal, float height)
        {
            body.isKinematic = false;
            body.useGravity = true;
            Recover(body, support, normal, height);
            body.WakeUp();
        }

        /// <summary>
        /// Clearing the angular velocity each call leaves MoveRotation as the only source of
        /// turning. Yaw is added only while ridden and grounded. Rotation is limited to 180°/s, or
        /// at most 9° with dt capped at 0.05. The method returns the new heading projected onto the
        /// ground plane.
        /// </summary>
        internal static Vector3 Apply(Rigidbody body, float steer, float speed, bool riding, bool grounded, Vector3 normal, float dt)
        {
            body.constraints = RidingConstraints;
            body.angularVelocity = Vector3.zero;
            Vector3 up = grounded ? SafeUp(normal) : Vector3.up;
            Vector3 forward = Forward(body.rotation);
            forward = Quaternion.AngleAxis(riding && grounded ? BikeRules.YawDelta(speed, steer, dt) : 0f, Vector3.up) * forward;
            Quaternion target = Quaternion.LookRotation(Vector3.ProjectOnPlane(forward, up).normalized, up);
            Quaternion next = Quaternion.RotateTowards(body.rotation, target, 180f * Mathf.Clamp(dt, 0f, 0.05f));
            body.MoveRotation(next);
            return Vector3.ProjectOnPlane(next * Vector3.forward, up).normalized;
        }

        /// <summary>
        /// Caps only the motion along the ground plane at 42 km/h and keeps the component along the
        /// normal, so falling and climbing are unaffected. For example, a planar speed of 15
        /// becomes 11.67.
        /// </summary>
        internal static void LimitSpeed(Rigidbody body, Vector3 normal)
        {
            Vector3 up = SafeUp(normal);
            Vector3 velocity = body.linearVelocity;
            Vector3 planar = Vector3.ProjectOnPlane(velocity, up);
            float limit = 11.666667f;
            if (planar.sqrMagnitude > limit * limit)
            {
                body.linearVelocity = planar.normalized * limit + up * Vector3.Dot(velocity, up);
            }
        }
    }

    internal static class BikeDrive
    {
        /// <summary>
        /// Magnitude of the ground-plane velocity, made negative when moving against the forward
        /// axis. A perpendicular velocity counts as positive.
        /// </summary>
        internal static float SignedSpeed(Vector3 velocity, Vector3 up, Vector3 forward)
        {
            Vector3 planar = Vector3.ProjectOnPlane(velocity, up);
            return planar.magnitude * (Vector3.Dot(planar, forward) < 0f ? -1 : 1);
        }

        /// <summary>
        /// A stop request is treated like a brake. The body's whole velocity is replaced by the
        /// heading times the stepped speed plus the caller's previous normal speed.
        /// </summary>
        internal static void Apply(Rigidbody body, Vector3 direction, Vector3 normal, float current, float target, bool powered,
            bool brake, bool stop, float dt, float previousNormalSpeed)
        {
            Vector3 up = BikeStability.SafeUp(normal);
            Vector3 heading = Vector3.ProjectOnPlane(direction, up).normalized;
            float speed = BikeRules.StepSpeed(current, target, powered, brake || stop, dt);
            // A kinematic or sleeping body would ignore the forces below.
            BikePhysics.WakeDrive(body);
            float limit = 11.666667f;
            speed = Mathf.Clamp(speed, -limit, limit);
            Vector3 velocity = heading * speed + up * previousNormalSpeed;
            // VelocityChange ignores mass, so the body takes exactly the desired velocity before
            // other forces act.
            body.AddForce(velocity - body.linearVelocity, ForceMode.VelocityChange);
            if (powered)
            {
                // While powered, the slope component of gravity is cancelled, so the speed step
                // alone decides motion uphill or downhill.
                body.AddForce(-Vector3.ProjectOnPlane(Physics.gravity, up), ForceMode.Acceleration);
            }
        }
    }

    internal static class BikePhysics
    {
        /// <summary>
        /// The owner simulates the body. Occupied, it gets a sleep threshold of 0 and is woken so
        /// it never sleeps; otherwise it uses the idle threshold. Non-owners hold the body
        /// kinematic without gravity. The method returns the resulting kinematic flag.
        /// </summary>
        internal static bool Role(Rigidbody body, bool owner, bool occupied, float idleSleepThreshold)
        {
            if (owner)
            {
                if (body.isKinematic) body.isKinematic = false;
                body.useGravity = true;
                body.sleepThreshold = occupied ? 0f : idleSleepThreshold;
                if (occupied) body.WakeUp();
            }
            else
            {
                body.useGravity = false;
                if (!body.isKinematic) body.isKinematic = true;
            }
            return body.isKinematic;
        }

        internal static void WakeDrive(Rigidbody body)
        {
            if (body.isKinematic) body.isKinematic = false;
            body.WakeUp();
        }
    }

    /// <summary>
    /// Before owner sync runs, overwrites ZSyncTransform's cached kinematic and gravity flags with
    /// the bike's role, but only when PreparePhysicsRole returns true. The triple-underscore
    /// parameters are Harmony's private-field injection.
    /// </summary>
    [HarmonyPatch(typeof(ZSyncTransform), "OwnerSync")]
    internal static class BikeOwnerSync
    {
        private static void Prefix(ZSyncTransform __instance, ref bool ___m_isKinematicBody, ref bool ___m_useGravity)
        {
            BikeController controller = __instance.GetComponent<BikeController>();
            if (controller && controller.PreparePhysicsRole(out bool kinematic))
            {
                ___m_isKinematicBody = kinematic;
                ___m_useGravity = true;
            }
        }
    }

    /// <summary>
    /// Applies the same override before client sync.
    /// </summary>
    [HarmonyPatch(typeof(ZSyncTransform), "ClientSync")]
    internal static class BikeClientSync
    {
        private static void Prefix(ZSyncTransform __instance, ref bool ___m_isKinematicBody, ref bool ___m_useGravity)
        {
            BikeController controller = __instance.GetComponent<BikeController>();
            if (controller && controller.PreparePhysicsRole(out bool kinematic))
            {
                ___m_isKinematicBody = kinematic;
                ___m_useGravity = true;
            }
        }
    }
}
