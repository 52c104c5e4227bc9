// Stand-in for the game's console and chat: Terminal (a table of named console commands, typed lines run against it, output lines kept), Console and Chat.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    // A typed line split at spaces: Args[0] is the command word, Args[1..] its arguments.
    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    // Made once, it stands in the command table under its name (case does not matter).
    public partial class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command.ToLowerInvariant();
            Description = description ?? "";
            this.action = action;
            IsCheat = isCheat;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action?.Invoke(args);
    }

    // The commands of every console, by name.
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    // Cheat commands run only while devcommands has switched this on.
    public static bool m_cheat;

    static Terminal()
    {
        new ConsoleCommand("help", "Lists the commands", args =>
        {
            foreach (ConsoleCommand command in commands.Values.OrderBy(c => c.Command))
                args.Context.AddString(command.Command + " - " + command.Description);
        });
        // Only the host switches the cheat commands on and off.
        new ConsoleCommand("devcommands", "Switches the cheat commands on or off", args =>
        {
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                args.Context.AddString("devcommands: only the host may");
                return;
            }
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + (m_cheat ? "on" : "off"));
        });
    }

    // The window and its input line; a submitted input line runs as a command.
    public RectTransform m_chatWindow;
    public InputField m_input;
    // Every line this terminal has shown, oldest first.
    public List<string> m_output = new List<string>();

    public virtual void Awake()
    {
        if (m_chatWindow == null)
        {
            var window = new GameObject("Window", typeof(RectTransform));
            window.transform.SetParent(transform, false);
            m_chatWindow = (RectTransform)window.transform;
        }
        if (m_input == null)
        {
            var field = new GameObject("Input", typeof(RectTransform));
            field.transform.SetParent(m_chatWindow, false);
            m_input = field.AddComponent<InputField>();
            m_input.onSubmit.AddListener(line =>
            {
                OnInputLine(line);
                m_input.SetTextWithoutNotify("");
            });
        }
    }

    protected virtual void OnInputLine(string line) => TryRunCommand(line);

    // Runs the line's command with its arguments; false if the line names no command.
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string line = (text ?? "").Trim();
        if (line.Length == 0) return false;
        AddString(line);
        var args = new ConsoleEventArgs(line, this);
        if (!commands.TryGetValue(args[0], out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + args[0]);
            return false;
        }
        if (command.IsCheat && !m_cheat && !skipAllowedCheck)
        {
            AddString(command.Command + " is a cheat: type devcommands first");
            return true;
        }
        try
        {
            command.RunAction(args);
        }
        catch (Exception e)
        {
            AddString("Error in " + command.Command + ": " + e.Message);
            Debug.LogException(e);
        }
        return true;
    }

    public void AddString(string text)
    {
        m_output.Add(text ?? "");
        GameHost.OnConsoleLine(text ?? "");
    }
}

public partial class Console : Terminal
{
    public static Console instance;

    public override void Awake()
    {
        base.Awake();
        instance = this;
        m_chatWindow.gameObject.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The console window is open.
    public static bool IsVisible() => instance != null && instance.m_chatWindow != null && instance.m_chatWindow.gameObject.activeSelf;

    public void Print(string text) => AddString(text);
}

public partial class Chat : Terminal
{
    public static Chat instance;

    public override void Awake()
    {
        base.Awake();
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // A line starting with / is a command, anything else is said.
    protected override void OnInputLine(string line)
    {
        if (line.StartsWith("/", StringComparison.Ordinal)) TryRunCommand(line.Substring(1));
        else if (line.Trim().Length > 0) AddString((Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "") + ": " + line.Trim());
    }

    // The chat input line has the keyboard.
    public bool HasFocus() => m_input != null && m_input.isFocused;
}
