/*
 * Runs a bicycle shared over the network. A player asks to ride through an RPC, the current owner
 * grants the rider slot, and the rider's client then claims ownership. The owner simulates wheels,
 * stamina, parking and leaning in FixedUpdate and writes the results to the ZDO about every 0.1 s.
 * Other clients keep the body kinematic and animate wheels, pedals and lean in Update from those
 * published values, extrapolating between updates. The rider is dropped if no lease or input
 * arrives for 5 s or the rider player is gone.
 */
using UnityEngine;

namespace PedalBike
{
    public sealed class BikeController : MonoBehaviour
    {
        /// <summary>
        /// ZDO key holding the rider's player ID; 0 means empty, which is what Occupied tests.
        /// </summary>
        private const string RiderKey = "pb_rider_v1";
        [SerializeField] private WheelCollider front;
        [SerializeField] private WheelCollider rear;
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
        private Collider frontGuard;
        private Collider rearGuard;
        /// <summary>
        /// Replaced in Awake by the body's own sleepThreshold and passed to BikePhysics.Role.
        /// </summary>
        private float idleSleepThreshold = 0.005f;
        /// <summary>
        /// -1 while not pedaling; otherwise the time pedaling started, which starts the movement
        /// trace in FixedUpdate.
        /// </summary>
        private float pedalSince = -1f;
        private float traceAt;
        private bool movementLogged;
        private float visualBank;
        private Vector3 tracePosition;
        /// <summary>
        /// Up axis used to split velocity into forward speed and vertical speed; terrain up while
        /// grounded, world up otherwise.
        /// </summary>
        private Vector3 motionUp = Vector3.up;
        /// <summary>
        /// x is drive (-1, 0 or 1), y is steer, and z above 0.5 means sprint, as packed by
        /// BikeSeat.
        /// </summary>
        private Vector3 input;
        private long inputActor;
        private float inputAt;
        private float leaseAt;
        private float publishAt;
        private float sweepAt;
        /// <summary>
        /// While pending and before this time, Request ignores new clicks; a reply arriving after
        /// it is discarded.
        /// </summary>
        private float pendingUntil;
        private float steer;
        private float phase;
        private float wheelPhase;
        private bool pending;
        private bool wasOwner;
        private bool parked;
        private bool tired;
        private float lastPhase;
        private float lastWheelPhase;
        /// <summary>
        /// Time the published pedal phase last changed; Update extrapolates from it.
        /// </summary>
        private float receivedAt;
        private float receivedWheelAt;
        /// <summary>
        /// Wires the same references that serialized fields would otherwise supply.
        /// </summary>
        internal void Configure(WheelCollider f,WheelCollider r,Transform fv,Transform rv,Transform turn,Transform pedals,Transform left,Transform right,BikeSeat saddle,Transform model)
        {
            front=f;rear=r;frontVisual=fv;rearVisual=rv;steering=turn;crank=pedals;
            leftPedal=left;rightPedal=right;seat=saddle;frame=model;
        }
        private void Awake()
        {
            view=GetComponent<ZNetView>();body=GetComponent<Rigidbody>();
            cargo=GetComponent<Container>();
            if(body)idleSleepThreshold=body.sleepThreshold;
            // Guard colliders are found by child name and may be absent; ContactGuards tolerates
            // null.
            Transform a=transform.Find("Front tyre contact guard");
            Transform c=transform.Find("Rear tyre contact guard");
            frontGuard=a?a.GetComponent<Collider>():null;rearGuard=c?c.GetComponent<Collider>():null;
            // With no valid view no RPCs are registered, so this instance never answers mount,
            // lease or input calls.
            if(!Valid)return;
            view.Register<long>("pb_mount",RPC_Mount);
            view.Register<long,bool>("pb_reply",RPC_Reply);
            view.Register<long>("pb_release",RPC_Release);
            view.Register<long>("pb_lease",RPC_Lease);
            view.Register<long,int,Vector3>("pb_input",RPC_Input);
        }
        /// <summary>
        /// Reports false with kinematic left true when the view or body is missing; otherwise the
        /// role comes from BikePhysics.Role.
        /// </summary>
        internal bool PreparePhysicsRole(out bool kinematic)
        {
            kinematic=true;
            if(!Valid||!body)return false;
            kinematic=BikePhysics.Role(body,view.IsOwner(),Occupied,idleSleepThreshold);
            return true;
        }
        internal Transform RiderFrame=>frame?frame:transform;
        /// <summary>
        /// FixedUpdate enables the guards only while nobody rides.
        /// </summary>
        private void ContactGuards(bool enabled)
        {
            if(frontGuard)frontGuard.enabled=enabled;
            if(rearGuard)rearGuard.enabled=enabled;
        }
        internal bool Valid=>view&&view.IsValid();
        internal long Rider=>Valid?view.GetZDO().GetLong(RiderKey):0;
        internal bool Occupied=>Rider!=0;
        internal float Speed=>Valid?view.GetZDO().GetFloat("pb_speed",0f):0f;
        internal bool Exhausted=>Valid&&view.GetZDO().GetBool("pb_tired",false);
        internal bool Sprinting=>Valid&&view.GetZDO().GetBool("pb_sprint",false);
        internal bool Pedaling=>Valid&&view.GetZDO().GetInt("pb_effort",0)!=0;
        internal bool Parked=>Valid&&view.GetZDO().GetBool("pb_parked",false);
        internal float SteeringAngle=>Valid?view.GetZDO().GetFloat("pb_steer",0f):0f;
        internal float Hull
        {
            // Health fraction scaled to 0–100; 0 when there is no WearNTear.
            get{WearNTear w=GetComponent<WearNTear>();return w?w.GetHealthPercentage()*100f:0f;}
        }
        /// <summary>
        /// Resolves a player only if it belongs to the calling peer and is alive and not
        /// teleporting, so one peer cannot act for another's player.
        /// </summary>
        private Player Actor(long peer,long actor)
        {
            Player p=Player.GetPlayer(actor);
            return p&&p.GetOwner()==peer&&!p.IsDead()&&!p.IsTeleporting()?p:null;
        }
        private bool RiderActor(long peer,long actor,out Player p)
        {
            p=Actor(peer,actor);
            return p&&BikeRules.RiderAllowed(actor,Rider,peer,p.GetOwner(),Vector3.Distance(p.transform.position,transform.position),true);
        }
        internal void Request(Player p)
        {
            // Refused while attached, encumbered, outside ward access, or within 5 s of an
            // unanswered request.
            if(!Valid||!p||p.IsAttached()||p.IsEncumbered()||!PrivateArea.CheckAccess(transform.position,0f,true,false)||(pending&&Time.time<pendingUntil))return;
            pending=true;pendingUntil=Time.time+5f;view.InvokeRPC("pb_mount",p.GetPlayerID());
        }
        /// <summary>
        /// Only the owner decides. Distance is measured to the seat anchor, and the cargo container
        /// must not be open.
        /// </summary>
        private void RPC_Mount(long sender,long actor)
        {
            if(!Valid||!view.IsOwner())return;
            Player p=Actor(sender,actor);
            bool allowed=p
                &&(!cargo||!cargo.IsInUse())
                &&BikeRules.MountAllowed(actor,Rider,sender,p.GetOwner(),Vector3.Distance(p.transform.position,seat.Anchor.position),true)
                &&WardAccess.Allowed(transform.position,actor);
            // Takes the slot and starts the lease; the reply goes only to the sender.
            if(allowed){view.GetZDO().Set(RiderKey,actor);leaseAt=Time.time;}
            view.InvokeRPC(sender,"pb_reply",actor,allowed);
        }
        private void RPC_Reply(long sender,long actor,bool allowed)
        {
            Player p=Player.m_localPlayer;
            // Accepted only from the ZDO's current owner, for the local player, while the request
            // is still pending and unexpired.
            if(!Valid||sender!=view.GetZDO().GetOwner()||!p||p.GetPlayerID()!=actor||!pending||Time.time>pendingUntil)return;
            pending=false;
            if(!allowed){p.Message(MessageHud.MessageType.Center,"$pb_busy");return;}
            // Already sitting elsewhere, so the slot just granted is handed back.
            if(p.IsAttached()){view.InvokeRPC("pb_release",actor);return;}
            // The rider's client becomes owner and runs the physics; the rider key is rewritten
            // here as the new owner.
            view.ClaimOwnership();
            view.GetZDO().Set(RiderKey,actor);
            leaseAt=Time.time;
            if(!PrepareForMount()){view.InvokeRPC("pb_release",actor);return;}
            seat.Begin(p);
        }
        /// <summary>
        /// Resets physics and input state before seating. inputSequence -1 lets the rider's first
        /// packet through.
        /// </summary>
        private bool PrepareForMount()
        {
            if(!Valid||!view.IsOwner()||!body||!front||!rear)return false;
            // Unparks through SetParked, which also lifts the frozen constraints; an owner who
            // mounts its own parked bike never passes the owner-gain branch of FixedUpdate.
            SetParked(false);parkSince=-1f;
            front.enabled=rear.enabled=true;ContactGuards(false);
            Vector3 n;float d;
            bool support=BikeStability.Probe(transform,out n,out d);
            BikeStability.BeforeMount(body,support,n,d);
            motionUp=support?BikeStability.SafeUp(n):Vector3.up;
            visualBank=0f;
            if(frame)frame.localRotation=Quaternion.identity;
            // Copies the body pose to the transform and pushes it into physics so later probes see
            // the current pose.
            transform.SetPositionAndRotation(body.position,body.rotation);
            Physics.SyncTransforms();
            movementLogged=false;
            pedalSince=-1f;
            traceAt=Time.time+1.5f;
            steer=0f;front.steerAngle=0f;
            front.motorTorque=rear.motorTorque=0f;
            front.brakeTorque=rear.brakeTorque=0f;
            input=Vector3.zero;inputAt=0f;inputActor=0;inputSequence=-1;
            view.GetZDO().Set("pb_parked",false);
            // publishAt 0 forces a ZDO publish on the next FixedUpdate.
            view.GetZDO().Set("pb_steer",0f);publishAt=0f;
            return true;
        }
        internal void Release(Player p)
        {
            if(Valid&&p)view.InvokeRPC("pb_release",p.GetPlayerID());
        }
        private void RPC_Release(long sender,long actor)
        {
            // Only the current rider's own player can clear the slot.
            if(!Valid||!view.IsOwner()||!RiderActor(sender,actor,out _))return;
            view.GetZDO().Set(RiderKey,0L);input=Vector3.zero;inputAt=0f;inputSequence=-1;inputActor=0;
        }
        internal void Ping(Player p){if(Valid)view.InvokeRPC("pb_lease",p.GetPlayerID());}
        private void RPC_Lease(long sender,long actor){if(Valid&&view.IsOwner()&&RiderActor(sender,actor,out _))leaseAt=Time.time;}
        internal void Send(Player p,int sequence,Vector3 command){if(Valid)view.InvokeRPC("pb_input",p.GetPlayerID(),sequence,command);}
        /// <summary>
        /// Drops out-of-order packets: for the same actor a sequence at or below the last is
        /// ignored. With last 7, 6 is dropped and 8 accepted. A new actor is accepted at any
        /// sequence. Accepted input also renews the lease.
        /// </summary>
        private void RPC_Input(long sender,long actor,int sequence,Vector3 command)
        {
            if(!Valid||!view.IsOwner()||!RiderActor(sender,actor,out _)||!BikeRules.InputValid(command.x,command.y,command.z))return;
            if(actor==inputActor&&sequence<=inputSequence)return;
            inputActor=actor;inputSequence=sequence;input=command;inputAt=Time.time;leaseAt=Time.time;
        }
        private void SetParked(bool value)
        {
            // No-op when unchanged. Parking zeroes motion and freezes all axes; unparking keeps
            // only the rotation freeze and wakes the body.
            if(!body||value==parked)return;
            parked=value;
            if(value)
            {
                body.linearVelocity=Vector3.zero;body.angularVelocity=Vector3.zero;
                body.constraints=RigidbodyConstraints.FreezeAll;
            }
            else
            {
                body.constraints=RigidbodyConstraints.FreezeRotation;body.WakeUp();parkSince=-1f;
            }
        }
        private float parkSince=-1f;
        private int inputSequence = -1;
        /// <summary>
        /// Owner-side simulation step. Non-owners stop early; the owner derives control, ground and
        /// slope, spends stamina, drives or parks, advances phases, publishes to the ZDO and sweeps
        /// stale riders.
        /// </summary>
        private void FixedUpdate()
        {
            if(!Valid||!body||!front||!rear)return;
            bool owner=view.IsOwner();
            bool kinematicOwnership;PreparePhysicsRole(out kinematicOwnership);
            ContactGuards(!Occupied);
            // Non-owners keep wheels off and the body kinematic; clearing wasOwner makes a later
            // ownership gain rerun the setup below.
            if(!owner)
            {
                if(parked)SetParked(false);
                front.enabled=rear.enabled=false;
                body.useGravity=false;body.isKinematic=true;wasOwner=false;return;
            }
            // First owned tick. Steer and phases resume from the published values so visuals do
            // not jump, and the lease restarts.
            if(!wasOwner)
            {
                wasOwner=true;front.enabled=rear.enabled=true;
                body.useGravity=true;body.isKinematic=false;
                parked=false;parkSince=-1f;
                body.constraints=RigidbodyConstraints.FreezeRotation;
                Vector3 ownerNormal;float ownerGap;
                bool ownerSupport=BikeStability.Probe(transform,out ownerNormal,out ownerGap);
                BikeStability.Recover(body,ownerSupport,ownerNormal,ownerGap);
                motionUp=ownerSupport?BikeStability.SafeUp(ownerNormal):Vector3.up;body.WakeUp();
                steer=view.GetZDO().GetFloat("pb_steer",0f);
                phase=view.GetZDO().GetFloat("pb_phase",0f);wheelPhase=view.GetZDO().GetFloat("pb_wheel_phase",0f);
                inputAt=0f;inputActor=0;inputSequence=-1;leaseAt=Time.time;
            }
            var p=BikePlugin.Instance;if(!p)return;
            float d=Time.fixedDeltaTime;var rider=Player.GetPlayer(Rider);
            bool valid=rider&&!rider.IsDead()&&!rider.IsTeleporting();
            // Stale input counts as uncontrolled, so drive and steer fall to zero.
            bool controlled=valid&&BikeRules.Fresh(Time.time,inputAt);
            float drive=controlled?input.x:0;
            steer=BikeRules.Steer(steer,controlled?input.y:0,d);front.steerAngle=0f;
            bool frontGround=front.GetGroundHit(out WheelHit fh);
            bool rearGround=rear.GetGroundHit(out WheelHit rh);
            bool ground=frontGround||rearGround;
            bool support=BikeStability.Probe(transform,out Vector3 support_normal,out float support_gap);
            if(parked&&support)support=BikeRules.HasParkingSupport(body.position.y,support_gap);
            // Normal preference: probe hit, then the average of both wheel normals, then one
            // wheel's, then world up.
            Vector3 terrain=support?support_normal:frontGround&&rearGround?(fh.normal+rh.normal).normalized:frontGround?fh.normal:rearGround?rh.normal:Vector3.up;
            Vector3 up=BikeStability.SafeUp(terrain);
            // Also counts as grounded when the probe gap lies between -0.45 and 0.35 of the body
            // height.
            ground|=support&&body.position.y-support_gap<=0.35f&&body.position.y-support_gap>=-0.45f;
            if(ground)BikeStability.LimitSpeed(body,up);
            Vector3 forward=BikeStability.Forward(body.rotation);
            float speed=BikeDrive.SignedSpeed(body.linearVelocity,motionUp,forward);
            float vertical=Vector3.Dot(body.linearVelocity,motionUp);
            bool braking=controlled&&BikeRules.Braking(drive,speed);
            bool sprinting=controlled&&drive>0&&input.z>.5f;
            bool pedaling=false;
            float rpm=0f;
            // Tiredness ends once the rider has 5 stamina again.
            if(tired&&rider&&rider.HaveStamina(5f))tired=false;
            front.brakeTorque=rear.brakeTorque=front.motorTorque=rear.motorTorque=0f;
            float slope=Vector3.Angle(up,Vector3.up);
            float target=BikeRules.Target(drive,sprinting,p.CruiseSpeed.Value,Mathf.Max(p.CruiseSpeed.Value,p.SprintSpeed.Value),steer,slope);
            // Pedals only when controlled, not braking, grounded, with drive beyond 0.1 and not
            // tired; an unaffordable tick sets tired.
            if(controlled&&!braking&&ground&&Mathf.Abs(drive)>.1f&&!tired)
            {
                float cost=BikeRules.Effort(d,sprinting,p.PedalCost.Value,Mathf.Max(p.PedalCost.Value,p.SprintCost.Value));
                // Cadence is 65 or 95, signed by drive; phase later advances rpm*6 degrees per
                // second, so 65 gives 390°/s.
                if(rider.HaveStamina(cost)){rider.UseStamina(cost);pedaling=true;rpm=(sprinting?95:65)*Mathf.Sign(drive);}
                else tired=true;
            }
            // A parked bike unparks when a valid rider appears or support is lost.
            if(parked&&(valid||!support))SetParked(false);
            if(!parked)
            {
                Vector3 traction=BikeStability.Apply(body,steer,speed,valid,ground,up,d);
                if(ground)
                    BikeDrive.Apply(body,traction,up,speed,target,pedaling,braking,!valid||!controlled,d,vertical);
            }
            if(pedaling)
            {
                // Movement trace: first check 1.5 s after pedaling starts, then every 2 s.
                // Movement over 0.25 m is logged once per mount; a stall is logged at every check.
                if(pedalSince<0){pedalSince=Time.time;traceAt=Time.time+1.5f;tracePosition=body.position;}
                if(Time.time>=traceAt)
                {
                    float moved=Vector3.Distance(body.position,tracePosition);
                    tracePosition=body.position;traceAt=Time.time+2f;
                    if(moved>0.25f)
                    {
                        if(!movementLogged)
                        {
                            movementLogged=true;
                            BikePlugin.LogRide("Drive moved: distance="+moved.ToString("F2")+
                                "m speed="+(speed*3.6f).ToString("F1")+"km/h owner="+owner+
                                " kinematic="+body.isKinematic+" sleeping="+body.IsSleeping());
                        }
                    }
                    else
                        BikePlugin.LogRide("Drive stalled: moved="+moved.ToString("F3")+
                            "m input="+input+" target="+(target*3.6f).ToString("F1")+
                            "km/h velocity="+body.linearVelocity+" kinematic="+body.isKinematic+
                            " sleeping="+body.IsSleeping()+" constraints="+body.constraints+
                            " ground="+ground+" support="+support+" parked="+parked);
                }
            }
            else pedalSince=-1f;
            motionUp=ground?up:Vector3.up;
            float wantedBank=valid?BikeRules.Lean(speed,steer,ground):0f;
            // Lean changes by at most 100 degrees per second.
            visualBank=Mathf.MoveTowards(visualBank,wantedBank,100f*d);
            // Without a valid rider both wheels brake at 600, and the bike parks after CanPark has
            // held for more than 0.3 s straight.
            if(!valid)
            {
                front.brakeTorque=rear.brakeTorque=600f;
                if(!parked)
                {
                    float uprightness=Vector3.Dot(body.rotation*Vector3.up,BikeStability.SafeUp(up));
                    if(BikeRules.CanPark(ground,support,body.linearVelocity.magnitude,uprightness))
                    {
                        if(parkSince<0f)parkSince=Time.time;
                        if(Time.time-parkSince>0.3f)
                        {
                            // Stood upright before the freeze so it parks level.
                            body.rotation=BikeStability.Upright(body.rotation,up);SetParked(true);
                        }
                    }
                    else parkSince=-1f;
                }
            }
            phase=Mathf.Repeat(phase+rpm*6f*d,360f);
            // Wheel angle advances speed/0.46 radians per second, in degrees: 4.6 m/s gives 10
            // rad/s, about 573°/s.
            wheelPhase=Mathf.Repeat(wheelPhase+speed/0.46f*Mathf.Rad2Deg*d,360f);
            // Publishes at most every 0.1 s; effort is 1, -1 or 0 by pedal direction.
            if(Time.time>=publishAt)
            {
                publishAt=Time.time+0.1f;var z=view.GetZDO();
                z.Set("pb_speed",speed);z.Set("pb_steer",steer);z.Set("pb_phase",phase);
                z.Set("pb_wheel_phase",wheelPhase);z.Set("pb_rpm",rpm);z.Set("pb_effort",pedaling?(drive>0?1:-1):0);
                z.Set("pb_sprint",pedaling&&sprinting);z.Set("pb_tired",tired);z.Set("pb_parked",parked);
                z.Set("pb_bank_v1",visualBank);Vector3 left,right;Quaternion ignored;
                front.GetWorldPose(out left,out ignored);rear.GetWorldPose(out right,out ignored);
                // Wheel heights in bike-local space, used by non-owners to place the wheel meshes.
                z.Set("pb_front_y",transform.InverseTransformPoint(left).y);
                z.Set("pb_rear_y",transform.InverseTransformPoint(right).y);
            }
            // Every 0.5 s: drops the rider after 5 s without lease or input, or when the rider is
            // dead, teleporting or not found.
            if(Time.time>=sweepAt)
            {
                sweepAt=Time.time+.5f;
                if(Occupied&&(Time.time-leaseAt>5f||!rider||rider.IsDead()||rider.IsTeleporting()))
                {view.GetZDO().Set(RiderKey,0L);input=Vector3.zero;inputAt=0f;}
                if(cargo&&cargo.GetInventory()!=null)
                {
                    // Mass is 120 plus a quarter of cargo weight capped at 180, so 120–300; weight
                    // 400 gives 220. Each wheel carries half.
                    body.mass=120f+Mathf.Clamp(cargo.GetInventory().GetTotalWeight()*.25f,0,180);
                    front.sprungMass=rear.sprungMass=body.mass*.5f;
                }
            }
        }
        /// <summary>
        /// Visuals on every client. The owner uses its live values; others extrapolate published
        /// phases for up to 0.3 s after the last change.
        /// </summary>
        private void Update()
        {
            if(!Valid||!frontVisual||!rearVisual)return;
            var z=view.GetZDO();
            float streamed=z.GetFloat("pb_phase",0);
            float flowingWheel=z.GetFloat("pb_wheel_phase",0);
            if(streamed!=lastPhase){lastPhase=streamed;receivedAt=Time.time;}
            if(flowingWheel!=lastWheelPhase){lastWheelPhase=flowingWheel;receivedWheelAt=Time.time;}
            float age=Mathf.Min(.3f,Time.time-receivedAt);
            // For example, streamed 100°, rpm 65 and age 0.2 s give 100 + 78 = 178°.
            float flowing=view.IsOwner()?phase:streamed+z.GetFloat("pb_rpm",0)*6f*age;
            float wheelAge=Mathf.Min(.3f,Time.time-receivedWheelAt);
            float flowingWheelPhase=view.IsOwner()?wheelPhase:flowingWheel+
                Speed/0.46f*Mathf.Rad2Deg*wheelAge;
            if(frame)frame.localRotation=Quaternion.Euler(0,0,view.IsOwner()?visualBank:z.GetFloat("pb_bank_v1",0));
            // An owner with live colliders places the wheels from their poses; otherwise the
            // published heights at fixed offsets 1 and -0.9, defaulting to 0.48.
            if(view.IsOwner()&&front.enabled)
            {
                Vector3 wheelPosition;Quaternion ignored;
                front.GetWorldPose(out wheelPosition,out ignored);
                frontVisual.localPosition=transform.InverseTransformPoint(wheelPosition);
                rear.GetWorldPose(out wheelPosition,out ignored);
                rearVisual.localPosition=transform.InverseTransformPoint(wheelPosition);
            }
            else
            {
                frontVisual.localPosition=new Vector3(0,z.GetFloat("pb_front_y",.48f),1);
                rearVisual.localPosition=new Vector3(0,z.GetFloat("pb_rear_y",.48f),-.9f);
            }
            frontVisual.localRotation=Quaternion.Euler(flowingWheelPhase,SteeringAngle,0);
            rearVisual.localRotation=Quaternion.Euler(flowingWheelPhase,0,0);
            steering.localRotation=Quaternion.Euler(0,SteeringAngle,0);
            // Pedals get the crank angle negated.
            crank.localRotation=Quaternion.Euler(flowing,0,0);leftPedal.localRotation=rightPedal.localRotation=Quaternion.Euler(-flowing,0,0);
        }
        /// <summary>
        /// If the local player sits on this bike's seat, detaches them before the bike goes away.
        /// </summary>
        private void OnDestroy()
        {
            var p=Player.m_localPlayer;
            if(p&&p.GetDoodadController() is BikeSeat&&p.GetAttachPoint()&&p.GetAttachPoint().IsChildOf(transform)){p.StopDoodadControl();p.AttachStop();}
        }
    }
}
