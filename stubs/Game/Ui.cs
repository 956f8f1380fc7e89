// Plain stand-in of Valheim's UI flags, Localization, GameCamera and WaterVolume, written from the
// mod's calls; not the game's code. Each UI has a visible flag that the host sets; the inventory
// opens for a granted container and frees it when closed. The camera follows the local player
// and asks GetCameraPosition every LateUpdate.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public static class InventoryGui
{
    private static Container m_currentContainer;

    public static bool IsVisible() { return m_currentContainer != null; }

    internal static void Show(Container container) { m_currentContainer = container; }

    // Host: closing the inventory frees the container it showed.
    public static void Hide()
    {
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }
}

public static class Menu
{
    public static bool m_visible;

    public static bool IsVisible() { return m_visible; }
}

public static class Console
{
    public static bool m_visible;

    public static bool IsVisible() { return m_visible; }
}

public static class TextInput
{
    public static bool m_visible;

    public static bool IsVisible() { return m_visible; }
}

public static class StoreGui
{
    public static bool m_visible;

    public static bool IsVisible() { return m_visible; }
}

public static class Minimap
{
    public static bool m_open;

    public static bool IsOpen() { return m_open; }
}

public static class Hud
{
    public static bool m_pieceSelection;
    public static bool m_radial;

    public static bool IsPieceSelectionVisible() { return m_pieceSelection; }

    public static bool InRadial() { return m_radial; }
}

public sealed class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    private void Awake() { instance = this; }

    public bool HasFocus() { return m_focused; }
}

public sealed class Localization
{
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public static Localization instance { get; private set; } = new Localization();

    internal static void Reset() { instance = new Localization(); }

    /// <summary>
    /// This always answers "English", whereas Valheim returns the language the player selected.
    /// </summary>
    public string GetSelectedLanguage() { return "English"; }

    public void AddWord(string key, string value) { m_words[key] = value; }

    // $KEY_ tokens name the key bound to a button; other $tokens are looked up.
    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)", match =>
        {
            string token = match.Groups[1].Value;
            if (token.StartsWith("KEY_")) return ZInput.Key(token.Substring(4)).ToString();
            return m_words.TryGetValue(token, out string word) ? word : match.Value;
        });
    }
}

public enum LiquidType { Water, Tar }

public sealed class WaterVolume : MonoBehaviour
{
    public LiquidType m_liquidType = LiquidType.Water;
    public float m_surfaceHeight;

    public LiquidType GetLiquidType() { return m_liquidType; }

    /// <summary>
    /// This returns the fixed m_surfaceHeight and ignores point and waveFactor, whereas Valheim's
    /// surface height varies with the waves at each position.
    /// </summary>
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f) { return m_surfaceHeight; }
}

public sealed class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public LayerMask m_blockCameraMask;
    public float m_minWaterDistance = 0.3f;
    public float m_nearClipPlaneMin = 0.1f;
    public float m_nearClipPlaneMax = 0.5f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 8f;
    public float m_zoomSens = 4f;
    private float m_distance = 4f;
    private bool m_waterClipping;
    private Camera m_camera;
    // Host: the free-fly debug camera.
    public static bool m_freeFly;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        m_blockCameraMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool InFreeFly() { return m_freeFly; }

    private void LateUpdate()
    {
        if (!Player.m_localPlayer) return;
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens, m_minDistance, m_maxDistance);
        GetCameraPosition(Time.deltaTime, out Vector3 position, out Quaternion rotation);
        transform.SetPositionAndRotation(position, rotation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        Transform eye = player.m_eye ? player.m_eye : player.transform;
        rot = eye.rotation;
        // The camera sits straight behind the eye at m_distance. Unlike Valheim's camera, it is
        // never pulled in by a raycast against m_blockCameraMask and is never kept clear of the
        // water surface.
        pos = eye.position - rot * Vector3.forward * m_distance;
        m_waterClipping = false;
    }
}
