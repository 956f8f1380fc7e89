/*
 * Poses a rider's skeleton on the bike in LateUpdate, after animation has run. It puts the hips at
 * a seat point in the bike's rider frame, tilts the spine forward, and bends each leg and arm with
 * two-bone IK toward the pedals and grips. Configure supplies the bike and the four target
 * transforms. Bones are found by path in the player's armature and looked up again when the rider
 * changes. The local rider is posed only while attached under this object; another rider only
 * within 3.5 m and with the animator's attach_chair flag set.
 */
using UnityEngine;

namespace PedalBike
{
    public sealed class BikePose : MonoBehaviour
    {
        [SerializeField] private BikeController bike;
        [SerializeField] private Transform leftPedal, rightPedal, leftGrip, rightGrip;
        private Player rider;
        private Transform hips, spine;
        private Transform lu, ll, lf, ru, rl, rf;
        private Transform la, le, lh, ra, re, rh;

        internal void Configure(BikeController b, Transform lp, Transform rp, Transform lg, Transform rg)
        {
            bike = b; leftPedal = lp; rightPedal = rp; leftGrip = lg; rightGrip = rg;
        }

        /// <summary>
        /// A missing bone leaves it and every bone below it null. Reach then skips that limb, and
        /// LateUpdate stops entirely if the hips are missing.
        /// </summary>
        private void Cache(Player p)
        {
            rider = p;
            hips = p.transform.Find("Visual/Armature/Hips");
            if (!hips) return;
            lu = hips.Find("LeftUpLeg"); ll = lu ? lu.Find("LeftLeg") : null; lf = ll ? ll.Find("LeftFoot") : null;
            ru = hips.Find("RightUpLeg"); rl = ru ? ru.Find("RightLeg") : null; rf = rl ? rl.Find("RightFoot") : null;
            spine = hips.Find("Spine");
            Transform chest = hips.Find("Spine/Spine1/Spine2");
            la = chest ? chest.Find("LeftShoulder/LeftArm") : null; le = la ? la.Find("LeftForeArm") : null; lh = le ? le.Find("LeftHand") : null;
            ra = chest ? chest.Find("RightShoulder/RightArm") : null; re = ra ? ra.Find("RightForeArm") : null; rh = re ? re.Find("RightHand") : null;
        }

        /// <summary>
        /// Solves the middle joint by the law of cosines. With l1 = l2 = 0.45 and a target 0.6
        /// away, x = 0.36 / 1.2 = 0.3 along the limb and y = sqrt(0.2025 - 0.09) ≈ 0.335 toward the
        /// pole.
        /// </summary>
        private static void Reach(Transform upper, Transform lower, Transform end, Vector3 target, Vector3 pole)
        {
            if (!upper || !lower || !end) return;
            Vector3 a = upper.position, dir = target - a;
            float l1 = Vector3.Distance(a, lower.position), l2 = Vector3.Distance(lower.position, end.position), len = dir.magnitude;
            if (l1 < 0.001f || l2 < 0.001f || len < 0.001f) return;
            // Clamping the length to between |l1 - l2| and l1 + l2, with a 1 mm margin, keeps the
            // triangle possible, so the root stays real.
            dir /= len; len = Mathf.Clamp(len, Mathf.Abs(l1 - l2) + 0.001f, l1 + l2 - 0.001f);
            Vector3 p = Vector3.ProjectOnPlane(pole, dir).normalized;
            // Used when the pole is nearly parallel to the limb and gives no usable bend
            // direction.
            if (p.sqrMagnitude < 0.01f) p = Vector3.Cross(dir, Vector3.right).normalized;
            float x = (l1 * l1 - l2 * l2 + len * len) / (2f * len);
            float y = Mathf.Sqrt(Mathf.Max(0f, l1 * l1 - x * x));
            Vector3 elbow = a + dir * x + p * y;
            // The end bone's world rotation is restored afterwards, so turning its parents does
            // not twist the hand or foot.
            Quaternion endRotation = end.rotation;
            // Turns the upper bone until the middle joint lands on the solved elbow or knee, then
            // turns the lower bone until the end reaches the clamped target.
            upper.rotation = Quaternion.FromToRotation(lower.position - a, elbow - a) * upper.rotation;
            lower.rotation = Quaternion.FromToRotation(end.position - lower.position, a + dir * len - lower.position) * lower.rotation;
            end.rotation = endRotation;
        }

        private void LateUpdate()
        {
            if (!bike || !bike.Valid || !bike.Occupied) return;
            Player p = Player.GetPlayer(bike.Rider);
            if (!p || p.IsDead()) return;
            // Bones are looked up only when the rider changes or the cached hips were lost.
            if (p != rider || !hips) Cache(p);
            if (!hips) return;
            if (p == Player.m_localPlayer)
            {
                Transform attach = p.GetAttachPoint();
                if (!attach || !attach.IsChildOf(transform)) return; // game no longer seats the local player
            }
            else
            {
                // For remote riders, pose only while they are close to this bike and seated.
                Animator animator = hips.GetComponentInParent<Animator>();
                if ((p.transform.position - transform.position).magnitude > 3.5f || !animator || !animator.GetBool("attach_chair")) return;
            }
            Transform f = bike.RiderFrame;
            // Places the hips 1.28 m up and 0.28 m back in the rider frame.
            Vector3 hipTarget = f.TransformPoint(new Vector3(0f, 1.28f, -0.28f));
            hips.position = hipTarget;
            // Leans the spine 22 degrees about the frame's right axis.
            if (spine) spine.rotation = Quaternion.AngleAxis(22f, f.right) * spine.rotation;
            // Pole vectors point the knees forward and slightly outward, and the elbows down and
            // outward. Feet aim 0.08 m above each pedal.
            Reach(lu, ll, lf, leftPedal.position + f.up * 0.08f, f.forward + f.right * -0.12f);
            Reach(ru, rl, rf, rightPedal.position + f.up * 0.08f, f.forward + f.right * 0.12f);
            Reach(la, le, lh, leftGrip.position, -f.up - f.right * 0.30f);
            Reach(ra, re, rh, rightGrip.position, -f.up + f.right * 0.30f);
        }
    }
}
