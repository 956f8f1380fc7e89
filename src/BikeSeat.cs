/*
 * Lets the local player mount through the bike's mount request and, once seated, polls the
 * keyboard and forwards it to the bike controller. Begin attaches the player to the anchor and
 * starts doodad control; Update then sends a lease ping every 0.5 s and a command every 0.1 s with
 * a rising sequence number. The player is detached if dead, teleporting, or no longer the recorded
 * rider after a 2 s grace period. Pressing E stops doodad control, and OnUseStop asks the bike to
 * release the player and then detaches them.
 */
using UnityEngine;

namespace PedalBike;

/// <summary>Saddle that mounts the rider and sends keyboard input to the bike.</summary>
public sealed class BikeSeat : MonoBehaviour, Hoverable, Interactable, IDoodadController
{
    [SerializeField] private Transform anchor;
    private BikeController vehicle;
    /// <summary>
    /// E must be seen released after mounting before a press dismounts, so the press that mounted
    /// cannot also dismount.
    /// </summary>
    private bool exitArmed;
    private float inputAt;
    private float leaseAt;
    /// <summary>
    /// During the 2 s after Begin, a mismatch between the recorded rider and this player does not
    /// detach them.
    /// </summary>
    private float grace;
    /// <summary>
    /// Pre-incremented before each send, so the first command is 1, above the controller's reset
    /// value of -1.
    /// </summary>
    private int sequence;

    internal Transform Anchor => anchor;
    internal BikeController Vehicle => vehicle;
    internal void Configure(Transform point) { anchor = point; }

    private void Awake()
    {
        vehicle = GetComponentInParent<BikeController>();
    }

    internal void Begin(Player p)
    {
        if (!vehicle) vehicle = GetComponentInParent<BikeController>();
        exitArmed = false;
        grace = Time.time + 2f;
        // Dismount point: 1 m left, 0.2 m up and 0.28 m back in bike space, converted into
        // anchor-local coordinates for AttachStart.
        Vector3 local = anchor.InverseTransformPoint(
            vehicle.transform.TransformPoint(new Vector3(-1f, 0.2f, -0.28f)));
        p.AttachStart(anchor, vehicle.gameObject, true, false, true, "attach_chair", local, null);
        p.StartDoodadControl(this);
        p.Message(MessageHud.MessageType.Center,
            "W pedal | S brake/backpedal | A/D steer 30 deg | Shift sprint | E dismount");
    }
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (!hold && user is Player p && vehicle) vehicle.Request(p);
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverName() { return Localization.instance.Localize("$pb_rider"); }

    public string GetHoverText()
    {
        return Localization.instance.Localize("$pb_rider\n[<color=yellow><b>$KEY_Use</b></color>] $pb_sit");
    }

    public float GetHoverOffset() { return 0f; }

    public bool IsValid() { return this && vehicle && vehicle.Valid; }

    public Component GetControlledComponent() { return this; }

    public Vector3 GetPosition() { return anchor ? anchor.position : transform.position; }
    /// <summary>
    /// Left empty; riding input comes from the key polling in Update instead.
    /// </summary>
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
    }
    public void OnUseStop(Player p)
    {
        BikeInput.Mark();
        if (vehicle) vehicle.Release(p);
        p.AttachStop();
    }

    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (!p || !vehicle || !vehicle.Valid || p.GetAttachPoint() != anchor) return;
        BikeInput.Mark();
        if (p.IsDead() || p.IsTeleporting()
            || (Time.time > grace && vehicle.Rider != p.GetPlayerID()))
        {
            p.StopDoodadControl(); p.AttachStop(); return;
        }
        if (Time.time >= leaseAt)
        {
            leaseAt = Time.time + 0.5f;
            vehicle.Ping(p);
        }
        bool blocked = BikeInput.UIBlocked;
        // Arms the exit only after a frame with E not held.
        if (!Input.GetKey(KeyCode.E)) exitArmed = true;
        if (!blocked && exitArmed && Input.GetKeyDown(KeyCode.E)) { p.StopDoodadControl(); return; }
        // Commands go out at most every 0.1 s, and the lease ping runs on its own 0.5 s timer.
        if (Time.time < inputAt) return;
        inputAt = Time.time + 0.1f;
        // S wins when W and S are both held; steer is D minus A, so holding both gives 0; sprint
        // is sent as 1 or 0 in z.
        float pedal = blocked ? 0f : (Input.GetKey(KeyCode.S) ? -1f
            : (Input.GetKey(KeyCode.W) ? 1f : 0f));
        float steer = blocked ? 0f : (Input.GetKey(KeyCode.D) ? 1f : 0f)
            - (Input.GetKey(KeyCode.A) ? 1f : 0f);
        bool sprint = !blocked && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
        vehicle.Send(p, ++sequence, new Vector3(pedal, steer, sprint ? 1f : 0f));
    }
}
