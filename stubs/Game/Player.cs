// Plain stand-in of Valheim's characters (Character, Humanoid, Player), items and the interfaces
// the mod implements, written from the mod's calls; not the game's code. The local player walks
// from the held keys through SetControls every fixed step, interacts with what the host says it
// hovers when Use is pressed, attaches to and detaches from seats, spends stamina that comes back
// after a short pause, and prints the messages it is shown.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);

    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface IDoodadController
{
    void OnUseStop(Player player);

    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
}

public static class MessageHud
{
    public enum MessageType { TopLeft, Center }
}

public sealed class ItemDrop : MonoBehaviour
{
    public sealed class ItemData
    {
    }
}

public class Character : MonoBehaviour
{
}

public class Humanoid : Character
{
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Transform m_eye;
    public long m_playerID;
    public float m_maxStamina = 100f;
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;
    // Host: what the player looks at, and states the game would set.
    public GameObject m_hovering;
    public bool m_dead;
    public bool m_teleporting;
    public bool m_encumbered;
    // The controls that SetControls received last.
    public Vector3 m_moveDir;
    public bool m_run;
    public bool m_jump;
    public bool m_autoRun;
    public readonly List<string> m_messages = new List<string>();
    private float m_stamina;
    private float m_staminaUsedAt = -10f;
    private ZNetView m_nview;
    private Animator m_animator;
    private bool m_attached;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;
    private string m_attachAnimation = "";
    private IDoodadController m_doodadController;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>(true);
        m_stamina = m_maxStamina;
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static Player GetPlayer(long playerID)
    {
        foreach (Player player in s_players) if (player && player.m_playerID == playerID) return player;
        return null;
    }

    public long GetPlayerID() { return m_playerID; }

    public long GetOwner() { return m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L; }

    public bool IsDead() { return m_dead; }

    public bool IsTeleporting() { return m_teleporting; }

    public bool IsEncumbered() { return m_encumbered; }

    public bool IsAttached() { return m_attached; }

    public Transform GetAttachPoint() { return m_attachPoint; }

    public float GetStamina() { return m_stamina; }

    public float GetMaxStamina() { return m_maxStamina; }

    public bool HaveStamina(float amount = 0f) { return m_stamina >= amount; }

    public void UseStamina(float amount)
    {
        m_stamina = Mathf.Max(0f, m_stamina - amount);
        m_staminaUsedAt = Time.time;
    }

    public void Message(MessageHud.MessageType type, string msg)
    {
        string text = Localization.instance.Localize(msg);
        m_messages.Add(text);
        System.Console.WriteLine("MESSAGE: " + text);
    }

    /// <summary>
    /// Only the pose and the animation flag are applied here. colliderRoot, hideWeapons, isBed,
    /// onShip and cameraPos are ignored, whereas Valheim hides hand items when asked and makes the
    /// seat's colliders stop colliding with the player.
    /// </summary>
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_attachAnimation = attachAnimation;
        if (m_animator) m_animator.SetBool(attachAnimation, true);
        transform.SetPositionAndRotation(attachPoint.position, attachPoint.rotation);
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        m_attached = false;
        if (m_attachPoint) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        if (m_animator) m_animator.SetBool(m_attachAnimation, false);
        m_attachPoint = null;
    }

    public void StartDoodadControl(IDoodadController shipControl)
    {
        m_doodadController = shipControl;
    }

    public void StopDoodadControl()
    {
        IDoodadController controller = m_doodadController;
        m_doodadController = null;
        if (controller != null) controller.OnUseStop(this);
    }

    public IDoodadController GetDoodadController() { return m_doodadController; }

    // The hammer's removal: a piece goes only when it and its wear allow it.
    public bool RemovePiece(Piece piece)
    {
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (!piece.m_canBeRemoved || (wear && !wear.CanBeRemoved())) return false;
        Destroy(piece.gameObject);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        m_run = run;
        m_jump = jump;
        m_autoRun = autoRun;
        if (m_doodadController != null) m_doodadController.ApplyControlls(movedir, m_eye ? m_eye.forward : transform.forward, run, autoRun, block);
        if (!m_attached) transform.position += transform.rotation * movedir * ((run ? m_runSpeed : m_walkSpeed) * Time.fixedDeltaTime);
    }

    private void FixedUpdate()
    {
        if (this != m_localPlayer) return;
        if (Time.time - m_staminaUsedAt > 1f) m_stamina = Mathf.Min(m_maxStamina, m_stamina + 10f * Time.fixedDeltaTime);
        Vector3 move = new Vector3((Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f), 0f,
            (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f));
        SetControls(move, false, false, false, false, false, false, ZInput.GetButtonDown("Jump"), false, ZInput.GetButton("Run"), ZInput.GetButtonDown("AutoRun"), false);
    }

    private void Update()
    {
        if (this != m_localPlayer || !m_hovering || !ZInput.GetButtonDown("Use")) return;
        Interactable target = m_hovering.GetComponentInParent<Interactable>();
        if (target != null) target.Interact(this, false, false);
    }

    private void LateUpdate()
    {
        if (m_attached && m_attachPoint) transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
    }
}
