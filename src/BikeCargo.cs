using UnityEngine;

namespace PedalBike;

/// <summary>
/// Hover/interact relay for the basket's stock persistent container.
/// Opening is unavailable while a rider is seated — cargo is only
/// accessible when the cart is unoccupied.
/// </summary>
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
        // Held presses and an occupied bike are refused; without a controller, opening is allowed.
        if (hold || !cargo || vehicle && vehicle.Occupied) return false;
        // Forwarded as a plain press.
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
