// The start: the host's part only, in the game's order, on the plain stand-in of the game. It
// loads the plugin, the game's prefabs, flat ground and the local player, places the bike from the
// Hammer, then reads commands from standard input (see README.md) and prints the state after each.
using System.Globalization;
using System.Linq;
using PedalBike;
using UnityEngine;

// These hold the scene objects that Print reads. bike stays null if the Hammer has no piece by
// that name. Like any Unity object, it also tests false once the "remove" command has destroyed
// it.
GameObject bike = null;
Player player = null;

void Print(string line)
{
    // This is null when there is no bike or no game camera, and Print then shows "-" instead of a
    // distance.
    float? camera = bike && GameCamera.instance ? Vector3.Distance(GameCamera.instance.transform.position, bike.transform.position) : null;
    ZDO zdo = bike ? bike.GetComponent<ZNetView>().GetZDO() : null;
    System.Console.WriteLine("> " + line + "  [t=" + Time.time.ToString("F2", CultureInfo.InvariantCulture) + " s]");
    // A missing bike or ZDO prints "removed". Otherwise speed, steering and rider come from the
    // bike's ZDO under the keys pb_speed, pb_steer and pb_rider_v1.
    System.Console.WriteLine(zdo == null ? "  bike: removed"
        : "  bike: at " + bike.transform.position + ", speed " + zdo.GetFloat("pb_speed").ToString("F2", CultureInfo.InvariantCulture)
        + " m/s, steering " + zdo.GetFloat("pb_steer").ToString("F1", CultureInfo.InvariantCulture) + " deg, rider " + zdo.GetLong("pb_rider_v1"));
    System.Console.WriteLine("  player " + player.GetPlayerID() + ": at " + player.transform.position + ", stamina "
        + player.GetStamina().ToString("F1", CultureInfo.InvariantCulture) + (player.IsAttached() ? ", seated" : "") + (InventoryGui.IsVisible() ? ", inventory open" : ""));
    System.Console.WriteLine("  camera: " + (camera.HasValue ? camera.Value.ToString("F2", CultureInfo.InvariantCulture) + " m from the bike" : "-"));
    System.Console.WriteLine("  hud: " + (Host.Labels.Count > 0 ? string.Join(" | ", Host.Labels) : "-"));
}

// The order matters. PlaceFromHammer records Player.m_localPlayer's ID as the creator, so the
// player must be spawned before the bike is placed, or that call would fail on a null player.
Host.LoadPlugin<BikePlugin>();
Host.LoadVanillaPrefabs();
Host.MakeGround();
player = Host.SpawnPlayer(Vector3.zero);
bike = Host.PlaceFromHammer(BikePlugin.PrefabName, new Vector3(0f, 0f, 2.5f), Quaternion.identity);
// One frame runs the new objects' updates, so the first printed state reflects them.
Host.Frame();
Print("placed " + (bike ? bike.name : "nothing"));

string command;
while ((command = System.Console.ReadLine()) != null)
{
    // Runs of spaces count as one separator, and a blank line is skipped with no frame and no
    // print.
    string[] words = command.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    if (words[0] == "look" && words.Length == 2)
    {
        // "look seat" and "look cargo" point the player's hover at that part of the bike. Any
        // other word, or a missing bike, clears the hover, so a later Use press hits nothing.
        player.m_hovering = !bike ? null : words[1] == "seat" ? bike.GetComponentInChildren<BikeSeat>().gameObject
            : words[1] == "cargo" ? bike.GetComponentInChildren<BikeCargo>().gameObject : null;
        Hoverable hover = player.m_hovering ? player.m_hovering.GetComponent<Hoverable>() : null;
        System.Console.WriteLine("  hovering: " + (hover != null ? hover.GetHoverText().Replace("\n", " ") : "nothing"));
    }
    else if (words[0] == "close") InventoryGui.Hide();
    else if (words[0] == "remove") System.Console.WriteLine("  hammer: " + (bike && player.RemovePiece(bike.GetComponent<Piece>()) ? "removed" : "cannot remove"));
    else if (words[0] == "scroll" && words.Length == 2 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float amount)) ZInput.SetScroll(amount);
    else if (words.Length == 2 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds)
        && (words[0] == "-" || words[0].Split('+').All(key => System.Enum.TryParse<KeyCode>(key, true, out _))))
    {
        Host.Hold(words[0]);
        Host.Run(seconds);
        Host.Hold("-");
        Print(command);
        // Run has already advanced the frames, so the extra Frame below is skipped.
        continue;
    }
    else
    {
        // An unknown command changes nothing, so no frame runs and no state is printed.
        System.Console.WriteLine("  unknown command: " + command);
        continue;
    }
    // The commands above all get one frame before the state is printed, so their effects show in
    // it.
    Host.Frame();
    ZInput.SetScroll(0f);
    Print(command);
}
