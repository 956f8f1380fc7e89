/*
 * Reduces a rotation to a level heading and a normal to a usable up vector.
 */
using UnityEngine;

namespace PedalBike
{
  internal static class BikeStability
  {
    internal static Vector3 Forward(Quaternion rotation)
    {
      var direction = Vector3.ProjectOnPlane(rotation * Vector3.forward, Vector3.up);
      // A rotation facing straight up or down takes its heading from right × up instead; if that
      // is also degenerate, world forward is used.
      if (direction.sqrMagnitude < 0.01f) direction = Vector3.Cross(rotation * Vector3.right, Vector3.up);
      return direction.sqrMagnitude >= 0.01f ? direction.normalized : Vector3.forward;
    }

    internal static Vector3 SafeUp(Vector3 normal)
    {
      return normal.sqrMagnitude <= 0.1f || normal.normalized.y < 0.5f ? Vector3.up : normal.normalized;
    }

    internal static Quaternion Upright(Quaternion rotation, Vector3 normal)
    {
      return Quaternion.LookRotation(Forward(rotation), Vector3.up);
    }
  }
}
