// Stand-in for Jotunn's GUIManager: the mods' own canvases and plain UI objects built from the stand-in UnityEngine.UI components.
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        static GUIManager instance;
        static GameObject front, back;
        static int blocks;

        public static GUIManager Instance => instance ??= new GUIManager();

        // Screen-wide canvases for the mods' windows, in front of and behind the game's own UI; made when first asked
        // for, none where nothing is drawn (a dedicated server).
        public static GameObject CustomGUIFront => Application.isBatchMode ? null : front != null ? front : (front = MakeCanvas("CustomGUIFront", 2));
        public static GameObject CustomGUIBack => Application.isBatchMode ? null : back != null ? back : (back = MakeCanvas("CustomGUIBack", 1));

        // True while at least one window holds the input away from the game.
        public static bool IsInputBlocked => blocks > 0;

        // Every BlockInput(true) is undone by one BlockInput(false).
        public static void BlockInput(bool block)
        {
            blocks = block ? blocks + 1 : System.Math.Max(0, blocks - 1);
        }

        public Font AveriaSerifBold { get; } = new Font("AveriaSerifLibre-Bold");
        public Font Norse { get; } = new Font("Norse");
        public Color ValheimOrange { get; } = new Color(1f, 0.63f, 0.24f, 1f);

        static GameObject MakeCanvas(string name, int order)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            Object.DontDestroyOnLoad(go);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            Canvas canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            if (EventSystem.current == null) new GameObject("EventSystem", typeof(EventSystem));
            return go;
        }

        // Puts a new UI object under parent: anchors, position relative to them, and the given size.
        static RectTransform Place(GameObject go, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            return rect;
        }

        static RectTransform Fill(GameObject go, Transform parent, Vector2 inset)
        {
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = inset;
            rect.offsetMax = -inset;
            return rect;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            Place(go, parent, anchorMin, anchorMax, position, width, height);
            Text label = go.GetComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            if (outline) go.AddComponent<Outline>().effectColor = outlineColor;
            if (addContentSizeFitter)
            {
                ContentSizeFitter fitter = go.AddComponent<ContentSizeFitter>();
                fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(Button));
            Place(go, parent, anchorMin, anchorMax, position, width, height);
            Button button = go.GetComponent<Button>();
            button.targetGraphic = go.GetComponent<Image>();
            var labelObject = new GameObject("Text", typeof(RectTransform), typeof(Text));
            Fill(labelObject, go.transform, Vector2.zero);
            Text label = labelObject.GetComponent<Text>();
            label.text = text;
            label.alignment = TextAnchor.MiddleCenter;
            ApplyButtonStyle(button);
            return go;
        }

        /// <summary>
        /// The draggable argument is ignored in this stub, unlike Jotunn, where a true value adds a
        /// drag handler so the panel can be moved with the mouse. The panel here is also a plain
        /// brown sliced Image with no sprite set, where Jotunn uses the game's wood panel sprite.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable = true)
        {
            var go = new GameObject("Woodpanel", typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
            Place(go, parent, anchorMin, anchorMax, position, width, height);
            Image image = go.GetComponent<Image>();
            image.type = Image.Type.Sliced;
            image.color = new Color(0.36f, 0.25f, 0.15f, 1f);
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType, string placeholderText, int fontSize, float width, float height)
        {
            var go = new GameObject("InputField", typeof(RectTransform), typeof(Image), typeof(InputField));
            Place(go, parent, anchorMin, anchorMax, position, width, height);
            Image background = go.GetComponent<Image>();
            background.color = new Color(0f, 0f, 0f, 0.5f);

            var placeholderObject = new GameObject("Placeholder", typeof(RectTransform), typeof(Text));
            Fill(placeholderObject, go.transform, new Vector2(10f, 6f));
            Text placeholder = placeholderObject.GetComponent<Text>();
            placeholder.text = placeholderText;
            placeholder.font = AveriaSerifBold;
            placeholder.fontSize = fontSize;
            placeholder.fontStyle = FontStyle.Italic;
            placeholder.color = Color.gray;
            placeholder.alignment = TextAnchor.MiddleLeft;

            var textObject = new GameObject("Text", typeof(RectTransform), typeof(Text));
            Fill(textObject, go.transform, new Vector2(10f, 6f));
            Text content = textObject.GetComponent<Text>();
            content.font = AveriaSerifBold;
            content.fontSize = fontSize;
            content.color = Color.white;
            content.supportRichText = false;
            content.alignment = TextAnchor.MiddleLeft;

            InputField field = go.GetComponent<InputField>();
            field.targetGraphic = background;
            field.textComponent = content;
            field.placeholder = placeholder;
            field.contentType = contentType;
            return go;
        }

        // A check box: "Background" (the box) with "Checkmark" (shown while on) inside, and "Label" to the right.
        public GameObject CreateToggle(Transform parent, float width, float height)
        {
            var go = new GameObject("Toggle", typeof(RectTransform), typeof(Toggle));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.sizeDelta = new Vector2(width, height);

            var boxObject = new GameObject("Background", typeof(RectTransform), typeof(Image));
            var box = (RectTransform)boxObject.transform;
            box.SetParent(rect, false);
            box.anchorMin = box.anchorMax = box.pivot = new Vector2(0f, 0.5f);
            box.sizeDelta = new Vector2(width, height);
            Image boxImage = boxObject.GetComponent<Image>();
            boxImage.color = new Color(0.2f, 0.2f, 0.2f, 1f);

            var checkObject = new GameObject("Checkmark", typeof(RectTransform), typeof(Image));
            Fill(checkObject, box, new Vector2(4f, 4f));
            Image check = checkObject.GetComponent<Image>();
            check.color = ValheimOrange;

            var labelObject = new GameObject("Label", typeof(RectTransform), typeof(Text));
            var label = (RectTransform)labelObject.transform;
            label.SetParent(rect, false);
            label.anchorMin = new Vector2(0f, 0f);
            label.anchorMax = new Vector2(1f, 1f);
            label.offsetMin = new Vector2(width + 8f, 0f);
            label.offsetMax = new Vector2(200f, 0f);
            Text text = labelObject.GetComponent<Text>();
            ApplyTextStyle(text, AveriaSerifBold, Color.white, false);
            text.alignment = TextAnchor.MiddleLeft;

            Toggle toggle = go.GetComponent<Toggle>();
            toggle.targetGraphic = boxImage;
            toggle.graphic = check;
            toggle.SetIsOnWithoutNotify(false);
            return go;
        }

        public void ApplyButtonStyle(Button button, int fontSize = 16)
        {
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1f, 0.9f, 0.75f, 1f);
            colors.pressedColor = new Color(0.8f, 0.7f, 0.55f, 1f);
            colors.disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.6f);
            button.colors = colors;
            if (button.targetGraphic is Image image) image.color = new Color(0.45f, 0.3f, 0.18f, 1f);
            foreach (Text text in button.GetComponentsInChildren<Text>(true))
            {
                ApplyTextStyle(text, AveriaSerifBold, ValheimOrange, true);
                text.fontSize = fontSize;
                text.alignment = TextAnchor.MiddleCenter;
            }
        }

        public void ApplyTextStyle(Text text, int fontSize = 16)
        {
            ApplyTextStyle(text, AveriaSerifBold, Color.white, true);
            text.fontSize = fontSize;
        }

        public void ApplyTextStyle(Text text, Font font, Color color, bool createOutline = true)
        {
            text.font = font;
            text.color = color;
            if (createOutline && text.GetComponent<Outline>() == null) text.gameObject.AddComponent<Outline>().effectColor = Color.black;
        }
    }
}
