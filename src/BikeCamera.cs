/*
 * Replaces GameCamera.GetCameraPosition while the local player sits on a valid bike, orbiting a
 * look point just above the bike. On first use it stores the camera's own m_distance, and Release
 * restores it once the player leaves the seat, the bike becomes invalid or free-fly starts. Each
 * frame the mouse wheel sets the orbit distance and a sphere cast shortens it against blocking
 * geometry. The position is then raised above any water surface, and the rotation aims back at the
 * look point.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace PedalBike
{
    // Seated camera: orbits about 5.5 m behind the bike along the player's look direction;
    // the mouse wheel adjusts the distance.
    [HarmonyPatch(typeof(GameCamera), "GetCameraPosition")]
    internal static class BikeCamera
    {
        private static readonly FieldInfo DistanceField = AccessTools.Field(typeof(GameCamera), "m_distance");
        private static readonly RaycastHit[] Hits = new RaycastHit[64];
        private static readonly Collider[] WaterHits = new Collider[16];
        private static GameCamera savedCamera;
        private static float savedDistance;
        private static float orbitDistance;

        /// <summary>
        /// Writes the saved distance back to the stored camera and clears it. A second call with
        /// nothing stored changes nothing.
        /// </summary>
        internal static void Release()
        {
            if (savedCamera && DistanceField != null) DistanceField.SetValue(savedCamera, savedDistance);
            savedCamera = null;
        }

        private static bool Prefix(GameCamera __instance, float __0, ref Vector3 __1, ref Quaternion __2,
            ref float ___m_distance, ref bool ___m_waterClipping, Camera ___m_camera)
        {
            // Other GameCamera instances run the original method untouched.
            if (__instance != GameCamera.instance) return true;
            Player player = Player.m_localPlayer;
            BikeSeat seat = player ? player.GetDoodadController() as BikeSeat : null;
            if (!seat || !seat.Vehicle || !seat.Vehicle.Valid || GameCamera.InFreeFly())
            {
                Release();
                return true;
            }
            // A new camera instance releases the previous one and restarts the orbit at 5.5 m.
            if (savedCamera != __instance)
            {
                Release();
                savedCamera = __instance;
                savedDistance = ___m_distance;
                orbitDistance = 5.5f;
            }
            bool blocked = InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() ||
                (Chat.instance && Chat.instance.HasFocus()) || Minimap.IsOpen() || StoreGui.IsVisible() ||
                Hud.IsPieceSelectionVisible() || Hud.InRadial();
            if (!blocked)
                orbitDistance = Mathf.Clamp(orbitDistance - ZInput.GetMouseScrollWheel() * 6f, 3f, 12f);
            BikeController bike = seat.Vehicle;
            Vector3 steering = Vector3.ProjectOnPlane(bike.transform.forward, Vector3.up).normalized;
            // The look point sits 1.15 m above the bike's origin and 0.10 m behind it along its
            // flattened forward direction.
            Vector3 look = bike.transform.position + Vector3.up * 1.15f - steering * 0.10f;
            Quaternion eye = player.m_eye.rotation;
            // The two look terms cancel, leaving an offset from the look point: orbitDistance back
            // along the eye's view plus 1 m up. With a level gaze at 5.5 m, that offset is about
            // 5.59 m long.
            Vector3 desired = look - eye * Vector3.forward * orbitDistance + Vector3.up - look;
            float distance = desired.magnitude;
            // The floor on the divisor avoids dividing by zero when the offset is empty.
            Vector3 direction = desired / Mathf.Max(0.001f, distance);
            int count = Physics.SphereCastNonAlloc(look, 0.25f, direction, Hits, distance,
                __instance.m_blockCameraMask.value, QueryTriggerInteraction.Ignore);
            float camera = distance;
            for (int i = 0; i < count; i++)
            {
                Collider collider = Hits[i].collider;
                // Ignores hits on the bike's own children and on any character, including the
                // rider.
                if (!collider || collider.transform.IsChildOf(bike.transform) ||
                    collider.GetComponentInParent<Character>()) continue;
                // Stops 0.15 m short of the nearest remaining hit, but never closer than 0.4 m.
                camera = Mathf.Min(camera, Mathf.Max(0.4f, Hits[i].distance - 0.15f));
            }
            Vector3 position = look + direction * camera;
            // Starts far below any real surface, so without a water volume the lift below never
            // applies.
            float water = -10000f;
            int waterCount = Physics.OverlapSphereNonAlloc(position, 0.02f, WaterHits,
                LayerMask.GetMask("WaterVolume"), QueryTriggerInteraction.Collide);
            for (int i = 0; i < waterCount; i++)
            {
                WaterVolume volume = WaterHits[i].GetComponent<WaterVolume>();
                if (volume && volume.GetLiquidType() == LiquidType.Water) water = Mathf.Max(water, volume.GetWaterSurface(position, 1f));
            }
            // Keeps the camera at least 0.25 m above the highest water surface, or
            // m_minWaterDistance if that is larger.
            float minWater = water + Mathf.Max(0.25f, __instance.m_minWaterDistance);
            ___m_waterClipping = position.y < minWater;
            if (___m_waterClipping) position.y = minWater;
            __1 = position;
            __2 = Quaternion.LookRotation(look - position, Vector3.up);
            // Scales the near plane with the free distance: at 2 m it lies halfway between the
            // minimum and maximum, and at 4 m or more it reaches the maximum.
            if (___m_camera) ___m_camera.nearClipPlane = Mathf.Lerp(__instance.m_nearClipPlaneMin, __instance.m_nearClipPlaneMax, Mathf.Clamp01(camera / 4f));
            return false;
        }
    }
}
