/*
 * Finds the ground under the bike by casting three downward rays, at the position and 1.5 m ahead
 * and behind, and reports the highest usable surface height and the averaged normal. Hits on the
 * bike, the rider, dropped items, non-solid layers, or layers set never to collide with the bike
 * are skipped.
 */
using UnityEngine;

namespace PedalBike
{
  internal static class BikeMotor
  {
    /// <summary>
    /// Shared buffer: a ray reports at most 64 hits.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[64];
    private static readonly int NonSolidMask = LayerMask.GetMask("viewblock", "piece_nonsolid", "smoke", "Water");
    internal const float Clearance = -0.02f;
    internal const float MaxStep = 0.6f;
    internal const float MinGroundY = 0.5f;

    private static bool Ignored(Collider c, Transform self, Transform rider)
    {
      return c == null || (NonSolidMask & (1 << c.gameObject.layer)) != 0 ||
        Physics.GetIgnoreLayerCollision(self.gameObject.layer, c.gameObject.layer) ||
        c.transform.IsChildOf(self) ||
        (rider != null && c.transform.IsChildOf(rider)) ||
        c.GetComponentInParent<ItemDrop>() != null;
    }

    internal static BikeSurface Sample(Transform self, Vector3 position, Vector3 forward, Transform rider)
    {
      var average = Vector3.zero;
      var highest = float.NegativeInfinity;
      var count = 0;
      for (var sample = 0; sample < 3; sample++)
      {
        var offset = sample == 0 ? 0f : (sample == 1 ? 1.5f : -1.5f);
        var hits = Physics.RaycastNonAlloc(position + forward * offset + Vector3.up * 3f, Vector3.down, Hits, 6f, ~0, QueryTriggerInteraction.Ignore);
        var nearest = float.PositiveInfinity;
        var selected = -1;
        for (var i = 0; i < hits; i++)
        {
          var hit = Hits[i];
          // Height of the hit's tangent plane under the bike's x and z rather than at the hit.
          // Example: a hit 1.5 m ahead at y 1 with normal (0, 0.97, -0.24) projects to about 0.63.
          var plane = hit.point.y - ((position.x - hit.point.x) * hit.normal.x + (position.z - hit.point.z) * hit.normal.z) / hit.normal.y;
          // Each ray keeps the nearest hit whose normal y is at least 0.5 and whose plane sits no
          // more than 0.65 m above the bike.
          if (Ignored(hit.collider, self, rider) || hit.normal.y < MinGroundY || hit.distance >= nearest || plane > position.y + MaxStep + 0.05f) continue;
          selected = i;
          nearest = hit.distance;
        }
        if (selected < 0) continue;
        var h = Hits[selected];
        var surface = h.point.y - ((position.x - h.point.x) * h.normal.x + (position.z - h.point.z) * h.normal.z) / h.normal.y;
        highest = Mathf.Max(highest, surface);
        average += h.normal;
        count++;
      }
      return new BikeSurface
      {
        Found = count > 0,
        Height = count > 0 ? highest + Clearance : 0f,
        Normal = count > 0 ? average.normalized : Vector3.up
      };
    }

    /// <summary>
    /// True when the bike lies between 0.6 m below and 0.6 m above the sampled height.
    /// </summary>
    internal static bool Near(Vector3 position, BikeSurface surface)
    {
      return surface.Found && position.y - surface.Height <= MaxStep && position.y - surface.Height >= -0.6f;
    }
  }

  /// <summary>
  /// Ground under the bike from Sample: whether any was found, its height and its normal.
  /// </summary>
  internal struct BikeSurface
  {
    internal bool Found;
    internal float Height;
    internal Vector3 Normal;
  }
}
