/*
 * Makes a body simulated with gravity for the owner or kinematic otherwise, and returns true when
 * kinematic.
 */
using UnityEngine;

namespace PedalBike
{
  internal static class BikePhysics
  {
    internal static bool Role(Rigidbody body, bool owner, bool occupied, float idleSleepThreshold)
    {
      body.isKinematic = !owner;
      body.useGravity = owner;
      body.constraints = RigidbodyConstraints.None;
      if (owner && occupied) body.WakeUp();
      return !owner;
    }
  }
}
