/*
 * Runs a pedal bike on a networked object, with mounting, rider input and ride state all passing
 * through the object's ZDO and the RPCs registered in Awake. A client asks to mount with pb_mount;
 * the current owner checks the player, cargo use, distance and ward access, records the rider id
 * and answers with pb_reply, after which the requesting client claims ownership, resets the
 * physics state and attaches the player to the seat. While it owns the object, FixedUpdate turns
 * the latest accepted input into steering, travel speed, stamina use and visual lean, hands the
 * motion to the cart rig, publishes state every 0.1 s and clears the rider when heartbeats stop.
 * Update animates frame, wheels and crank on every client, and non-owners extrapolate from the
 * published values.
 */
using UnityEngine;

namespace PedalBike;

/// <summary>Network and player adapter; pedal decisions are in BikeRules.</summary>
public sealed class BikeController : MonoBehaviour
{
    [SerializeField] private WheelCollider front;
    [SerializeField] private WheelCollider rear;
    [SerializeField] private BoxCollider motorShape;
    [SerializeField] private Transform frontVisual;
    [SerializeField] private Transform rearVisual;
    [SerializeField] private Transform steering;
    [SerializeField] private Transform crank;
    [SerializeField] private Transform leftPedal;
    [SerializeField] private Transform rightPedal;
    [SerializeField] private Transform frame;
    [SerializeField] private BikeSeat seat;
    private ZNetView view;
    private Rigidbody body;
    private Container cargo;
    /// <summary>
    /// ZDO key holding the mounted player's id; 0 means no rider, which Occupied relies on.
    /// </summary>
    private const string RiderKey = "pb_rider_v1";
    private BikeCartRig cartRig;
    private Collider frontGuard;
    private Collider rearGuard;
    /// <summary>
    /// Fallback used only when there is no body; Awake replaces it with the body's own sleep
    /// threshold, and it is passed to BikePhysics.Role when no cart rig exists.
    /// </summary>
    private float idleSleepThreshold = 0.005f;
    /// <summary>
    /// Negative means not pedaling; the first pedaling tick stores its start time, and any
    /// non-pedaling tick resets it to -1 for the movement trace.
    /// </summary>
    private float pedalSince = -1f;
    private float traceAt;
    private bool movementLogged;
    private float visualBank;
    private float visualPitch;
    private float travelSpeed;
    private float yawRate;
    private Vector3 tracePosition;
    /// <summary>
    /// Last accepted command: x is pedal (-1, 0 or 1 from the seat), y is steer, and z above 0.5
    /// means sprint.
    /// </summary>
    private Vector3 input;
    private long inputActor;
    private float inputAt;
    private float leaseAt;
    private float publishAt;
    private float sweepAt;
    private float pendingUntil;
    /// <summary>
    /// Starts at -1 so the seat's first sequence number, 1, is accepted.
    /// </summary>
    private int inputSequence = -1;
    private float steer;
    private float phase;
    private float wheelPhase;
    /// <summary>
    /// True while a mount request awaits its reply; replies arriving after pendingUntil are
    /// ignored.
    /// </summary>
    private bool pending;
    /// <summary>
    /// Lets FixedUpdate detect the tick on which ownership arrives, so published state is reloaded
    /// once.
    /// </summary>
    private bool wasOwner;
    private bool parked;
    private bool tired;         // set when stamina runs out; blocks pedaling until recovered
    private float lastPhase;
    private float lastWheelPhase;
    private float receivedAt;
    private float receivedWheelAt;

