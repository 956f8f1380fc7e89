// Plain stand-in of Valheim's building pieces (Piece, WearNTear, Container, Vagon,
// CraftingStation, PrivateArea), written from the mod's calls; not the game's code. A container
// asks its owner to open through RPC_RequestOpen and hears back through RPC_OpenResponse; a ward
// refuses a point inside it to a player it does not permit.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class EffectList
{
}

public sealed class DropTable
{
}

public sealed class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public sealed class Piece : MonoBehaviour
{
    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_noInWater;
    public int m_comfort;
    public GameObject m_comfortObject;
    public bool m_canBeRemoved = true;
    private long m_creator;

    public long GetCreator() { return m_creator; }

    public void SetCreator(long uid) { m_creator = uid; }
}

public sealed class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public GameObject m_snow;
    public GameObject m_snowWorn;
    public GameObject m_snowBroken;
    public bool m_noSupportWear = true;
    public bool m_noRoofWear = true;
    public bool m_supports = true;
    public bool m_staticPosition = true;
    public bool m_snowDamageImmune;
    public bool m_ashDamageImmune;
    public bool m_burnable = true;
    public float m_health = 100f;
    public GameObject[] m_fragmentRoots = new GameObject[0];
    public List<Renderer> m_nonSolidRenderers = new List<Renderer>();
    private float m_damage;

    public float GetHealthPercentage()
    {
        return m_health > 0f ? Mathf.Clamp01((m_health - m_damage) / m_health) : 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved()
    {
        return true;
    }
}

/// <summary>
/// This stub only holds data and has no behaviour. In Valheim, a cart can be attached to a player
/// and pulled along by these wheels and springs.
/// </summary>
public sealed class Vagon : MonoBehaviour
{
    public Rigidbody[] m_wheels = new Rigidbody[0];
    public float m_spring = 5000f;
    public float m_springDamping = 1000f;
    public Collider m_slipperyCollider;
}

public sealed class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public Sprite m_bkg;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_destroyedLootPrefab;
    public Vagon m_wagon;
    public ZNetView m_rootObjectOverride;
    public GameObject m_open;
    public GameObject m_closed;
    public bool m_checkGuardStone;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_autoDestroyEmpty;
    private ZNetView m_nview;
    private bool m_inUse;

    private void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponentInParent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
    }

    public bool IsInUse() { return m_inUse; }

    internal void SetInUse(bool inUse) { m_inUse = inUse; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // m_privacy is never consulted here. In Valheim, a private container refuses anyone but
        // its creator.
        if (hold || !(character is Player player) || !m_nview || !m_nview.IsValid()) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        m_nview.InvokeRPC("RPC_RequestOpen", player.GetPlayerID());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool granted = !m_inUse;
        if (granted) m_inUse = true;
        m_nview.InvokeRPC(uid, "RPC_OpenResponse", granted);
    }

    private void RPC_OpenResponse(long uid, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        if (granted) InventoryGui.Show(this);
        else player.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }
}

public sealed class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 10f;
    // Host: whether the ward is switched on, and whom it lets in besides its creator.
    public bool m_enabled = true;
    public List<long> m_permitted = new List<long>();

    private void Awake() { m_allAreas.Add(this); }

    private void OnDestroy() { m_allAreas.Remove(this); }

    private bool IsEnabled() { return m_enabled; }

    private bool IsInside(Vector3 point, float radius)
    {
        Vector3 flat = point - transform.position;
        flat.y = 0f;
        return flat.magnitude < m_radius + radius;
    }

    private bool IsPermitted(long playerID) { return m_permitted.Contains(playerID); }

    private bool HaveLocalAccess()
    {
        Player player = Player.m_localPlayer;
        Piece piece = GetComponent<Piece>();
        return player && ((piece && piece.GetCreator() == player.GetPlayerID()) || IsPermitted(player.GetPlayerID()));
    }

    /// <summary>
    /// flash and wardCheck are ignored here. In Valheim, a ward that refuses access with flash set
    /// flashes its shield.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in m_allAreas)
        {
            if (area && area.IsEnabled() && area.IsInside(point, radius) && !area.HaveLocalAccess()) return false;
        }
        return true;
    }
}
