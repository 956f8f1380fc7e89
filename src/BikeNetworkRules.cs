/*
 * Harmony prefixes on both sync paths of ZSyncTransform. When the object has a BikeController
 * whose PreparePhysicsRole returns true, they overwrite the private kinematic and gravity fields
 * before the original runs, with gravity enabled only for a non-kinematic body.
 */
using HarmonyLib;
using UnityEngine;

namespace PedalBike
{
  [HarmonyPatch(typeof(ZSyncTransform), "OwnerSync")]
  internal static class BikeOwnerSync
  {
    private static void Prefix(ZSyncTransform __instance, ref bool ___m_isKinematicBody, ref bool ___m_useGravity)
    {
      var bike = __instance.GetComponent<BikeController>();
      if (bike != null && bike.PreparePhysicsRole(out var kinematic))
      {
        ___m_isKinematicBody = kinematic;
        ___m_useGravity = !kinematic;
      }
    }
  }

  [HarmonyPatch(typeof(ZSyncTransform), "ClientSync")]
  internal static class BikeClientSync
  {
    private static void Prefix(ZSyncTransform __instance, ref bool ___m_isKinematicBody, ref bool ___m_useGravity)
    {
      var bike = __instance.GetComponent<BikeController>();
      if (bike != null && bike.PreparePhysicsRole(out var kinematic))
      {
        ___m_isKinematicBody = kinematic;
        ___m_useGravity = !kinematic;
      }
    }
  }
}
