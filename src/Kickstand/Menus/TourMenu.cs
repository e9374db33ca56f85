using System;
using System.Linq;
using UnityEngine;

namespace Kickstand.Menus {

/// <summary>
/// x and y place the pin on the board image. dx and dy offset its label, and a negative dx puts the
/// label to the left of the pin.
/// </summary>
[Serializable] public class TourPin {
	public string id, location, trackLabel;
	public float x, y, dx, dy;
}
[Serializable] internal class PinList { public TourPin[] locations; }

/// <summary>
/// Compact immediate-mode KSTour renderer: all text is drawn by Unity's font rasterizer and
/// every coordinate is converted from the original 1920x1080 design into the current canvas.
/// </summary>
public sealed class TourSkin {
	public readonly Font Medium, Bold, Display;
	public readonly Texture ActionPlate, FocusedPlate;
	public TourSkin() {
		Medium = Load<Font>("Exo2-Medium");
		Bold = Load<Font>("Exo2-Bold");
		Display = Load<Font>("Exo2-ExtraBoldItalic");
		ActionPlate = Load<Texture2D>("Action");
		FocusedPlate = Load<Texture2D>("FocusedAction");
		text.richText = false;
		text.clipping = TextClipping.Clip;
	}
	internal static T Load<T>(string name) where T : UnityEngine.Object {
		var loaded = Resources.Load<T>("KSTour/" + name);
		if (!loaded) throw new InvalidOperationException("Missing KSTour resource: " + name);
		return loaded;
	}
	public float Width(string value, Font font, int size) {
		text.font = font;
		text.fontSize = size;
		return text.CalcSize(new GUIContent(value)).x;
	}
	internal void Fit(Rect viewport) {
		// Uniform letterboxed fit. A 1280x1024 viewport gives scale 0.667, a 1280x720 canvas and
		// origin (0, 152).
		scale = Mathf.Min(viewport.width / 1920f, viewport.height / 1080f);
		origin = viewport.center - new Vector2(1920f, 1080f) / 2f * scale;
	}
	internal Rect At(Rect r) {
		return new Rect(origin.x + r.x * scale, origin.y + r.y * scale,
			r.width * scale, r.height * scale);
	}
	public void Label(Rect rect, string value, Font font, int size, Color color,
			bool wrap = false) {
		text.font = font;
		rect = At(rect);
		text.fontSize = Mathf.Max(1, Mathf.RoundToInt(size * scale));
		text.wordWrap = wrap;
		text.alignment = TextAnchor.MiddleLeft;
		text.normal.textColor = color;
		var content = new GUIContent(value ?? "");
		// Text shrinks until it fits but not below 14 design pixels. Past that point it is
		// clipped.
		int minSize = Mathf.Max(1, Mathf.RoundToInt(14f * scale));
		while (text.fontSize > minSize &&
				(wrap ? text.CalcHeight(content, rect.width) > rect.height
					: text.CalcSize(content).x > rect.width))
			text.fontSize--;
		GUI.Label(rect, content, text);
	}
	public static void Fill(Rect rect, Color color) {
		var old = GUI.color;
		GUI.color = color;
		GUI.DrawTexture(rect, Texture2D.whiteTexture);
		GUI.color = old;
	}
	public bool ActionButton(Rect rect, string name, bool focused, bool setting = false) {
		GUI.DrawTexture(At(rect), focused ? FocusedPlate : ActionPlate);
		// For a 550-wide button the inset is 550 * 0.0327 + 12 = 30.
		float inset = Mathf.Max(22, rect.width * 0.03272727f + 12);
		Label(new Rect(rect.x + inset, rect.y, rect.width - inset * 2f, rect.height), name,
			setting ? Bold : Display, setting ? 30 : 39, Color.white);
		// An invisible button over the plate reports the click.
		return GUI.Button(At(rect), GUIContent.none, GUIStyle.none);
	}
	private readonly GUIStyle text = new GUIStyle();
	private float scale = 1f;
	private Vector2 origin;
}

public interface ITourMenuState {
	string SelectedPinId { get; }
	string TrackNameForPin(string pinId);
	string PlayerName { get; }
	int Level { get; }
	string FormattedCash { get; }
	string BikeBrand { get; }
	string BikeModel { get; }
	Texture BikePhoto { get; }
}
public enum TourAction { StartRace, BikeShop, SelectTrack, GameOptions }

/// <summary>Reusable stock chrome. Callers supply state, focus and action/click callbacks.</summary>
public sealed class TourMenu {
	public readonly TourPin[] Pins;
	public readonly TourSkin Skin;
	private static readonly Color Muted = new Color(.72f, .78f, .81f);
	private static readonly Color Red = new Color(.98f, .22f, .26f);
	private static readonly string[] Actions = {"START RACE", "BIKE SHOP", "SELECT TRACK",
		"GAME OPTIONS"};
	private readonly Texture2D board, marker, logo;
	public TourMenu() {
		Skin = new TourSkin();
		board = TourSkin.Load<Texture2D>("Board");
		logo = TourSkin.Load<Texture2D>("WorldTourLogo");
		marker = TourSkin.Load<Texture2D>("Pin");
		Pins = JsonUtility.FromJson<PinList>(TourSkin.Load<TextAsset>("Pins").text).locations;
	}
	public void Draw(Rect viewport, ITourMenuState data, TourAction focus,
			Action<TourAction> activate, Action<string> pickPin = null,
			Func<string, bool> available = null, string navigationHint = null,
			bool tourComplete = false) {
		// A zero-sized viewport would give a scale of 0 and collapse every rect, so nothing is
		// drawn.
		if (Mathf.Min(viewport.width / 1920f, viewport.height / 1080f) <= 0f) return;
		Skin.Fit(viewport);
		// GUI.color is restored in finally even if drawing throws.
		var tint = GUI.color; GUI.color = Color.white;
		try {
			DrawMap(data, pickPin, available, tourComplete ? "WORLD TOUR COMPLETE" : "NEXT RACE");
			Skin.Label(new Rect(60, 667, 480, 61), "CURRENT BIKE", Skin.Bold, 22, Muted);
			var photo = data.BikePhoto;
			if (photo) GUI.DrawTexture(Skin.At(new Rect(6, 713, 405, 268)), photo,
				ScaleMode.ScaleToFit);
			Skin.Label(new Rect(412, 761, 249, 50), data.BikeBrand, Skin.Bold, 24, Muted);
			Skin.Label(new Rect(406, 811, 255, 130), data.BikeModel, Skin.Display, 53,
				Color.white, true);
			Skin.Label(new Rect(730, 665, 240, 62), data.PlayerName, Skin.Bold, 27, Color.white);
			Skin.Label(new Rect(982, 665, 245, 62), "LEVEL " + data.Level, Skin.Medium, 26, Muted);
			Skin.Label(new Rect(1530, 665, 88, 62), "CASH", Skin.Bold, 21, Muted);
			Skin.Label(new Rect(1620, 665, 240, 62), data.FormattedCash, Skin.Bold, 31,
				Color.white);
			for (int i = 0; i < Actions.Length; i++) {
				// A 2x2 grid in TourAction order: 0 top-left, 1 top-right, 2 bottom-left, 3
				// bottom-right. Focus is matched by the enum's integer value.
				var r = new Rect(730 + i % 2 * 580, 739 + i / 2 * 119, 550, 96);
				if (Skin.ActionButton(r, Actions[i], (int)focus == i) && activate != null)
					activate((TourAction)i);
			}
			Skin.Label(new Rect(730, 999, 1130, 62),
				navigationHint ?? "D-PAD / ARROWS    Navigate                 A / ENTER    Select",
				Skin.Medium, 22, Muted);
		} finally { GUI.color = tint; }
	}
	internal void DrawMap(ITourMenuState data, Action<string> pickPin,
			Func<string, bool> available, string caption) {
		GUI.DrawTexture(Skin.At(new Rect(0, 0, 1920, 1080)), board);
		GUI.DrawTexture(Skin.At(new Rect(42, 22, 466, 165)), logo,
			ScaleMode.ScaleToFit, true);
		var title = "SELECT TRACK";
		var details = "";
		foreach (var p in Pins) {
			// If no pin matches, the title stays "SELECT TRACK" and the details stay empty.
			bool picked = p.id == data.SelectedPinId;
			string place = data.TrackNameForPin(p.id);
			if (string.IsNullOrWhiteSpace(place)) place = p.location;
			if (picked) { title = place; details = p.location; }
			DrawPin(p, place, picked, pickPin, available == null || available(p.id));
		}
		Skin.Label(new Rect(60, 330, 390, 55), caption, Skin.Bold, 24, Muted);
		Skin.Label(new Rect(54, 380, 382, 140), title.ToUpperInvariant(), Skin.Display, 84,
			Color.white, true);
		// Details are skipped when they repeat the title, ignoring case.
		if (!string.Equals(details, title, StringComparison.OrdinalIgnoreCase))
			Skin.Label(new Rect(60, 530, 365, 42), details.ToUpperInvariant(), Skin.Medium, 26,
				Muted);
	}
	internal void PageHeader(string title) {
		TourSkin.Fill(Skin.At(new Rect(0, 0, 1920, 1080)), new Color(.047f, .062f, .082f));
		GUI.DrawTextureWithTexCoords(Skin.At(new Rect(0, 0, 1920, 204)), board,
			new Rect(.36f, 1f - 204f / 1080f, .64f, 204f / 1080f));
		TourSkin.Fill(Skin.At(new Rect(0, 0, 1920, 204)), new Color(.035f, .05f, .075f, .84f));
		GUI.DrawTexture(Skin.At(new Rect(42, 22, 466, 165)), logo, ScaleMode.ScaleToFit, true);
		Skin.Label(new Rect(624, 38, 1200, 128), title, Skin.Display, 76, Color.white);
		TourSkin.Fill(Skin.At(new Rect(0, 204, 1920, 5)), Red);
	}
	private void DrawPin(TourPin p, string name, bool selected, Action<string> pick, bool available) {
		// Maps board coordinates into design space. Pin (100, 215) lands at (579.84, 72.11).
		var base0 = new Vector2(507.73334f + p.x * 0.7211111f, (p.y - 115) * 0.7211111f);
		string shown = name.ToUpperInvariant() + (available ? "" : "  (LOCKED)");
		float labelW = Mathf.Clamp(Skin.Width(shown, Skin.Bold, 18) + 22, 60, 235);
		// Text wider than 235 is clamped and wrapped, so the label doubles to two-line height.
		float height = Skin.Width(shown, Skin.Bold, 18) + 22 > 235 ? 48 : 29;
		// With a negative dx the label ends at the offset point. Otherwise it starts there. It is
		// then kept within x 510 to 1895.
		float desiredX = base0.x + p.dx - (p.dx < 0 ? labelW : 0);
		var lr = new Rect(Mathf.Clamp(desiredX, 510, 1895 - labelW), base0.y + p.dy - height / 2,
			labelW, height);
		// The leader meets the label edge facing the pin.
		var ls = new Vector2(p.dx < 0 ? lr.xMax : lr.xMin, lr.center.y);
		DrawLeader(base0, ls, selected ? Red : Muted);
		TourSkin.Fill(Skin.At(lr), selected ? new Color(.69f, .08f, .14f)
			: new Color(.07f, .1f, .14f));
		Skin.Label(new Rect(lr.x + 9, lr.y, lr.width - 17, lr.height), shown, Skin.Bold, 18,
			available ? Color.white : Muted, true);
		float size = selected ? 46 : 33;
		float width = size * 64 / 90;
		// Keeps the marker's 64:90 aspect and raises it so its tip sits on the pin point.
		var mr = new Rect(base0.x - width / 2, base0.y - size * 89 / 90, width, size);
		GUI.DrawTexture(Skin.At(mr), marker);
		// The non-short-circuit | lets both buttons handle every event, even when the first
		// reports a click.
		if (available && pick != null && (GUI.Button(Skin.At(lr), GUIContent.none, GUIStyle.none) |
				GUI.Button(Skin.At(mr), GUIContent.none, GUIStyle.none))) pick(p.id);
	}
	private void DrawLeader(Vector2 from, Vector2 to, Color color) {
		// Runs only on Repaint and rotates GUI.matrix about the start point to draw the line as a
		// thin rect.
		if (Event.current.type != EventType.Repaint) return;
		var a = Skin.At(new Rect(from, Vector2.zero)).position;
		var d = Skin.At(new Rect(to, Vector2.zero)).position - a;
		var old = GUI.matrix;
		try {
			GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, a);
			// The line is 2 design pixels thick and never thinner than 1 screen pixel.
			TourSkin.Fill(new Rect(a.x, a.y, d.magnitude,
				Mathf.Max(1, Skin.At(new Rect(0, 0, 0, 2)).height)), color);
		} finally { GUI.matrix = old; }
	}
}

