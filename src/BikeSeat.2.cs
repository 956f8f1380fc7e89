/*
 * Seat the player interacts with to ride the bike. Interact asks the controller for the rider
 * slot, and Begin attaches the player once granted. While seated, Update renews the lease every
 * 0.5 s, samples keys every 0.1 s and sends them with a rising sequence number. It dismounts on E,
 * on death or teleport, or when the controller's rider no longer matches after a 2 s grace.
 */
using UnityEngine;

namespace PedalBike
{
    public sealed class BikeSeat : MonoBehaviour,Hoverable,Interactable,IDoodadController
    {
        [SerializeField] private Transform anchor;
        /// <summary>
        /// grace is the time until which a Rider mismatch is tolerated after Begin; exitArmed stays
        /// false until E has been seen released.
        /// </summary>
        private BikeController vehicle;private bool exitArmed;private float inputAt,leaseAt,grace;
        private int sequence;
        internal Transform Anchor=>anchor;internal BikeController Vehicle=>vehicle;
        internal void Configure(Transform point){anchor=point;}
        private void Awake(){vehicle=GetComponentInParent<BikeController>();}
        internal void Begin(Player p)
        {
            if(!vehicle)vehicle=GetComponentInParent<BikeController>();
            exitArmed=false;grace=Time.time+2f;
            // The offset is set in bike space at (-1, 0.2, -0.28) and converted to anchor space
            // for AttachStart.
            Vector3 local=anchor.InverseTransformPoint(vehicle.transform.TransformPoint(new Vector3(-1.0f,.2f,-.28f)));
            p.AttachStart(anchor,vehicle.gameObject,true,false,true,"attach_chair",local);
            p.StartDoodadControl(this);p.Message(MessageHud.MessageType.Center,"W pedal | S brake/backpedal | A/D steer 45 deg | Shift sprint | E dismount");
        }
        public bool Interact(Humanoid user,bool hold,bool alt){if(!hold&&user is Player p&&vehicle)vehicle.Request(p);return false;}
        public bool UseItem(Humanoid user,ItemDrop.ItemData item){return false;}
        public string GetHoverName()=>Localization.instance.Localize("$pb_rider");
        public string GetHoverText()=>Localization.instance.Localize("$pb_rider\n[<color=yellow><b>$KEY_Use</b></color>] $pb_sit");
        public float GetHoverOffset(){return 0;}
        public bool IsValid()=>this&&vehicle&&vehicle.Valid;
        public Component GetControlledComponent(){return this;}
        public Vector3 GetPosition(){return anchor?anchor.position:transform.position;}
        /// <summary>
        /// Left empty; keys are read directly in Update.
        /// </summary>
        public void ApplyControlls(Vector3 moveDir,Vector3 lookDir,bool run,bool autoRun,bool block){}
        /// <summary>
        /// Frees the rider slot on the controller, then detaches.
        /// </summary>
        public void OnUseStop(Player p){BikeInput.Mark();if(vehicle)vehicle.Release(p);p.AttachStop();}
        private void Update()
        {
            var p=Player.m_localPlayer;if(!p||!vehicle||!vehicle.Valid||p.GetAttachPoint()!=anchor)return;
            BikeInput.Mark();
            if(p.IsDead()||p.IsTeleporting()||(Time.time>grace&&vehicle.Rider!=p.GetPlayerID())){p.StopDoodadControl();p.AttachStop();return;}
            if(Time.time>=leaseAt){leaseAt=Time.time+.5f;vehicle.Ping(p);}
            bool typing=BikeInput.UIBlocked;
            // An E held since mounting cannot dismount; it must be released first.
            if(!Input.GetKey(KeyCode.E))exitArmed=true;
            if(!typing&&exitArmed&&Input.GetKeyDown(KeyCode.E)){p.StopDoodadControl();return;}
            // Input goes out at most every 0.1 s.
            if(Time.time<inputAt)return;
            inputAt=Time.time+.1f;bool sprint=!typing&&(Input.GetKey(KeyCode.LeftShift)||Input.GetKey(KeyCode.RightShift));
            // S takes precedence over W; typing in UI sends neutral input.
            float drive=typing?0:Input.GetKey(KeyCode.S)?-1:Input.GetKey(KeyCode.W)?1:0;
            float steer=typing?0:(Input.GetKey(KeyCode.D)?1f:0f)-(Input.GetKey(KeyCode.A)?1f:0f);
            // Pre-increment makes each packet's sequence greater than the last, as RPC_Input
            // requires.
            vehicle.Send(p,++sequence,new Vector3(drive,steer,sprint?1:0));
        }
    }
}
