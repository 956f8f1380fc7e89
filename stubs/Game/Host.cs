// Plain stand-in of the host program: what Valheim and the BepInEx loader do around the mod, with
// blank placeholder art (unit-cube meshes) for the game's prefabs. Written from the mod's calls;
// not the game's code. The example and the tests drive the game through it.
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

/// <summary>
/// Drives a scripted game session for the example and tests: Reset clears the managers, UI flags,
/// scroll and local player; Frame steps the engine once, and Run steps it seconds /
/// Time.fixedDeltaTime times, rounded (0.2 s gives 10 frames at a 0.02 s step). VanillaPrefabs
/// builds the cart and the other game prefabs under an inactive holder, giving the visible parts
/// one shared cube mesh. SpawnPlayer sets Player.m_localPlayer before activating the player, and
/// adds a camera. PlaceFromHammer needs that player to exist, because it sets the placed piece's
/// creator from it. It returns null when the Hammer has no piece with that prefab name.
/// </summary>
public static class Host
{
    private static Mesh cube;

    // Ends every object and clears all state, so a new game starts from nothing.
    public static void Reset()
    {
        Engine.Reset();
        PrefabManager.Reset();
        PieceManager.Reset();
        LocalizationManager.Reset();
        Localization.Reset();
        InventoryGui.Hide();
        Menu.m_visible = Console.m_visible = TextInput.m_visible = StoreGui.m_visible = false;
        Minimap.m_open = Hud.m_pieceSelection = Hud.m_radial = GameCamera.m_freeFly = false;
        ZInput.SetScroll(0f);
        Player.m_localPlayer = null;
    }

    public static void Frame()
    {
        Engine.Frame();
    }

    public static void Run(float seconds)
    {
        for (int frame = Mathf.RoundToInt(seconds / Time.fixedDeltaTime); frame > 0; frame--) Engine.Frame();
    }

    // Keys joined by '+', e.g. "W+LeftShift"; "-" holds none.
    public static void Hold(string keys)
    {
        List<KeyCode> held = new List<KeyCode>();
        if (keys != "-") foreach (string key in keys.Split('+')) held.Add(Enum.Parse<KeyCode>(key, true));
        Input.Hold(held);
    }

    // The labels that OnGUI drew in the last frame.
    public static IReadOnlyList<string> Labels => GUI.Drawn;

    public static T LoadPlugin<T>() where T : BaseUnityPlugin
    {
        return new GameObject("BepInEx_Manager").AddComponent<T>();
    }

    public static void LoadVanillaPrefabs()
    {
        PrefabManager.LoadVanilla(VanillaPrefabs());
    }

    public static List<GameObject> VanillaPrefabs()
    {
        GameObject holder = new GameObject("Vanilla prefabs");
        holder.SetActive(false);
        Material wood = new Material("wood", "_Color", "_Metallic", "_Glossiness"), metal = new Material("metal", "_Color", "_Metallic", "_Glossiness");

        GameObject cart = Node("Cart", holder.transform, Vector3.zero, "vehicle");
        Rigidbody body = cart.AddComponent<Rigidbody>();
        body.mass = 30f;
        body.linearDamping = 1f;
        cart.AddComponent<ZNetView>();
        cart.AddComponent<ZSyncTransform>();
        cart.AddComponent<Piece>().m_name = "$piece_cart";
        cart.AddComponent<WearNTear>();
        BoxCollider frame = cart.AddComponent<BoxCollider>();
        frame.center = new Vector3(0f, 0.6f, 0f);
        frame.size = new Vector3(1.4f, 0.8f, 2.2f);
        cart.AddComponent<LODGroup>();
        Vagon vagon = cart.AddComponent<Vagon>();
        List<Rigidbody> wheels = new List<Rigidbody>();
        foreach (string name in new[] { "Wheel1", "Wheel2" })
        {
            GameObject wheel = Node(name, cart.transform, new Vector3(name == "Wheel1" ? 0.7f : -0.7f, 0.4f, -0.6f), "vehicle");
            Rigidbody hub = wheel.AddComponent<Rigidbody>();
            hub.mass = 5f;
            wheel.AddComponent<ConfigurableJoint>().connectedBody = body;
            Art("default", wheel.transform, Vector3.zero, metal);
            wheels.Add(hub);
        }
        vagon.m_wheels = wheels.ToArray();
        BoxCollider slippery = Node("Slippery", cart.transform, new Vector3(0f, 0.4f, 0f), "vehicle").AddComponent<BoxCollider>();
        slippery.sharedMaterial = new PhysicsMaterial("slippery");
        vagon.m_slipperyCollider = slippery;
        Container load = Node("Container", cart.transform, new Vector3(0f, 0.8f, 0f), "vehicle").AddComponent<Container>();
        load.m_name = "$piece_cart_container";
        load.m_width = 6;
        load.m_height = 3;
        load.m_bkg = new Sprite("cart inventory");

        GameObject beam = Node("wood_beam", holder.transform, Vector3.zero, "piece");
        beam.AddComponent<Piece>();
        Art("new", beam.transform, Vector3.zero, wood);
        GameObject copper = Node("Copper", holder.transform, Vector3.zero, "item");
        copper.AddComponent<ItemDrop>();
        Art("model", copper.transform, Vector3.zero, metal);
        GameObject chest = Node("piece_chest_wood", holder.transform, Vector3.zero, "piece");
        chest.AddComponent<Piece>();
        chest.AddComponent<Container>();
        Transform lid = Node("New", chest.transform, Vector3.zero, "piece").transform;
        Art("woodchest", lid, new Vector3(0f, 0.3f, 0f), wood);
        Art("woodchesttop_closed", lid, new Vector3(0f, 0.8f, 0f), wood);
        GameObject bench = Node("piece_workbench", holder.transform, Vector3.zero, "piece");
        bench.AddComponent<Piece>();
        bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        List<GameObject> prefabs = new List<GameObject> { cart, beam, copper, chest, bench };
        foreach (string item in new[] { "Wood", "BronzeNails" })
        {
            GameObject drop = Node(item, holder.transform, Vector3.zero, "item");
            drop.AddComponent<ItemDrop>();
            prefabs.Add(drop);
        }
        return prefabs;
    }