/// <summary>Drop on a test Canvas/IMGUI root and click in the game view to exercise the skin.</summary>
public sealed class TourMenuPreview : MonoBehaviour, ITourMenuState {
	private TourMenu menu;
	private TourAction focused = TourAction.StartRace;
	private string pin = "brazil", result = "";
	public string SelectedPinId { get { return pin; } }
	public string PlayerName { get { return "PLAYER A"; } }
	public int Level { get { return 1; } }
	public string FormattedCash { get { return "$1,000"; } }
	public string BikeBrand { get { return "LUANSHI"; } }
	public string BikeModel { get { return "LS125 SPRINT"; } }
	private Texture2D photo;
	public string TrackNameForPin(string id) {
		var pin = System.Array.Find(menu.Pins, p => p.id == id);
		return pin == null ? null : pin.trackLabel;
	}
	public Texture BikePhoto { get { return photo; } }
	private void OnGUI() {
		// Menu and photo are created on the first OnGUI call.
		if (menu == null) { menu = new TourMenu(); photo = TourSkin.Load<Texture2D>("Sprint"); }
		var key = Event.current;
		if (key.type == EventType.KeyDown) {
			switch (key.keyCode) {
			case KeyCode.RightArrow: case KeyCode.LeftArrow:
				// XOR with 1 toggles the column and XOR with 2 toggles the row of the 2x2 action
				// grid.
				focused ^= TourAction.BikeShop;
				break;
			case KeyCode.UpArrow: case KeyCode.DownArrow:
				focused ^= TourAction.SelectTrack;
				break;
			case KeyCode.Return: case KeyCode.KeypadEnter: Activate(focused); break;
			}
			if (key.keyCode == KeyCode.Return || key.keyCode == KeyCode.KeypadEnter ||
				key.keyCode == KeyCode.DownArrow || key.keyCode == KeyCode.RightArrow ||
				key.keyCode == KeyCode.UpArrow || key.keyCode == KeyCode.LeftArrow) key.Use();
		}
		menu.Draw(new Rect(0, 0, Screen.width, Screen.height), this, focused, Activate,
			id => { pin = id; result = ""; });
		if (result.Length > 0) GUI.Box(new Rect(12, 12, 300, 32), result);
	}
	private void Activate(TourAction action) {
		focused = action;
		if (action == TourAction.SelectTrack) {
			int i = System.Array.FindIndex(menu.Pins, p => p.id == pin);
			// Steps to the next pin. An unknown current id gives -1, which wraps to the first pin.
			pin = menu.Pins[(i + 1) % menu.Pins.Length].id;
			result = "";
		} else result = "Preview action: " + action;
	}
}
}
