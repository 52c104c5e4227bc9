// Stand-in for the game's menus and screen parts: pause Menu, start screen FejdStartup, MessageHud, TextInput, StoreGui, Minimap, UnifiedPopup, UIGamePad. Nothing is drawn; visibility is an active panel.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// The pause menu. m_root holds the buttons; m_settingsButton is the settings entry among them.
public partial class Menu : MonoBehaviour
{
    public static Menu instance;

    public GameObject m_root;
    public Button m_settingsButton;
    // Set when buttons were added or removed; the next frame lays the buttons out again.
    public bool m_rebuildLayout;

    public void Awake()
    {
        instance = this;
        if (m_root != null) m_root.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_root != null && instance.m_root.activeSelf;

    public void Show() => m_root.SetActive(true);
    public void Hide() => m_root.SetActive(false);
    public void OnClose() => Hide();

    // Escape opens the menu; stacks the buttons top down, 40 units apart, in sibling order.
    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape) && m_root != null) m_root.SetActive(true);
        if (!m_rebuildLayout || m_settingsButton == null) return;
        m_rebuildLayout = false;
        Transform list = m_settingsButton.transform.parent;
        for (int i = 0; i < list.childCount; i++)
            if (list.GetChild(i) is RectTransform rect) rect.anchoredPosition = new Vector2(0f, -40f * i);
    }
}

// The start screen. m_menuList holds its buttons, each wired in the prefab to its OnButton method.
public partial class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public GameObject m_menuList;
    public GameObject m_connectionFailedPanel;
    public Text m_connectionFailedError;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update()
    {
        UpdateKeyboard();
        UpdateGamepad();
    }

    // Enter presses the selected button, Escape closes the error panel.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateKeyboard()
    {
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) Submit();
        if (Input.GetKeyDown(KeyCode.Escape)) Cancel();
    }

    // The same with the pad's A and B buttons.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGamepad()
    {
        if (Input.GetKeyDown(KeyCode.JoystickButton0)) Submit();
        if (Input.GetKeyDown(KeyCode.JoystickButton1)) Cancel();
    }

    void Submit()
    {
        GameHost.MainMenuSubmits++;
        GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        Button button = selected != null ? selected.GetComponent<Button>() : null;
        if (button != null && m_menuList != null && button.transform.IsChildOf(m_menuList.transform) && button.IsInteractable())
            button.onClick.Invoke();
    }

    void Cancel()
    {
        if (m_connectionFailedPanel != null) m_connectionFailedPanel.SetActive(false);
    }

    // A connection attempt failed: the error panel opens.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowConnectError()
    {
        if (m_connectionFailedPanel != null) m_connectionFailedPanel.SetActive(true);
        if (m_connectionFailedError != null) m_connectionFailedError.text = Localization.instance.Localize("$error_connectfailed");
    }

    // The start button asks the host to start the world.
    public void OnButtonStart() => GameHost.StartWorld();

    // The game's settings window is not stood in.
    public void OnButtonSettings() => Debug.Log("Start screen: settings");
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Shows the localized text; GameHost.Messages keeps it.
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance.Localize(text ?? "");
        if (amount > 1) shown += " x" + amount;
        GameHost.RecordMessage(type, shown);
    }
}

// The text entry dialog (naming a portal, a sign ...). Open while m_panel is active.
public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;

    public void Awake()
    {
        instance = this;
        if (m_panel == null) m_panel = GameHost.Panel(transform, "Panel");
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_panel != null && instance.m_panel.activeSelf;
}

// The trader's window. Open while m_panel is active.
public partial class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_panel;

    public void Awake()
    {
        instance = this;
        if (m_panel == null) m_panel = GameHost.Panel(transform, "Panel");
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_panel != null && instance.m_panel.activeSelf;
}

// The map. Typing a pin name counts as text input.
public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public InputField m_nameInput;

    public void Awake()
    {
        instance = this;
        if (m_nameInput == null) m_nameInput = GameHost.Panel(transform, "PinName").AddComponent<InputField>();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool InTextInput() => instance != null && instance.m_nameInput != null && instance.m_nameInput.isFocused;
}

// Modal popups (confirmations and the like). Open while m_panel is active.
public partial class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;
    public GameObject m_panel;

    public void Awake()
    {
        instance = this;
        if (m_panel == null) m_panel = GameHost.Panel(transform, "Panel");
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_panel != null && instance.m_panel.activeSelf;
}

// On a button: the pad key hint shown next to it.
public partial class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}
