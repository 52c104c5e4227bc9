// Stand-in for what the game's executable does around the code (not a game class): the start screen, the world start, loopback connections, and what a test reads back.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class GameHost
{
    // This process's session id, the id of its player and the player's name.
    public const long LocalSessionID = 1001L;
    public static long LocalPlayerID = 3001L;
    public static string PlayerName = "Stand-in";

    static long s_nextPeerUid = 2001L;
    static GameObject s_gui;
    static readonly Dictionary<ZNetPeer, ZNetPeer> s_localEnds = new Dictionary<ZNetPeer, ZNetPeer>();

    // After ZNetScene and ObjectDB have their vanilla prefabs, before ZNet and Game come up.
    public static event Action VanillaPrefabsReady;
    // After the world has started and the local player (if any) has spawned.
    public static event Action WorldStarted;
    // Every line a console or the chat shows.
    public static event Action<string> ConsoleLine;

    // Messages shown on the player's screen, oldest first, as shown (localized).
    public static readonly List<(MessageHud.MessageType Type, string Text)> Messages = new List<(MessageHud.MessageType, string)>();
    public static string LastMessage => Messages.Count > 0 ? Messages[Messages.Count - 1].Text : null;

    // How often the start screen acted on Enter or the pad's A button.
    public static int MainMenuSubmits;

    // The container whose window the game last opened.
    public static Container OpenedContainer;

    // The start screen: FejdStartup with its button list (Start game, Settings) and the console.
    public static void ShowMainMenu()
    {
        if (FejdStartup.instance != null) return;
        EnsureGui(true);
        var screen = new GameObject("StartGui", typeof(RectTransform));
        screen.SetActive(false);
        screen.AddComponent<Canvas>();
        FejdStartup fejd = screen.AddComponent<FejdStartup>();
        var list = new GameObject("MenuList", typeof(RectTransform));
        list.transform.SetParent(screen.transform, false);
        MakeButton(list.transform, "StartGame", "$menu_start", "OnButtonStart", fejd.OnButtonStart);
        Button settings = MakeButton(list.transform, "Settings", "$menu_settings", "OnButtonSettings", fejd.OnButtonSettings);
        PadHint(settings);
        GameObject failed = Panel(screen.transform, "ConnectionFailed");
        var error = new GameObject("Error", typeof(RectTransform));
        error.transform.SetParent(failed.transform, false);
        fejd.m_menuList = list;
        fejd.m_connectionFailedPanel = failed;
        fejd.m_connectionFailedError = error.AddComponent<Text>();
        screen.SetActive(true);
    }

    // The world start, in order: the vanilla scene (ZNetScene, ObjectDB), ZNet as server (or client), Game.Start
    // (one frame), then the local player spawns. A dedicated server draws nothing and has no player. Once per process.
    public static void StartWorld(bool server = true, bool dedicated = false)
    {
        if (Game.instance != null) return;
        if (dedicated)
        {
            server = true;
            SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
        }
        if (FejdStartup.instance != null) Object.DestroyImmediate(FejdStartup.instance.gameObject);
        EnsureGui(!dedicated);
        var world = new GameObject("_GameMain");
        Object.DontDestroyOnLoad(world);
        world.AddComponent<ZNetScene>();
        world.AddComponent<ObjectDB>();
        VanillaPrefabsReady?.Invoke();
        ZNet.s_startAsServer = server;
        ZNet.s_startDedicated = dedicated;
        world.AddComponent<ZNet>();
        world.AddComponent<Game>();
        if (!dedicated) MakePauseMenu();
        Engine.Tick();
        if (!dedicated) Game.instance.SpawnPlayer(Vector3.zero);
        WorldStarted?.Invoke();
    }

    // Leaves the session and joins a new one in the given mode: the ZNet is destroyed (OnDestroy, its peers
    // disconnect) and a new one wakes (Awake), then the game starts in it again (Game.Start). The world's objects
    // and ZDOs stay.
    public static void Reconnect(bool server)
    {
        ZNet old = ZNet.instance;
        GameObject holder = old != null ? old.gameObject : Game.instance != null ? Game.instance.gameObject : new GameObject("_GameMain");
        if (old != null) Object.DestroyImmediate(old);
        ZNet.s_startAsServer = server;
        ZNet.s_startDedicated = false;
        holder.AddComponent<ZNet>();
        if (Game.instance != null) Game.instance.Start();
    }

    // A second machine connects over a loopback pair: ZNet.OnNewConnection runs here with this side's peer, and the
    // other side's peer is returned (its m_rpc talks to this process; register handlers on it to see what arrives).
    // With ZNet as server the other side is a client named playerName, with ZNet as client it is the server.
    // Messages arrive when delivered: each frame (ZNet.Update) or with DeliverMessages.
    public static ZNetPeer ConnectPeer(string playerName = "Peer")
    {
        ZNet net = ZNet.instance ?? throw new InvalidOperationException("No ZNet: start the world first.");
        var (here, there) = ZRpc.CreatePair();
        bool weServe = net.IsServer();
        long uid = s_nextPeerUid++;
        var local = new ZNetPeer(new LoopbackSocket("loopback:" + uid, here), !weServe)
        {
            m_rpc = here, m_uid = uid, m_playerName = weServe ? playerName : "Server",
        };
        var remote = new ZNetPeer(new LoopbackSocket("loopback:" + LocalSessionID, there), weServe)
        {
            m_rpc = there, m_uid = ZDOMan.GetSessionID(), m_playerName = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : PlayerName,
        };
        s_localEnds[remote] = local;
        net.OnNewConnection(local);
        return remote;
    }

    // This process's peer for the other side returned by ConnectPeer.
    public static ZNetPeer LocalPeer(ZNetPeer remote) => s_localEnds.TryGetValue(remote, out ZNetPeer local) ? local : null;

    // Ends a loopback connection (either end).
    public static void DisconnectPeer(ZNetPeer peer)
    {
        ZNetPeer local = LocalPeer(peer) ?? peer;
        s_localEnds.Remove(peer);
        if (ZNet.instance != null) ZNet.instance.Disconnect(local);
        local.m_rpc?.Close();
    }

    // Delivers queued connection messages, answers included, until none are left; returns how many.
    public static int DeliverMessages()
    {
        int total = 0;
        for (int round = 0; round < 100; round++)
        {
            int delivered = ZRpc.DeliverAll();
            if (delivered == 0) break;
            total += delivered;
        }
        return total;
    }

    // Runs a typed line in the game's console, as if entered there.
    public static bool RunCommand(string line)
    {
        EnsureGui(false);
        return Console.instance.TryRunCommand(line);
    }

    internal static void RecordMessage(MessageHud.MessageType type, string text)
    {
        Messages.Add((type, text));
        Debug.Log("[Message " + type + "] " + text);
    }

    internal static void OnConsoleLine(string line) => ConsoleLine?.Invoke(line);

    // The screen's parts: the console always, the rest when something is drawn.
    static void EnsureGui(bool screen)
    {
        if (s_gui == null)
        {
            s_gui = new GameObject("_GameGui");
            Object.DontDestroyOnLoad(s_gui);
        }
        if (Console.instance == null) Part<Console>("Console");
        if (!screen) return;
        if (EventSystem.current == null) s_gui.AddComponent<EventSystem>();
        if (Chat.instance == null) Part<Chat>("Chat");
        if (MessageHud.instance == null) Part<MessageHud>("MessageHud");
        if (TextInput.instance == null) Part<TextInput>("TextInput");
        if (StoreGui.instance == null) Part<StoreGui>("Store");
        if (Minimap.instance == null) Part<Minimap>("Minimap");
        if (UnifiedPopup.instance == null) Part<UnifiedPopup>("UnifiedPopup");
        if (MaterialMan.instance == null) Part<MaterialMan>("MaterialMan");
        if (InventoryGui.instance == null) Part<InventoryGui>("InventoryGui");
        if (Hud.instance == null) Part<Hud>("Hud");
    }

    static T Part<T>(string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(s_gui.transform, false);
        return go.AddComponent<T>();
    }

    // The pause menu: Continue, Settings (with its pad hint), Logout; hidden until shown.
    static void MakePauseMenu()
    {
        var go = new GameObject("Menu", typeof(RectTransform));
        go.SetActive(false);
        go.AddComponent<Canvas>();
        Menu menu = go.AddComponent<Menu>();
        GameObject root = Panel(go.transform, "MenuRoot");
        var list = new GameObject("MenuEntries", typeof(RectTransform));
        list.transform.SetParent(root.transform, false);
        MakeButton(list.transform, "Continue", "$menu_continue", "OnClose", menu.OnClose);
        Button settings = MakeButton(list.transform, "Settings", "$menu_settings", null, null);
        PadHint(settings);
        MakeButton(list.transform, "Logout", "$menu_logout", null, null);
        menu.m_root = root;
        menu.m_settingsButton = settings;
        go.SetActive(true);
    }

    // A button with a localized label; the method it calls is wired as the prefab would carry it.
    static Button MakeButton(Transform parent, string name, string label, string method, UnityAction call)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        Image image = go.AddComponent<Image>();
        Button button = go.AddComponent<Button>();
        button.targetGraphic = image;
        if (call != null) button.onClick.AddPersistentListener(method, call);
        var textGo = new GameObject("Text", typeof(RectTransform));
        textGo.transform.SetParent(go.transform, false);
        textGo.AddComponent<Text>().text = label;
        textGo.AddComponent<Localize>();
        return button;
    }

    static void PadHint(Button button)
    {
        UIGamePad pad = button.gameObject.AddComponent<UIGamePad>();
        var hint = new GameObject("KeyHint", typeof(RectTransform));
        hint.transform.SetParent(button.transform, false);
        pad.m_hint = hint;
    }

    // An inactive child panel.
    internal static GameObject Panel(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        go.SetActive(false);
        return go;
    }
}
