/*
 * Drives a seated rider through held keys and simulated time to check mounting, pedaling and the
 * ways a seat is freed. world.Mount seats the player, world.Hold holds a key combination such as
 * "W+LeftShift" for a number of seconds, Host.Hold sets the keys for later frames, and Host.Run
 * and Host.Frame advance time. Every test starts from a fresh World. The checks cover refusals and
 * their message, cruise, sprint, steering, braking and reversing, stamina exhaustion, dismounting
 * with E, the five-second lease, a lost rider key, and a rider who dies or teleports.
 */
using System;
using UnityEngine;
using Xunit;

namespace PedalBike.Tests
{
    public class RideTests
    {
        /// <summary>
        /// Every refused mount must leave this as the player's last message.
        /// </summary>
        private const string Busy = "The bike is in use.";

        [Fact]
        public void UseOnTheSeatSeatsTheRiderWithTheControlsMessage()
        {
            using World world = new World();
            world.Mount();
            // After mounting, the controller holds the player's id as Rider, the seat is the
            // player's doodad controller and the seat's Anchor is the attach point.
            Assert.Equal(world.Player.GetPlayerID(), world.Controller.Rider);
            Assert.Same(world.Seat, world.Player.GetDoodadController());
            Assert.Same(world.Seat.Anchor, world.Player.GetAttachPoint());
            // m_messages[^1] is the latest message; the controls hint must begin with "W pedal".
            Assert.StartsWith("W pedal", world.Player.m_messages[^1]);
        }

        [Fact]
        public void MountIsRefusedWhileAnotherRidesFromTooFarWithTheCargoOpenOrInAWard()
        {
            // Each action sets up one refusal on its own world: another id (99) already under
            // "pb_rider_v1", the player moved to (0, 0, -2), or the cargo opened with E.
            // Interacting with the seat afterwards must leave the player standing with the Busy
            // message.
            foreach (Action<World> refusal in new Action<World>[]
            {
                world => world.Zdo.Set("pb_rider_v1", 99L),
                world => world.Player.transform.position = new Vector3(0f, 0f, -2f),
                world =>
                {
                    world.Look(world.Bike.GetComponentInChildren<BikeCargo>());
                    world.Hold("E", 0.1f);
                    Assert.True(InventoryGui.IsVisible());
                }
            })
            {
                using World world = new World();
                refusal(world);
                world.Seat.Interact(world.Player, false, false);
                Assert.False(world.Player.IsAttached());
                Assert.Equal(Busy, world.Player.m_messages[^1]);
            }

            // A guard_stone ward created by player 99 and placed on the bike blocks this player
            // from mounting.
            using (World world = new World())
            {
                GameObject ward = new GameObject("guard_stone");
                ward.transform.position = world.Bike.transform.position;
                ward.AddComponent<Piece>().SetCreator(99L);
                PrivateArea area = ward.AddComponent<PrivateArea>();
                world.Seat.Interact(world.Player, false, false);
                Assert.False(world.Player.IsAttached());
                Assert.False(WardAccess.Allowed(world.Bike.transform.position, world.Player.GetPlayerID()));
                Assert.True(WardAccess.Allowed(world.Bike.transform.position, 99L));
                // Being in m_permitted grants access, and so does a disabled ward with an empty
                // list; mounting then succeeds.
                area.m_permitted.Add(world.Player.GetPlayerID());
                Assert.True(WardAccess.Allowed(world.Bike.transform.position, world.Player.GetPlayerID()));
                area.m_enabled = false;
                area.m_permitted.Clear();
                Assert.True(WardAccess.Allowed(world.Bike.transform.position, world.Player.GetPlayerID()));
                world.Mount();
            }
        }

        [Fact]
        public void WPedalsShiftSprintsADSteerAndSBrakesThenReverses()
        {
            using World world = new World();
            world.Mount();
            // The stamina taken before pedaling is the baseline for the pedaling cost.
            float stamina = world.Player.GetStamina();
            world.Hold("W", 3f);
            // Three seconds of W settle at 20 km/h expressed in m/s (about 5.56) and cost between
            // 10 and 12 stamina.
            World.Near(20f / 3.6f, world.Controller.Speed);
            Assert.InRange(stamina - world.Player.GetStamina(), 10f, 12f);
            world.Hold("W+LeftShift", 2f);
            // Adding LeftShift reaches 30 km/h (about 8.33 m/s) with Sprinting set.
            World.Near(30f / 3.6f, world.Controller.Speed);
            Assert.True(world.Controller.Sprinting);
            world.Hold("W+D", 1f);
            // Holding D steers to +30 degrees and slows the bike to 18 km/h, while the bike's own
            // rotation stays at identity within 0.01 degrees.
            World.Near(30f, world.Controller.SteeringAngle);
            World.Near(18f / 3.6f, world.Controller.Speed);
            World.Near(0f, Quaternion.Angle(Quaternion.identity, world.Bike.transform.rotation), 0.01f);
            world.Hold("W+A", 1f);
            World.Near(-30f, world.Controller.SteeringAngle, 0.2f);
            // Half a second of S from a forward roll brakes the speed to about 2.3 m/s, give or
            // take 0.35.
            Host.Hold("S");
            Host.Run(0.5f);
            World.Near(2.3f, world.Controller.Speed, 0.35f);
            // A further 3.5 s of S reverses at -30/36 m/s, which is 3 km/h backwards, and this
            // still counts as pedaling.
            world.Hold("S", 3.5f);
            World.Near(-30f / 36f, world.Controller.Speed);
            Assert.True(world.Controller.Pedaling);
        }

