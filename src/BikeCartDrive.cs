/*
 * Drives a two-wheeled physics cart body by moving a hidden kinematic pull point that a spring
 * joint drags the body toward. Plan turns speed, steering and the ground normal into the pull
 * point's next position and a smoothed yaw rate. BikeCartRig.Drive calls Plan each step on the
 * network owner, then adds a velocity change along the ground when powered or braking. Role
 * switches the body and wheels between a simulated owner and a kinematic replica. Collision
 * callbacks on the body and wheels record ground contact, blocking hits and a small recoil that
 * the next Plan adds to the pull.
 */
using System;
using UnityEngine;

namespace PedalBike
{
  internal static class BikeCartDrive
  {
    /// <summary>
    /// Pull point in the body's local space, 0.65 m up and 1.1 m forward; EnsurePull anchors the
    /// joint here.
    /// </summary>
    internal static readonly Vector3 Anchor = new Vector3(0f, 0.65f, 1.1f);
    internal const float LeadLimit = 0.35f;

    /// <summary>
    /// Returns the pull point's world target: the anchor swung by this step's yaw, plus speed times
    /// dt along the ground slope, plus recoil, with the whole lead capped at LeadLimit. Example: 10
    /// m/s at dt 0.02 leads 0.2 m, and adding a 0.08 m sideways recoil gives about 0.22 m, under
    /// 0.35.
    /// </summary>
    internal static CartPlan Plan(Vector3 position, Quaternion rotation, Vector3 normal, float speed, float steering, float yawRate, float dt, Vector3 recoil)
    {
      // A long frame moves the pull point at most 0.05 s of travel. The speed cap is 42 km/h.
      dt = Mathf.Clamp(dt, 0f, 0.05f);
      speed = Mathf.Clamp(speed, -BikeRules.SpeedLimitKmh / 3.6f, BikeRules.SpeedLimitKmh / 3.6f);
      var forward = BikeStability.Forward(rotation);
      // Below 0.02 m/s no turn is planned; otherwise the yaw eases from yawRate toward the
      // steering model's rate. Example: 5 m/s with 10° steer asks 26.6°/s, and from 0 at dt 0.02
      // this step gives about 3.9°/s.
      var yaw = Mathf.Abs(speed) > 0.02f ? BikeRules.SmoothYaw(yawRate, BikeRules.YawRate(speed, steering), dt) : 0f;
      var heading = Quaternion.AngleAxis(yaw * dt, Vector3.up) * forward;
      var bodyTurn = Quaternion.FromToRotation(forward, heading);
      var local = rotation * Anchor;
      // The turned anchor minus the unturned one is how far the nose swings this step, which is
      // what yaws the body through the joint.
      var turnedAnchor = bodyTurn * local;
      // Rise per metre of the ground plane along the heading: normal (0, 0.97, -0.24) with heading
      // +z gives 0.247, so the goal runs uphill along the surface; normal.y is floored at 0.1 to
      // keep walls finite.
      var slope = -Vector3.Dot(normal, heading) / Mathf.Max(0.1f, normal.y);
      var groundHeading = heading + Vector3.up * slope;
      var goal = groundHeading.normalized * speed;
      var lead = turnedAnchor - local + goal * dt + recoil;
      if (lead.magnitude > LeadLimit) lead = lead.normalized * LeadLimit;
      return new CartPlan { Position = position + local + lead, YawRate = yaw };
    }
  }

  /// <summary>
  /// Where the pull point goes this step, and the yaw rate it carries.
  /// </summary>
  internal struct CartPlan
  {
    internal Vector3 Position;
    internal float YawRate;
  }

  public sealed class BikeCartRig : MonoBehaviour
  {
    /// <summary>
    /// Exactly two wheel bodies taken over in Retain; anchors and rotations hold each wheel's local
    /// pose at the same index for ResetWheels.
    /// </summary>
    [SerializeField] private Rigidbody[] wheels;
    [SerializeField] private Vector3[] anchors;
    [SerializeField] private Quaternion[] rotations;
    [SerializeField] private float spring;
    [SerializeField] private float damper;
    [SerializeField] private PhysicsMaterial chassisMaterial;
    private Rigidbody body;
    private Rigidbody driver;
    private ConfigurableJoint pull;
    private ZNetView view;
    private Player boundRider;
    private bool previousOwner;
    private float contactAt = -10f;
    private float wheelContactAt = -10f;
    private Vector3 wheelNormal = Vector3.up;
    private Vector3 recoil;
    private readonly System.Collections.Generic.List<Pair> riderPairs = new System.Collections.Generic.List<Pair>();
    private struct Pair { internal Collider Bike; internal Collider Rider; internal bool Ignored; }
    /// <summary>
    /// True while a ground contact arrived within the last 0.15 s, so one step without contact does
    /// not drop support.
    /// </summary>
    internal bool WheelGround => Time.time - wheelContactAt < 0.15f;
    internal Vector3 GroundNormal => wheelNormal;