    internal void Configure(WheelCollider f, WheelCollider r, Transform fv, Transform rv,
        Transform turn, Transform pedals, Transform left, Transform right, BikeSeat saddle,
        Transform model, BoxCollider shape)
    {
        front = f;
        rear = r;
        frontVisual = fv;
        rearVisual = rv;
        steering = turn;
        crank = pedals;
        leftPedal = left;
        rightPedal = right;
        seat = saddle;
        frame = model;
        motorShape = shape;
    }

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        body = GetComponent<Rigidbody>();
        cartRig = GetComponent<BikeCartRig>();
        cargo = GetComponent<Container>();
        if (body) idleSleepThreshold = body.sleepThreshold;
        // The tyre contact guards are optional children; cache them once.
        Transform frontGuardTransform = transform.Find("Front tyre contact guard");
        Transform rearGuardTransform = transform.Find("Rear tyre contact guard");
        frontGuard = frontGuardTransform ? frontGuardTransform.GetComponent<Collider>() : null;
        rearGuard = rearGuardTransform ? rearGuardTransform.GetComponent<Collider>() : null;
        // Without a valid view no RPCs are registered, and every public path returns early on
        // Valid, so the component stays inert.
        if (!Valid) return;
        view.Register<long>("pb_mount", RPC_Mount);
        view.Register<long, bool>("pb_reply", RPC_Reply);
        view.Register<long>("pb_release", RPC_Release);
        view.Register<long>("pb_lease", RPC_Lease);
        view.Register<long, int, Vector3>("pb_input", RPC_Input);
    }

    /// <summary>Sets the physics role from ownership and occupancy; false without a
    /// valid view or body.</summary>
    internal bool PreparePhysicsRole(out bool kinematic)
    {
        kinematic = true;
        if (!Valid || !body) return false;
        ZSyncTransform sync = GetComponent<ZSyncTransform>();
        if (sync) sync.m_syncBodyVelocity = false;
        if (!cartRig) cartRig = GetComponent<BikeCartRig>();
        // The cart rig decides the kinematic role when present; otherwise BikePhysics.Role decides
        // from the body, ownership, occupancy and the cached sleep threshold.
        kinematic = cartRig
            ? cartRig.Role(view.IsOwner(), Occupied)
            : BikePhysics.Role(body, view.IsOwner(), Occupied, idleSleepThreshold);
        return true;
    }

    /// <summary>Frame the rider tilts with; falls back to the root.</summary>
    internal Transform RiderFrame => frame ? frame : transform;

    /// <summary>Toggles the tyre contact guard colliders.</summary>
    private void ContactGuards(bool enabled)
    {
        if (frontGuard) frontGuard.enabled = enabled;
        if (rearGuard) rearGuard.enabled = enabled;
    }

    internal bool Valid => view && view.IsValid();
    /// <summary>
    /// Reads 0 when the view is invalid, so Occupied is then false.
    /// </summary>
    internal long Rider => Valid ? view.GetZDO().GetLong(RiderKey, 0) : 0;
    internal bool Occupied => Rider != 0;
    internal float Speed => Valid ? view.GetZDO().GetFloat("pb_speed", 0f) : 0f;
    internal bool Exhausted => Valid && view.GetZDO().GetBool("pb_tired", false);
    internal bool Sprinting => Valid && view.GetZDO().GetBool("pb_sprint", false);
    internal bool Pedaling => Valid && view.GetZDO().GetInt("pb_effort", 0) != 0;
    internal bool Parked => Valid && view.GetZDO().GetBool("pb_parked", false);
    /// <summary>
    /// The published steer is clamped to ±SteerLimit, so visuals stay within the limit whatever
    /// value the ZDO holds.
    /// </summary>
    internal float SteeringAngle => Valid
        ? Mathf.Clamp(view.GetZDO().GetFloat("pb_steer", 0f), -BikeRules.SteerLimit, BikeRules.SteerLimit) : 0f;
    internal float Hull
    {
        get
        {
            WearNTear wear = GetComponent<WearNTear>();
            // Health fraction scaled to a percentage, for example 0.75 gives 75; without WearNTear
            // the hull reads 0.
            return wear ? wear.GetHealthPercentage() * 100f : 0f;
        }
    }

    /// <summary>
    /// Resolves the player id only if that player is owned by the sending peer and is alive and not
    /// teleporting, so a peer cannot act for another peer's character.
    /// </summary>
    private Player Actor(long peer, long actor)
    {
        Player p = Player.GetPlayer(actor);
        if (!p || p.GetOwner() != peer || p.IsDead() || p.IsTeleporting()) return null;
        return p;
    }

    /// <summary>
    /// Adds BikeRules.RiderAllowed, which compares the actor with the recorded rider and checks its
    /// distance from the bike root.
    /// </summary>
    private bool RiderActor(long peer, long actor, out Player p)
    {
        p = Actor(peer, actor);
        return p && BikeRules.RiderAllowed(actor, Rider, peer, p.GetOwner(),
            Vector3.Distance(p.transform.position, transform.position), true);
    }

    /// <summary>
    /// Local pre-check before asking the owner; a second request within 5 s of an unanswered one is
    /// dropped, and the same 5 s window is the reply timeout.
    /// </summary>
    internal void Request(Player p)
    {
        if (!Valid || !p || p.IsAttached() || p.IsEncumbered() ||
            !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return;
        if (pending && Time.time < pendingUntil) return;
        pending = true;
        pendingUntil = Time.time + 5f;
        view.InvokeRPC("pb_mount", p.GetPlayerID());
    }

    private void RPC_Mount(long sender, long actor)
    {
        // Only the ZDO owner decides who may mount.
        if (!Valid || !view.IsOwner()) return;
        Player p = Actor(sender, actor);
        // Mounting is refused while the cargo container is in use, and the distance check is
        // measured to the seat anchor rather than the bike root.
        bool ok = p && (!cargo || !cargo.IsInUse()) && BikeRules.MountAllowed(actor, Rider, sender,
            p.GetOwner(), Vector3.Distance(p.transform.position, seat.Anchor.position), true)
            && WardAccess.Allowed(transform.position, actor);
        if (ok)
        {
            // The owner records the rider before replying, so the bike is reserved before the
            // client takes ownership.
            view.GetZDO().Set(RiderKey, actor);
            leaseAt = Time.time;
        }
        // The reply goes only to the requesting peer.
        view.InvokeRPC(sender, "pb_reply", actor, ok);
    }

    private void RPC_Reply(long sender, long actor, bool allowed)
    {
        Player local = Player.m_localPlayer;
        // A reply counts only if it comes from the current ZDO owner, names the local player and
        // arrives while this client's request is still pending.
        if (!Valid || sender != view.GetZDO().GetOwner() || !local || local.GetPlayerID() != actor
            || !pending || Time.time > pendingUntil) return;
        pending = false;
        if (!allowed)
        {
            local.Message(MessageHud.MessageType.Center, "$pb_busy");
            return;
        }
        // If the player became attached to something else meanwhile, the reservation is handed
        // back rather than mounting.
        if (local.IsAttached())
        {
            view.InvokeRPC("pb_release", actor);
            return;
        }
        // The rider's client becomes owner so its FixedUpdate runs the simulation, and it writes
        // the rider id again as the new owner.
        view.ClaimOwnership();
        view.GetZDO().Set(RiderKey, actor);
        leaseAt = Time.time;
        if (!PrepareForMount())
        {
            view.InvokeRPC("pb_release", actor);
            return;
        }
        seat.Begin(local);
    }

    /// <summary>
    /// Clears motion, steering and input left by a previous owner; it needs ownership, so it must
    /// run after ClaimOwnership, and returns false without wheel colliders or a cart rig.
    /// </summary>
    private bool PrepareForMount()
    {
        if (!Valid || !view.IsOwner() || !body || !front || !rear) return false;
        parked = false;
        front.enabled = rear.enabled = false;
        ContactGuards(false);
        if (!cartRig) return false;
        cartRig.Recover();
        travelSpeed = yawRate = 0f;
        visualBank = visualPitch = 0f;
        if (frame) frame.localRotation = Quaternion.identity;
        // Snaps the transform to the body pose before SyncTransforms pushes it to the physics
        // scene.
        transform.SetPositionAndRotation(body.position, body.rotation);
        Physics.SyncTransforms();   // align the transform with the body
        movementLogged = false;
        pedalSince = -1f;
        traceAt = Time.time + 1.5f;
        steer = 0f;
        front.steerAngle = 0f;
        front.motorTorque = rear.motorTorque = 0f;
        front.brakeTorque = rear.brakeTorque = 0f;
        input = Vector3.zero;
        inputAt = 0f;
        inputActor = 0L;
        inputSequence = -1;
        view.GetZDO().Set("pb_parked", false);
        view.GetZDO().Set("pb_steer", 0f);
        // Zero makes the next FixedUpdate publish the reset state immediately.
        publishAt = 0f;
        return true;
    }

    internal void Release(Player p)
    {
        if (Valid && p) view.InvokeRPC("pb_release", p.GetPlayerID());
    }

    private void RPC_Release(long sender, long actor)
    {
        // Only the owner acts, and only for the recorded rider; the rider is cleared and the input
        // state reset.
        if (!Valid || !view.IsOwner() || !RiderActor(sender, actor, out _)) return;
        view.GetZDO().Set(RiderKey, 0L);
        input = Vector3.zero;
        inputAt = 0f;
        inputSequence = -1;
        inputActor = 0L;
    }

    internal void Ping(Player p)
    {
        if (Valid) view.InvokeRPC("pb_lease", p.GetPlayerID());
    }

    private void RPC_Lease(long sender, long actor)
    {
        // Heartbeat from the seat every 0.5 s; the sweep in FixedUpdate drops the rider after 5 s
        // without one.
        if (Valid && view.IsOwner() && RiderActor(sender, actor, out _)) leaseAt = Time.time;
    }

    /// <summary>Any accepted rider input renews the same authorization heartbeat.</summary>
    internal void Send(Player p, int sequence, Vector3 command)
    {
        if (Valid) view.InvokeRPC("pb_input", p.GetPlayerID(), sequence, command);
    }

    private void RPC_Input(long sender, long actor, int sequence, Vector3 command)
    {
        // Commands failing BikeRules.InputValid are dropped before they can change any state.
        if (!Valid || !view.IsOwner() || !RiderActor(sender, actor, out _)
            || !BikeRules.InputValid(command.x, command.y, command.z)) return;
        // Older or repeated sequence numbers from the same actor are ignored, so a late packet
        // cannot overwrite newer input; after 7, a delayed 6 is discarded, while a different actor
        // starts a fresh sequence.
        if (actor == inputActor && sequence <= inputSequence) return;
        inputActor = actor;
        inputSequence = sequence;
        input = command;
        inputAt = Time.time;
        leaseAt = Time.time;
    }

    private void SetParked(bool value)
    {
        parked = value;
        // Parking zeroes travel speed so the bike does not resume with stale momentum.
        if (value) travelSpeed = 0f;
    }

    private void FixedUpdate()
    {
        if (!Valid || !body || !front || !rear) return;
        bool owner = view.IsOwner();
        // Every client sets the physics role and colliders each tick, but only the owner goes on
        // to simulate.
        PreparePhysicsRole(out bool roleKinematic);
        // The cart colliders carry the bike; the WheelColliders stay disabled.
        front.enabled = rear.enabled = false;
        // The tyre guards are active only while the bike has no rider.
        ContactGuards(!Occupied);
        if (!owner) { wasOwner = false; return; }
        if (!wasOwner)
        {
            wasOwner = true;
            if (cartRig) cartRig.Recover();
            // A new owner starts unparked and resumes from the published state.
            parked = false;
            travelSpeed = view.GetZDO().GetFloat("pb_speed", 0f);
            yawRate = 0f;
            visualPitch = view.GetZDO().GetFloat("pb_pitch_v2", 0f);
            steer = view.GetZDO().GetFloat("pb_steer", 0f);
            phase = view.GetZDO().GetFloat("pb_phase", 0f);
            wheelPhase = view.GetZDO().GetFloat("pb_wheel_phase", 0f);
            inputAt = 0f;
            inputActor = 0L;
            inputSequence = -1;
            leaseAt = Time.time;
        }
        BikePlugin plugin = BikePlugin.Instance;
        if (!plugin || !cartRig) return;
        float dt = Time.fixedDeltaTime;
        Player rider = Player.GetPlayer(Rider);
        bool hasRider = rider && !rider.IsDead() && !rider.IsTeleporting();
        // Input counts only while BikeRules.Fresh accepts its age; stale input leaves pedal and
        // steering at 0.
        bool fresh = hasRider && BikeRules.Fresh(Time.time, inputAt);
        cartRig.BindRider(hasRider ? rider : null);

        Transform riderBasis = hasRider ? rider.transform : null;
        float pedal = fresh ? input.x : 0f;
        steer = BikeRules.Steer(steer, fresh ? input.y : 0f, dt);
        BikeSurface road = BikeMotor.Sample(transform, body.position,
            BikeStability.Forward(body.rotation), riderBasis);
        bool supported = BikeMotor.Near(body.position, road) || cartRig.WheelGround;
        Vector3 normal = cartRig.WheelGround ? cartRig.GroundNormal : road.Normal;
        Vector3 groundVelocity = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up);
        Vector3 forward = BikeStability.Forward(body.rotation);
        // Ground slope along the heading: a normal tilted back by 10° gives about tan 10° ≈ 0.18,
        // and the 0.1 floor on normal.y keeps near-vertical normals from blowing up the ratio.
        float normalAheadSlope = -Vector3.Dot(normal, forward) / Mathf.Max(0.1f, normal.y);
        // Speed is measured along the slope-aligned heading, so climbing speed is not under-read.
        float forwardSpeed = Vector3.Dot(body.linearVelocity,
            (forward + Vector3.up * normalAheadSlope).normalized);
        // A blocked rig with under 0.5 m/s of horizontal motion drops travel speed to 0.
        if (cartRig.Blocked && groundVelocity.magnitude < 0.5f)
            travelSpeed = 0f;
        bool braking = fresh && BikeRules.Braking(pedal, forwardSpeed);
        bool sprinting = fresh && pedal > 0f && input.z > 0.5f;
        // Sprint speed is raised to at least cruise speed by the Max, so sprinting is never slower
        // than cruising.
        float target = BikeRules.Target(pedal, sprinting, plugin.CruiseSpeed.Value,
            Mathf.Max(plugin.CruiseSpeed.Value, plugin.SprintSpeed.Value), steer,
            Vector3.Angle(normal, Vector3.up));
        bool pedaling = false;
        float rpm = 0f;
        // Release tiredness once 5 stamina is available again.
        if (tired && rider && rider.HaveStamina(5f)) tired = false;
        // Only pedaling movement spends stamina; braking and coasting do not.
        if (fresh && !braking && supported && Mathf.Abs(pedal) > 0.1f && !tired)
        {
            // Sprint cost is likewise at least the pedaling cost; rpm becomes 65 or 95, signed by
            // pedal direction.
            float cost = BikeRules.Effort(dt, sprinting, plugin.PedalCost.Value,
                Mathf.Max(plugin.PedalCost.Value, plugin.SprintCost.Value));
            if (rider.HaveStamina(cost)) { rider.UseStamina(cost); pedaling = true;
                rpm = (sprinting ? 95 : 65) * Mathf.Sign(pedal); }
            else tired = true;
        }
        // Unless actively pedaling, travel speed tracks the measured forward speed, so StepSpeed
        // starts from real motion.
        if (!pedaling || braking) travelSpeed = forwardSpeed;
        // Reversing direction: back-pedaling below 0.25 m/s with positive travel speed cuts it to
        // at most 0, and the next branch mirrors this for forward pedaling.
        if (pedal < -0.1f && forwardSpeed < 0.25f && travelSpeed > 0f)
            travelSpeed = Mathf.Min(0f, forwardSpeed);
        if (pedal > 0.1f && forwardSpeed > -0.25f && travelSpeed < 0f)
            travelSpeed = Mathf.Max(0f, forwardSpeed);
        // StepSpeed is told to brake also when there is no rider or input is stale, so an
        // abandoned bike slows down.
        travelSpeed = BikeRules.StepSpeed(
            travelSpeed, target, pedaling, braking || !hasRider || !fresh, dt);
        // Drive returns the new yaw rate, which is carried into the next tick.
        yawRate = cartRig.Drive(travelSpeed, steer, yawRate, normal, supported, hasRider,
            pedaling, braking, dt);
        // Parking needs no rider, ground support and under 0.1 m/s.
        SetParked(!hasRider && supported && Mathf.Abs(forwardSpeed) < 0.1f);
        // Lean only with a rider; without one the bank returns to upright.
        visualBank = Mathf.MoveTowards(Mathf.Clamp(visualBank, -BikeRules.LeanLimit, BikeRules.LeanLimit),
            hasRider ? BikeRules.Lean(forwardSpeed, steer, supported) : 0f, 30f * dt);
        float targetPitch = BikeRules.TerrainPitch(
            Vector3.Dot(normal, BikeStability.Forward(body.rotation)), normal.y, supported);
        visualPitch = Mathf.MoveTowards(visualPitch, targetPitch, 45f * dt);
        // Movement trace: 1.5 s after pedaling starts, then every 2 s, distance moved is checked;
        // over 0.25 m logs once per mount, and anything less logs a stall every time.
        if (pedaling)
        {
            if (pedalSince < 0f)
            {
                pedalSince = Time.time;
                traceAt = Time.time + 1.5f;
                tracePosition = body.position;
            }
            if (Time.time >= traceAt)
            {
                float moved = Vector3.Distance(body.position, tracePosition);
                tracePosition = body.position;
                traceAt = Time.time + 2f;
                if (moved > 0.25f)
                {
                    if (!movementLogged)
                    {
                        movementLogged = true;
                        BikePlugin.LogRide("Drive moved: distance=" + moved.ToString("F2")
                            + "m speed=" + (forwardSpeed * 3.6f).ToString("F1")
                            + "km/h motor=native-cart-joint");
                    }
                }
                else BikePlugin.LogRide("Drive stalled: moved=" + moved.ToString("F3")
                    + "m input=" + input + " target=" + (target * 3.6f).ToString("F1")
                    + "km/h actual=" + body.position
                    + " contact=" + cartRig.Blocked + " ground=" + supported
                    + " motor=native-cart-joint");
            }
        }
        else pedalSince = -1f;
        // rpm × 6 converts revolutions per minute to degrees per second (360 / 60); 65 rpm gives
        // 390° per second.
        phase = Mathf.Repeat(phase + rpm * 6f * dt, 360f);
        // The wheel radius is 0.46 m: 4.6 m/s gives 10 rad/s ≈ 573 degrees per second.
        wheelPhase = Mathf.Repeat(wheelPhase + forwardSpeed / BikeRules.Radius * Mathf.Rad2Deg * dt,
            360f);
        // State is published at most every 0.1 s, and only by the owner.
        if (Time.time >= publishAt)
        {
            publishAt = Time.time + 0.1f;
            // Published state drives the remote visuals.
            var zdo = view.GetZDO();
            zdo.Set("pb_speed", forwardSpeed);
            zdo.Set("pb_steer", steer);
            zdo.Set("pb_phase", phase);
            zdo.Set("pb_wheel_phase", wheelPhase);
            zdo.Set("pb_rpm", rpm);
            // Effort is +1 for pedaling forward, -1 for back-pedaling and 0 otherwise; Pedaling
            // reads it.
            zdo.Set("pb_effort", pedaling ? (pedal > 0f ? 1 : -1) : 0);
            zdo.Set("pb_sprint", pedaling && sprinting);
            zdo.Set("pb_tired", tired);
            zdo.Set("pb_parked", parked);
            zdo.Set("pb_bank_v1", visualBank);
            zdo.Set("pb_pitch_v2", visualPitch);
        }
        // Every 0.5 s the rider is cleared if no lease or input arrived for 5 s, or if the rider
        // is missing, dead or teleporting.
        if (Time.time >= sweepAt)
        {
            sweepAt = Time.time + 0.5f;
            if (Occupied && (Time.time - leaseAt > 5f || !rider
                || rider.IsDead() || rider.IsTeleporting()))
            {
                view.GetZDO().Set(RiderKey, 0L);
                input = Vector3.zero;
                inputAt = 0f;
            }
        }
    }

    private void Update()
    {
        if (!Valid || !frontVisual || !rearVisual) return;
        // Non-owners extrapolate the published phases between updates.
        var zdo = view.GetZDO();
        float zPhase = zdo.GetFloat("pb_phase", 0f);
        float zWheelPhase = zdo.GetFloat("pb_wheel_phase", 0f);
        // Records when each published phase last changed, to time the extrapolation.
        if (zPhase != lastPhase) { lastPhase = zPhase; receivedAt = Time.time; }
        if (zWheelPhase != lastWheelPhase) { lastWheelPhase = zWheelPhase; receivedWheelAt = Time.time; }
        // Non-owners extrapolate for at most 0.3 s after a change; at 65 rpm and 0.2 s, that adds
        // 78°.
        float animatedPhase = view.IsOwner()
            ? phase
            : zPhase + zdo.GetFloat("pb_rpm", 0f) * 6f
            * Mathf.Min(0.3f, Time.time - receivedAt);
        float animatedWheelPhase = view.IsOwner()
            ? wheelPhase
            : zWheelPhase + Speed / BikeRules.Radius * Mathf.Rad2Deg
            * Mathf.Min(0.3f, Time.time - receivedWheelAt);
        float bank = Mathf.Clamp(view.IsOwner() ? visualBank : zdo.GetFloat("pb_bank_v1", 0f), -BikeRules.LeanLimit, BikeRules.LeanLimit);
        float pitch = Mathf.Clamp(view.IsOwner() ? visualPitch : zdo.GetFloat("pb_pitch_v2", 0f), -BikeRules.PitchLimit, BikeRules.PitchLimit);
        // The frame faces the root's forward direction, then takes pitch and bank as local
        // rotations.
        if (frame) frame.rotation = Quaternion.LookRotation(
            BikeStability.Forward(transform.rotation), Vector3.up) * Quaternion.Euler(pitch, 0f, bank);
        // Wheel positions are reapplied every frame, so only their rotation is animated.
        frontVisual.localPosition = new Vector3(0f, 0.48f, 1f);
        rearVisual.localPosition = new Vector3(0f, 0.48f, -0.9f);
        frontVisual.localRotation = Quaternion.Euler(animatedWheelPhase, SteeringAngle, 0f);
        rearVisual.localRotation = Quaternion.Euler(animatedWheelPhase, 0f, 0f);
        steering.localRotation = Quaternion.Euler(0f, SteeringAngle, 0f);
        crank.localRotation = Quaternion.Euler(animatedPhase, 0f, 0f);
        // Pedals turn by the negative crank angle, cancelling the crank's rotation so they stay
        // level.
        leftPedal.localRotation = rightPedal.localRotation = Quaternion.Euler(-animatedPhase, 0f, 0f);
    }

    private void OnDestroy()
    {
        // If the cart is destroyed while its rider is still attached, remove both
        // sides of the doodad-control relationship.
        Player local = Player.m_localPlayer;
        if (local && local.GetDoodadController() is BikeSeat &&
            local.GetAttachPoint() && local.GetAttachPoint().IsChildOf(transform))
        {
            local.StopDoodadControl();
            local.AttachStop();
        }
    }
}
