/*
 * Checks what the plugin sets up when it loads and what it builds once vanilla prefabs arrive.
 * Each test opens its own World with place: false and disposes it afterwards. Loading the prefabs,
 * either through Host.LoadVanillaPrefabs or through an edited list passed to
 * PrefabManager.LoadVanilla, is what starts registration. The tests check the config entries, the
 * Harmony patches, the localization tokens and the HUD. They then check the stripped-down cart
 * prefab that becomes the bike piece, and that a missing native prefab or model path logs a
 * failure and registers nothing.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace PedalBike.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadBindsAdminSettingsPatchesTextsAndHudThenWaitsForPrefabs()
        {
            using World world = new World(place: false);
            BikePlugin plugin = world.Plugin;
            Assert.Same(plugin, BikePlugin.Instance);
            // Each of the four float entries must sit in the "Pedaling" section and carry a
            // ConfigurationManagerAttributes tag with IsAdminOnly set.
            foreach (ConfigEntry<float> entry in new[] { plugin.CruiseSpeed, plugin.SprintSpeed, plugin.PedalCost, plugin.SprintCost })
            {
                Assert.Equal("Pedaling", entry.Section);
                Assert.Contains(entry.Description.Tags, tag => tag is ConfigurationManagerAttributes { IsAdminOnly: true });
            }
            Assert.Equal(new[] { "CruiseSpeed", "SprintSpeed", "PedalCost", "SprintCost" }, new[] { plugin.CruiseSpeed.Key, plugin.SprintSpeed.Key, plugin.PedalCost.Key, plugin.SprintCost.Key });
            // Writing 99 and then reading the value back at once checks that values above the rule
            // limits are clamped to BikeRules.CruiseLimitKmh and SpeedLimitKmh as they are set.
            plugin.CruiseSpeed.Value = 99f;
            plugin.SprintSpeed.Value = 99f;
            Assert.Equal(BikeRules.CruiseLimitKmh, plugin.CruiseSpeed.Value);
            Assert.Equal(BikeRules.SpeedLimitKmh, plugin.SprintSpeed.Value);

            // Each pair names a game method by type and name; AccessTools.Method finds it, and the
            // plugin's Id must be among that method's Harmony patch owners.
            foreach (var patched in new[] { (typeof(Player), "SetControls"), (typeof(WearNTear), "CanBeRemoved"), (typeof(Container), "Interact"),
                (typeof(Container), "RPC_RequestOpen"), (typeof(ZInput), "GetButtonDown"), (typeof(ZInput), "GetButton"), (typeof(ZInput), "GetButtonUp"),
                (typeof(GameCamera), "GetCameraPosition"), (typeof(ZSyncTransform), "OwnerSync"), (typeof(ZSyncTransform), "ClientSync") })
            {
                Assert.Contains(BikePlugin.Id, Harmony.GetPatchInfo(AccessTools.Method(patched.Item1, patched.Item2)).Owners);
            }
            // A token counts as translated here when its localized text keeps no dollar sign.
            foreach (string token in new[] { "$pb_name", "$pb_desc", "$pb_cargo", "$pb_rider", "$pb_sit", "$pb_busy" })
            {
                Assert.DoesNotContain("$", Localization.instance.Localize(token));
            }
            Assert.NotNull(plugin.GetComponent<BikeHUD>());

            // Before vanilla prefabs are loaded there is no bike prefab, so registration waits for
            // them and does not run during plugin load.
            Assert.Null(PrefabManager.Instance.GetPrefab(BikePlugin.PrefabName));
            Host.LoadVanillaPrefabs();
            Assert.NotNull(PrefabManager.Instance.GetPrefab(BikePlugin.PrefabName));
        }

        [Fact]
        public void RegisterStripsTheCartToItsWheelsAndBuildsTheBikePiece()
        {
            using World world = new World(place: false);
            Host.LoadVanillaPrefabs();
            GameObject bike = PrefabManager.Instance.GetPrefab(BikePlugin.PrefabName);
            // A successful registration writes "Pedal Bike ready" to the world's captured output.
            Assert.Contains("Pedal Bike ready", world.Output.ToString());
            // The built prefab is inactive, and the cart's Vagon, colliders, LOD groups, Container
            // and Slippery children are gone, while Wheel1 now carries a BikeCartWheel.
            Assert.False(bike.activeInHierarchy);
            Assert.Null(bike.GetComponent<Vagon>());
            Assert.Empty(bike.GetComponents<Collider>());
            Assert.Empty(bike.GetComponentsInChildren<LODGroup>(true));
            Assert.Null(bike.transform.Find("Container"));
            Assert.Null(bike.transform.Find("Slippery"));
            Assert.NotNull(bike.transform.Find("Wheel1").GetComponent<BikeCartWheel>());

            Rigidbody body = bike.GetComponent<Rigidbody>();
            Assert.False(body.isKinematic);
            Assert.True(body.useGravity);
            // The mass is compared with the vanilla Cart's Rigidbody, so the bike keeps the cart's
            // mass.
            Assert.Equal(PrefabManager.Instance.GetPrefab("Cart").GetComponent<Rigidbody>().mass, body.mass);
            Assert.True(bike.GetComponent<ZNetView>().m_persistent);
            Assert.False(bike.GetComponent<ZSyncTransform>().m_syncBodyVelocity);
            Piece piece = bike.GetComponent<Piece>();
            Assert.Equal("$pb_name", piece.m_name);
            // The recipe is compared in order as (item name, amount) pairs: 20 Wood, then 5
            // BronzeNails.
            Assert.Equal(new[] { ("Wood", 20), ("BronzeNails", 5) }, piece.m_resources.Select(cost => (cost.m_resItem.name, cost.m_amount)));
            // This must be the very CraftingStation instance on piece_workbench, not a copy.
            Assert.Same(PrefabManager.Instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>(), piece.m_craftingStation);
            Assert.NotNull(piece.m_icon);
            Container cargo = bike.GetComponent<Container>();
            // The cargo container is 4 wide, 2 high and named by the $pb_cargo token.
            Assert.Equal((4, 2, "$pb_cargo"), (cargo.m_width, cargo.m_height, cargo.m_name));
            Assert.NotNull(bike.GetComponent<BikeController>());
            Assert.NotNull(bike.GetComponent<BikeCartRig>());
            Assert.NotNull(bike.GetComponent<BikePose>());
            Assert.NotNull(bike.GetComponentInChildren<BikeSeat>(true));
            Assert.NotNull(bike.GetComponentInChildren<BikeCargo>(true));
            // WearNTear's m_new must be the PedalBikeModel child's GameObject.
            Assert.Same(bike.transform.Find("PedalBikeModel").gameObject, bike.GetComponent<WearNTear>().m_new);

            // Assert.Single requires exactly one custom piece in the Hammer table; it must wrap
            // this same prefab and list "Crafting" as its only Usage.
            CustomPiece custom = Assert.Single(PieceManager.Instance.GetPieces("Hammer"));
            Assert.Same(bike, custom.PiecePrefab);
            Assert.Equal(new[] { "Crafting" }, custom.Usage);
        }

        [Fact]
        public void AMissingNativePrefabOrPathLogsTheFailureAndRegistersNothing()
        {
            // Two failure cases are tried on fresh worlds: a whole native prefab dropped from the
            // list, and one model path destroyed inside a native prefab. Each must log the general
            // failure line and its own message.
            foreach ((string prefab, string path, string error) in new[] { ("Copper", null, "Native prefab missing: Copper"),
                ("piece_chest_wood", "New/woodchesttop_closed", "Native model path missing: piece_chest_wood/New/woodchesttop_closed") })
            {
                using World world = new World(place: false);
                var prefabs = Host.VanillaPrefabs();
                GameObject native = prefabs.Single(found => found.name == prefab);
                // A null path removes the whole prefab; otherwise only the child at that path is
                // destroyed immediately, so registration already finds it missing.
                if (path == null) prefabs.Remove(native);
                else Object.DestroyImmediate(native.transform.Find(path).gameObject);
                PrefabManager.LoadVanilla(prefabs);
                Assert.Contains("Pedal Bike registration failed", world.Output.ToString());
                Assert.Contains(error, world.Output.ToString());
                // A failed registration leaves nothing half done: there is no bike prefab and no
                // Hammer piece.
                Assert.Null(PrefabManager.Instance.GetPrefab(BikePlugin.PrefabName));
                Assert.Empty(PieceManager.Instance.GetPieces("Hammer"));
            }
        }
    }
}
