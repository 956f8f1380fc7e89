using System;
using System.IO;
using HarmonyLib;
using PedalBike;
using UnityEngine;
using Xunit;

// The stand-in's state is global, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PedalBike.Tests
{
    // The example's start path: plugin, the game's prefabs, ground, the local player, and the
    // bike placed from the Hammer 2.5 m ahead of the player. Console output is captured.
    internal sealed class World : IDisposable
    {
        private readonly TextWriter console = System.Console.Out;
        internal readonly StringWriter Output = new StringWriter();
        internal BikePlugin Plugin;
        internal Player Player;
        internal GameObject Bike;

        internal World(bool place = true)
        {
            System.Console.SetOut(Output);
            Host.Reset();
            Plugin = Host.LoadPlugin<BikePlugin>();
            if (!place) return;
            Host.LoadVanillaPrefabs();
            Host.MakeGround();
            Player = Host.SpawnPlayer(Vector3.zero);
            Bike = Host.PlaceFromHammer(BikePlugin.PrefabName, new Vector3(0f, 0f, 2.5f), Quaternion.identity);
            Host.Frame();
        }

        internal BikeController Controller => Bike.GetComponent<BikeController>();
        internal BikeSeat Seat => Bike.GetComponentInChildren<BikeSeat>();
        internal ZDO Zdo => Bike.GetComponent<ZNetView>().GetZDO();

        // Holds the keys that long, then lets them go.
        internal void Hold(string keys, float seconds)
        {
            Host.Hold(keys);
            Host.Run(seconds);
            Host.Hold("-");
        }

        // The mouse wheel moves for one frame.
        internal static void Scroll(float wheel)
        {
            ZInput.SetScroll(wheel);
            Host.Frame();
            ZInput.SetScroll(0f);
        }

        internal void Look(Component part)
        {
            Player.m_hovering = part.gameObject;
        }

        internal void Mount()
        {
            Host.Frame();
            Look(Seat);
            Hold("E", 0.2f);
            Host.Run(0.1f);
            Assert.True(Player.IsAttached());
        }

        internal static void Near(float expected, float actual, float tolerance = 0.05f)
        {
            Assert.InRange(actual, expected - tolerance, expected + tolerance);
        }

        internal static T Field<T>(object target, string name)
        {
            return Traverse.Create(target).Field(name).GetValue<T>();
        }

        public void Dispose()
        {
            Host.Reset();
            System.Console.SetOut(console);
        }
    }
}
