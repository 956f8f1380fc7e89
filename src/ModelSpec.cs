/*
 * Builds the bike's model as a list of NativePart entries. Each entry names a source prefab and
 * child mesh, a local position, a scale, Euler angles and a group: Body, Steering, Crank, a wheel
 * or a pedal. Link turns two endpoints into a beam stretched between them, so most of the frame,
 * fork, rack and crank is given only by endpoints. Parts returns a fresh list on every call. The
 * five point fields are read by Parts itself for the crank pivot, stem and grips.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PedalBike
{
    internal static class ModelSpec
    {
        internal static readonly P CrankPivot = new P(0f, 0.56f, -0.12f);
        internal static readonly P StemBase = new P(0f, 0.84f, -0.24f);
        internal static readonly P HandlebarCenter = new P(0f, 1.00f, -0.24f);
        internal static readonly P LeftGrip = new P(-0.34f, 1.00f, -0.24f);
        internal static readonly P RightGrip = new P(0.34f, 1.00f, -0.24f);

        /// <summary>
        /// The beam's length goes on the X scale and the width on Y and Z; the angles turn local X
        /// onto the segment. For the down tube from (0, 0.56, -0.12) to (0, 1.32, 0.76), dy = 0.76
        /// and dz = 0.88, so the length is about 1.163, the Y angle is atan2(-0.88, 0) = -90 and
        /// the Z angle is atan2(0.76, 0.88) ≈ 40.8.
        /// </summary>
        private static void Link(List<NativePart> parts, string name, P from, P to, float width, string group = "Body")
        {
            double dx = to.X - from.X, dy = to.Y - from.Y, dz = to.Z - from.Z;
            float length = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            parts.Add(new NativePart(name, "wood_beam", "new",
                new P((from.X + to.X) / 2f, (from.Y + to.Y) / 2f, (from.Z + to.Z) / 2f),
                new P(length, width, width),
                new P(0f, (float)(Math.Atan2(-dz, dx) * 180d / Math.PI),
                    (float)(Math.Atan2(dy, Math.Sqrt(dx * dx + dz * dz)) * 180d / Math.PI)), group));
        }

        internal static List<NativePart> Parts()
        {
            var parts = new List<NativePart>();
            // r is the crank pivot, t the seat junction and s the front junction; the three tubes
            // between them form the main triangle.
            P r = CrankPivot, t = new P(0f, 1.08f, -0.28f), s = new P(0f, 1.32f, 0.76f);
            Link(parts, "Top timber tube", t, s, 0.105f);
            Link(parts, "Down timber tube", r, s, 0.12f);
            Link(parts, "Seat timber tube", r, t, 0.11f);
            // Paired stays at x = ±0.12 run from the crank and seat junctions to the rear axle
            // point at y 0.48, z -0.9.
            foreach (float x in new float[] { -0.12f, 0.12f })
            {
                Link(parts, "Chain stay", new P(x, 0.56f, -0.12f), new P(x, 0.48f, -0.9f), 0.075f);
                Link(parts, "Seat stay", new P(x, 1.08f, -0.28f), new P(x, 0.48f, -0.9f), 0.075f);
            }
            // The wheels sit at their group's origin, so their placement comes from the group
            // rather than from this entry.
            parts.Add(new NativePart("Front wheel", "Cart", "Wheel1/default", new P(), new P(0.14f, 0.92f, 0.92f), new P(), "FrontWheel"));
            parts.Add(new NativePart("Rear wheel", "Cart", "Wheel1/default", new P(), new P(0.14f, 0.92f, 0.92f), new P(), "RearWheel"));
            foreach (float z in new float[] { 1f, -0.9f })
                parts.Add(new NativePart("Wheel bronze axle", "Copper", "model", new P(0f, 0.48f, z), new P(0.27f, 0.1f, 0.1f), new P(), "Body"));
            // The fork legs rise from the Steering group's origin to the stem base height.
            foreach (float x in new float[] { -0.1f, 0.1f })
                Link(parts, "Steering fork", new P(x, 0f, 0f), new P(x, StemBase.Y, StemBase.Z), 0.065f, "Steering");
            Link(parts, "Fork crown", new P(-0.1f, StemBase.Y, StemBase.Z), new P(0.1f, StemBase.Y, StemBase.Z), 0.09f, "Steering");
            Link(parts, "Handlebar neck", StemBase, HandlebarCenter, 0.08f, "Steering");
            Link(parts, "Straight handlebar", new P(-0.44f, HandlebarCenter.Y, HandlebarCenter.Z), HandlebarCenter, 0.065f, "Steering");
            Link(parts, "Straight handlebar", HandlebarCenter, new P(0.44f, HandlebarCenter.Y, HandlebarCenter.Z), 0.065f, "Steering");
            foreach (P grip in new P[] { LeftGrip, RightGrip })
                parts.Add(new NativePart("Handlebar grip", "wood_beam", "new", grip, new P(0.19f, 0.075f, 0.075f), new P(), "Steering"));
            // Three slats at x = -0.105, 0 and 0.105. The middle one is 0.38 long and the outer
            // ones 0.30. Each is turned 90 degrees about Y.
            for (int i = -1; i <= 1; i++)
                parts.Add(new NativePart("Wood saddle", "wood_beam", "new", new P(i * 0.105f, 1.15f, -0.28f),
                    new P(0.38f - Math.Abs(i) * 0.08f, 0.08f, 0.10f), new P(0f, 90f, 0f), "Body"));
            // Rear wood rack above the rear wheel, with the chest sitting on it
            foreach (float x in new float[] { -0.28f, 0.28f })
            {
                // Each brace starts at x * 0.45 (±0.126) near axle height and meets its rail at
                // height 0.94.
                Link(parts, "Rear rack brace", new P(x * 0.45f, 0.49f, -0.9f), new P(x, 0.94f, -0.9f), 0.055f);
                Link(parts, "Rear rack rail", new P(x, 0.94f, -1.18f), new P(x, 0.94f, -0.64f), 0.06f);
            }
            parts.Add(new NativePart("Cargo chest body", "piece_chest_wood", "New/woodchest", new P(0f, 1.11f, -0.92f), new P(0.60f, 0.30f, 0.48f), new P(), "Body"));
            parts.Add(new NativePart("Cargo chest lid", "piece_chest_wood", "New/woodchesttop_closed", new P(0f, 1.29f, -0.92f), new P(0.60f, 0.10f, 0.48f), new P(), "Body"));
            Link(parts, "Wood drive shaft", new P(0.17f, 0.56f, -0.12f), new P(0.17f, 0.48f, -0.9f), 0.045f);
            // The crank parts are placed around the Crank group's origin. The left arm reaches
            // toward +z and the right toward -z, so the pedals sit opposite each other.
            parts.Add(new NativePart("Crank bronze gear", "Cart", "Wheel1/default", new P(0.14f, 0f, 0f), new P(0.05f, 0.25f, 0.25f), new P(), "Crank"));
            Link(parts, "Crank axle", new P(-0.22f, 0f, 0f), new P(0.22f, 0f, 0f), 0.06f, "Crank");
            Link(parts, "Left crank arm", new P(-0.22f, 0f, 0f), new P(-0.22f, 0f, 0.19f), 0.055f, "Crank");
            Link(parts, "Right crank arm", new P(0.22f, 0f, 0f), new P(0.22f, 0f, -0.19f), 0.055f, "Crank");
            foreach (string pedal in new string[] { "LeftPedal", "RightPedal" })
                parts.Add(new NativePart("Pedal block", "wood_beam", "new", new P(), new P(0.17f, 0.055f, 0.105f), new P(), pedal));
            foreach (P joint in new P[] { r, t, s })
                parts.Add(new NativePart("Frame bronze joint", "Copper", "model", joint, new P(0.17f, 0.13f, 0.16f), new P(), "Body"));
            // Six nails: z below -0.5 sits at rear-axle height 0.48, z above 0 at 1.30 near the
            // front junction, and the rest at the crank height 0.56.
            foreach (float x in new float[] { -0.08f, 0.08f })
                foreach (float z in new float[] { -0.9f, -0.12f, 0.76f })
                    parts.Add(new NativePart("Frame bronze nail", "Copper", "model",
                        new P(x, z < -0.5f ? 0.48f : z > 0f ? 1.30f : 0.56f, z), new P(0.035f, 0.06f, 0.06f), new P(), "Body"));
            return parts;
        }
    }
}
