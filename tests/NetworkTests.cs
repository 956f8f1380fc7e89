/*
 * Checks what happens to a bike when ownership changes, when the plugin is torn down, and when the
 * bike disappears under its rider. When the ZDO passes to another owner id, the owner's physics
 * stops: the body and wheel bodies turn kinematic without gravity, the wheels are deactivated and
 * the rig's driver is cleared. Claiming ownership back restores the physics and sets the bike down
 * upright. Destroying the plugin's GameObject must undo the zoom and every patch, and destroying
 * the bike must stand its local rider up at the dismount point.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PedalBike.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void TheOwnerSimulatesAnotherPeersBikeIsHeldKinematicAndTakingItBackRecoversIt()
        {
            using World world = new World();
            world.Mount();
            world.Hold("W", 1f);
            Rigidbody body = world.Bike.GetComponent<Rigidbody>();
            ZSyncTransform sync = world.Bike.GetComponent<ZSyncTransform>();
            BikeCartRig rig = world.Bike.GetComponent<BikeCartRig>();
            // World.Field reads private fields by name; here it reads the rig's wheel bodies and,
            // further on, its driver and the ZSyncTransform's flags.
            Rigidbody[] wheels = World.Field<Rigidbody[]>(rig, "wheels");
            Assert.False(body.isKinematic || wheels.Any(wheel => wheel.isKinematic));
            Assert.True(body.useGravity && wheels.All(wheel => wheel.useGravity));
            // A Rigidbody tested as a bool uses Unity's implicit conversion, so the check is true
            // only while driver refers to a live object.
            Assert.True(World.Field<Rigidbody>(rig, "driver"));
            Assert.False(World.Field<bool>(sync, "m_isKinematicBody"));

            // Giving the ZDO to owner 2000, a different peer, needs just one frame before the bike
            // is held kinematic.
            world.Zdo.SetOwner(2000L);
            Host.Frame();
            Assert.True(body.isKinematic && wheels.All(wheel => wheel.isKinematic && !wheel.gameObject.activeSelf));
            Assert.False(body.useGravity);
            Assert.False(World.Field<Rigidbody>(rig, "driver"));
            Assert.True(World.Field<bool>(sync, "m_isKinematicBody"));
            Assert.False(World.Field<bool>(sync, "m_useGravity"));

            // The bike is lifted 0.6 and rolled 40 degrees about z before ownership is claimed
            // back, so the recovery has to drop it and level it.
            world.Bike.transform.SetPositionAndRotation(world.Bike.transform.position + Vector3.up * 0.6f, Quaternion.Euler(0f, 90f, 40f));
            world.Bike.GetComponent<ZNetView>().ClaimOwnership();
            Host.Frame();
            Assert.False(body.isKinematic || wheels.Any(wheel => wheel.isKinematic || !wheel.gameObject.activeSelf));
            Assert.True(World.Field<bool>(sync, "m_useGravity"));
            // One frame after the claim, the bike rests at y 0.02 with its up along world up. Its
            // forward lies along world right, because the 90 degree yaw of Euler(0, 90, 40) is
            // kept while the 40 degree roll is removed.
            World.Near(0.02f, world.Bike.transform.position.y, 0.001f);
            World.Near(0f, Vector3.Angle(Vector3.up, world.Bike.transform.up), 0.01f);
            World.Near(0f, Vector3.Angle(Vector3.right, world.Bike.transform.forward), 0.01f);
        }

        [Fact]
        public void DestroyingThePluginRestoresTheZoomAndTheGamesOwnMethods()
        {
            using World world = new World();
            // The camera distance before mounting is the baseline that teardown must restore.
            float normal = World.Field<float>(GameCamera.instance, "m_distance");
            world.Mount();
            World.Scroll(-1f);
            Assert.NotEqual(normal, World.Field<float>(GameCamera.instance, "m_distance"));
            // While mounted with LeftShift held, the patched ZInput reports no "Run" press and the
            // bike refuses removal.
            Host.Hold("LeftShift");
            Host.Frame();
            Assert.False(ZInput.GetButton("Run"));
            Assert.False(world.Bike.GetComponent<WearNTear>().CanBeRemoved());

            // Destroying the plugin object immediately must restore the distance, clear Instance
            // and unpatch both methods. After that the next frame sets m_run again.
            Object.DestroyImmediate(world.Plugin.gameObject);
            Assert.Equal(normal, World.Field<float>(GameCamera.instance, "m_distance"));
            Assert.Null(BikePlugin.Instance);
            Assert.True(ZInput.GetButton("Run"));
            Assert.True(world.Bike.GetComponent<WearNTear>().CanBeRemoved());
            Host.Frame();
            Assert.True(world.Player.m_run);
        }

        [Fact]
        public void ABikeDestroyedUnderItsLocalRiderStandsTheRiderUp()
        {
            using World world = new World();
            world.Mount();
            // The dismount point is worked out in the bike's local frame before the bike is
            // destroyed: 1 to the left, 0.2 up and 0.28 behind (+z is forward).
            Vector3 dismount = world.Bike.transform.TransformPoint(new Vector3(-1f, 0.2f, -0.28f));
            Object.Destroy(world.Bike);
            Host.Frame();
            // Assert.False on a GameObject relies on Unity's destroyed-object check, so the bike
            // is gone after one frame.
            Assert.False(world.Bike);
            Assert.False(world.Player.IsAttached());
            Assert.Null(world.Player.GetDoodadController());
            World.Near(0f, Vector3.Distance(dismount, world.Player.transform.position), 0.01f);
        }
    }
}
