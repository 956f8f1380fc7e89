/*
 * Lets a player open the bike's parent Container through this child collider. Awake caches the
 * Container and BikeController from the parents. Interaction is passed on only for a tap, and only
 * while the bike is unoccupied, but item use is passed on whenever a container exists.
 */
using UnityEngine;

namespace PedalBike
{
    public sealed class BikeCargo : MonoBehaviour, Hoverable, Interactable
    {
        private Container cargo;
        private BikeController vehicle;
        private void Awake()
        {
            cargo = GetComponentInParent<Container>();
            vehicle = GetComponentInParent<BikeController>();
        }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held press, a missing container or an occupied bike all return false; with no
            // BikeController the occupancy check is skipped.
            if (hold || !cargo || (vehicle && vehicle.Occupied)) return false;
            return cargo.Interact(user, false, alt);
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return cargo && cargo.UseItem(user, item);
        }
        public string GetHoverName() { return Localization.instance.Localize("$pb_cargo"); }
        public string GetHoverText()
        {
            return Localization.instance.Localize("$pb_cargo\n[<color=yellow><b>$KEY_Use</b></color>] Open");
        }
        public float GetHoverOffset() { return 0f; }
    }
}
