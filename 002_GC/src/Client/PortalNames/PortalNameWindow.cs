/*
 * Checks every frame whether the game's text input is open for a portal. If it is, it shows a name
 * window to the right of it; otherwise it hides the window. When a different portal is opened,
 * every registered source is asked to refresh. After that, the window is only redrawn when the
 * availability, version or edit right of any source changes.
 */
using GC.Shared;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace GC.Client.PortalNames;

//! Fenster neben dem Umbenennen-Dialog eines Portals: die angemeldeten Quellen mit ihren Namen
internal static class PortalNameWindow
{
	private static GameObject? window;
	private static RectTransform content = null!;
	private static TeleportWorld? portal;
	private static string drawn = "";

	internal static void Tick()
	{
		// If the input is open for something other than a portal, the cast gives null and the
		// window is hidden.
		TeleportWorld? open = Plugin.On && TextInput.IsVisible() ? TextInput.instance.m_queuedSign as TeleportWorld : null;
		if (open == null)
		{
			// Clearing this makes reopening the same portal count as fresh, so the sources refresh
			// again.
			portal = null;
			if (window != null)
				window.SetActive(false);
			return;
		}
		if (window == null)
			Build();
		if (open != portal)
		{
			//! Frisch geöffnet: jede Quelle darf ihre Liste holen
			portal = open;
			drawn = "";
			foreach (GcPortalNames.Source s in GcPortalNames.Sources)
				s.Refresh();
			window!.SetActive(true);
		}
		// Names are not part of the state, so a source must raise its Version for a changed list
		// to show. An example state is "a:3:True|b:7:False|".
		string state = "";
		foreach (GcPortalNames.Source s in GcPortalNames.Sources)
			if (s.Available())
				state += s.Id + ":" + s.Version() + ":" + s.CanEdit() + "|";
		if (state != drawn)
		{
			drawn = state;
			Draw();
		}
	}

	private static void Build()
	{
		window = GcUi.CreateWindow("GC_PortalNames", 340f, 520f, out Text title, out RectTransform body);
		((RectTransform)window.transform).anchoredPosition = new Vector2(420f, 0f);
		title.text = GcLoc.Get("gcpn_title");
		// At 252 × 348, the scroll area exactly fills the body of a 340 × 520 window.
		content = GcUi.CreateScroll(body, 252f, 348f);
	}

	private static void Draw()
	{
		GcUi.ClearChildren(content);
		foreach (GcPortalNames.Source s in GcPortalNames.Sources)
		{
			if (!s.Available())
				continue;
			bool edit = s.CanEdit();
			GcUi.CreateLabel(GcUi.CreateRow(content, 30f), s.Title(), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, 20,
				TextAnchor.MiddleLeft, GUIManager.Instance.ValheimOrange, true);
			foreach (string name in s.Names())
			{
				RectTransform row = GcUi.CreateRow(content, 32f);
				// In a 236-wide row, an editable name spans -116 to 80 and the minus button spans
				// 87 to 117. A read-only name spans the full width, from -116 to 116.
				GcUi.CreateButton(row, name, new Vector2(0.5f, 0.5f), new Vector2(edit ? -18f : 0f, 0f), edit ? 196f : 232f, 30f, () => Pick(name));
				if (edit)
					GcUi.CreateButton(row, "-", new Vector2(1f, 0.5f), new Vector2(-16f, 0f), 30f, 30f, () => s.Remove(name));
			}
			if (edit)
				GcUi.CreateButton(GcUi.CreateRow(content, 32f), GcLoc.Get("gcpn_add"), new Vector2(0.5f, 0.5f), Vector2.zero, 232f, 30f, () => Add(s));
		}
	}

	//! Klick: sofort umbenennen oder nur ins Eingabefeld (ClickRenames)
	private static void Pick(string name)
	{
		TextInput input = TextInput.instance;
		input.m_inputField.text = name;
		if (Plugin.ClickRenames.Value)
			input.OnEnter();
	}

	//! Hinzufügen: der Name, der gerade im Eingabefeld steht
	private static void Add(GcPortalNames.Source s)
	{
		// The text is cleaned first, so input that is blank or only control characters adds
		// nothing.
		string name = GcPortalNames.Clean(TextInput.instance.m_inputField.text);
		if (name.Length > 0)
			s.Add(name);
	}
}
