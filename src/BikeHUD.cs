/*
 * Draws a scaled status panel in the bottom-right corner for the local player while they ride a
 * bike seat with a valid vehicle. The panel shows speed, stamina, riding state and control hints,
 * and nothing is drawn while the inventory, menu or console is open. The global GUI matrix and
 * color are restored afterwards.
 */
using UnityEngine;

namespace PedalBike
{
	public sealed class BikeHUD : MonoBehaviour
	{
		GUIStyle title;

		GUIStyle text;

		GUIStyle small;

		void OnGUI()
		{
			var player = Player.m_localPlayer;
			if (!player || InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible())
			{
				return;
			}

			var seat = player.GetDoodadController() as BikeSeat;
			if (!seat || !seat.Vehicle || !seat.Vehicle.Valid)
			{
				return;
			}

			var bike = seat.Vehicle;

			// GUI.skin is usable only inside OnGUI, so the three styles are built here on the
			// first draw, and a null title stands for all of them.
			if (title == null)
			{
				title = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold };
				text = new GUIStyle(GUI.skin.label) { fontSize = 16 };
				small = new GUIStyle(GUI.skin.label) { fontSize = 12 };
				title.normal.textColor = new Color(0.9f, 0.72f, 0.4f);
				text.normal.textColor = small.normal.textColor = new Color(0.93f, 0.93f, 0.88f);
			}

			var oldMatrix = GUI.matrix;
			var oldColor = GUI.color;
			try
			{
				// Scales the layout relative to 1080 rows, so a height of 2160 gives 2, clamped to
				// 1.6.
				float scale = Mathf.Clamp(Screen.height / 1080f, 0.7f, 1.6f);
				GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one * scale);

				// Dividing by scale converts pixels to scaled units, leaving a 24-unit margin
				// beside the 308×166 panel.
				float x = Screen.width / scale - 332f;
				float y = Screen.height / scale - 190f;
				GUI.color = new Color(0.04f, 0.055f, 0.06f, 0.9f);
				GUI.DrawTexture(new Rect(x, y, 308f, 166f), Texture2D.whiteTexture);
				GUI.color = Color.white;
				GUI.Label(new Rect(x + 12f, y + 8f, 290f, 25f), "PEDAL BIKE", title);
				// Speed is treated as m/s, made positive for reverse, so 5 shows as 18.0 km/h.
				GUI.Label(new Rect(x + 12f, y + 36f, 280f, 25f), "SPEED  " + (Mathf.Abs(bike.Speed) * 3.6f).ToString("F1") + " km/h", text);
				GUI.Label(new Rect(x + 12f, y + 62f, 280f, 25f), "STAMINA  " + Mathf.CeilToInt(player.GetStamina()) + " / " + Mathf.CeilToInt(player.GetMaxStamina()), text);
				// Exhaustion outranks sprinting, which outranks pedaling.
				GUI.Label(new Rect(x + 12f, y + 88f, 280f, 25f), bike.Exhausted ? "TIRED - COAST TO RECOVER" : bike.Sprinting ? "SPRINT PEDALING" : bike.Pedaling ? (bike.Speed < -0.1f ? "BACKPEDALING" : "PEDALING") : "COASTING", text);
				GUI.Label(new Rect(x + 12f, y + 118f, 280f, 20f), "W PEDAL | S BRAKE/REVERSE | A/D STEER", small);
				GUI.Label(new Rect(x + 12f, y + 140f, 280f, 20f), "SHIFT SPRINT | E DISMOUNT | CARGO 8", small);
			}
			finally
			{
				// Restoring in finally keeps GUI drawn later from inheriting the scale and tint,
				// even if a label throws.
				GUI.matrix = oldMatrix;
				GUI.color = oldColor;
			}
		}
	}
}