        [Fact]
        public void OutOfStaminaTheRiderIsTiredAndCoastsUntilFiveAreBack()
        {
            using World world = new World();
            world.Mount();
            world.Hold("W", 1f);
            // All stamina is drained after one second of pedaling while W stays held.
            world.Player.UseStamina(world.Player.GetStamina());
            Host.Hold("W");
            Host.Run(0.3f);
            Assert.True(world.Controller.Exhausted);
            Assert.False(world.Controller.Pedaling);
            // Within 0.3 s the rider is exhausted, stops pedaling and falls more than 0.1 below
            // the cruise speed.
            Assert.True(world.Controller.Speed < 20f / 3.6f - 0.1f);
            Host.Run(1f);
            Assert.True(world.Controller.Exhausted);
            // The rider is still tired 1.3 s after draining and recovered by 1.7 s, and pedaling
            // resumes because W is still held.
            Host.Run(0.4f);
            Assert.False(world.Controller.Exhausted);
            Assert.True(world.Controller.Pedaling);
        }

        [Fact]
        public void EDismountsOnlyAfterTheMountingPressIsLetGoAndDoesNotMountAgain()
        {
            using World world = new World();
            // Holding E for a full second while looking at the seat mounts the player, and that
            // same press must not dismount.
            world.Look(world.Seat);
            Host.Hold("E");
            Host.Run(1f);
            Assert.True(world.Player.IsAttached());
            // Holding "-" for 0.1 s comes between the two E presses; the next E press dismounts
            // within one frame.
            world.Hold("-", 0.1f);
            Host.Hold("E");
            Host.Frame();
            Assert.False(world.Player.IsAttached());
            // Keeping E held for another half second must not mount again, and the player ends at
            // the local dismount point (-1, 0.2, -0.28).
            Host.Run(0.5f);
            Assert.False(world.Player.IsAttached());
            Assert.False(world.Controller.Occupied);
            World.Near(0f, Vector3.Distance(world.Bike.transform.TransformPoint(new Vector3(-1f, 0.2f, -0.28f)), world.Player.transform.position), 0.01f);
        }

        [Fact]
        public void WithoutLeaseTheOwnerFreesTheSeatAfterFiveSecondsAndTheSeatStandsTheRiderUp()
        {
            using World world = new World();
            world.Mount();
            // With the seat disabled, the controller still counts as occupied at 4.5 s and is free
            // by 5.5 s. The player stays attached until the seat is enabled again, and one frame
            // later the player is stood up.
            world.Seat.enabled = false;
            Host.Run(4.5f);
            Assert.True(world.Controller.Occupied);
            Host.Run(1f);
            Assert.False(world.Controller.Occupied);
            Assert.True(world.Player.IsAttached());
            world.Seat.enabled = true;
            Host.Frame();
            Assert.False(world.Player.IsAttached());
            Assert.Null(world.Player.GetDoodadController());
        }

        [Fact]
        public void ALostRiderKeyStandsTheRiderUpOnlyAfterTheGrace()
        {
            using World world = new World();
            world.Mount();
            // Clearing the rider key to 0 keeps the player seated for the first second and stands
            // them up by the second.
            world.Zdo.Set("pb_rider_v1", 0L);
            Host.Run(1f);
            Assert.True(world.Player.IsAttached());
            Host.Run(1f);
            Assert.False(world.Player.IsAttached());
        }

        [Fact]
        public void ADeadOrTeleportingRiderIsFreedAtOnce()
        {
            // Each action marks the player dead or teleporting; either must free the seat and the
            // player within half a second.
            foreach (Action<Player> leave in new Action<Player>[] { player => player.m_dead = true, player => player.m_teleporting = true })
            {
                using World world = new World();
                world.Mount();
                leave(world.Player);
                Host.Run(0.5f);
                Assert.False(world.Controller.Occupied);
                Assert.False(world.Player.IsAttached());
            }
        }
    }
}
