/*
 * Blocks selected ZInput button queries while the local player sits on a bike, and checks whether
 * a position lies under a ward that a given actor may use. BikeInput.Block records the frame on
 * which the player was last seen in a BikeSeat. Each of the three Harmony prefixes asks Block
 * before GetButtonDown, GetButton or GetButtonUp runs, and a blocked name reads as not pressed.
 * WardAccess reaches PrivateArea's private area list and methods through reflection handles that
 * are looked up once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PedalBike
{
    internal static class BikeInput
    {
        /// <summary>
        /// Starts at -100 so that Block's one-frame window stays closed until Mark first runs.
        /// </summary>
        private static int seatedFrame = -100;
        internal static bool UIBlocked
        {
            get
            {
                return InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible() ||
                    (Chat.instance && Chat.instance.HasFocus()) || Minimap.IsOpen() || StoreGui.IsVisible() ||
                    Hud.IsPieceSelectionVisible() || Hud.InRadial();
            }
        }
        internal static void Mark() { seatedFrame = Time.frameCount; }
        internal static bool Block(string name)
        {
            Player player = Player.m_localPlayer;
            if (player && player.GetDoodadController() is BikeSeat) Mark();
            // Calls on the marked frame and the frame after it still block. If the player was last
            // seated on frame 100, a call on frame 101 blocks and one on frame 102 does not, so
            // input stays held back for one frame after leaving the seat.
            if (Time.frameCount - seatedFrame > 1) return false;
            // Inside the window, only names that BikeRules.Reserved accepts are suppressed.
            return BikeRules.Reserved(name);
        }
    }

    [HarmonyPatch(typeof(ZInput), "GetButtonDown", new Type[] { typeof(string) })]
    internal static class BikeButtonDown
    {
        // Returning false skips the original method, so the caller receives the false written to
        // __result. Returning true lets the original run. __0 is the button name.
        private static bool Prefix(string __0, ref bool __result)
        {
            if (!BikeInput.Block(__0)) return true;
            __result = false; return false;
        }
    }

    [HarmonyPatch(typeof(ZInput), "GetButton", new Type[] { typeof(string) })]
    internal static class BikeButtonHeld
    {
        private static bool Prefix(string __0, ref bool __result)
        {
            if (!BikeInput.Block(__0)) return true;
            __result = false; return false;
        }
    }

    [HarmonyPatch(typeof(ZInput), "GetButtonUp", new Type[] { typeof(string) })]
    internal static class BikeButtonUp
    {
        private static bool Prefix(string __0, ref bool __result)
        {
            if (!BikeInput.Block(__0)) return true;
            __result = false; return false;
        }
    }

    internal static class WardAccess
    {
        private static readonly BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;
        private static readonly FieldInfo Areas = typeof(PrivateArea).GetField("m_allAreas", BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly MethodInfo Enabled = typeof(PrivateArea).GetMethod("IsEnabled", Flags);
        private static readonly MethodInfo Inside = typeof(PrivateArea).GetMethod("IsInside", Flags);
        private static readonly MethodInfo Permitted = typeof(PrivateArea).GetMethod("IsPermitted", Flags);
        /// <summary>
        /// Returns true when no enabled ward contains the position, or when a covering ward was
        /// created by the actor or permits it. Returns false if any reflected member is missing or
        /// a call throws.
        /// </summary>
        internal static bool Allowed(Vector3 position, long actor)
        {
            if (Areas == null || Enabled == null || Inside == null || Permitted == null) return false;
            bool covered = false;
            try
            {
                foreach (PrivateArea area in (IEnumerable<PrivateArea>)Areas.GetValue(null))
                {
                    // Skips destroyed or disabled wards and any ward that does not contain the
                    // position, tested with a radius of 0.
                    if (!area || !(bool)Enabled.Invoke(area, null) || !(bool)Inside.Invoke(area, new object[] { position, 0f })) continue;
                    covered = true;
                    Piece piece = area.GetComponent<Piece>();
                    if ((piece && piece.GetCreator() == actor) || (bool)Permitted.Invoke(area, new object[] { actor })) return true;
                }
                // Reached only when no covering ward accepted the actor, so coverage by any ward
                // denies access.
                return !covered;
            }
            catch (Exception exception) { BikePlugin.Error("Ward access validation failed", exception); return false; }
        }
    }
}
