/*
 * Builds the Unity UI pieces the GC windows are made of, all laid out through RectTransform
 * anchors. CreateWindow gives a hidden panel with a title strip and an inset body. CreateScroll
 * fills that body with a scroll area whose content stacks rows vertically. CreateRow adds
 * fixed-height rows, and CreateLabel, CreateButton and CloneButton fill them. ClearChildren
 * empties the content before a redraw. Place is the shared helper for anything that hangs from a
 * single anchor point.
 */
using System;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GC.Shared
{
    // Bausteine der GC-Fenster: Fenster, Rollbereich, Knöpfe, Beschriftungen und Zeilen.
    public static class GcUi
    {
        // Ein Fenster unter GUIManager.CustomGUIFront, zunächst verborgen; body ist der Innenraum
        // unter der Überschrift und über der Knopfleiste.
        public static GameObject CreateWindow(string name, float w, float h, out Text title, out RectTransform body)
        {
            var window = new GameObject(name, typeof(RectTransform), typeof(Image));
            window.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
            // A centre anchor with zero offset puts the w × h window in the middle of the screen.
            Place((RectTransform)window.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(w, h));
            window.GetComponent<Image>().color = new Color(0.12f, 0.1f, 0.08f, 0.96f);
            // Anchors (0,1) to (1,1) make a full-width strip at the top edge. The offsets make it
            // 48 units tall, from 12 to 60 below the top, and inset 20 on each side.
            title = CreateLabel(window.transform, "", new Vector2(0f, 1f), Vector2.one, new Vector2(20f, -60f), new Vector2(-20f, -12f),
                30, TextAnchor.MiddleCenter, GUIManager.Instance.ValheimOrange, true);
            var inner = new GameObject("Body", typeof(RectTransform));
            inner.transform.SetParent(window.transform, false);
            body = (RectTransform)inner.transform;
            body.anchorMin = Vector2.zero;
            body.anchorMax = Vector2.one;
            // The body is inset 44 at the sides, 108 at the bottom to leave room for a button bar,
            // and 64 at the top to clear the title. A 340 × 520 window thus gives a body of 252 ×
            // 348.
            body.offsetMin = new Vector2(44f, 108f);
            body.offsetMax = new Vector2(-44f, -64f);
            // The window stays hidden until its caller activates it.
            window.SetActive(false);
            return window;
        }

        // Ein senkrechter Rollbereich der Größe w × h in der Mitte von parent; zurück kommt der
        // Inhalt, dessen Zeilen untereinander stehen.
        public static RectTransform CreateScroll(RectTransform parent, float w, float h)
        {
            var scroll = new GameObject("Scroll", typeof(RectTransform), typeof(Image), typeof(ScrollRect));
            scroll.transform.SetParent(parent, false);
            Place((RectTransform)scroll.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(w, h));
            scroll.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.3f);
            // RectMask2D clips the rows that lie outside the visible area.
            var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
            viewport.transform.SetParent(scroll.transform, false);
            var view = (RectTransform)viewport.transform;
            view.anchorMin = Vector2.zero;
            view.anchorMax = Vector2.one;
            view.offsetMin = view.offsetMax = Vector2.zero;
            var list = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            list.transform.SetParent(viewport.transform, false);
            var content = (RectTransform)list.transform;
            // The content is pinned to the top edge at full width, with its pivot on top, so a
            // growing height extends it downward.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = content.offsetMax = Vector2.zero;
            VerticalLayoutGroup layout = list.GetComponent<VerticalLayoutGroup>();
            // Each row gets the height from its LayoutElement, and rows are not stretched to fill
            // free space.
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            layout.spacing = 4f;
            layout.padding = new RectOffset(8, 8, 8, 8);
            // The fitter sets the content height to rows plus spacing plus padding, which tells
            // the ScrollRect how far it can move. For example, rows of 30 and 32 give 8 + 30 + 4 +
            // 32 + 8 = 82.
            list.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            ScrollRect rect = scroll.GetComponent<ScrollRect>();
            rect.viewport = view;
            rect.content = content;
            rect.horizontal = false;
            // Clamped stops the content at both ends instead of letting it bounce past them.
            rect.movementType = ScrollRect.MovementType.Clamped;
            rect.scrollSensitivity = 30f;
            return content;
        }

        // Ein Knopf der Größe w × h, am Punkt anchor von parent um pos verschoben.
        public static Button CreateButton(Transform parent, string label, Vector2 anchor, Vector2 pos, float w, float h, Action onClick)
        {
            var go = new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            Place((RectTransform)go.transform, anchor, pos, new Vector2(w, h));
            Image image = go.GetComponent<Image>();
            image.color = new Color(0.35f, 0.25f, 0.15f, 1f);
            Button button = go.GetComponent<Button>();
            button.targetGraphic = image;
            // The label takes no raycasts, so the pointer hits the button's own image.
            CreateLabel(go.transform, label, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, 18, TextAnchor.MiddleCenter, null).raycastTarget = false;
            // With a null action the button is built without any listener.
            if (onClick != null) button.onClick.AddListener(() => onClick());
            return button;
        }

        // Eine Beschriftung zwischen den Ankern, um die Ränder offsetMin/offsetMax verschoben;
        // norse nimmt die Schrift der Überschriften.
        public static Text CreateLabel(Transform parent, string text, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax,
            int size, TextAnchor align, Color? color, bool norse = false)
        {
            var go = new GameObject("Label", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            Text label = go.GetComponent<Text>();
            label.text = text;
            label.font = norse ? GUIManager.Instance.Norse : GUIManager.Instance.AveriaSerifBold;
            label.fontSize = size;
            label.alignment = align;
            label.color = color ?? Color.white;
            label.supportRichText = true;
            // Text wraps at the label's width and may run past its height.
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            return label;
        }

        // Eine Zeile fester Höhe im Rollbereich.
        public static RectTransform CreateRow(RectTransform parent, float height)
        {
            var row = new GameObject("Row", typeof(RectTransform), typeof(LayoutElement));
            row.transform.SetParent(parent, false);
            LayoutElement layout = row.GetComponent<LayoutElement>();
            // Equal min and preferred heights keep the row at exactly this height inside the
            // layout group.
            layout.minHeight = height;
            layout.preferredHeight = height;
            return (RectTransform)row.transform;
        }

        public static void ClearChildren(RectTransform parent)
        {
            foreach (Transform child in parent)
            {
                // Destroy only takes effect at the end of the frame. Detaching first takes the
                // child out of the layout at once, so rows added in the same frame are laid out
                // without it.
                child.SetParent(null, false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }

        // Kopie eines Knopfs des Spiels mit eigener Beschriftung und eigener Aktion; die
        // Übersetzung und der Gamepad-Hinweis der Vorlage fallen weg.
        public static Button CloneButton(Button template, Transform parent, string name, string label, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 pos, Vector2 size, Action onClick)
        {
            GameObject copy = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
            copy.name = name;
            copy.SetActive(true);
            // DestroyImmediate removes the components within this call, before the new texts are
            // set below.
            foreach (Localize localize in copy.GetComponentsInChildren<Localize>(true)) UnityEngine.Object.DestroyImmediate(localize);
            foreach (UIGamePad pad in copy.GetComponentsInChildren<UIGamePad>(true))
            {
                // The gamepad hint is a separate object, so it is hidden on its own before its
                // component goes.
                if (pad.m_hint != null) pad.m_hint.SetActive(false);
                UnityEngine.Object.DestroyImmediate(pad);
            }
            // The label is written to both TextMeshPro and legacy Text children, whichever the
            // template uses.
            foreach (TMP_Text text in copy.GetComponentsInChildren<TMP_Text>(true)) text.text = label;
            foreach (Text text in copy.GetComponentsInChildren<Text>(true)) text.text = label;
            var rect = (RectTransform)copy.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = pos;
            rect.sizeDelta = size;
            Button button = copy.GetComponent<Button>();
            // A fresh event drops every listener of the template, so the copy runs only onClick.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => onClick());
            return button;
        }

        /// <summary>
        /// With both anchors on one point, sizeDelta is the real size and anchoredPosition is the
        /// offset from that point.
        /// </summary>
        static void Place(RectTransform rect, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            rect.anchorMin = rect.anchorMax = anchor;
            rect.anchoredPosition = pos;
            rect.sizeDelta = size;
        }
    }
}