    private static GameObject Node(string name, Transform parent, Vector3 position, string layer)
    {
        GameObject node = new GameObject(name);
        node.transform.SetParent(parent, false);
        node.transform.localPosition = position;
        node.layer = LayerMask.NameToLayer(layer);
        return node;
    }

    private static void Art(string name, Transform parent, Vector3 position, Material material)
    {
        if (!cube) cube = new Mesh { name = "cube", bounds = new Bounds(Vector3.zero, Vector3.one) };
        GameObject art = Node(name, parent, position, "Default");
        art.layer = parent.gameObject.layer;
        art.AddComponent<MeshFilter>().sharedMesh = cube;
        art.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
    }

    public static GameObject MakeGround()
    {
        GameObject ground = Node("Ground", null, new Vector3(0f, -0.5f, 0f), "terrain");
        ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
        return ground;
    }

    // The local player with a net view, a collider, an eye, and a skeleton under
    // Visual/Armature/Hips; the game camera follows it.
    public static Player SpawnPlayer(Vector3 position, long playerID = 7L)
    {
        GameObject root = Node("Player", null, position, "character");
        root.SetActive(false);
        root.AddComponent<ZNetView>();
        Player player = root.AddComponent<Player>();
        player.m_playerID = playerID;
        BoxCollider body = root.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        body.size = new Vector3(0.5f, 1.8f, 0.5f);
        player.m_eye = Node("EyePos", root.transform, new Vector3(0f, 1.7f, 0f), "character").transform;
        GameObject visual = Node("Visual", root.transform, Vector3.zero, "character");
        visual.AddComponent<Animator>();
        Transform hips = Node("Hips", Node("Armature", visual.transform, Vector3.zero, "character").transform, new Vector3(0f, 1f, 0f), "character").transform;
        foreach (float side in new[] { -1f, 1f })
        {
            string name = side < 0f ? "Left" : "Right";
            Transform leg = Node(name + "UpLeg", hips, new Vector3(0.1f * side, -0.05f, 0f), "character").transform;
            Node(name + "Foot", Node(name + "Leg", leg, new Vector3(0f, -0.45f, 0f), "character").transform, new Vector3(0f, -0.45f, 0f), "character");
        }
        Transform chest = Node("Spine2", Node("Spine1", Node("Spine", hips, new Vector3(0f, 0.08f, 0f), "character").transform,
            new Vector3(0f, 0.08f, 0f), "character").transform, new Vector3(0f, 0.08f, 0f), "character").transform;
        foreach (float side in new[] { -1f, 1f })
        {
            string name = side < 0f ? "Left" : "Right";
            Transform arm = Node(name + "Arm", Node(name + "Shoulder", chest, new Vector3(0.04f * side, 0.1f, 0f), "character").transform,
                new Vector3(0.1f * side, 0f, 0f), "character").transform;
            Node(name + "Hand", Node(name + "ForeArm", arm, new Vector3(0.33f * side, 0f, 0f), "character").transform, new Vector3(0.33f * side, 0f, 0f), "character");
        }
        Player.m_localPlayer = player;
        root.SetActive(true);
        GameObject camera = Node("Main Camera", null, position, "Default");
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
        return player;
    }

    // The Hammer places a registered piece, with the local player as its creator.
    public static GameObject PlaceFromHammer(string prefabName, Vector3 position, Quaternion rotation)
    {
        foreach (CustomPiece piece in PieceManager.Instance.GetPieces("Hammer"))
        {
            if (piece.PiecePrefab.name != prefabName) continue;
            GameObject placed = UnityEngine.Object.Instantiate(piece.PiecePrefab, position, rotation);
            placed.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID());
            return placed;
        }
        return null;
    }
}
