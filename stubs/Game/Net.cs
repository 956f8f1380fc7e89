// Plain stand-in of Valheim's network objects (ZNet, ZDO, ZNetView, ZSyncTransform) and ZInput,
// written from the mod's calls; not the game's code. One local peer: a ZNetView's ZDO is owned by
// it; an RPC reaches its handler at once when the target (the owner, or a peer named) is the local
// peer and goes nowhere otherwise. The host may hand an object to another peer id.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZNet
{
    // The local peer's id; another peer is any other number.
    public static long LocalPeer => 1000L;
}

public sealed class ZDO
{
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();
    private long owner;

    internal ZDO(long owner)
    {
        this.owner = owner;
    }

    public long GetOwner() { return owner; }

    public void SetOwner(long peer) { owner = peer; }

    public bool IsOwner() { return owner == ZNet.LocalPeer; }

    public void Set(string name, long value) { values[name] = value; }

    public void Set(string name, int value) { values[name] = value; }

    public void Set(string name, float value) { values[name] = value; }

    public void Set(string name, bool value) { values[name] = value; }

    public void Set(string name, Vector3 value) { values[name] = value; }

    public void Set(string name, Quaternion value) { values[name] = value; }

    private T Get<T>(string name, T defaultValue)
    {
        return values.TryGetValue(name, out object value) && value is T typed ? typed : defaultValue;
    }

    public long GetLong(string name, long defaultValue = 0L) { return Get(name, defaultValue); }

    public int GetInt(string name, int defaultValue = 0) { return Get(name, defaultValue); }

    public float GetFloat(string name, float defaultValue = 0f) { return Get(name, defaultValue); }

    public bool GetBool(string name, bool defaultValue = false) { return Get(name, defaultValue); }

    public Vector3 GetVec3(string name, Vector3 defaultValue) { return Get(name, defaultValue); }

    public Quaternion GetQuaternion(string name, Quaternion defaultValue) { return Get(name, defaultValue); }
}

public sealed class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    public bool m_distant;
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    private void Awake()
    {
        m_zdo = new ZDO(ZNet.LocalPeer);
    }

    public bool IsValid() { return m_zdo != null; }

    public ZDO GetZDO() { return m_zdo; }

    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }

    public void ClaimOwnership()
    {
        if (m_zdo != null) m_zdo.SetOwner(ZNet.LocalPeer);
    }

    public void Register<T>(string name, Action<long, T> f) { m_functions[name] = f; }

    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name] = f; }

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { m_functions[name] = f; }

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo != null) InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    public void InvokeRPC(long targetPeerID, string method, params object[] parameters)
    {
        if (m_zdo == null || targetPeerID != ZNet.LocalPeer || !m_functions.TryGetValue(method, out Delegate handler)) return;
        handler.DynamicInvoke(new object[] { ZNet.LocalPeer }.Concat(parameters).ToArray());
    }
}

// Position and rotation go to the ZDO on the owner and come back from it elsewhere. The body's
// kinematic and gravity flags are cached at Awake: the owner restores them, a client holds the
// body kinematic.
public sealed class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncBodyVelocity;
    private bool m_isKinematicBody;
    private bool m_useGravity;
    private Rigidbody m_body;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_body)
        {
            m_isKinematicBody = m_body.isKinematic;
            m_useGravity = m_body.useGravity;
        }
    }

    private void FixedUpdate()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) OwnerSync();
        else ClientSync();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OwnerSync()
    {
        ZDO zdo = m_nview.GetZDO();
        if (m_body)
        {
            m_body.isKinematic = m_isKinematicBody;
            m_body.useGravity = m_useGravity;
        }
        if (m_syncPosition) zdo.Set("pos", transform.position);
        if (m_syncRotation) zdo.Set("rot", transform.rotation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ClientSync()
    {
        ZDO zdo = m_nview.GetZDO();
        if (m_body)
        {
            m_body.isKinematic = true;
            m_body.useGravity = false;
        }
        if (m_syncPosition) transform.position = zdo.GetVec3("pos", transform.position);
        if (m_syncRotation) transform.rotation = zdo.GetQuaternion("rot", transform.rotation);
    }
}

// The game's buttons on this host's keys: Use E, Run LeftShift, Jump Space, AutoRun Q.
public static class ZInput
{
    private static float scroll;

    internal static KeyCode Key(string name)
    {
        switch (name)
        {
            case "Use": return KeyCode.E;
            case "Run": return KeyCode.LeftShift;
            case "Jump": return KeyCode.Space;
            case "AutoRun": return KeyCode.Q;
            default: return KeyCode.None;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name)
    {
        return Key(name) != KeyCode.None && Input.GetKeyDown(Key(name));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name)
    {
        return Key(name) != KeyCode.None && Input.GetKey(Key(name));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name)
    {
        return Key(name) != KeyCode.None && Input.GetKeyUp(Key(name));
    }

    public static float GetMouseScrollWheel()
    {
        return scroll;
    }

    // Host: the mouse wheel's movement in the coming frames.
    public static void SetScroll(float value)
    {
        scroll = value;
    }
}