    /// <summary>
    /// Records only on the owner; contacts with normal y below 0.3, tilted more than about 72.5°
    /// from vertical, are skipped, and of several valid ones the last normal is kept.
    /// </summary>
    internal void GroundContact(Collision contact)
    {
      if (view == null || !view.IsValid() || !view.IsOwner()) return;
      for (var i = 0; i < contact.contactCount; i++)
      {
        var normal = contact.GetContact(i).normal;
        if (normal.y < 0.3f) continue;
        wheelContactAt = Time.time;
        wheelNormal = normal.normalized;
      }
    }
    internal bool Blocked => Time.time - contactAt < 0.25f;

    /// <summary>
    /// Places each of the cart's two wheels at a fixed axle point 0.3 m to either side and
    /// re-points its axle joint at the root's body at that same point. It hides the wheel's
    /// renderers and adds a BikeCartWheel. Throws unless there are exactly two wheels, each with a
    /// ConfigurableJoint.
    /// </summary>
    internal static BikeCartRig Retain(GameObject root, Vagon cart)
    {
      if (cart == null || cart.m_wheels == null || cart.m_wheels.Length != 2) throw new InvalidOperationException("Native Cart requires two wheel assemblies.");
      var rig = root.AddComponent<BikeCartRig>();
      rig.wheels = cart.m_wheels;
      rig.spring = cart.m_spring;
      rig.damper = cart.m_springDamping;
      rig.chassisMaterial = cart.m_slipperyCollider != null ? cart.m_slipperyCollider.sharedMaterial : null;
      rig.anchors = new Vector3[2];
      rig.rotations = new Quaternion[2];
      for (var i = 0; i < 2; i++)
      {
        var wheel = rig.wheels[i];
        if (wheel == null) throw new InvalidOperationException("Native Cart wheel missing.");
        var pos = new Vector3(i == 0 ? 0.3f : -0.3f, 0.518f, -0.5f);
        wheel.transform.localPosition = pos;
        rig.anchors[i] = pos;
        rig.rotations[i] = wheel.transform.localRotation;
        var joint = wheel.GetComponent<ConfigurableJoint>();
        if (joint == null) throw new InvalidOperationException("Native Cart axle joint missing.");
        // With auto-configuration off, connectedAnchor stays the fixed axle point instead of being
        // recomputed from the current pose.
        joint.autoConfigureConnectedAnchor = false;
        joint.connectedBody = root.GetComponent<Rigidbody>();
        joint.connectedAnchor = pos;
        foreach (var renderer in wheel.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        wheel.gameObject.AddComponent<BikeCartWheel>().Configure(rig);
      }
      return rig;
    }

    internal void ApplyMaterial(GameObject model)
    {
      if (chassisMaterial == null) return;
      foreach (var collider in model.GetComponentsInChildren<Collider>(true)) collider.sharedMaterial = chassisMaterial;
    }

    internal bool Keeps(Transform child)
    {
      foreach (var wheel in wheels) if (wheel != null && child == wheel.transform) return true;
      return false;
    }

    private void Awake()
    {
      body = GetComponent<Rigidbody>();
      view = GetComponent<ZNetView>();
    }

    /// <summary>
    /// Snaps each wheel to its recorded local pose against the current body transform; velocities
    /// are cleared only on non-kinematic wheels.
    /// </summary>
    private void ResetWheels()
    {
      for (var i = 0; i < wheels.Length; i++)
      {
        var wheel = wheels[i];
        if (wheel == null) continue;
        wheel.position = transform.TransformPoint(anchors[i]);
        wheel.rotation = transform.rotation * rotations[i];
        if (!wheel.isKinematic)
        {
          wheel.linearVelocity = Vector3.zero;
          wheel.angularVelocity = Vector3.zero;
        }
      }
    }

    internal bool Role(bool owner, bool occupied)
    {
      if (body == null) body = GetComponent<Rigidbody>();
      BikePhysics.Role(body, owner, occupied, 0.005f);
      foreach (var wheel in wheels)
      {
        if (wheel == null) continue;
        // A replica's wheel is deactivated before it turns kinematic, and an owner's wheel is
        // reactivated only after it is made dynamic with gravity.
        if (!owner) wheel.gameObject.SetActive(false);
        wheel.isKinematic = !owner;
        wheel.useGravity = owner;
        if (owner) wheel.gameObject.SetActive(true);
      }
      // When ownership returns (rider left, party changed), wheels that spent
      // the handoff geometrically uncoupled must re-couple, not inherit stale
      // offsets whose spring snaps the replica out of its mooring.
      if (owner && !previousOwner) ResetWheels();
      if (!owner)
      {
        ReleasePull();
        ResetWheels();
      }
      // An owner change rebuilds topology before this frame's wheel contacts
      // arrive. Force the governor off; re-contact restores support, and a
      // rising owner's stale contact must never persist as parking support.
      if (previousOwner != owner) wheelContactAt = -10f;
      previousOwner = owner;
      return !owner;
    }

    /// <summary>
    /// Rights the bike in place: it takes ownership, drops the pull and keeps only the level
    /// heading. When the sampled ground lies within 1.5 m, it moves the bike to 0.04 m above it,
    /// then stops it and re-seats the wheels.
    /// </summary>
    internal void Recover()
    {
      Role(true, false);
      ReleasePull();
      var forward = BikeStability.Forward(body.rotation);
      var support = BikeMotor.Sample(transform, body.position, forward, null);
      body.rotation = Quaternion.LookRotation(forward, Vector3.up);
      if (support.Found && Mathf.Abs(body.position.y - support.Height) < 1.5f)
      {
        var position = body.position;
        position.y = support.Height + 0.04f;
        body.position = position;
      }
      body.linearVelocity = Vector3.zero;
      body.angularVelocity = Vector3.zero;
      transform.SetPositionAndRotation(body.position, body.rotation);
      ResetWheels();
      // Pushes the new transforms into the physics scene at once, so queries before the next step
      // see the righted pose.
      Physics.SyncTransforms();
    }

    /// <summary>
    /// Builds the pull point on demand. The joint joins Anchor on the bike to the driver's origin,
    /// so moving the driver drags that point. Two linear axes are held within 0.001 m by the cart's
    /// spring and damper, the third is locked, and rotation is free.
    /// </summary>
    private void EnsurePull()
    {
      if (driver != null && pull != null) return;
      ReleasePull();
      var point = new GameObject("PedalBike native-cart pull point");
      point.hideFlags = HideFlags.HideAndDontSave;
      driver = point.AddComponent<Rigidbody>();
      driver.isKinematic = true;
      driver.useGravity = false;
      driver.position = body.position + body.rotation * BikeCartDrive.Anchor;
      pull = gameObject.AddComponent<ConfigurableJoint>();
      pull.autoConfigureConnectedAnchor = false;
      pull.anchor = BikeCartDrive.Anchor;
      pull.connectedAnchor = Vector3.zero;
      pull.connectedBody = driver;
      pull.xMotion = pull.yMotion = ConfigurableJointMotion.Limited;
      pull.zMotion = ConfigurableJointMotion.Locked;
      pull.angularXMotion = pull.angularYMotion = pull.angularZMotion = ConfigurableJointMotion.Free;
      pull.linearLimit = new SoftJointLimit { limit = 0.001f };
      pull.linearLimitSpring = new SoftJointLimitSpring { spring = spring, damper = damper };
      pull.breakForce = pull.breakTorque = float.PositiveInfinity;
      pull.enableCollision = false;
    }

    internal void BindRider(Player player)
    {
      if (player == boundRider) return;
      RestoreRider();
      boundRider = player;
      if (player == null) return;
      var bike = GetComponentsInChildren<Collider>(true);
      var rider = player.GetComponentsInChildren<Collider>(true);
      foreach (var left in bike)
      foreach (var right in rider)
      {
        // Disabled colliders, triggers and pairs already ignored are skipped, so RestoreRider only
        // undoes ignores made here.
        if (!left.enabled || !right.enabled || left.isTrigger || right.isTrigger || Physics.GetIgnoreCollision(left, right))
          continue;
        riderPairs.Add(new Pair{Bike = left, Rider = right, Ignored = false});
        Physics.IgnoreCollision(left, right, true);
      }
    }

    private void RestoreRider()
    {
      foreach (var pair in riderPairs)
        if (pair.Bike != null && pair.Rider != null)
          Physics.IgnoreCollision(pair.Bike, pair.Rider, pair.Ignored);
      riderPairs.Clear();
      boundRider = null;
    }

    /// <summary>
    /// Runs one step on the owner and returns the yaw rate used: 0 when not owner, off the ground,
    /// or not ridden and idle. While moving it steers the pull point by Plan, and when powered or
    /// braking it pushes speed toward the target along the ground.
    /// </summary>
    internal float Drive(float speed, float steer, float yawRate, Vector3 normal, bool ground, bool riding, bool powered, bool braking, float dt)
    {
      if (view == null) view = GetComponent<ZNetView>();
      if (view == null || !view.IsValid() || !view.IsOwner()) return 0f;
      if (!ground)
      {
        ReleasePull();
        return 0f;
      }
      EnsurePull();
      var maxSpeed = BikeRules.SpeedLimitKmh / 3.6f;
      // Caps the body at 11.67 m/s and its yaw spin at 48°/s, about 0.84 rad/s.
      if (body.linearVelocity.sqrMagnitude > maxSpeed * maxSpeed)
        body.linearVelocity = Vector3.ClampMagnitude(body.linearVelocity, maxSpeed);
      var cap = BikeRules.YawRateLimit * Mathf.Deg2Rad;
      var angular = body.angularVelocity;
      angular.y = Mathf.Clamp(angular.y, -cap, cap);
      body.angularVelocity = angular;
      if (riding && (Mathf.Abs(speed) > 0.02f || recoil.sqrMagnitude > 0.00001f))
      {
        var plan = BikeCartDrive.Plan(body.position, body.rotation, normal, speed, steer, yawRate, dt, recoil);
        driver.MovePosition(plan.Position);
        yawRate = plan.YawRate;
        if (powered || braking)
        {
          var direction = BikeStability.Forward(body.rotation);
          var slope = -Vector3.Dot(normal, direction) / Mathf.Max(0.1f, normal.y);
          var plane = (direction + Vector3.up * slope).normalized;
          var actual = Vector3.Dot(body.linearVelocity, plane);
          // Speed expected to be lost this step to linear damping and the gravity along the slope;
          // uphill that gravity term is negative, so the loss grows. Example: actual 4 m/s, target
          // 5 and loss 0.05 at dt 0.02 give 1.05, clamped to 0.6.
          var frictionLoss = (body.linearDamping * actual - Vector3.Dot(Physics.gravity, plane)) * dt;
          var correction = BikeRules.CartCorrection(actual, speed, frictionLoss, dt);
          body.AddForce(plane * correction, ForceMode.VelocityChange);
        }
        body.WakeUp();
        foreach (var wheel in wheels) wheel.WakeUp();
      }
      else
      {
        yawRate = 0f;
      }
      // Recoil decays at 0.8 m/s, so 0.08 m is gone after five steps of 0.02 s.
      recoil = Vector3.MoveTowards(recoil, Vector3.zero, 0.8f * dt);
      return yawRate;
    }

    private void OnCollisionStay(Collision hit)
    {
      GroundContact(hit);
    }

    /// <summary>
    /// Only the level part of the first contact's normal is used; a nearly vertical normal, as from
    /// flat ground, normalizes to zero and is ignored. Any other hit marks Blocked and sets a 0.08
    /// m recoil away from the hit.
    /// </summary>
    private void OnCollisionEnter(Collision hit)
    {
      if (view == null || !view.IsValid() || !view.IsOwner() || hit.contactCount == 0) return;
      var normal = Vector3.ProjectOnPlane(hit.GetContact(0).normal, Vector3.up).normalized;
      if (normal.sqrMagnitude < 0.1f) return;
      contactAt = Time.time;
      recoil = normal * 0.08f;
    }

    /// <summary>
    /// Destroy is deferred, so the references are cleared at once and EnsurePull rebuilds instead
    /// of reusing dying objects.
    /// </summary>
    private void ReleasePull()
    {
      if (pull != null) Destroy(pull);
      if (driver != null) Destroy(driver.gameObject);
      pull = null;
      driver = null;
    }

    /// <summary>
    /// The pull point is a separate object, so it is removed here along with restoring rider
    /// collisions.
    /// </summary>
    private void OnDestroy()
    {
      RestoreRider();
      ReleasePull();
    }
  }

  /// <summary>
  /// Forwards each adopted wheel's ongoing contacts to the rig, so wheel touchdowns count for
  /// WheelGround.
  /// </summary>
  public sealed class BikeCartWheel : MonoBehaviour
  {
    [SerializeField] private BikeCartRig rig;
    internal void Configure(BikeCartRig owner) { rig = owner; }

    private void OnCollisionStay(Collision hit)
    {
      if (rig != null) rig.GroundContact(hit);
    }
  }
}
