/*
 * Checks what a seated rider sees. The camera orbits a point above the bike, zooms between 3 and
 * 12, is pulled in by obstacles and kept above water, and goes back to its normal zoom after
 * dismounting. The HUD labels appear only while seated with no menu open. The rider's hips, feet
 * and hands are placed on the bike. Crank, wheel, steering and bank follow the controller's state,
 * and a client extrapolates remote state for only a bounded time.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PedalBike.Tests
{
    public class ViewTests
    {
        /// <summary>
        /// Orbit distances are measured from this point, 1.15 above the bike and 0.1 behind it.
        /// </summary>
        private static Vector3 Look(World world)
        {
            return world.Bike.transform.position + Vector3.up * 1.15f - world.Bike.transform.forward * 0.1f;
        }

        private static float Orbit(World world)
        {
            return Vector3.Distance(GameCamera.instance.transform.position, Look(world));
        }

        [Fact]
        public void TheSeatedCameraOrbitsBehindZoomsThreeToTwelveAndTheNormalZoomReturns()
        {
            using World world = new World();
            // Saved so the test can check that dismounting puts the normal zoom back.
            float normal = World.Field<float>(GameCamera.instance, "m_distance");
            world.Mount();
            // The default seated distance is the hypotenuse of 5.5 and 1, about 5.59.
            World.Near(Mathf.Sqrt(5.5f * 5.5f + 1f), Orbit(world), 0.01f);
            Assert.True(GameCamera.instance.transform.position.z < world.Bike.transform.position.z - 5f);
            // One scroll step up takes the distance from 5.5 to 3. Scrolling -5 then stops at 12,
            // so zoom is held to the 3 to 12 range.
            World.Scroll(1f);
            World.Near(Mathf.Sqrt(3f * 3f + 1f), Orbit(world), 0.01f);
            World.Scroll(-5f);
            World.Near(Mathf.Sqrt(12f * 12f + 1f), Orbit(world), 0.01f);
            // Scrolling while a menu is visible must leave the zoom at 12.
            Menu.m_visible = true;
            World.Scroll(1f);
            Menu.m_visible = false;
            World.Near(Mathf.Sqrt(12f * 12f + 1f), Orbit(world), 0.01f);
            world.Player.StopDoodadControl();
            Host.Frame();
            Assert.Equal(normal, World.Field<float>(GameCamera.instance, "m_distance"));
        }

        [Fact]
        public void AnObstaclePullsTheCameraInAndWaterKeepsItAboveTheSurface()
        {
            using World world = new World();
            world.Mount();
            GameObject wall = new GameObject("wall") { layer = LayerMask.NameToLayer("static_solid") };
            // The wall's center is 3.25 behind the look point and it is 0.5 thick, so its near
            // face is 3.0 behind.
            wall.transform.position = Look(world) + new Vector3(0f, 0f, -3.25f);
            wall.AddComponent<BoxCollider>().size = new Vector3(10f, 10f, 0.5f);
            Host.Frame();
            // The ray reaches z = 3 at 3 × 5.59 / 5.5 ≈ 3.05 along its length. Less a 0.15 margin,
            // that gives about 2.90.
            World.Near(3f * Mathf.Sqrt(5.5f * 5.5f + 1f) / 5.5f - 0.15f, Orbit(world), 0.01f);
            wall.transform.position = Look(world) + new Vector3(0f, 0f, -0.3f);
            Host.Frame();
            // The near face is now only 0.05 away, yet the expected distance is 0.4, so the camera
            // keeps that distance rather than following the wall in.
            World.Near(0.4f, Orbit(world), 0.01f);
            Object.DestroyImmediate(wall);

            GameObject lake = new GameObject("lake") { layer = LayerMask.NameToLayer("WaterVolume") };
            lake.transform.position = world.Bike.transform.position;
            BoxCollider volume = lake.AddComponent<BoxCollider>();
            volume.size = new Vector3(40f, 10f, 40f);
            volume.isTrigger = true;
            lake.AddComponent<WaterVolume>().m_surfaceHeight = 4f;
            Host.Frame();
            // The camera's height is held at the 4 m surface plus the camera's own minimum water
            // distance, and water clipping is switched on.
            World.Near(4f + GameCamera.instance.m_minWaterDistance, GameCamera.instance.transform.position.y, 0.001f);
            Assert.True(World.Field<bool>(GameCamera.instance, "m_waterClipping"));
        }

        [Fact]
        public void TheHudShowsSpeedStaminaAndStateOnlyWhileSeatedWithNoMenuOpen()
        {
            using World world = new World();
            Host.Frame();
            // Before mounting, no HUD label is drawn at all.
            Assert.Empty(Host.Labels);
            world.Mount();
            Assert.Contains("COASTING", Host.Labels);
            Host.Hold("W");
            Host.Run(2f);
            // Two seconds of pedaling must show exactly 20.0 km/h.
            Assert.Contains("SPEED  20.0 km/h", Host.Labels);
            // The stamina label rounds up, so 37.2 shows as 38.
            Assert.Contains("STAMINA  " + Mathf.CeilToInt(world.Player.GetStamina()) + " / 100", Host.Labels);
            Assert.Contains("PEDALING", Host.Labels);
            Host.Hold("W+LeftShift");
            Host.Run(0.2f);
            Assert.Contains("SPRINT PEDALING", Host.Labels);
            // An open console hides every label, just as a menu does.
            Console.m_visible = true;
            Host.Frame();
            Assert.Empty(Host.Labels);
            Console.m_visible = false;
            // Draining all stamina switches the state label to the tired message.
            world.Player.UseStamina(world.Player.GetStamina());
            Host.Run(0.2f);
            Assert.Contains("TIRED - COAST TO RECOVER", Host.Labels);
            world.Hold("-", 2f);
            Host.Hold("S");
            Host.Run(4f);
            Assert.Contains("BACKPEDALING", Host.Labels);
        }

        [Fact]
        public void TheLocalRidersHipsSitOnTheSaddleFeetOnThePedalsAndHandsReachForTheGrips()
        {
            using World world = new World();
            world.Mount();
            world.Hold("W+D", 1f);
            Transform frame = world.Controller.RiderFrame, model = world.Bike.transform.Find("PedalBikeModel");
            Transform hips = world.Player.transform.Find("Visual/Armature/Hips");
            // The hips must sit exactly on the frame-local point (0, 1.28, -0.28) after a second
            // of pedaling and steering.
            World.Near(0f, Vector3.Distance(frame.TransformPoint(new Vector3(0f, 1.28f, -0.28f)), hips.position), 0.001f);
            foreach (string side in new[] { "Left", "Right" })
            {
                Transform foot = hips.Find(side + "UpLeg/" + side + "Leg/" + side + "Foot");
                Transform arm = hips.Find("Spine/Spine1/Spine2/" + side + "Shoulder/" + side + "Arm"), hand = arm.Find(side + "ForeArm/" + side + "Hand");
                // Each foot rests 0.08 above its pedal, measured along the rider frame's up axis.
                World.Near(0f, Vector3.Distance(model.Find("PedalCrank/" + side + "Pedal").position + frame.up * 0.08f, foot.position), 0.01f);
                // The grips lie beyond the stand-in's arms, so each arm stretches fully toward its grip.
                Vector3 grip = model.Find("SteeringAssembly/" + side + "Grip").position;
                Assert.True(Vector3.Angle(grip - arm.position, hand.position - arm.position) < 1f);
                // A fully stretched arm measures 0.66 from shoulder to hand.
                World.Near(0.66f, Vector3.Distance(arm.position, hand.position), 0.01f);
            }
        }

        [Fact]
        public void WheelsCrankPedalsAndSteeringFollowThePublishedStateAndAClientExtrapolatesAtMostAThirdOfASecond()
        {
            using World world = new World();
            Transform model = world.Bike.transform.Find("PedalBikeModel");
            Transform crank = model.Find("PedalCrank"), front = model.Find("FrontWheelVisual"), steering = model.Find("SteeringAssembly");
            world.Mount();
            Host.Hold("W+D");
            Host.Run(1f);
            // The crank's local X rotation equals the controller's "phase" field.
            Assert.True(Quaternion.Angle(Quaternion.Euler(World.Field<float>(world.Controller, "phase"), 0f, 0f), crank.localRotation) < 0.01f);
            float steer = world.Controller.SteeringAngle;
            // Holding D for a second brings steering to about 30 degrees.
            World.Near(30f, steer, 0.2f);
            Assert.True(Quaternion.Angle(Quaternion.Euler(World.Field<float>(world.Controller, "wheelPhase"), steer, 0f), front.localRotation) < 0.01f);
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, steer, 0f), steering.localRotation) < 0.01f);
            float bank = World.Field<float>(world.Controller, "visualBank");
            // Steering right gives a small negative bank, between -8 and -1 degrees, applied as
            // the model's Z rotation.
            Assert.InRange(bank, -8f, -1f);
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 0f, bank), model.localRotation) < 0.01f);

            world.Zdo.Set("pb_phase", 10f);
            world.Zdo.Set("pb_rpm", 65f);
            world.Zdo.Set("pb_bank_v1", 20f);
            world.Zdo.Set("pb_pitch_v2", -40f);
            // Giving ownership to another peer id makes this instance a client that reads the
            // published values.
            world.Zdo.SetOwner(2000L);
            Host.Run(1f);
            // 65 rpm is 390 degrees per second. After a full second only 0.3 s of extrapolation
            // shows: 10 + 390 × 0.3 = 127 degrees.
            Assert.True(Quaternion.Angle(Quaternion.Euler(10f + 65f * 6f * 0.3f, 0f, 0f), crank.localRotation) < 0.01f);
            // A published bank of 20 shows as 8, and a pitch of -40 shows as -25.
            Assert.True(Quaternion.Angle(Quaternion.Euler(-25f, 0f, 8f), model.localRotation) < 0.01f);
        }
    }
}
