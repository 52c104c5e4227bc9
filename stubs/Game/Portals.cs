// Stand-in for the game's portal naming: TeleportWorld (its tag), the TextInput dialog that names it, the world's name and the server's admin list.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// What the text dialog writes its text to.
public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

// A portal: its tag names it; Interact opens the dialog to rename it.
public partial class TeleportWorld : TextReceiver
{
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag) : "";

    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tag, text);
    }
}

// The dialog holds the receiver it was opened for and its text field; Enter hands the text over and closes it.
public partial class TextInput
{
    public TextReceiver m_queuedSign;
    public InputField m_inputField;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        if (m_inputField == null)
        {
            var field = new GameObject("InputField", typeof(RectTransform));
            field.transform.SetParent(m_panel.transform, false);
            m_inputField = field.AddComponent<InputField>();
        }
        m_queuedSign = sign;
        m_inputField.characterLimit = charLimit;
        m_inputField.text = sign.GetText();
        m_panel.SetActive(true);
    }

    public void OnEnter()
    {
        m_queuedSign?.SetText(m_inputField.text);
        Hide();
    }

    public void Hide() => m_panel.SetActive(false);
}

// The world being played; the server's files are kept by its name.
public partial class World
{
    public string m_name = "";
}

public partial class ZNet
{
    public static World World;

    // Host names of the admins.
    public List<string> m_adminList = new List<string>();

    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
}

public static partial class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
}
