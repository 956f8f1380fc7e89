/*
 * Builds a rideable bicycle build piece by cloning the native Cart prefab once vanilla prefabs are
 * available, then stripping its cart behaviour and reconfiguring physics, network sync, build
 * cost, an 8-slot container and wear handling before adding it to the Hammer. Register checks the
 * required model parts first and aborts through a single catch if any native prefab or path is
 * absent. Several Harmony patches share BikeController.Occupied as their switch: while a rider is
 * seated, player input is cleared, the piece cannot be removed and its cargo cannot be opened
 * locally or by remote request.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace PedalBike
{
    /// <summary>
    /// Every peer must run this plugin, and versions must match down to the patch number.
    /// </summary>
    [BepInPlugin(Id, "Pedal Bike", Version)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class BikePlugin : BaseUnityPlugin
    {
        public const string Id = "cytatec.valheim.pedalbike", Version = "0.1.7", PrefabName = "Cytatec_PedalBike";
        internal static BikePlugin Instance;
        /// <summary>
        /// These are created through Setting, so each one is clamped to its range and only admins
        /// can edit it.
        /// </summary>
        internal ConfigEntry<float> CruiseSpeed, SprintSpeed, PedalCost, SprintCost;
        private Harmony harmony;
        private bool registered;
        /// <summary>
        /// A Null graphics device means there is no renderer, so icon rendering is skipped.
        /// </summary>
        internal static bool Headless => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

        /// <summary>
        /// Binds the value under the "Pedaling" section. Its range is enforced by the config
        /// system, and ConfigurationManager marks it admin-only.
        /// </summary>
        private ConfigEntry<float> Setting(string key, float value, float min, float max, string description) =>
            Config.Bind("Pedaling", key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        /// <summary>
        /// Throws instead of returning null, so any missing native asset ends Register in its catch
        /// block.
        /// </summary>
        internal static GameObject Native(string name)
        {
            var prefab = PrefabManager.Instance.GetPrefab(name);
            if (!prefab) throw new System.InvalidOperationException("Native prefab missing: " + name);
            return prefab;
        }

        /// <summary>
        /// The handler is removed before the try block, so a failed attempt is not retried by the
        /// event. The registered flag is set only after AddPiece succeeds.
        /// </summary>
        private void Register()
        {
            if (registered) return;
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            try
            {
                // Checks every model path on its native source before the clone exists, so a
                // missing part stops registration before any prefab is created.
                foreach (var part in ModelSpec.Parts())
                    if (!Native(part.Prefab).transform.Find(part.Path)) throw new System.InvalidOperationException("Native model path missing: " + part.Prefab + "/" + part.Path);
                var bike = PrefabManager.Instance.CreateClonedPrefab(PrefabName, Native("Cart"));
                // On an inactive clone, the components stripped below never run Awake, and the
                // components added later wait until the piece is instantiated.
                if (bike.activeInHierarchy) throw new System.InvalidOperationException("Bike prefab must be inactive during registration.");
                foreach (var behaviour in bike.GetComponents<MonoBehaviour>())
                    if (!(behaviour is ZNetView or ZSyncTransform or Piece or WearNTear)) DestroyImmediate(behaviour);
                foreach (var joint in bike.GetComponents<Joint>()) DestroyImmediate(joint);
                foreach (var group in bike.GetComponentsInChildren<LODGroup>(true)) DestroyImmediate(group);
                // This counts down because DestroyImmediate removes each child at once, which
                // would shift the indices of a forward loop.
                for (var i = bike.transform.childCount - 1; i >= 0; --i) DestroyImmediate(bike.transform.GetChild(i).gameObject);
                // Only root colliders are removed here. Child colliders already went with the
                // children.
                foreach (var collider in bike.GetComponents<Collider>()) DestroyImmediate(collider);

                var body = bike.GetComponent<Rigidbody>();
                body.mass = 120f;
                body.isKinematic = false;
                body.useGravity = true;
                // Physics cannot tip or spin the bike, so every orientation change has to come
                // from code.
                body.constraints = RigidbodyConstraints.FreezeRotation;
                body.centerOfMass = new Vector3(0f, .58f, -.12f);
                body.linearDamping = .12f;
                body.angularDamping = 2f;
                body.interpolation = RigidbodyInterpolation.Interpolate;
                body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;

                var network = bike.GetComponent<ZNetView>();
                // Persistent and distant keep the bike saved and synced even when it is far from
                // players.
                network.m_persistent = true;
                network.m_distant = true;
                var sync = bike.GetComponent<ZSyncTransform>();
                // Only added if the Cart clone lacked one. Position, rotation and body velocity
                // are then synced.
                if (!sync) sync = bike.AddComponent<ZSyncTransform>();
                sync.m_syncPosition = true;
                sync.m_syncRotation = true;
                sync.m_syncBodyVelocity = true;

                var piece = bike.GetComponent<Piece>();
                piece.m_name = "$pb_name";
                piece.m_description = "$pb_desc";
                piece.m_craftingStation = Native("piece_workbench").GetComponent<CraftingStation>();
                // Cost resolves items through Native, so an unknown item name throws and
                // registration fails.
                piece.m_resources = new[] { Cost("Wood", 20), Cost("BronzeNails", 5) };
                piece.m_noInWater = false;
                piece.m_comfort = 0;
                piece.m_comfortObject = null;
                piece.m_canBeRemoved = true;

                var cargo = bike.AddComponent<Container>();
                // The UI background, effects, default items and loot prefab are borrowed from the
                // Cart's own container.
                var sourceCargo = Native("Cart").GetComponentInChildren<Container>(true);
                if (!sourceCargo) throw new System.InvalidOperationException("Native cargo settings missing.");
                cargo.m_name = "$pb_cargo";
                // 4 columns × 2 rows gives the 8 cargo slots reported in the ready log.
                cargo.m_width = 4;
                cargo.m_height = 2;
                cargo.m_bkg = sourceCargo.m_bkg;
                cargo.m_openEffects = sourceCargo.m_openEffects;
                cargo.m_closeEffects = sourceCargo.m_closeEffects;
                cargo.m_defaultItems = sourceCargo.m_defaultItems;
                cargo.m_destroyedLootPrefab = sourceCargo.m_destroyedLootPrefab;
                cargo.m_wagon = null;
                cargo.m_rootObjectOverride = null;
                // With no open or closed visuals, opening the cargo toggles no lid objects.
                cargo.m_closed = cargo.m_open = null;
                cargo.m_checkGuardStone = true;
                cargo.m_privacy = Container.PrivacySetting.Public;
                cargo.m_autoDestroyEmpty = false;

                var controller = bike.AddComponent<BikeController>();
                var real = BikeModel.Build(bike, controller);
                var damage = bike.GetComponent<WearNTear>();
                // The model from BikeModel.Build serves every damage stage, so wear never swaps
                // the visible mesh.
                damage.m_new = damage.m_worn = damage.m_broken = real;
                damage.m_wet = null;
                damage.m_snow = damage.m_snowWorn = damage.m_snowBroken = null;
                damage.m_noSupportWear = false;
                damage.m_noRoofWear = false;
                damage.m_supports = false;
                damage.m_staticPosition = false;
                damage.m_snowDamageImmune = true;
                damage.m_ashDamageImmune = true;
                damage.m_burnable = false;
                damage.m_health = 600f;
                damage.m_fragmentRoots = new[] { real };
                damage.m_nonSolidRenderers = new System.Collections.Generic.List<Renderer>();

                // If rendering fails or returns nothing, the icon inherited from the Cart clone
                // stays.
                if (!Headless)
                    try { var icon = RenderManager.Instance.Render(real, RenderManager.IsometricRotation); if (icon) piece.m_icon = icon; }
                    catch (System.Exception error) { Logger.LogWarning("Bike icon render: " + error.Message); }

                var pieces = PieceManager.Instance;
                // The piece goes into the Hammer's Crafting category.
                var entity = new CustomPiece(bike, "Hammer", false) { Usage = new[] { "Crafting" } };
                if (!pieces.AddPiece(entity)) throw new System.InvalidOperationException("Could not register bicycle.");
                registered = true;
                Logger.LogInfo("Pedal Bike ready: single rider, Wood20/BronzeNails5, 8 cargo slots, 45-degree front steering, stamina pedal drive.");
            }
            catch (System.Exception error) { Logger.LogError("Pedal Bike registration failed: " + error); }
        }

        /// <summary>
        /// m_recover lets deconstruction return the full cost.
        /// </summary>
        private static Piece.Requirement Cost(string item, int count) =>
            new Piece.Requirement { m_resItem = Native(item).GetComponent<ItemDrop>(), m_amount = count, m_recover = true };
        /// <summary>
        /// Both helpers do nothing once Instance is null, for example after OnDestroy.
        /// </summary>
        internal static void LogRide(string message) { if (Instance) Instance.Logger.LogInfo(message); }
        internal static void Error(string text, System.Exception error) { if (Instance) Instance.Logger.LogError(text + ": " + error); }
        /// <summary>
        /// Releases the camera, detaches the registration handler and removes this plugin's
        /// patches. UnpatchSelf is skipped if Harmony was never created.
        /// </summary>
        private void OnDestroy()
        {
            BikeCamera.Release();
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            harmony?.UnpatchSelf();
            Instance = null;
        }
    }

    /// <summary>
    /// Runs before Player.SetControls and neutralises all movement and action input while the
    /// player controls a BikeSeat.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class RidingControls
    {
        private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
            ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
        {
            // Any other doodad controller, or none, leaves input untouched.
            if (__instance.GetDoodadController() is not BikeSeat) return;
            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = crouch = run = autoRun = dodge = false;
        }
    }

    // A rider must dismount before the bike can be removed.
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.CanBeRemoved))]
    internal static class RiderRemoval
    {
        private static void Postfix(WearNTear __instance, ref bool __result)
        {
            // This can only turn a true result into false. Unoccupied bikes and other pieces keep
            // the game's answer.
            var bike = __instance.GetComponent<BikeController>();
            if (bike && bike.Occupied) __result = false;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    internal static class RidingCargo
    {
        /// <summary>
        /// Returning false skips the original Interact, and the result tells the caller nothing
        /// happened.
        /// </summary>
        private static bool Prefix(Container __instance, ref bool __result)
        {
            var bike = __instance.GetComponent<BikeController>();
            if (!bike || !bike.Occupied) return true;
            __result = false;
            return false;
        }
    }

    // Answer a blocked request explicitly so the requester does not wait for RPC_OpenResponse.
    [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
    internal static class RidingCargoRequest
    {
        /// <summary>
        /// __0 is the first argument of RPC_RequestOpen, the peer that asked to open the container.
        /// </summary>
        private static bool Prefix(Container __instance, long __0)
        {
            var bike = __instance.GetComponent<BikeController>();
            if (!bike || !bike.Occupied) return true;
            var network = __instance.GetComponent<ZNetView>();
            // Only the owner replies with a refusal. Non-owners still skip the original handler.
            if (network && network.IsValid() && network.IsOwner()) network.InvokeRPC(__0, "RPC_OpenResponse", false);
            return false;
        }
    }
}
