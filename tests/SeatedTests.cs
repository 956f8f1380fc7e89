/*
 * Checks how a mounted rider is handled: held movement keys and the reserved buttons read as
 * cleared while seated and return only on the second frame after dismounting, the 4×2 cargo chest
 * opens only when no one rides, and the hammer cannot remove an occupied bike.
 */
using UnityEngine;
using Xunit;

namespace PedalBike.Tests
{
    public class SeatedTests
    {
        [Fact]
        public void SeatedControlsAreClearedAndReservedButtonsReadFalseUntilAFrameAfterDismounting()
        {
            using World world = new World();
            world.Mount();
            // While seated, this chord must leave move direction, run, jump and auto-run all
            // cleared.
            Host.Hold("W+LeftShift+Space+Q");
            Host.Frame();
            Assert.Equal(Vector3.zero, world.Player.m_moveDir);
            Assert.False(world.Player.m_run || world.Player.m_jump || world.Player.m_autoRun);
            Assert.False(ZInput.GetButton("Run") || ZInput.GetButton("Jump") || ZInput.GetButton("AutoRun"));
            // Only some buttons are blocked: "JoyUse" is reserved for the bike, while "Attack"
            // passes through.
            Assert.True(BikeInput.Block("JoyUse"));
            Assert.False(BikeInput.Block("Attack"));
            world.Player.StopDoodadControl();
            Assert.False(world.Player.IsAttached());
            // The first frame after dismounting still reads run as false; run and forward movement
            // come back only on the next frame.
            Host.Frame();
            Assert.False(world.Player.m_run);
            Assert.False(ZInput.GetButton("Run"));
            Host.Frame();
            Assert.True(world.Player.m_run);
            Assert.True(ZInput.GetButton("Run"));
            Assert.Equal(Vector3.forward, world.Player.m_moveDir);
        }

        [Fact]
        public void TheChestOpensTheFourByTwoCargoWhenFreeAndRefusesWhileARiderSits()
        {
            using World world = new World();
            BikeCargo chest = world.Bike.GetComponentInChildren<BikeCargo>();
            Container cargo = world.Bike.GetComponent<Container>();
            world.Look(chest);
            world.Hold("E", 0.1f);
            Assert.True(InventoryGui.IsVisible());
            Assert.True(cargo.IsInUse());
            // 4 wide by 2 high gives the 8 slots named in the test.
            Assert.Equal(8, cargo.m_width * cargo.m_height);
            InventoryGui.Hide();
            Assert.False(cargo.IsInUse());

            world.Mount();
            Assert.False(chest.Interact(world.Player, false, false));
            Assert.False(cargo.Interact(world.Player, false, false));
            Assert.False(InventoryGui.IsVisible());
            // Records the message count so that only messages raised by the request below are
            // inspected.
            int shown = world.Player.m_messages.Count;
            // A direct open request over the network must also be refused, leaving exactly one
            // "$msg_inuse" message.
            world.Bike.GetComponent<ZNetView>().InvokeRPC("RPC_RequestOpen", world.Player.GetPlayerID());
            Assert.False(InventoryGui.IsVisible());
            Assert.False(cargo.IsInUse());
            Assert.Equal("$msg_inuse", Assert.Single(world.Player.m_messages.GetRange(shown, world.Player.m_messages.Count - shown)));
        }

        [Fact]
        public void TheHammerCannotRemoveTheBikeWhileARiderSitsAndRemovesItWhenEmpty()
        {
            using World world = new World();
            Piece piece = world.Bike.GetComponent<Piece>();
            world.Mount();
            Assert.False(world.Player.RemovePiece(piece));
            Host.Frame();
            // The Unity object converts to false once destroyed, so true here means the refused
            // removal left the bike in place.
            Assert.True(world.Bike);
            world.Player.StopDoodadControl();
            Assert.True(world.Player.RemovePiece(piece));
            Host.Frame();
            Assert.False(world.Bike);
        }
    }
}
