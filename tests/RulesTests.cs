/*
 * Checks the pure rule and geometry helpers with fixed inputs and traced results, along with
 * ground sampling on a live World and the model's part layout. BikeRules covers input checks,
 * permissions, freshness, steering, braking, speed targets and steps, effort, yaw, lean, pitch and
 * cart correction. BikeStability, BikeCartDrive and BikeMotor cover heading, pull point and ground
 * height, and ModelSpec covers where linked parts end. Wherever a time step is involved, a step of
 * 1 s gives the same result as 0.05 s, so every step is capped.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PedalBike.Tests
{
    public class RulesTests
    {
        [Fact]
        public void InputMustBeFiniteWithinUnitRangeAndSprintBinary()
        {
            // Values on the ±1 bounds and a sprint of 1 pass; 1.01, -1.5, a sprint of 0.5 and NaN
            // each fail.
            Assert.True(BikeRules.InputValid(1f, -1f, 1f));
            Assert.False(BikeRules.InputValid(1.01f, 0f, 0f));
            Assert.False(BikeRules.InputValid(0f, -1.5f, 0f));
            Assert.False(BikeRules.InputValid(0f, 0f, 0.5f));
            Assert.False(BikeRules.InputValid(float.NaN, 0f, 0f));
        }

        [Fact]
        public void RidingAndMountingNeedTheRightActorSenderLifeAndDistance()
        {
            // RiderAllowed passes at distance 8 and fails at 8.01. It also fails when either pair
            // of ids differs, when the ids are 0, or when the last flag is false.
            Assert.True(BikeRules.RiderAllowed(5, 5, 1, 1, 8f, true));
            Assert.False(BikeRules.RiderAllowed(5, 5, 1, 1, 8.01f, true));
            Assert.False(BikeRules.RiderAllowed(5, 6, 1, 1, 1f, true));
            Assert.False(BikeRules.RiderAllowed(5, 5, 2, 1, 1f, true));
            Assert.False(BikeRules.RiderAllowed(0, 0, 1, 1, 1f, true));
            Assert.False(BikeRules.RiderAllowed(5, 5, 1, 1, 1f, false));
            // MountAllowed also accepts 0 as the second id, and its distance limit lies between
            // 3.5 and 3.6, with NaN refused.
            Assert.True(BikeRules.MountAllowed(5, 0, 1, 1, 3.5f, true));
            Assert.True(BikeRules.MountAllowed(5, 5, 1, 1, 1f, true));
            Assert.False(BikeRules.MountAllowed(5, 6, 1, 1, 1f, true));
            Assert.False(BikeRules.MountAllowed(5, 0, 1, 1, 3.6f, true));
            Assert.False(BikeRules.MountAllowed(5, 0, 1, 1, float.NaN, true));
            Assert.False(BikeRules.MountAllowed(5, 0, 2, 1, 1f, true));
        }

        [Fact]
        public void InputIsFreshOnlyForAPositiveTimeUnderASecondOld()
        {
            // Half a second old is fresh, a full second old is stale, a stamp of 0 is never fresh,
            // and a stamp later than the current time is rejected.
            Assert.True(BikeRules.Fresh(10f, 9.5f));
            Assert.False(BikeRules.Fresh(10f, 9f));
            Assert.False(BikeRules.Fresh(0.5f, 0f));
            Assert.False(BikeRules.Fresh(9f, 10f));
        }

        [Fact]
        public void SteeringEasesAtSevenPerSecondSnapsNearTheTargetAndCapsTheStep()
        {
            // Input 1 targets 30 degrees and eases by 1 - e^(-7 × 0.02), so starting from 0 the
            // angle reaches about 30 × 0.1306 = 3.92.
            World.Near(30f * (1f - Mathf.Exp(-0.14f)), BikeRules.Steer(0f, 1f, 0.02f), 0.001f);
            // Starting 0.03 short of the target, the angle snaps straight to 30.
            Assert.Equal(30f, BikeRules.Steer(29.97f, 1f, 0.02f));
            // A 1 s step gives the same angle as 0.05 s, so the step is capped.
            Assert.Equal(BikeRules.Steer(0f, -1f, 0.05f), BikeRules.Steer(0f, -1f, 1f));
            // Input 2 still targets 30, and an angle of 45 is brought to 30 at once.
            Assert.Equal(30f, BikeRules.Steer(45f, 2f, 0.02f));
        }

        [Fact]
        public void BrakingTargetsAndSpeedSteps()
        {
            // Braking needs input -1 at speed 0.5; speed 0.01 or input -0.05 is not enough.
            Assert.True(BikeRules.Braking(-1f, 0.5f));
            Assert.False(BikeRules.Braking(-1f, 0.01f));
            Assert.False(BikeRules.Braking(-0.05f, 1f));
            // No input targets 0, and reverse with sprint targets -30/36 m/s. Cruise 37 comes out
            // as 10 m/s (36 km/h) and sprint 60 as 42 km/h, so both are capped. The trailing -5
            // and 25 bring cruise 20 down to 18 km/h.
            Assert.Equal(0f, BikeRules.Target(0f, false, 20f, 30f, 0f));
            World.Near(-30f / 36f, BikeRules.Target(-1f, true, 20f, 30f, 0f), 0.0001f);
            World.Near(10f, BikeRules.Target(1f, false, 37f, 42f, 15f), 0.0001f);
            World.Near(42f / 3.6f, BikeRules.Target(1f, true, 20f, 60f, 0f), 0.0001f);
            World.Near(18f / 3.6f, BikeRules.Target(1f, false, 20f, 30f, -5f, 25f), 0.0001f);
            // Pedaling for 0.02 s from 0 gives 0.08, which is 4 m/s², and braking from 5 gives
            // 4.88, which is 6 m/s². With neither, speed holds at 5. The target is never passed, a
            // 1 s step counts as 0.05 s (5 + 4 × 0.05 = 5.2), and NaN resets to 0.
            World.Near(0.08f, BikeRules.StepSpeed(0f, 10f, true, false, 0.02f), 0.0001f);
            World.Near(4.88f, BikeRules.StepSpeed(5f, 10f, false, true, 0.02f), 0.0001f);
            Assert.Equal(5f, BikeRules.StepSpeed(5f, 10f, false, false, 0.02f));
            Assert.Equal(10f, BikeRules.StepSpeed(9.99f, 10f, true, false, 0.02f));
            World.Near(5.2f, BikeRules.StepSpeed(5f, 10f, true, false, 1f), 0.0001f);
            Assert.Equal(0f, BikeRules.StepSpeed(float.NaN, 10f, true, false, 0.02f));
        }

        [Fact]
        public void EffortIsStaminaPerSecondForTheCappedStep()
        {
            // Cost is dt times the pedal or sprint rate: 0.02 × 4 = 0.08 and 0.02 × 10 = 0.2. A 1
            // s step counts as 0.05 (0.05 × 4 = 0.2), and zero time costs nothing.
            World.Near(0.08f, BikeRules.Effort(0.02f, false, 4f, 10f), 0.0001f);
            World.Near(0.2f, BikeRules.Effort(0.02f, true, 4f, 10f), 0.0001f);
            World.Near(0.2f, BikeRules.Effort(1f, false, 4f, 10f), 0.0001f);
            Assert.Equal(0f, BikeRules.Effort(0f, true, 4f, 10f));
        }

        [Fact]
        public void YawLeanPitchAndCartCorrectionFollowTheirFormulasAndCaps()
        {
            // The yaw rate is capped at 48 and is 0 at speed 0.01; lean is capped at -8 and is 0
            // when the flag is off.
            World.Near(26.587f, BikeRules.YawRate(5f, 10f), 0.01f);
            Assert.Equal(48f, BikeRules.YawRate(11f, 30f));
            Assert.Equal(0f, BikeRules.YawRate(0.01f, 10f));
            Assert.Equal(-8f, BikeRules.Lean(5f, 10f, true));
            World.Near(-0.1073f, BikeRules.Lean(1f, 2f, true), 0.001f);
            Assert.Equal(0f, BikeRules.Lean(5f, 10f, false));
            // Pitch is atan(0.2 / 0.98) ≈ 11.535 degrees, capped at 25. It is 0 when the flag is
            // off or the second value is as low as 0.05.
            World.Near(11.535f, BikeRules.TerrainPitch(0.2f, 0.98f, true), 0.01f);
            Assert.Equal(25f, BikeRules.TerrainPitch(1f, 0.2f, true));
            Assert.Equal(0f, BikeRules.TerrainPitch(0.2f, 0.98f, false));
            Assert.Equal(0f, BikeRules.TerrainPitch(0.2f, 0.05f, true));
            // The correction is 0.6 for a 0.02 s step and -1.5 for a 1 s step, which equals 30 per
            // second over a capped 0.05 s.
            World.Near(0.6f, BikeRules.CartCorrection(0f, 10f, 0f, 0.02f), 0.0001f);
            World.Near(-0.09f, BikeRules.CartCorrection(5f, 4.9f, 0.01f, 0.02f), 0.0001f);
            World.Near(-1.5f, BikeRules.CartCorrection(5f, 0f, 0f, 1f), 0.0001f);
        }

        [Fact]
        public void HeadingFallsBackToRightCrossUpWhenPitchedVertical()
        {
            // With a small pitch and roll, yaw 90 still faces world right. When pitched straight
            // down, the heading falls back to right crossed with up and gives the same. SafeUp
            // turns a too-tilted vector into world up.
            World.Near(0f, Vector3.Distance(Vector3.right, BikeStability.Forward(Quaternion.Euler(10f, 90f, 5f))), 0.0001f);
            World.Near(0f, Vector3.Distance(Vector3.right, BikeStability.Forward(Quaternion.Euler(-90f, 90f, 0f))), 0.0001f);
            Assert.Equal(Vector3.up, BikeStability.SafeUp(new Vector3(1f, 0.4f, 0f)));
        }

        [Fact]
        public void ThePullPointLeadsByOneStepOfTravelCappedAtTheLeadLimit()
        {
            // At speed 10 and 0.02 s, the pull point leads Anchor by one step of travel, 0.2 along
            // z. At speed 20 for 1 s it stops at LeadLimit. Steering gives a positive yaw, but a
            // near-zero speed gives none.
            CartPlan plan = BikeCartDrive.Plan(Vector3.zero, Quaternion.identity, Vector3.up, 10f, 0f, 0f, 0.02f, Vector3.zero);
            World.Near(0f, Vector3.Distance(BikeCartDrive.Anchor + new Vector3(0f, 0f, 0.2f), plan.Position), 0.0001f);
            plan = BikeCartDrive.Plan(Vector3.zero, Quaternion.identity, Vector3.up, 20f, 0f, 0f, 1f, Vector3.zero);
            World.Near(0f, Vector3.Distance(BikeCartDrive.Anchor + new Vector3(0f, 0f, BikeCartDrive.LeadLimit), plan.Position), 0.0001f);
            Assert.True(BikeCartDrive.Plan(Vector3.zero, Quaternion.identity, Vector3.up, 5f, 10f, 0f, 0.02f, Vector3.zero).YawRate > 0f);
            Assert.Equal(0f, BikeCartDrive.Plan(Vector3.zero, Quaternion.identity, Vector3.up, 0.01f, 10f, 20f, 0.02f, Vector3.zero).YawRate);
        }

        [Fact]
        public void TheGroundSampleTakesTheHighestStepAndIgnoresTheBikeItemsAndWalls()
        {
            using World world = new World();
            Transform bike = world.Bike.transform;
            // On open ground the sample is found with height equal to Clearance and an up normal,
            // and Near accepts it.
            BikeSurface ground = BikeMotor.Sample(bike, bike.position, Vector3.forward, null);
            Assert.True(ground.Found);
            World.Near(BikeMotor.Clearance, ground.Height, 0.0001f);
            Assert.Equal(Vector3.up, ground.Normal);
            Assert.True(BikeMotor.Near(bike.position, ground));
            // A box 1.5 up and ahead, and an ItemDrop box behind, must leave the sampled height
            // unchanged.
            GameObject wall = new GameObject("wall");
            wall.transform.position = bike.position + new Vector3(0f, 1.5f, 1.5f);
            wall.AddComponent<BoxCollider>();
            GameObject item = new GameObject("item");
            item.transform.position = bike.position + new Vector3(0f, 0.25f, -1.5f);
            item.AddComponent<BoxCollider>();
            item.AddComponent<ItemDrop>();
            World.Near(BikeMotor.Clearance, BikeMotor.Sample(bike, bike.position, Vector3.forward, null).Height, 0.0001f);
            // A unit BoxCollider centred 0.2 below and ahead has its top 0.3 above the bike, so
            // the highest step gives y + 0.3 + Clearance.
            GameObject step = new GameObject("step");
            step.transform.position = bike.position + new Vector3(0f, -0.2f, 1.5f);
            step.AddComponent<BoxCollider>();
            World.Near(bike.position.y + 0.3f + BikeMotor.Clearance, BikeMotor.Sample(bike, bike.position, Vector3.forward, null).Height, 0.0001f);
        }

        [Fact]
        public void LinksPointTheirLengthFromOneEndToTheOther()
        {
            NativePart tube = ModelSpec.Parts().First(part => part.Name == "Top timber tube");
            // The end of the tube is its centre plus half its length along its rotated x axis, and
            // it must land at (0, 1.32, 0.76).
            Vector3 end = BikeModel.V(tube.Position) + Quaternion.Euler(BikeModel.V(tube.Rotation)) * Vector3.right * (tube.Size.X / 2f);
            World.Near(0f, Vector3.Distance(new Vector3(0f, 1.32f, 0.76f), end), 0.0001f);
            NativePart neck = ModelSpec.Parts().First(part => part.Name == "Handlebar neck");
            // The neck is turned 90 degrees about z and is 0.16 long.
            World.Near(90f, neck.Rotation.Z, 0.0001f);
            World.Near(0.16f, neck.Size.X, 0.0001f);
        }
    }
}
