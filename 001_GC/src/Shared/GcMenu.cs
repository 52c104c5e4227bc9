/*
 * Builds and runs one in-game settings window shared by several mods. Each mod registers sections
 * of config entries in a list stored in the AppDomain, and the window turns those, plus the
 * BepInEx config entries of every other loaded plugin, into editable rows. Update and CheckHotkey
 * are meant to run every frame: they add buttons to the pause and main menus, debounce the search,
 * refresh row state twice a second and rebuild the window when the registered sections change
 * shape. Show builds the window lazily and blocks game input, and Hide lifts that block one frame
 * later. Edits go through Set, which writes the entry, saves its file and pushes admin-only values
 * through Jotunn. Two more tabs list ModSwitch mods to switch on or off after a restart and manage
 * saved on/off profiles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GC.Kern;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GC.Shared
{
    /// <summary>
    /// Das gemeinsame Einstellungsmenü der Mods.
    ///
    /// Jede Mod meldet ihre Einstellungen als Abschnitt an. Daraus entsteht ein einziges
    /// Menü, erreichbar über eine Taste und über einen Knopf im Pausen- und Hauptmenü.
    /// Einstellungen anderer installierter Mods erscheinen darunter, je Mod ein Abschnitt.
    /// Das Menü wird erst gebaut, wenn der Spieler es öffnet.
    /// </summary>
    public sealed class GcMenu
    {
        /// <summary>
        /// Schlüssel der gemeinsamen Abschnittsliste in der AppDomain: jede Mod legt dort
        /// ihre Abschnitte ab, das Menü baut sich daraus.
        /// </summary>
        public const string SharedSlot = "GC.Options.Registry.v2";

        /// <summary>Name des eigenen Knopfs im Pausen- und Hauptmenü.</summary>
        public const string ButtonName = "GC_OptionButton_v2";

        /// <summary>
        /// Wahr, solange das Menü offen ist oder gerade eben geschlossen wurde.
        /// </summary>
        public static bool HoldsInput
        {
            // True from the frame the window closes through the next one. If closedFrame is 100,
            // it is true on frames 100 and 101, so callers still see input as held on the frame
            // right after the close.
            get
            {
                GcMenu menu = KernPlugin.Menu;
                return menu != null && (menu.IsOpen || Time.frameCount <= menu.closedFrame + 1);
            }
        }

        /// <summary>
        /// Key list for Capture, built on first use. It is static, so all instances share it.
        /// </summary>
        private static KeyCode[] allKeys;
        /// <summary>
        /// Reflected Jotunn SynchronizeChangedConfig, looked up once in SyncServer and reused
        /// afterwards.
        /// </summary>
        private static MethodInfo syncMethod;

        private readonly ManualLogSource log;
        /// <summary>
        /// Sections this instance registered, kept apart from the shared registry so LogBlocked
        /// reports only its own items.
        /// </summary>
        private readonly List<Dictionary<string, object>> ownSections = new List<Dictionary<string, object>>();
        private readonly Func<string, string> ui;
        /// <summary>
        /// When false, Update, CheckHotkey and EnsureMainMenuButton return at once, so this
        /// instance adds no menu buttons and ignores the hotkey.
        /// </summary>
        private readonly bool canHost;
        /// <summary>
        /// The AppDomain-wide list from SharedRegistry. Section and Sections lock on the list
        /// itself whenever they touch it.
        /// </summary>
        private readonly List<object> registry;

        private GameObject window;
        private RectTransform content;
        private readonly List<Row> rows = new List<Row>();
        private readonly List<Block> sections = new List<Block>();
        private Toggle showServer;
        /// <summary>
        /// Static, so the show-server choice survives rebuilds of the window.
        /// </summary>
        private static bool serverRulesShown;
        private InputField searchField;
        private bool focusSearch;
        private string query = "";
        /// <summary>
        /// pendingQuery holds the latest normalised search text. Update copies it into query once
        /// Time.unscaledTime reaches queryAt, and queryAt is -1 when nothing is waiting.
        /// </summary>
        private string pendingQuery = "";
        private float queryAt = -1f;

        /// <summary>
        /// typingFrame and typingField record the last frame a text field had focus, and which
        /// field it was, for the Escape check in Update. The start value -10 means no field counts
        /// as recent.
        /// </summary>
        private int typingFrame = -10;
        private InputField typingField;
        /// <summary>
        /// Frame in which Hide ran. HoldsInput and the delayed unblock in Update compare against
        /// it.
        /// </summary>
        private int closedFrame = -10;
        /// <summary>
        /// Count of GUIManager.BlockInput(false) calls still owed, one per Hide. Update pays them
        /// once the closing frame has passed.
        /// </summary>
        private int pendingUnblocks;

        /// <summary>
        /// builtSize, builtShape and builtForeign record what the current window was built for.
        /// Show and Update rebuild when the canvas size, Shape() or ForeignCount() no longer match,
        /// and -1 forces the next Build.
        /// </summary>
        private Vector2 builtSize;
        private int builtShape = -1;
        private int builtForeign = -1;
        /// <summary>
        /// Set by Build when the window is at least WideWidth wide. CreateRow then puts name and
        /// description in separate columns.
        /// </summary>
        private bool wide;
        /// <summary>
        /// Frame in which key capture started. Capture ignores that frame, so keys pressed in it
        /// are not taken as the new binding.
        /// </summary>
        private int captureFrame = -1;
        private GameObject emptyHint;
        private Text emptyLabel;
        private Text hintLabel;
        private string lastError = "";
        private Button menuButton;
        private Button mainMenuButton;
        /// <summary>
        /// fitButtons, fitHeight and nextFit throttle FitMainMenu. It measures again only when the
        /// child count of the main menu or the screen height changes, or half a second has passed.
        /// </summary>
        private int fitButtons = -1;
        private int fitHeight;
        private float nextFit;
        private float nextRefresh;
        /// <summary>
        /// Row waiting for a key press, or null. While it is set, Update runs only Capture.
        /// </summary>
        private Row capturing;
        /// <summary>
        /// Modifier pressed while capturing a KeyboardShortcut, held back in case another key
        /// follows.
        /// </summary>
        private KeyCode capturedModifier;
        private GameObject foreignHeader;
        private readonly List<ForeignMod> foreignMods = new List<ForeignMod>();
        /// <summary>
        /// Guids of foreign mods the player collapsed after a search had opened them. Cleared
        /// whenever the query changes, so each new search can open them again.
        /// </summary>
        private readonly HashSet<string> searchClosed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// openedFromPause and pausedByKey tell Hide and ForceClose how to restore the game: show
        /// the pause menu again, or unpause.
        /// </summary>
        private bool openedFromPause;
        private bool pausedByKey;

        private const string VPlusGuid = "org.bepinex.plugins.valheim_plus";
        private const float MaxWindowWidth = 1800f;
        private const float RowHeight = 40f;
        private const float WideWidth = 1400f;
        private const float TopBarHeight = 92f;
        private const float SearchWidth = 420f;
        private const float NameWidth = 340f;
        private const float ToolButtonHeight = 34f;
        private const float resetButtonWidth = 96f;
        private const int resetFontSize = 14;
        /// <summary>
        /// At most this many foreign mods open automatically in one refresh when their entries
        /// match the search.
        /// </summary>
        private const int AutoOpenLimit = 6;
        /// <summary>
        /// Queries shorter than this match foreign mods by name and guid only, not by entry text.
        /// </summary>
        private const int DeepSearchLength = 3;
        private static readonly Color OnColor = new Color(0.45f, 0.95f, 0.45f);
        private static readonly Color OffColor = new Color(1f, 0.45f, 0.4f);
        private static readonly Color MutedColor = new Color(0.78f, 0.72f, 0.62f);
        private static readonly Color ValueColor = new Color(1f, 0.85f, 0.55f);
        private static readonly Color LockedColor = new Color(0.6f, 0.58f, 0.55f);
        private static readonly Color GoodColor = new Color(0.45f, 0.95f, 0.45f);
        private static readonly Color WarnColor = new Color(1f, 0.7f, 0.3f);
        /// <summary>
        /// Guids of foreign mods the player opened by hand. Static, so they stay open across
        /// rebuilds and reopening.
        /// </summary>
        private static readonly HashSet<string> ExpandedMods = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Cache of the LocalBaseValue field per sync-tag type, null included, read by
        /// LocalBaseValue.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo> LocalBaseFields = new Dictionary<Type, FieldInfo>();
        /// <summary>
        /// Keys treated as modifiers. Capture holds them back for KeyboardShortcut entries, and
        /// Finish collects the ones still held.
        /// </summary>
        private static readonly KeyCode[] Modifiers =
        {
            KeyCode.LeftAlt, KeyCode.RightAlt,
            KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftShift, KeyCode.RightShift,
        };
        private static readonly Color ErrorColor = new Color(1f, 0.35f, 0.3f);
        /// <summary>
        /// Scratch array that FitMainMenu reuses for GetWorldCorners.
        /// </summary>
        private static readonly Vector3[] MenuCorners = new Vector3[4];

        private View view = View.Settings;
        private RectTransform innerRect;
        private GameObject settingsArea;
        private GameObject settingsTools;
        private static readonly Color SubHeaderColor = new Color(1f, 0.75f, 0.4f);
        private static readonly Color SectionColor = new Color(0.9f, 0.82f, 0.66f);
        private const float TabWidth = 190f;
        /// <summary>
        /// Tab shown last. Static, so Show reopens on the same tab, also after a rebuild.
        /// </summary>
        private static View lastView = View.Settings;

        private readonly List<(View tab, Text label)> tabs = new List<(View, Text)>();
        private GameObject modsArea;
        private GameObject modsTools;
        private RectTransform modsContent;
        private GameObject modsNoPatcher;
        private InputField modsSearch;
        private string modsQuery = "";
        private Text modsStatus;
        private string modsMessage = "";
        private readonly List<ModRow> modRows = new List<ModRow>();
        private GameObject profilesArea;
        private GameObject profilesTools;
        private RectTransform profilesContent;
        private GameObject profilesEmpty;
        private InputField profileName;
        private Text profilesStatus;
        private Text profileSaveLabel;
        private string profilesMessage = "";
        /// <summary>
        /// Name waiting for a second Save click to overwrite an existing profile, valid until
        /// savePendingUntil.
        /// </summary>
        private string savePending = "";
        private float savePendingUntil;
        private readonly List<ProfileRow> profileRows = new List<ProfileRow>();
        /// <summary>
        /// Kind of control a row gets, chosen by KindOf from the setting type and its acceptable
        /// values.
        /// </summary>
        private enum EditorKind { Toggle, Cycle, Key, Number, Text, ReadOnly }
        /// <summary>
        /// How a setting is shared. Local stays on this machine. Jotunn marks an entry with an
        /// admin-only tag, and Set pushes it through Jotunn's SynchronizationManager. ServerSync
        /// marks an entry that carries a SyncedConfigEntry tag.
        /// </summary>
        private enum SyncKind { Local, Jotunn, ServerSync }

        /// <summary>Fremde Mod, wie sie im Menü erscheint: Name, Version, ihre Einstellungen.</summary>
        private sealed class ForeignMod
        {
            public string Guid = "";
            public string Name = "";
            public string Version = "";
            public readonly List<ForeignEntry> Entries = new List<ForeignEntry>();
            /// <summary>
            /// Lower-cased name and guid, matched against the search query.
            /// </summary>
            public string Search = "";
            /// <summary>
            /// Rows, ClientGroups and ServerGroups stay empty until BuildModRows runs the first
            /// time the body is shown. Built records that this has happened.
            /// </summary>
            public readonly List<Row> Rows = new List<Row>();
            public readonly List<ForeignGroup> ClientGroups = new List<ForeignGroup>();
            public readonly List<ForeignGroup> ServerGroups = new List<ForeignGroup>();
            /// <summary>
            /// True when at least one entry is synced. The header then leaves out the local-only
            /// label.
            /// </summary>
            public bool HasSync;
            public GameObject Header;
            public Text HeaderLabel;
            public GameObject Body;
            public bool Built;
            public GameObject ClientHeader;
            public GameObject ServerHeader;
        }

        /// <summary>Ein Reiter. Die Inhalte stehen in Scroll-Flächen unter dem eigenen Kopf.</summary>
        private enum View { Settings, Mods, Profiles }

        /// <summary>
        /// Fetches or creates the shared registry at once, so Section can be called right after
        /// construction.
        /// </summary>
        public GcMenu(ManualLogSource log, Func<string, string> ui, bool canHost = true)
        {
            this.log = log;
            this.ui = ui;
            this.canHost = canHost;
            registry = SharedRegistry();
        }

        public bool IsOpen => window != null && window.activeSelf;

        /// <summary>
        /// Raised by Hide after the window is deactivated. Exceptions from handlers are logged and
        /// do not stop Hide. ForceClose does not raise it.
        /// </summary>
        public event Action Closed;

        /// <summary>Textquelle des Menüs: zuerst die eigenen Schlüssel der Mod, sonst die gemeinsamen.</summary>
        public static Func<string, string> UiText(string ownPrefix)
        {
            // Looks up ownPrefix+name first and uses the result only if GcLoc.Get returned
            // something other than the key it was given; otherwise it uses the gco_ key. With
            // prefix "abc_" and name "title", it tries "abc_title", then "gco_title".
            return delegate (string name)
            {
                if (ownPrefix.Length > 0)
                {
                    string own = GcLoc.Get(ownPrefix + name);
                    if (own != ownPrefix + name)
                    {
                        return own;
                    }
                }
                return GcLoc.Get("gco_" + name);
            };
        }

        public static bool CanChangeServer
        {
            get
            {
                // Without ZNet there is no session, so nothing counts as changeable on the server.
                // The host may always change server settings; a client may only when Jotunn
                // reports it as admin.
                if (ZNet.instance == null)
                {
                    return false;
                }
                if (ZNet.instance.IsServer())
                {
                    return true;
                }
                return SynchronizationManager.Instance != null && SynchronizationManager.Instance.PlayerIsAdmin;
            }
        }

        public static bool CanChangeServerSetting(string guid)
        {
            // Needs both the right to change and the mod being known on the server.
            return CanChangeServer && ModOnServer(guid);
        }

        private static bool ModOnServer(string guid)
        {
            // An empty guid counts as present. Any exception from the Jotunn check counts as
            // absent.
            try
            {
                return guid.Length == 0 || Jotunn.Utils.ModCompatibility.IsModuleOnServer(guid);
            }
            catch
            {
                return false;
            }
        }

        private static List<object> SharedRegistry()
        {
            // The list lives in AppDomain data under SharedSlot, so every assembly that carries a
            // copy of this class finds the same list. Check and create run under a lock on
            // typeof(object), which all assemblies in the domain can reach.
            AppDomain domain = AppDomain.CurrentDomain;
            lock (typeof(object))
            {
                if (!(domain.GetData(SharedSlot) is List<object> list))
                {
                    list = new List<object>();
                    domain.SetData(SharedSlot, list);
                }
                return list;
            }
        }

        /// <summary>Meldet einen eigenen Abschnitt im Menü an.</summary>
        public GcMenuSection Section(string id, int order, Func<string, string> text, string guid)
        {
            // The section is a plain string-keyed dictionary built only from framework types, so a
            // copy of this class in another assembly can read it with the same casts. The title is
            // a delegate, so its text is resolved each time it is read.
            var data = new Dictionary<string, object>
            {
                ["id"] = id,
                ["order"] = order,
                ["guid"] = guid,
                ["title"] = new Func<string>(() => text("title")),
                ["groups"] = new List<object>(),
            };
            // A section with the same id replaces the old one in both the shared list and
            // ownSections, so registering twice does not duplicate it.
            lock (registry)
            {
                registry.RemoveAll(o => o is Dictionary<string, object> d && d.TryGetValue("id", out object v) && v is string sid && sid == id);
                registry.Add(data);
            }
            ownSections.RemoveAll(d => d.TryGetValue("id", out object v) && v is string sid && sid == id);
            ownSections.Add(data);
            // The returned GcMenuSection gets the same dictionary instance and the text delegate.
            return new GcMenuSection(data, text);
        }

        public void LogBlocked()
        {
            // Walks own sections, groups and items, and warns once for each item whose "blocked"
            // delegate returns true. A throwing delegate counts as not blocked.
            foreach (Dictionary<string, object> section in ownSections)
            {
                foreach (Dictionary<string, object> group in Children(section, "groups"))
                {
                    foreach (Dictionary<string, object> item in Children(group, "items"))
                    {
                        if (item.TryGetValue("blocked", out object raw) && raw is Func<bool> blocked && Call(blocked))
                        {
                            log.LogWarning("Alte Einzelmod " + Str(item, "oldMod")
                                + " ist noch installiert. Die Funktion '" + Str(item, "key")
                                + "' bleibt aus, bis die alte Mod entfernt ist.");
                        }
                    }
                }
            }
        }

        private static List<Dictionary<string, object>> Children(Dictionary<string, object> data, string key)
        {
            // Returns a copy taken under the list's lock, so callers can iterate while other mods
            // add items. Elements that are not dictionaries are skipped, and a missing or mistyped
            // key gives an empty list.
            if (data.TryGetValue(key, out object raw) && raw is List<object> list)
            {
                lock (list)
                {
                    return list.OfType<Dictionary<string, object>>().ToList();
                }
            }
            return new List<Dictionary<string, object>>();
        }

        private static string Str(Dictionary<string, object> data, string key)
        {
            // A missing key or a non-string value gives "".
            return data.TryGetValue(key, out object raw) && raw is string text ? text : "";
        }

        private static int Int(Dictionary<string, object> data, string key, int fallback)
        {
            // Only a boxed int is accepted. Other numeric types get the fallback.
            return data.TryGetValue(key, out object raw) && raw is int number ? number : fallback;
        }

        private static string TextOf(Dictionary<string, object> data, string key)
        {
            try
            {
                // Texts are stored as Func<string> and resolved at read time. A null result or a
                // throwing delegate gives "".
                return data.TryGetValue(key, out object raw) && raw is Func<string> text ? text() ?? "" : "";
            }
            catch
            {
                return "";
            }
        }

        private static bool Call(Func<bool> f)
        {
            // A condition that throws counts as false.
            try { return f(); } catch { return false; }
        }

        /// <summary>Die Abschnitte, die die geladenen Mods gemeldet haben, der Reihe nach.</summary>
        private List<Dictionary<string, object>> Sections()
        {
            // Sorted by "order", with 100 when it is missing. OrderBy is stable, so equal orders
            // keep registration order. The copy is taken under the registry lock.
            lock (registry)
            {
                return registry.OfType<Dictionary<string, object>>().OrderBy(s => Int(s, "order", 100)).ToList();
            }
        }

        private void LogError(string where, Exception error)
        {
            // Logs only when the message differs from the last one, so an error that repeats every
            // frame in Update is written once until a different error occurs.
            string message = where + ": " + error.Message;
            if (message != lastError)
            {
                lastError = message;
                log.LogError($"Menü GC Option, {message}\n{error}");
            }
        }

        public void Update()
        {
            // Returns at once when Gc.IsHeadless is set or this instance does not host the menu.
            if (Gc.IsHeadless || !canHost)
            {
                return;
            }
            // Lifts the input block that Hide left behind on the first frame after closing, not in
            // the closing frame itself.
            while (pendingUnblocks > 0 && Time.frameCount > closedFrame)
            {
                pendingUnblocks--;
                GUIManager.BlockInput(false);
            }
            try
            {
                // These run every frame, open or not. Each returns early while its menu is missing
                // or its button already exists, and FitMainMenu throttles itself.
                EnsurePauseButton();
                EnsureMainMenuButton();
                FitMainMenu();
                if (!IsOpen)
                {
                    return;
                }
                // During key capture all other handling, Escape and search included, waits until
                // Capture finishes.
                if (capturing != null)
                {
                    Capture();
                    return;
                }

                // focusSearch, set by Show, is applied here on the next Update after the window
                // became active.
                if (focusSearch && searchField != null)
                {
                    focusSearch = false;
                    searchField.Select();
                    searchField.ActivateInputField();
                }

                // Remembers the focused field and its frame, because the Escape check below needs
                // the recent past and not only the current focus.
                InputField focused = Typing();
                if (focused != null)
                {
                    typingField = focused;
                    typingFrame = Time.frameCount;
                }
                // Escape closes the window unless a value field had focus in this frame or the one
                // before. The two search boxes never hold Escape back, and a null typingField
                // covers the time before any field had focus.
                if (Input.GetKeyDown(KeyCode.Escape)
                    && (Time.frameCount - typingFrame > 1 || typingField == null || typingField == searchField || typingField == modsSearch))
                {
                    Hide();
                    return;
                }

                // Debounced search: query changes only 0.2 s after the last keystroke. A new query
                // clears searchClosed, so mods collapsed during the old search can open again.
                if (queryAt >= 0f && Time.unscaledTime >= queryAt)
                {
                    queryAt = -1f;
                    if (pendingQuery != query)
                    {
                        query = pendingQuery;
                        searchClosed.Clear();
                        Refresh();
                    }
                }

                // Twice a second the window is rebuilt if the registered sections changed shape.
                // Otherwise values, scope texts and visibility are refreshed, since they depend on
                // session state and on delegates from other mods.
                if (Time.unscaledTime >= nextRefresh)
                {
                    nextRefresh = Time.unscaledTime + 0.5f;
                    if (Shape() != builtShape)
                    {
                        RebuildOpen();
                    }
                    else
                    {
                        Refresh();
                    }
                }
            }
            catch (Exception error)
            {
                LogError("Update", error);
            }
        }

        /// <summary>
        /// Zeigt das Menü. Gibt false, wenn die Einstellungsfläche noch nicht bereitsteht.
        /// </summary>
        public bool Show()
        {
            // An already open window counts as success.
            if (IsOpen)
            {
                return true;
            }
            // Returns false while the Jotunn GUI layer is not ready. OpenFromPause then shows the
            // pause menu again.
            if (Gc.IsHeadless || GUIManager.Instance == null || GUIManager.CustomGUIFront == null)
            {
                return false;
            }

            // Drops a capture left over from an earlier opening.
            capturing = null;
            capturedModifier = KeyCode.None;
            try
            {
                // A window built for another canvas size, or for a different total of plugin
                // config entries, is destroyed first, because Build itself compares only Shape().
                if (window != null && (WindowSize() != builtSize || ForeignCount() != builtForeign))
                {
                    UnityEngine.Object.Destroy(window);
                    window = null;
                    builtShape = -1;
                }
                // Order matters: Build creates the fields that ClearSearch and SwitchView use, and
                // SwitchView ends with Refresh.
                Build();
                ClearSearch();
                SwitchView(lastView);
                // Only the settings tab focuses its search box. Update applies the focus.
                focusSearch = view == View.Settings;
            }
            catch (Exception error)
            {
                // A failed build leaves no half-built window: it is destroyed and builtShape
                // reset, so the next Show starts over.
                LogError("Aufbau", error);
                if (window != null)
                {
                    UnityEngine.Object.Destroy(window);
                }
                window = null;
                builtShape = -1;
                return false;
            }
            // Moved to the front of its parent. Game input stays blocked until Hide and the Update
            // after it release it.
            window.SetActive(true);
            window.transform.SetAsLastSibling();
            GUIManager.BlockInput(true);
            return true;
        }

        public void Hide()
        {
            // Clearing capture first keeps a pending key binding from surviving the close.
            capturing = null;
            if (IsOpen)
            {
                window.SetActive(false);
                // The block is not lifted here. closedFrame and pendingUnblocks let Update lift it
                // from the next frame on.
                closedFrame = Time.frameCount;
                pendingUnblocks++;
                try
                {
                    Closed?.Invoke();
                }
                catch (Exception error)
                {
                    LogError("Schließen", error);
                }
                // Undoes what opening changed. Opened from the pause menu, it shows that menu
                // again, or unpauses if the menu is gone. Opened by hotkey in game, it unpauses.
                if (openedFromPause)
                {
                    if (Menu.instance != null)
                    {
                        Menu.instance.Show();
                    }
                    else
                    {
                        Game.Unpause();
                    }
                }
                else if (pausedByKey)
                {
                    Game.Unpause();
                }
            }
            // Reset in every case, so a later Hide does not restore twice.
            openedFromPause = false;
            pausedByKey = false;
        }

        private int Shape()
        {
            // Count-based fingerprint of the registry: each section adds 1000, and each group adds
            // 1 plus its item count. Two sections, the first with groups of 3 and 2 items, give
            // 1000+4+3+1000 = 2007.
            int sum = 0;
            foreach (Dictionary<string, object> s in Sections())
            {
                sum += 1000;
                List<Dictionary<string, object>> groups = Children(s, "groups");
                foreach (Dictionary<string, object> g in groups)
                {
                    sum += 1 + Children(g, "items").Count;
                }
            }
            return sum;
        }

        private void Build()
        {
            // With the same shape and a live window there is nothing to build, and Show reuses the
            // window.
            int shape = Shape();
            if (window != null && shape == builtShape)
            {
                return;
            }
            if (window != null)
            {
                UnityEngine.Object.Destroy(window);
                window = null;
            }

            // builtShape stays -1 until the end, so an exception in between makes the next call
            // build again.
            builtShape = -1;
            rows.Clear();
            sections.Clear();
            foreignMods.Clear();
            foreignHeader = null;

            Vector2 size = WindowSize();
            builtSize = size;
            builtForeign = ForeignCount();
            wide = size.x >= WideWidth;
            window = GcUi.CreateWindow("GC_Option_Window", size.x, size.y, out Text title, out RectTransform inner);
            title.text = ui("title");
            innerRect = inner;
            // Mods and Profiles areas are built lazily by SwitchView, so their references are
            // cleared here and recreated for the new window.
            modsArea = modsTools = profilesArea = profilesTools = null;
            modsContent = profilesContent = null;
            modRows.Clear();
            profileRows.Clear();
            BuildTopBar(inner);
            BuildModsTools(inner);
            BuildProfilesTools(inner);

            // Settings scroll area filling the inner rect except TopBarHeight at the top, the same
            // layout ViewArea gives the other tabs.
            var scrollArea = new GameObject("ScrollArea", typeof(RectTransform));
            scrollArea.transform.SetParent(inner, false);
            RectTransform scrollRect = (RectTransform)scrollArea.transform;
            scrollRect.anchorMin = Vector2.zero;
            scrollRect.anchorMax = Vector2.one;
            scrollRect.offsetMin = Vector2.zero;
            scrollRect.offsetMax = new Vector2(0f, -TopBarHeight);
            settingsArea = scrollArea;
            content = GcUi.CreateScroll(scrollRect, size.x - 88f, size.y - 172f - TopBarHeight);
            // The empty hint is the first child of the content. RefreshSettings shows it when no
            // row is visible.
            emptyHint = HintRow(content, ui("nothing"), out Text empty);
            emptyLabel = empty;

            // Entries already shown in registered sections. BuildForeign skips them, so no entry
            // gets two rows.
            var listed = new HashSet<ConfigEntryBase>();
            foreach (Dictionary<string, object> section in Sections())
            {
                string sectionId = Str(section, "guid");
                string sectionTitle = TextOf(section, "title");
                // One Block per section and one child Block per non-empty group. RefreshSettings
                // hides headers whose rows are all hidden.
                var block = new Block { Header = Header(content, sectionTitle, 28, GUIManager.Instance.ValheimOrange, true, 46f) };
                sections.Add(block);

                foreach (Dictionary<string, object> group in Children(section, "groups"))
                {
                    var items = Children(group, "items");
                    if (items.Count == 0)
                    {
                        continue;
                    }

                    string groupTitle = TextOf(group, "title");
                    var groupBlock = new Block { Header = Header(content, groupTitle, 22, SubHeaderColor, false, 34f) };
                    block.Children.Add(groupBlock);
                    // A group may name its own owner guid, which replaces the section's guid for
                    // the server checks on its rows.
                    string groupOwner = Str(group, "guid");
                    Func<bool> groupAllowed = group.TryGetValue("allowed", out object groupSwitch)
                        ? groupSwitch as Func<bool>
                        : null;
                    // A level-0 row becomes the parent of the level-1 rows that follow it in the
                    // same group. A level-1 row before any level-0 row has no parent.
                    Row parent = null;
                    foreach (Dictionary<string, object> item in items)
                    {
                        Row row = CreateRow(item, groupOwner.Length > 0 ? groupOwner : sectionId, content);
                        if (row == null)
                        {
                            continue;
                        }

                        listed.Add(row.Entry);
                        row.Allowed = groupAllowed;
                        // Lower-cased join of name, description, group and section titles, entry
                        // key, guid and module name, matched by substring.
                        row.Search = SearchText(TextOf(item, "name"), TextOf(item, "desc"),
                            groupTitle, sectionTitle, row.Entry.Definition.Key, row.Guid, ModuleName(row.Guid));
                        if (row.Level == 0)
                        {
                            parent = row;
                        }
                        else if (parent != null)
                        {
                            row.Parent = parent;
                            parent.Subs.Add(row);
                        }
                        rows.Add(row);
                        groupBlock.Rows.Add(row);
                    }
                }
            }

            // Foreign mods come after all registered sections, so their blocks appear below them.
            BuildForeign(listed);

            hintLabel = GcUi.CreateLabel(window.transform, ui("hint_config"), new Vector2(0f, 0f), new Vector2(1f, 0f),
                new Vector2(44f, 64f), new Vector2(-44f, 86f), 15, TextAnchor.MiddleCenter, MutedColor);
            hintLabel.raycastTarget = false;
            GcUi.CreateButton(window.transform, ui("close"), new Vector2(0.5f, 0f), new Vector2(0f, 38f), 200f, 42f, Hide);
            // Only now is the build recorded as complete.
            builtShape = shape;
        }

        private static string ModuleName(string guid)
        {
            // Empty when no GcKern module has this guid.
            return GcKern.Modules.FirstOrDefault(module => module.Info.Guid == guid)?.Info.Name ?? "";
        }

        private static Vector2 WindowSize()
        {
            // Falls back to 1920×1080 when the front canvas is missing or has no width yet.
            Vector2 canvas = GUIManager.CustomGUIFront != null && GUIManager.CustomGUIFront.transform is RectTransform rect && rect.rect.width > 0f
                ? rect.rect.size
                : new Vector2(1920f, 1080f);
            // Width is the canvas minus 80, at least 900 (or the whole canvas if that is narrower)
            // and at most MaxWindowWidth. Height follows the same rule with 640 and no upper
            // limit. A 1920×1080 canvas gives 1800×1000; an 800×600 canvas gives 800×600.
            float width = Mathf.Clamp(canvas.x - 80f, Mathf.Min(900f, canvas.x), MaxWindowWidth);
            float height = Mathf.Max(canvas.y - 80f, Mathf.Min(640f, canvas.y));
            return new Vector2(Mathf.Round(width), Mathf.Round(height));
        }

        private void BuildTopBar(RectTransform inner)
        {
            BuildTabs(inner);
            settingsTools = ToolRow(inner, "SettingsTools");
            RectTransform tools = (RectTransform)settingsTools.transform;
            GameObject input = GUIManager.Instance.CreateInputField(tools, new Vector2(0f, 1f), new Vector2(0f, 1f),
                Vector2.zero, InputField.ContentType.Standard, ui("search"), 18, SearchWidth, ToolButtonHeight);
            input.name = "Search";
            RectTransform inputRect = (RectTransform)input.transform;
            inputRect.pivot = new Vector2(0f, 1f);
            inputRect.anchoredPosition = new Vector2(16f, 0f);
            searchField = input.GetComponent<InputField>();
            searchField.lineType = InputField.LineType.SingleLine;
            // Typing only schedules a query 0.2 s ahead, and Update applies it, so not every
            // keystroke refreshes all rows.
            searchField.onValueChanged.AddListener(text =>
            {
                pendingQuery = NormalizeSearch(text);
                queryAt = Time.unscaledTime + 0.2f;
            });
            GameObject toggle = GUIManager.Instance.CreateToggle(tools, 28f, 28f);
            toggle.name = "ShowServer";
            RectTransform toggleRect = (RectTransform)toggle.transform;
            toggleRect.SetParent(tools, false);
            toggleRect.localScale = Vector3.one;
            toggleRect.anchorMin = toggleRect.anchorMax = toggleRect.pivot = new Vector2(0f, 1f);
            toggleRect.anchoredPosition = new Vector2(468f, -3f);
            // The background and label are re-anchored so the box sits at the left and the label
            // runs to its right.
            if (toggle.transform.Find("Background") is RectTransform background)
            {
                background.anchorMin = background.anchorMax = background.pivot = new Vector2(0.5f, 0.5f);
                background.anchoredPosition = Vector2.zero;
            }
            Text label = toggle.transform.Find("Label")?.GetComponent<Text>();
            if (label != null)
            {
                label.text = ui("show_server");
                label.font = GUIManager.Instance.AveriaSerifBold;
                label.fontSize = 18;
                label.color = MutedColor;
                label.alignment = TextAnchor.MiddleLeft;
                label.horizontalOverflow = HorizontalWrapMode.Overflow;
                RectTransform labelRect = label.rectTransform;
                labelRect.anchorMin = new Vector2(1f, 0f);
                labelRect.anchorMax = new Vector2(1f, 1f);
                labelRect.pivot = new Vector2(0f, 0.5f);
                labelRect.offsetMin = new Vector2(12f, 0f);
                labelRect.offsetMax = new Vector2(612f, 0f);
                label.gameObject.AddComponent<Outline>().effectColor = Color.black;
            }
            showServer = toggle.GetComponent<Toggle>();
            // Restored from the static flag. Switching it updates the flag and refreshes at once.
            showServer.isOn = serverRulesShown;
            showServer.onValueChanged.AddListener(on =>
            {
                serverRulesShown = on;
                Refresh();
            });
        }

        private void ClearSearch()
        {
            // Clears the live query, the pending query and the collapse memory. Setting
            // searchField.text fires onValueChanged, which schedules a pending query again, so
            // queryAt is reset afterwards.
            query = pendingQuery = "";
            queryAt = -1f;
            searchClosed.Clear();
            if (searchField != null && searchField.text.Length > 0)
            {
                searchField.text = "";
            }
            queryAt = -1f;
        }

        private static string NormalizeSearch(string text)
        {
            // Trimmed and lower-cased with the invariant culture, to match the lower-cased
            // SearchText strings by plain Contains.
            return text.Trim().ToLowerInvariant();
        }

        private static string SearchText(params string[] parts)
        {
            return string.Join(" ", parts).ToLowerInvariant();
        }

        private static InputField Typing()
        {
            // The selected object's InputField, but only while it actually has focus; otherwise
            // null.
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            return selected != null && selected.TryGetComponent(out InputField field) && field.isFocused ? field : null;
        }

        private GameObject Header(Transform parent, string text, int size, Color color, bool norse, float height)
        {
            // Fixed-height header row for the layout groups. The label ignores raycasts, so clicks
            // pass through it.
            var row = new GameObject("Header", typeof(RectTransform), typeof(LayoutElement));
            row.transform.SetParent(parent, false);
            LayoutElement layout = row.GetComponent<LayoutElement>();
            layout.minHeight = height;
            layout.preferredHeight = height;
            Text label = GcUi.CreateLabel(row.transform, text, Vector2.zero, Vector2.one,
                new Vector2(4f, 0f), Vector2.zero, size, TextAnchor.LowerLeft, color, norse);
            label.raycastTarget = false;
            return row;
        }

        private GameObject HintRow(Transform parent, string text, out Text label)
        {
            var row = new GameObject("Hint", typeof(RectTransform), typeof(VerticalLayoutGroup));
            row.transform.SetParent(parent, false);
            VerticalLayoutGroup layout = row.GetComponent<VerticalLayoutGroup>();
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            layout.padding = new RectOffset(8, 8, 16, 16);
            label = FlowText(row.transform, text, 18, MutedColor);
            return row;
        }

        /// <summary>
        /// Wrapping rich-text label that grows downward. The layout group around it sets its size.
        /// </summary>
        private static Text FlowText(Transform parent, string text, int size, Color color)
        {
            GUIManager manager = GUIManager.Instance;
            Text label = manager.CreateText(text, parent, new Vector2(0f, 1f), new Vector2(1f, 1f),
                Vector2.zero, manager.AveriaSerifBold, size, color, true, Color.black, 100f, 20f, false).GetComponent<Text>();
            label.alignment = TextAnchor.UpperLeft;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            label.supportRichText = true;
            label.raycastTarget = false;
            return label;
        }

        private Row CreateRow(Dictionary<string, object> item, string guid, Transform parent, ForeignEntry foreign = null)
        {
            // Items without a ConfigEntryBase under "entry" get no row, and callers skip the null.
            if (!item.TryGetValue("entry", out object boxed) || !(boxed is ConfigEntryBase entry))
            {
                return null;
            }

            object[] choices = Choices(entry);
            EditorKind kind = KindOf(entry.SettingType, choices);
            // Any level above 0 counts as 1, so rows have two depths, the deeper one indented by
            // 36 units.
            int level = Int(item, "level", 0) > 0 ? 1 : 0;
            var row = new GameObject("Row", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            row.transform.SetParent(parent, false);
            HorizontalLayoutGroup layout = row.GetComponent<HorizontalLayoutGroup>();
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.spacing = 12f;
            layout.padding = new RectOffset(10 + level * 36, 4, level == 0 ? 8 : 4, level == 0 ? 8 : 4);
            row.GetComponent<LayoutElement>().minHeight = level == 0 ? 54f : 44f;

            string description = TextOf(item, "desc");
            Text name;
            Text desc;
            // Wide windows give the name its own column of NameWidth minus the indent. Narrow ones
            // stack name and description in one column.
            if (wide)
            {
                name = FlowText(Cell(row.transform, NameWidth - level * 36f, 0f).transform, TextOf(item, "name"), level == 0 ? 20 : 17, Color.white);
                desc = FlowText(Cell(row.transform, 220f, 1f).transform, description, 15, MutedColor);
            }
            else
            {
                GameObject column = Cell(row.transform, 220f, 1f);
                column.GetComponent<VerticalLayoutGroup>().spacing = 2f;
                name = FlowText(column.transform, TextOf(item, "name"), level == 0 ? 20 : 17, Color.white);
                desc = FlowText(column.transform, description, 15, MutedColor);
            }
            // A string[] under "deeptip" goes to GcDeepTip.Mark. When it accepts, the name starts
            // catching raycasts.
            if (item.TryGetValue("deeptip", out object tips)
                && tips is string[] lines && GcDeepTip.Mark(name.gameObject, lines))
            {
                name.raycastTarget = true;
            }

            // Scope label column, filled by RefreshSettings with ScopeText.
            var scopeHost = new GameObject("Scope", typeof(RectTransform), typeof(LayoutElement));
            scopeHost.transform.SetParent(row.transform, false);
            LayoutElement scopeLayout = scopeHost.GetComponent<LayoutElement>();
            scopeLayout.minWidth = scopeLayout.preferredWidth = wide ? 180f : 160f;
            scopeLayout.minHeight = scopeLayout.preferredHeight = RowHeight;
            Text scope = GcUi.CreateLabel(scopeHost.transform, "", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero,
                14, TextAnchor.MiddleRight, MutedColor);
            scope.raycastTarget = false;

            float controlWidth = wide ? 260f : 200f;
            var control = new GameObject("Control", typeof(RectTransform), typeof(LayoutElement));
            control.transform.SetParent(row.transform, false);
            LayoutElement controlLayout = control.GetComponent<LayoutElement>();
            controlLayout.minWidth = controlLayout.preferredWidth = controlWidth;
            controlLayout.minHeight = controlLayout.preferredHeight = RowHeight;

            // The reset column keeps its width even while its button is hidden, so controls line
            // up across rows.
            var resetCell = new GameObject("Reset", typeof(RectTransform), typeof(LayoutElement));
            resetCell.transform.SetParent(row.transform, false);
            LayoutElement resetLayout = resetCell.GetComponent<LayoutElement>();
            resetLayout.minWidth = resetLayout.preferredWidth = resetButtonWidth;
            resetLayout.minHeight = resetLayout.preferredHeight = RowHeight;

            // Foreign rows take sync kind and read-only check from their ForeignEntry. Own rows
            // are Jotunn rows when a tag marks them admin-only, otherwise Local.
            var editing = new Row
            {
                Item = item,
                Entry = entry,
                Guid = guid,
                Level = level,
                Root = row,
                Name = name,
                Description = desc,
                Scope = scope,
                BaseDescription = description,
                Kind = kind,
                Choices = choices,
                Foreign = foreign != null,
                Sync = foreign != null ? foreign.Sync : IsServerEntry(entry) ? SyncKind.Jotunn : SyncKind.Local,
                ReadOnly = kind == EditorKind.ReadOnly,
            };
            // Any non-local sync makes the row a server row for visibility, scope text and edit
            // rights.
            editing.Server = editing.Sync != SyncKind.Local;
            editing.ReadOnlyCheck = foreign != null ? foreign.ReadOnlyCheck : null;
            // Only ServerSync rows keep their tag, which ForeignOnServer reads.
            editing.SyncTag = editing.Sync == SyncKind.ServerSync ? ServerSyncTag(entry) : null;
            Vector2 corner = new Vector2(0.5f, 0.5f);

            switch (kind)
            {
                case EditorKind.Number:
                    double min, max;
                    // Number editors get − and + only with a known range or a positive authored
                    // step. The 42-unit buttons sit at ±(controlWidth/2 − 21), which is ±109 for
                    // width 260, and the field between them is the width minus 96.
                    if (Range(entry, out min, out max) || ItemStep(item) > 0d)
                    {
                        editing.Minus = GcUi.CreateButton(control.transform, "−", corner,
                            new Vector2(-(controlWidth / 2f - 21f), 0f), 42f, 38f, delegate { Step(editing, -1); });
                        editing.Plus = GcUi.CreateButton(control.transform, "+", corner,
                            new Vector2(controlWidth / 2f - 21f, 0f), 42f, 38f, delegate { Step(editing, 1); });
                        editing.Input = CreateInput(control.transform, controlWidth - 96f, editing, TextAnchor.MiddleCenter);
                    }
                    else
                    {
                        editing.Input = CreateInput(control.transform, controlWidth - 4f, editing, TextAnchor.MiddleCenter);
                    }
                    break;

                case EditorKind.Text:
                    editing.Input = CreateInput(control.transform, controlWidth - 4f, editing, TextAnchor.MiddleLeft);
                    break;

                // Toggle, Cycle, Key and ReadOnly rows all use one button, and Click decides what
                // it does. ReadOnly rows never pass ComputeEditable.
                default:
                    editing.Main = GcUi.CreateButton(control.transform, "", corner, Vector2.zero, controlWidth - 4f, 38f,
                        delegate { Click(editing); });
                    editing.MainLabel = editing.Main.GetComponentInChildren<Text>(true);
                    break;
            }

            // Read-only rows get no reset button. For the others it starts hidden, and
            // UpdateControl shows it once the value differs from the default.
            if (!editing.ReadOnly)
            {
                editing.Reset = GcUi.CreateButton(resetCell.transform, ui("reset"), corner, Vector2.zero, resetButtonWidth - 4f, 32f,
                    () => ResetToDefault(editing));
                Text resetLabel = editing.Reset.GetComponentInChildren<Text>(true);
                if (resetLabel != null)
                {
                    resetLabel.fontSize = resetFontSize;
                }
                editing.HideDefault = foreign != null && foreign.HideDefault;
                editing.Reset.gameObject.SetActive(false);
            }

            return editing;
        }

        private void ResetToDefault(Row row)
        {
            // A click during capture only ends the capture. Clearing InputError lets UpdateControl
            // replace a rejected typed value.
            if (CancelCapture() || !ComputeEditable(row))
            {
                return;
            }
            row.InputError = false;
            Set(row, row.Entry.DefaultValue);
        }

        private static GameObject Cell(Transform parent, float width, float flexible)
        {
            var cell = new GameObject("Cell", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            cell.transform.SetParent(parent, false);
            VerticalLayoutGroup layout = cell.GetComponent<VerticalLayoutGroup>();
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            LayoutElement limit = cell.GetComponent<LayoutElement>();
            limit.minWidth = width;
            limit.preferredWidth = width;
            limit.flexibleWidth = flexible;
            return cell;
        }

        private InputField CreateInput(Transform parent, float width, Row row, TextAnchor align)
        {
            // Values are committed on end of edit, not per keystroke, and Commit also sees
            // cancelled edits.
            GameObject input = GUIManager.Instance.CreateInputField(parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, InputField.ContentType.Standard, "", 16, width, 36f);
            input.name = "Value";
            InputField field = input.GetComponent<InputField>();
            field.lineType = InputField.LineType.SingleLine;
            field.textComponent.alignment = align;
            field.onEndEdit.AddListener(text => Commit(row, field, text));
            return field;
        }

        private static bool IsServerEntry(ConfigEntryBase entry)
        {
            // Checked by duck typing: any tag with a bool property or field IsAdminOnly set to
            // true marks the entry, whatever library defines the tag type.
            object[] tags = entry.Description?.Tags;
            if (tags == null)
            {
                return false;
            }

            foreach (object tag in tags)
            {
                if (tag == null)
                {
                    continue;
                }

                Type type = tag.GetType();
                object raw = type.GetProperty("IsAdminOnly")?.GetValue(tag) ?? type.GetField("IsAdminOnly")?.GetValue(tag);
                if (raw is bool adminOnly && adminOnly)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Required(Row row)
        {
            // True when the item's own "requires" check passes and, recursively, its parent's does
            // too. A missing check counts as passed and a throwing one as failed.
            return (!row.Item.TryGetValue("requires", out object raw) || !(raw is Func<bool> requires) || Call(requires))
                && (row.Parent == null || Required(row.Parent));
        }

        private static bool OwnBlocked(Row row)
        {
            return row.Item.TryGetValue("blocked", out object raw) && raw is Func<bool> blocked && Call(blocked);
        }

        private static bool Blocked(Row row)
        {
            // Own or parent's "blocked" flag. Only one level is checked, which matches the two row
            // depths.
            return OwnBlocked(row) || (row.Parent != null && OwnBlocked(row.Parent));
        }

        private static string OldMod(Row row)
        {
            string name = Str(row.Item, "oldMod");
            // Name of the old mod to report: the row's own, or the parent's when the row has none.
            return name.Length > 0 || row.Parent == null ? name : Str(row.Parent.Item, "oldMod");
        }

        private static bool Locked(Row row)
        {
            return row.Item.TryGetValue("locked", out object raw) && raw is Func<bool> locked && Call(locked);
        }

        private static bool ComputeEditable(Row row)
        {
            // Checks run in order: read-only, blocked, locked, and only then the server rules.
            // Outside a session (no ZNet), every row that passes the first three is editable,
            // server rows included.
            if (IsReadOnly(row) || Blocked(row) || Locked(row))
            {
                return false;
            }
            if (!row.Server || ZNet.instance == null)
            {
                return true;
            }
            // Im Mehrspieler nur mit Rechten am Server und nur, wenn der Server die Mod trägt.
            return CanChangeServer && OnServer(row);
        }

        /// <summary>Trägt der Server die Mod dieser Zeile?</summary>
        private static bool OnServer(Row row)
        {
            // Own rows ask Jotunn by guid. Foreign rows use the wider checks in ForeignOnServer.
            if (!row.Foreign)
            {
                return ModOnServer(row.Guid);
            }

            return ForeignOnServer(row);
        }

        private static bool IsReadOnly(Row row)
        {
            // Fixed read-only from the editor kind, or the live ReadOnly check of a foreign entry.
            return row.ReadOnly || (row.ReadOnlyCheck != null && Call(row.ReadOnlyCheck));
        }

        private bool CancelCapture()
        {
            // Returns true when it ended a capture. Callers then ignore that click, so a click
            // elsewhere only stops the key capture.
            if (capturing == null)
            {
                return false;
            }
            capturing = null;
            capturedModifier = KeyCode.None;
            Refresh();
            return true;
        }

        private void Click(Row row)
        {
            if (CancelCapture() || !ComputeEditable(row))
            {
                return;
            }
            Type type = row.Entry.SettingType;
            // bool entries flip their value.
            if (type == typeof(bool))
            {
                Set(row, !(bool)row.Entry.BoxedValue);
                return;
            }

            object[] choices = row.Choices;
            // Listed values cycle in their given order. A current value not in the list gives
            // index -1, so the next click picks the first. With 3 choices and the value at index
            // 2, the next is index 0.
            if (choices != null && choices.Length > 0)
            {
                int position = Array.FindIndex(choices, choice => Equals(choice, row.Entry.BoxedValue));
                Set(row, choices[(position + 1) % choices.Length]);
                return;
            }

            // Enums cycle through Enum.GetValues the same way. KeyCode is left out because it is
            // captured instead.
            if (type.IsEnum && type != typeof(KeyCode))
            {
                Array values = Enum.GetValues(type);
                int position = Array.IndexOf(values, row.Entry.BoxedValue);
                Set(row, values.GetValue((position + 1) % values.Length));
                return;
            }

            // Keys start capture. Capture takes the next key press from the following frame on,
            // and the selected UI object is cleared first.
            if (type == typeof(KeyboardShortcut) || type == typeof(KeyCode))
            {
                capturing = row;
                capturedModifier = KeyCode.None;
                captureFrame = Time.frameCount;
                EventSystem.current?.SetSelectedGameObject(null);
                Refresh();
            }
        }

        private void Step(Row row, int direction)
        {
            if (CancelCapture() || !ComputeEditable(row))
            {
                return;
            }
            Type type = row.Entry.SettingType;
            double step = StepSize(row);
            double current = Convert.ToDouble(row.Entry.BoxedValue, CultureInfo.InvariantCulture);
            double next;
            if (IsIntegral(type))
            {
                // Integral types step by the rounded step, at least 1.
                next = current + direction * Math.Max(1d, Math.Round(step));
            }
            else
            {
                // Floats snap to a multiple of the step and are rounded to 4 places for float, 8
                // otherwise. Current 1.83, step 0.05, direction +1: 1.88/0.05 = 37.6, rounded to
                // 38, giving 1.9.
                next = Math.Round((current + direction * step) / step) * step;
                next = Math.Round(next, type == typeof(float) ? 4 : 8);
            }

            double min, max;
            // Clamped to the acceptable range when one exists. TryNumber then rejects NaN,
            // infinity and values Convert.ChangeType cannot hold.
            if (Range(row.Entry, out min, out max))
            {
                next = Math.Min(max, Math.Max(min, next));
            }
            if (TryNumber(next, type, out object value))
            {
                Set(row, value);
            }
        }

        /// <summary>
        /// Schrittweite: der Eintrag "step" der Mod gewinnt. Ohne ihn wird sie aus dem
        /// zugelassenen Bereich abgeleitet (rund ein Zwanzigstel), damit +/− auch bei
        /// großen Bereichen in sinnvollen Schritten laufen.
        /// </summary>
        private static double StepSize(Row row)
        {
            double authored = 0d;
            if (row.Item.TryGetValue("step", out object raw) && raw is IConvertible)
            {
                authored = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
            }
            if (authored > 0d)
            {
                return authored;
            }

            bool integral = IsIntegral(row.Entry.SettingType);
            double min, max;
            double span = Range(row.Entry, out min, out max) ? max - min : 0d;
            // No range, or an empty or inverted one: 1 for integers, 0.1 otherwise.
            if (span <= 0d)
            {
                return integral ? 1d : 0.1d;
            }
            // Rounds span/20 up to the next step in the list. Range 0–100 gives 5; 0–3 gives 0.15,
            // so 0.25; integral types use at least 1. Spans of 20000 and more give 1000.
            double raw20 = span / 20d;
            foreach (double candidate in new[] { 0.01, 0.05, 0.1, 0.25, 0.5, 1d, 2d, 5d, 10d, 25d, 50d, 100d, 250d, 500d, 1000d })
            {
                if (raw20 <= candidate)
                {
                    return integral ? Math.Max(1d, candidate) : candidate;
                }
            }
            return 1000d;
        }

        private void Set(Row row, object value)
        {
            // Refresh runs anyway, so a refused or unchanged edit redraws the control with the
            // stored value.
            if (!ComputeEditable(row) || Equals(row.Entry.BoxedValue, value))
            {
                Refresh();
                return;
            }

            row.Entry.BoxedValue = value;
            // When the file does not save on every set, it is saved here so the change is written
            // out.
            if (!row.Entry.ConfigFile.SaveOnConfigSet)
            {
                row.Entry.ConfigFile.Save();
            }

            // Only Jotunn rows are pushed explicitly. Set changes only the local entry of a
            // ServerSync row.
            if (row.Sync == SyncKind.Jotunn)
            {
                SyncServer();
            }

            // Foreign rows add the mod name to the log line.
            string owner = row.Mod != null ? row.Mod.Name + ": " : "";
            log.LogInfo($"Einstellung {owner}{row.Entry.Definition.Section}/{row.Entry.Definition.Key} = {Format(row)}");
            Refresh();
        }

        private void Commit(Row row, InputField field, string text)
        {
            // A cancelled edit, or a row that is no longer editable, drops the typed text:
            // InputError is cleared, and Refresh writes the stored value back.
            if (field.wasCanceled || !ComputeEditable(row))
            {
                row.InputError = false;
                Refresh();
                return;
            }
            if (TryParse(row, text, out object value))
            {
                row.InputError = false;
                Set(row, value);
                return;
            }
            // Unparsable text sets InputError, which keeps the typed text, shown in ErrorColor,
            // until a later commit, a reset or a cancel.
            row.InputError = true;
            Refresh();
        }

        private void SyncServer()
        {
            // Does nothing outside a session. A missing method or a failing call only logs a
            // warning, and the entry keeps its new local value.
            if (ZNet.instance == null)
            {
                return;
            }
            try
            {
                if (syncMethod == null)
                {
                    syncMethod = AccessTools.Method(typeof(SynchronizationManager), "SynchronizeChangedConfig");
                }
                if (syncMethod == null)
                {
                    log.LogWarning("Server-Einstellung wurde nur lokal geändert: Jötunn-Methode SynchronizeChangedConfig nicht gefunden.");
                    return;
                }

                syncMethod.Invoke(SynchronizationManager.Instance, null);
            }
            catch (Exception error)
            {
                log.LogWarning("Server-Einstellung konnte nicht verteilt werden: " + error.Message);
            }
        }

        private void Capture()
        {
            Row row = capturing;
            // Skips the frame in which capture began.
            if (Time.frameCount == captureFrame)
            {
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                capturing = null;
                Refresh();
                return;
            }
            // Right mouse clears the binding: KeyCode.None, or an empty shortcut.
            if (Input.GetKeyDown(KeyCode.Mouse1))
            {
                capturing = null;
                Set(row, row.Entry.SettingType == typeof(KeyCode) ? KeyCode.None : (object)KeyboardShortcut.Empty);
                return;
            }

            // Built once: every KeyCode below the joystick range except None, Escape, Mouse0 and
            // Mouse1. Distinct drops repeated enum values.
            if (allKeys == null)
            {
                allKeys = ((KeyCode[])Enum.GetValues(typeof(KeyCode)))
                    .Where(k => k != KeyCode.None && k != KeyCode.Escape && k != KeyCode.Mouse0 && k != KeyCode.Mouse1 && k < KeyCode.JoystickButton0)
                    .Distinct().ToArray();
            }
            foreach (KeyCode key in allKeys)
            {
                if (!Input.GetKeyDown(key))
                {
                    continue;
                }
                // For shortcuts, a modifier alone does not finish. It is remembered and the loop
                // goes on, so Ctrl and K pressed in the same frame still end on K with Ctrl held.
                if (Array.IndexOf(Modifiers, key) >= 0 && row.Entry.SettingType == typeof(KeyboardShortcut))
                {
                    capturedModifier = key;
                    continue;
                }
                Finish(row, key);
                return;
            }
            // Releasing a remembered modifier before any other key binds the modifier itself.
            if (capturedModifier != KeyCode.None && Input.GetKeyUp(capturedModifier))
            {
                Finish(row, capturedModifier);
            }
        }

        private void Finish(Row row, KeyCode main)
        {
            // KeyCode entries take the key alone. Shortcuts add every modifier still held except
            // the main key, so holding LeftShift and pressing A gives Shift+A.
            capturing = null;
            capturedModifier = KeyCode.None;
            if (row.Entry.SettingType == typeof(KeyCode))
            {
                Set(row, main);
                return;
            }
            KeyCode[] mods = Modifiers.Where(m => m != main && Input.GetKey(m)).ToArray();
            Set(row, new KeyboardShortcut(main, mods));
        }

        private string Format(Row row)
        {
            return FormatValue(row, row.Entry.BoxedValue);
        }

        private string FormatValue(Row row, object value)
        {
            // The "unit" suffix is added to numbers only.
            string suffix = Str(row.Item, "unit");
            switch (value)
            {
                case null:
                    return "";
                case bool on:
                    // bool values show the ui texts "on" and "off".
                    return ui(on ? "on" : "off");
                case int number:
                    return number.ToString(CultureInfo.CurrentCulture) + suffix;
                case float number:
                    // float precision follows the step through FloatFormat.
                    return number.ToString(FloatFormat(row), CultureInfo.CurrentCulture) + suffix;
                case double number:
                    return number.ToString("0.########", CultureInfo.CurrentCulture) + suffix;
                case KeyboardShortcut shortcut:
                    return shortcut.MainKey == KeyCode.None ? ui("key_none") : shortcut.ToString();
                case KeyCode key:
                    return key == KeyCode.None ? ui("key_none") : key.ToString();
                case string text:
                    return text;
            }
            // Non-flags enums may be labelled through an "enumText" delegate.
            if (value is Enum && !value.GetType().IsDefined(typeof(FlagsAttribute), false))
            {
                string raw = value.ToString();
                string label = row.Item.TryGetValue("enumText", out object map) && map is Func<string, string> function
                    ? function(raw) : raw;
                // Fehlt ein Text, kommt der Schlüssel zurück; dann zeigt die Zeile den rohen Wert.
                return label.EndsWith("enum_" + raw, StringComparison.Ordinal) ? raw : label;
            }
            // Other numeric types, such as long or decimal, also get the unit.
            if (IsNumeric(value.GetType()))
            {
                return Convert.ToString(value, CultureInfo.CurrentCulture) + suffix;
            }
            // Everything else uses the BepInEx TOML text form, or ToString when no converter fits.
            try
            {
                return TomlTypeConverter.ConvertToString(value, row.Entry.SettingType);
            }
            catch
            {
                return value.ToString();
            }
        }

        /// <summary>
        /// Float-Anzeige nach der Schrittweite, mit zwei bis sechs Nachkommastellen: ein
        /// Schritt von 0,05 zeigt 1,85 statt 1,8500001.
        /// </summary>
        private static string FloatFormat(Row row)
        {
            double step = StepSize(row);
            // Decimal places needed to show the step. 0.05 gives ceil(1.30) = 2 and 0.001 gives 3;
            // steps of 1 and more give 0, raised to the minimum of 2. The tiny epsilon keeps an
            // exact power of ten such as 0.001 at 3, not 4.
            int digits = step >= 1d ? 0 : (int)Math.Ceiling(-Math.Log10(step) - 1e-9);
            return "0." + new string('#', Math.Max(2, Math.Min(6, digits)));
        }

        private string ScopeText(Row row)
        {
            // The first matching reason wins: blocked rows show nothing, then group not allowed
            // here, locked (own text or the main-menu hint), read-only, player setting, server
            // setting outside a session, mod missing on the server, and finally whether this
            // player may change it.
            if (Blocked(row))
            {
                return "";
            }
            if (row.Allowed != null && !Call(row.Allowed))
            {
                return ui("scope_off_here");
            }
            if (Locked(row))
            {
                return row.Item.ContainsKey("lockedText") ? TextOf(row.Item, "lockedText") : ui("scope_mainmenu");
            }
            if (IsReadOnly(row))
            {
                return ui("scope_readonly");
            }
            if (!row.Server)
            {
                return ui("scope_player");
            }
            if (ZNet.instance == null)
            {
                return ui("scope_server_local");
            }
            if (!OnServer(row))
            {
                return ui("scope_server_missing");
            }
            return ui(CanChangeServer ? "scope_server" : "scope_server_locked");
        }

        private void Refresh()
        {
            // Refreshes only the visible tab, then the bottom hint.
            switch (view)
            {
                case View.Mods:
                    RefreshMods();
                    break;
                case View.Profiles:
                    RefreshProfiles();
                    break;
                default:
                    RefreshSettings();
                    break;
            }
            RefreshBottom();
        }

        private void RefreshSettings()
        {
            bool server = serverRulesShown;
            // Syncs the toggle without firing its listener, which would call Refresh again.
            if (showServer != null && showServer.isOn != server)
            {
                showServer.SetIsOnWithoutNotify(server);
            }
            // Editable is computed for every row first, foreign rows included, because the capture
            // check and UpdateControl below read it.
            foreach (Row row in rows)
            {
                row.Editable = ComputeEditable(row);
            }
            foreach (Row row in rows)
            {
                // Foreign rows get their visibility in RefreshForeign.
                if (row.Foreign)
                {
                    continue;
                }
                if (!Required(row))
                {
                    row.Visible = false;
                    continue;
                }
                // Server rows show only with the server toggle on. A level-0 row also stays when
                // one of its required sub-rows is a player setting, so that sub-row keeps its
                // parent in view.
                bool visible = !row.Server || server;
                if (row.Level == 0)
                {
                    visible = visible || row.Subs.Any(sub => !sub.Server && Required(sub));
                }
                row.Visible = visible && MatchesSearch(row, server);
            }

            // A capture on a row that lost its edit rights ends here.
            if (capturing != null && !capturing.Editable)
            {
                capturing = null;
            }

            bool any = false;
            // Headers show only above visible rows, for groups and sections alike.
            foreach (Block block in sections)
            {
                bool anyChild = false;
                foreach (Block child in block.Children)
                {
                    bool anyRow = child.Rows.Any(r => r.Visible);
                    SetActive(child.Header, anyRow);
                    anyChild |= anyRow;
                    foreach (Row row in child.Rows)
                    {
                        SetActive(row.Root, row.Visible);
                    }
                }

                SetActive(block.Header, anyChild);
                any |= anyChild;
            }

            any |= RefreshForeign(server);
            if (emptyHint != null)
            {
                SetActive(emptyHint, !any);
                if (emptyLabel != null)
                {
                    string typed = searchField != null ? searchField.text.Trim() : "";
                    // With the server toggle off, the empty hint also says how many server
                    // settings would match the query.
                    int hidden = query.Length > 0 && !server ? ServerHits() : 0;
                    emptyLabel.text = query.Length == 0 ? ui("nothing")
                        : hidden > 0 ? ui("no_hits_server").Replace("$1", typed).Replace("$2", hidden.ToString())
                        : ui("no_hits").Replace("$1", typed);
                }
            }

            // Descriptions of visible rows get the live "note" text and the blocked notice, and
            // are written only when they differ.
            foreach (Row row in rows)
            {
                if (!row.Visible)
                {
                    continue;
                }
                string text = row.BaseDescription;
                if (row.Item.TryGetValue("note", out object raw) && raw is Func<string> note)
                {
                    string extra = "";
                    // A throwing note delegate adds nothing.
                    try { extra = note() ?? ""; } catch { }
                    if (extra.Length > 0)
                    {
                        text += " " + extra;
                    }
                }
                bool blocked = Blocked(row);
                if (blocked)
                {
                    text += " " + ui("blocked_desc").Replace("$1", OldMod(row));
                }
                if (row.Description.text != text)
                {
                    row.Description.text = text;
                }
                row.Name.color = row.Editable ? Color.white : LockedColor;
                row.Scope.text = ScopeText(row);
                UpdateControl(row, blocked);
            }
        }

        private bool MatchesSearch(Row row, bool server)
        {
            // A row matches by its own text, by its parent's, or, for a level-0 row, through a
            // required sub-row that matches and is shown under the current server setting. In that
            // last test | binds tighter than &&, so it reads (!sub.Server | server) &&
            // Required(sub) && match.
            if (query.Length == 0 || row.Search.Contains(query))
            {
                return true;
            }
            if (row.Parent != null && row.Parent.Search.Contains(query))
            {
                return true;
            }
            return row.Level == 0 && row.Subs.Any(sub => !sub.Server | server && Required(sub) && sub.Search.Contains(query));
        }

        private int ServerHits()
        {
            // Counts own server rows and synced foreign entries that match the query. Used only
            // while the server toggle is off.
            int hits = rows.Count(r => !r.Foreign && r.Server && Required(r) && r.Search.Contains(query));
            foreach (ForeignMod mod in foreignMods)
            {
                hits += mod.Entries.Count(e => e.Sync != SyncKind.Local && e.Search.Contains(query));
            }
            return hits;
        }

        private void UpdateControl(Row row, bool blocked)
        {
            if (row.Input != null)
            {
                // A focused field, or one showing a rejected value, is left alone, so the redraw
                // does not overwrite what the player typed.
                if (!row.Input.isFocused && !row.InputError)
                {
                    string text = blocked ? ui("blocked") : Format(row);
                    if (row.Input.text != text)
                    {
                        row.Input.text = text;
                    }
                }
                Color color = row.InputError ? ErrorColor : ValueColor;
                // Controls that cannot be edited fade 60% toward LockedColor.
                row.Input.textComponent.color = row.Editable ? color : Color.Lerp(color, LockedColor, 0.6f);
                row.Input.interactable = row.Editable;
            }
            else if (row.Main != null && row.MainLabel != null)
            {
                // The capturing row shows the press-a-key prompt.
                if (ReferenceEquals(row, capturing))
                {
                    row.MainLabel.text = ui("press_key");
                    row.MainLabel.color = ValueColor;
                }
                else if (blocked)
                {
                    row.MainLabel.text = ui("blocked");
                    row.MainLabel.color = MutedColor;
                }
                else
                {
                    row.MainLabel.text = Format(row);
                    Color color = row.Entry.BoxedValue is bool on ? (on ? OnColor : OffColor) : ValueColor;
                    row.MainLabel.color = row.Editable ? color : Color.Lerp(color, LockedColor, 0.6f);
                }
                row.Main.interactable = row.Editable;
            }
            if (row.Minus != null && row.Plus != null)
            {
                row.Minus.interactable = row.Plus.interactable = row.Editable;
            }
            if (row.Reset != null)
            {
                // Reset shows only when the value differs from its default and the foreign mod did
                // not hide the default button.
                bool changed = !Equals(row.Entry.BoxedValue, row.Entry.DefaultValue);
                SetActive(row.Reset.gameObject, changed && !row.HideDefault);
                row.Reset.interactable = row.Editable;
            }
        }

        private static void SetActive(GameObject go, bool active)
        {
            // Changes the object only when its active state differs.
            if (go.activeSelf != active)
            {
                go.SetActive(active);
            }
        }

        private void EnsurePauseButton()
        {
            // Adds a copy of the pause menu's settings button right after it, once per instance.
            if (menuButton != null)
            {
                return;
            }
            Menu menu = Menu.instance;
            if (menu == null || menu.m_settingsButton == null)
            {
                return;
            }

            Button templateButton = menu.m_settingsButton;
            Transform parent = templateButton.transform.parent;
            Transform existing = parent.Find(ButtonName);
            // An existing button named ButtonName is reused instead, and its listeners are
            // replaced so only OpenFromPause runs.
            if (existing != null)
            {
                menuButton = existing.GetComponent<Button>();
                if (menuButton != null)
                {
                    menuButton.onClick = new Button.ButtonClickedEvent();
                    menuButton.onClick.AddListener(OpenFromPause);
                }
                return;
            }

            // Direkt unter der Vorlage einfügen.
            GameObject copy = UnityEngine.Object.Instantiate(templateButton.gameObject, parent, false);
            copy.name = ButtonName;
            copy.transform.SetSiblingIndex(templateButton.transform.GetSiblingIndex() + 1);
            // The copy loses its Localize and UIGamePad components, with the gamepad hint hidden
            // first. All its TMP and legacy texts get the menu_button label.
            foreach (Localize localize in copy.GetComponentsInChildren<Localize>(true))
            {
                UnityEngine.Object.DestroyImmediate(localize);
            }
            foreach (UIGamePad pad in copy.GetComponentsInChildren<UIGamePad>(true))
            {
                if (pad.m_hint != null)
                {
                    pad.m_hint.SetActive(false);
                }
                UnityEngine.Object.DestroyImmediate(pad);
            }
            string label = ui("menu_button");
            foreach (TMP_Text text in copy.GetComponentsInChildren<TMP_Text>(true))
            {
                text.text = label;
            }
            foreach (Text text in copy.GetComponentsInChildren<Text>(true))
            {
                text.text = label;
            }

            menuButton = copy.GetComponent<Button>();
            menuButton.onClick = new Button.ButtonClickedEvent();
            menuButton.onClick.AddListener(OpenFromPause);
            // Asks the pause menu to redo its layout for the added button.
            menu.m_rebuildLayout = true;
        }

        private void EnsureMainMenuButton()
        {
            if (mainMenuButton != null || !canHost)
            {
                return;
            }
            FejdStartup fejd = FejdStartup.instance;
            if (fejd == null || fejd.m_menuList == null)
            {
                return;
            }

            Button templateButton = null;
            // Finds the settings button by its persistent OnButtonSettings listener. With several
            // matches, the last one found wins.
            foreach (Button button in fejd.m_menuList.GetComponentsInChildren<Button>(true))
            {
                for (int i = 0; i < button.onClick.GetPersistentEventCount(); i++)
                {
                    if (button.onClick.GetPersistentMethodName(i) == "OnButtonSettings")
                    {
                        templateButton = button;
                    }
                }
            }
            if (templateButton == null)
            {
                return;
            }

            Transform parent = templateButton.transform.parent;
            Transform existing = parent.Find(ButtonName);
            // Unlike the pause button, an existing copy is set up again: moved behind the
            // template, stripped, relabelled and rewired.
            GameObject copy = existing != null ? existing.gameObject : UnityEngine.Object.Instantiate(templateButton.gameObject, parent, false);
            copy.name = ButtonName;
            copy.transform.SetSiblingIndex(templateButton.transform.GetSiblingIndex() + 1);
            foreach (Localize localize in copy.GetComponentsInChildren<Localize>(true))
            {
                UnityEngine.Object.DestroyImmediate(localize);
            }
            foreach (UIGamePad pad in copy.GetComponentsInChildren<UIGamePad>(true))
            {
                if (pad.m_hint != null)
                {
                    pad.m_hint.SetActive(false);
                }
                UnityEngine.Object.DestroyImmediate(pad);
            }
            string label = ui("menu_button");
            foreach (TMP_Text text in copy.GetComponentsInChildren<TMP_Text>(true))
            {
                text.text = label;
            }
            foreach (Text text in copy.GetComponentsInChildren<Text>(true))
            {
                text.text = label;
            }

            mainMenuButton = copy.GetComponent<Button>();
            mainMenuButton.onClick = new Button.ButtonClickedEvent();
            // Nothing is paused from the main menu, so Hide must not restore the pause menu.
            mainMenuButton.onClick.AddListener(() =>
            {
                openedFromPause = false;
                Show();
            });
        }

        private void FitMainMenu()
        {
            // Shifts the main-menu list up so its lowest active button sits at least 24 canvas
            // units above the bottom of the screen.
            FejdStartup fejd = FejdStartup.instance;
            if (fejd == null || fejd.m_menuList == null || !fejd.m_menuList.activeInHierarchy)
            {
                return;
            }

            int buttons = fejd.m_menuList.transform.childCount;
            // Skipped unless the button count or screen height changed, or half a second has
            // passed.
            if (buttons == fitButtons && Screen.height == fitHeight && Time.unscaledTime < nextFit)
            {
                return;
            }
            fitButtons = buttons;
            fitHeight = Screen.height;
            nextFit = Time.unscaledTime + 0.5f;

            RectTransform list = (RectTransform)fejd.m_menuList.transform;
            Canvas canvas = list.GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                return;
            }
            Canvas root = canvas.rootCanvas;
            // Overlay canvases convert with a null camera.
            Camera camera = root.renderMode == RenderMode.ScreenSpaceOverlay ? null : root.worldCamera;
            float lowest = float.MaxValue;
            foreach (Button button in list.GetComponentsInChildren<Button>(false))
            {
                ((RectTransform)button.transform).GetWorldCorners(MenuCorners);
                lowest = Mathf.Min(lowest, RectTransformUtility.WorldToScreenPoint(camera, MenuCorners[0]).y);
            }
            // The margin is in pixels, 24 times the canvas scale. With scale 2 it is 48; a lowest
            // edge at 10 pixels moves the list up (48 − 10) / 2 = 19 units.
            float scale = Mathf.Max(root.scaleFactor, 0.01f);
            float bottom = 24f * scale;
            if (lowest < bottom)
            {
                list.anchoredPosition += new Vector2(0f, (bottom - lowest) / scale);
            }
        }

        private void RebuildOpen()
        {
            try
            {
                // Rebuilds an open window after its sections changed, keeping scroll position,
                // query and tab.
                Vector2 scroll = content != null ? content.anchoredPosition : Vector2.zero;
                capturing = null;
                Build();
                if (searchField != null && query.Length > 0)
                {
                    // SetTextWithoutNotify restores the text without starting a new debounce.
                    searchField.SetTextWithoutNotify(query);
                }
                SwitchView(view);
                if (window != null)
                {
                    window.SetActive(true);
                    window.transform.SetAsLastSibling();
                }
                if (content != null)
                {
                    content.anchoredPosition = scroll;
                }
            }
            catch (Exception error)
            {
                LogError("Neuaufbau", error);
                // If the rebuild fails, the window closes through ForceClose.
                ForceClose();
            }
        }

        private void ForceClose()
        {
            // Closes after a failure: lifts the input block at once rather than through Update,
            // unpauses when this menu paused or came from the pause menu, and skips Closed.
            // builtShape -1 makes the next Show rebuild.
            capturing = null;
            if (window != null)
            {
                window.SetActive(false);
            }
            GUIManager.BlockInput(false);
            if (openedFromPause || pausedByKey)
            {
                Game.Unpause();
            }
            openedFromPause = false;
            pausedByKey = false;
            builtShape = -1;
        }

        private void OpenFromPause()
        {
            // Hides the pause menu before showing the window. If Show fails, the pause menu comes
            // back.
            Menu.instance?.Hide();
            if (Show())
            {
                // openedFromPause is set only once Show has worked, and the game is paused while
                // the window is open.
                openedFromPause = true;
                Game.Pause();
            }
            else
            {
                Menu.instance?.Show();
            }
        }

        /// <summary>
        /// Alle Einstellungen anderer Mods, die in keinem gemeldeten Abschnitt stehen, in
        /// einem Abschnitt je Mod.
        /// </summary>
        private void BuildForeign(HashSet<ConfigEntryBase> listed)
        {
            List<ForeignMod> all;
            try
            {
                // Discovery errors are logged, and the window is built without foreign mods
                // instead of failing.
                all = DiscoverForeign(listed);
            }
            catch (Exception error)
            {
                LogError("Andere Mods", error);
                return;
            }
            if (all.Count == 0)
            {
                return;
            }

            // One shared header, then a collapsed header-and-body pair per mod. Rows come later,
            // from BuildModRows.
            foreignHeader = Header(content, ui("other_mods"), 28, GUIManager.Instance.ValheimOrange, true, 46f);
            foreach (ForeignMod mod in all)
            {
                CreateModBlock(mod);
                foreignMods.Add(mod);
            }
        }

        private static bool ShownAbove(string guid)
        {
            // Plugins whose guid has the prefix tested here, or equals VPlusGuid, are left out of
            // foreign discovery.
            return guid.StartsWith("sollavex.gc", StringComparison.OrdinalIgnoreCase) || string.Equals(guid, VPlusGuid, StringComparison.OrdinalIgnoreCase);
        }

        private static int ForeignCount()
        {
            // Total config entries of all loaded plugins. Show rebuilds when it changes, which
            // catches entries bound after the last build.
            int count = 0;
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                if (info.Instance != null)
                {
                    count += info.Instance.Config.Count;
                }
            }
            return count;
        }

        private static List<ForeignMod> DiscoverForeign(HashSet<ConfigEntryBase> listed)
        {
            List<PluginInfo> plugins = Chainloader.PluginInfos.Values.Where(info => info.Instance != null).ToList();
            var pluginConfigs = new HashSet<ConfigFile>(plugins.Select(info => info.Instance.Config));
            var mods = new List<ForeignMod>();
            foreach (PluginInfo info in plugins)
            {
                if (ShownAbove(info.Metadata.GUID))
                {
                    continue;
                }

                var mod = new ForeignMod { Guid = info.Metadata.GUID, Name = info.Metadata.Name, Version = info.Metadata.Version.ToString() };
                // index numbers entries in file order across the mod's files, skipped ones
                // included. AddGroups uses it to keep that order among equal Order values.
                int index = 0;
                foreach (ConfigFile file in ConfigFiles(info.Instance, pluginConfigs))
                {
                    // ToList copies the file's entries before iteration.
                    foreach (ConfigEntryBase entry in file.Select(pair => pair.Value).ToList())
                    {
                        index++;
                        // An entry already listed, in a registered section or for an earlier mod,
                        // is not shown again.
                        if (entry == null || listed.Contains(entry))
                        {
                            continue;
                        }
                        // Entries with Browsable set to false in ConfigurationManagerAttributes
                        // are hidden.
                        if (Attr(entry, "Browsable") is bool browsable && !browsable)
                        {
                            continue;
                        }
                        listed.Add(entry);
                        mod.Entries.Add(Describe(entry, index, mod.Name));
                    }
                }
                // Mods with nothing left to show are dropped.
                if (mod.Entries.Count == 0)
                {
                    continue;
                }
                mod.HasSync = mod.Entries.Any(e => e.Sync != SyncKind.Local);
                mod.Search = SearchText(mod.Name, mod.Guid);
                mods.Add(mod);
            }
            // Sorted by name, ignoring case.
            mods.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return mods;
        }

        /// <summary>
        /// Die Einstellungsdateien einer Mod: ihre eigene und jede weitere, die sie in einem
        /// Feld hält und die keiner anderen Mod gehört.
        /// </summary>
        private static IEnumerable<ConfigFile> ConfigFiles(BaseUnityPlugin plugin, HashSet<ConfigFile> pluginConfigs)
        {
            var files = new List<ConfigFile> { plugin.Config };

            void Add(object value)
            {
                // Files already collected, or that are another loaded plugin's main Config, are
                // ignored.
                if (value is ConfigFile file && !files.Contains(file) && !pluginConfigs.Contains(file))
                {
                    files.Add(file);
                }
            }

            try
            {
                // Instance fields of the plugin class and its bases, up to BaseUnityPlugin.
                for (Type type = plugin.GetType(); type != null && type != typeof(BaseUnityPlugin); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (typeof(ConfigFile).IsAssignableFrom(field.FieldType))
                        {
                            Add(field.GetValue(plugin));
                        }
                    }
                }
                // Static fields of every type in the plugin's assembly. Types with a static
                // constructor are skipped, since reading one of their fields can run it, and types
                // with open generic parameters are skipped too.
                foreach (Type type in TypesOf(plugin.GetType().Assembly))
                {
                    if (type.ContainsGenericParameters || type.TypeInitializer != null)
                    {
                        continue;
                    }
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!field.IsLiteral && typeof(ConfigFile).IsAssignableFrom(field.FieldType))
                        {
                            Add(field.GetValue(null));
                        }
                    }
                }
            }
            catch
            {
            }
            // A reflection failure ends the scan and keeps the files found so far.
            return files;
        }

        private static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            // When loading fails partway, the types that did load are still returned.
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException error)
            {
                return error.Types.Where(type => type != null);
            }
            catch
            {
                return Array.Empty<Type>();
            }
        }

        private static ForeignEntry Describe(ConfigEntryBase entry, int index, string modName)
        {
            // Values from ConfigurationManagerAttributes are preferred for display name, category
            // and description, trimmed, with the key, the section and the BepInEx description as
            // fallbacks.
            var foreign = new ForeignEntry { Entry = entry, Index = index };
            string name = Attr(entry, "DispName") as string;
            foreign.Name = name != null && name.Trim().Length > 0 ? name.Trim() : entry.Definition.Key;
            string category = Attr(entry, "Category") as string;
            foreign.Section = category != null && category.Trim().Length > 0 ? category.Trim() : entry.Definition.Section;
            string description = Attr(entry, "Description") as string;
            foreign.Description = description != null && description.Trim().Length > 0
                ? description.Trim()
                : (entry.Description?.Description ?? "").Trim();
            foreign.Sync = SyncOf(entry);
            foreign.Order = Attr(entry, "Order") is int order ? order : 0;
            foreign.HideDefault = Attr(entry, "HideDefaultButton") is bool hide && hide;
            foreign.Advanced = Attr(entry, "IsAdvanced") is bool advanced && advanced;
            // Only local entries get a live ReadOnly check. Synced ones get none.
            foreign.ReadOnlyCheck = foreign.Sync == SyncKind.Local ? AttrCheck(entry, "ReadOnly") : null;
            foreign.Search = SearchText(foreign.Name, foreign.Description, foreign.Section, entry.Definition.Key, modName);
            return foreign;
        }

        private static object Attr(ConfigEntryBase entry, string name)
        {
            // Reads a member from any tag whose type is named ConfigurationManagerAttributes,
            // matched by name so each mod's own copy of that class works. The first non-null value
            // wins.
            object[] tags = entry.Description?.Tags;
            if (tags == null)
            {
                return null;
            }
            foreach (object tag in tags)
            {
                if (tag != null && tag.GetType().Name == "ConfigurationManagerAttributes")
                {
                    object value = Member(tag, name);
                    if (value != null)
                    {
                        return value;
                    }
                }
            }
            return null;
        }

        private static Func<bool> AttrCheck(ConfigEntryBase entry, string name)
        {
            // Returns a delegate that reads the member on each call, so a flag the mod changes
            // later takes effect. Null when no such tag has the member.
            object[] tags = entry.Description?.Tags ?? Array.Empty<object>();
            foreach (object tag in tags)
            {
                if (tag == null || tag.GetType().Name != "ConfigurationManagerAttributes")
                {
                    continue;
                }
                FieldInfo field = tag.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    return () => field.GetValue(tag) is bool value && value;
                }
                PropertyInfo property = tag.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null)
                {
                    return () => property.GetValue(tag) is bool value && value;
                }
            }
            return null;
        }

        private static object Member(object target, string name)
        {
            // Field first, then property, public or not. Any failure gives null.
            try
            {
                Type type = target.GetType();
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                return field != null
                    ? field.GetValue(target)
                    : type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(target);
            }
            catch
            {
                return null;
            }
        }

        private static object ServerSyncTag(ConfigEntryBase entry)
        {
            // First tag whose type name starts with SyncedConfigEntry, which also covers generic
            // type names.
            object[] tags = entry.Description?.Tags;
            if (tags == null)
            {
                return null;
            }
            return tags.FirstOrDefault(tag => tag != null && tag.GetType().Name.StartsWith("SyncedConfigEntry", StringComparison.Ordinal));
        }

        private static SyncKind SyncOf(ConfigEntryBase entry)
        {
            // A sync tag means ServerSync unless its SynchronizedConfig member is a bool set to
            // false. A tag without that member still counts as synced. Without a tag, an
            // admin-only tag makes it Jotunn.
            object tag = ServerSyncTag(entry);
            if (tag != null)
            {
                return !(Member(tag, "SynchronizedConfig") is bool synced) || synced ? SyncKind.ServerSync : SyncKind.Local;
            }
            return IsServerEntry(entry) ? SyncKind.Jotunn : SyncKind.Local;
        }

        private static bool ForeignOnServer(Row row)
        {
            // No session: not on a server. Host: always. Client: GcKern's server list or Jotunn's
            // module check, and last a non-null LocalBaseValue on the sync tag.
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return false;
            }
            if (net.IsServer())
            {
                return true;
            }
            if (GcKern.ServerHas(row.Guid) || ModOnServer(row.Guid))
            {
                return true;
            }
            return row.SyncTag != null && LocalBaseValue(row.SyncTag) != null;
        }

        private static object LocalBaseValue(object tag)
        {
            // The FieldInfo is cached per tag type, a missing field as null, so reflection runs
            // once per type.
            Type type = tag.GetType();
            if (!LocalBaseFields.TryGetValue(type, out FieldInfo field))
            {
                field = type.GetField("LocalBaseValue", BindingFlags.Instance | BindingFlags.Public);
                LocalBaseFields[type] = field;
            }
            try
            {
                return field != null ? field.GetValue(tag) : null;
            }
            catch
            {
                return null;
            }
        }

        private void CreateModBlock(ForeignMod mod)
        {
            // The header is a clickable bar that calls ToggleMod. The body starts empty and
            // inactive, and RefreshForeign sets the label text and decides what shows.
            var header = new GameObject("Mod", typeof(RectTransform), typeof(LayoutElement), typeof(Image), typeof(Button));
            header.transform.SetParent(content, false);
            LayoutElement layout = header.GetComponent<LayoutElement>();
            layout.minHeight = layout.preferredHeight = RowHeight;
            Image background = header.GetComponent<Image>();
            background.color = new Color(0f, 0f, 0f, 0.3f);
            Button button = header.GetComponent<Button>();
            button.targetGraphic = background;
            ColorBlock colors = button.colors;
            colors.highlightedColor = new Color(1f, 0.8f, 0.55f, 1f);
            colors.pressedColor = new Color(1f, 0.7f, 0.4f, 1f);
            button.colors = colors;
            button.onClick.AddListener(() => ToggleMod(mod));
            mod.HeaderLabel = GcUi.CreateLabel(header.transform, "", Vector2.zero, Vector2.one,
                new Vector2(14f, 0f), new Vector2(-14f, 0f), 20, TextAnchor.MiddleLeft, Color.white);
            mod.HeaderLabel.raycastTarget = false;
            GcUi.CreateLabel(header.transform, mod.HasSync ? "" : ui("local_only"), Vector2.zero, Vector2.one,
                new Vector2(14f, 0f), new Vector2(-14f, 0f), 14, TextAnchor.MiddleRight, MutedColor).raycastTarget = false;
            mod.Header = header;

            var body = new GameObject("ModBody", typeof(RectTransform), typeof(VerticalLayoutGroup));
            body.transform.SetParent(content, false);
            VerticalLayoutGroup bodyLayout = body.GetComponent<VerticalLayoutGroup>();
            bodyLayout.childControlWidth = true;
            bodyLayout.childControlHeight = true;
            bodyLayout.childForceExpandWidth = true;
            bodyLayout.childForceExpandHeight = false;
            bodyLayout.spacing = 4f;
            bodyLayout.padding = new RectOffset(18, 0, 2, 10);
            body.SetActive(false);
            mod.Body = body;
        }

        private void ToggleMod(ForeignMod mod)
        {
            // A click during capture only ends the capture.
            if (CancelCapture())
            {
                return;
            }
            // A body open only because the search opened it is closed for this query through
            // searchClosed. Otherwise the guid leaves ExpandedMods if it was there (close) or
            // joins it (open).
            if (mod.Body.activeSelf && !ExpandedMods.Contains(mod.Guid))
            {
                searchClosed.Add(mod.Guid);
            }
            else if (!ExpandedMods.Remove(mod.Guid))
            {
                ExpandedMods.Add(mod.Guid);
            }
            Refresh();
        }

        private void BuildModRows(ForeignMod mod)
        {
            // Local entries go under one header and synced entries under another, each split into
            // groups by section.
            mod.Built = true;
            List<ForeignEntry> client = mod.Entries.Where(e => e.Sync == SyncKind.Local).ToList();
            List<ForeignEntry> server = mod.Entries.Where(e => e.Sync != SyncKind.Local).ToList();
            if (client.Count > 0)
            {
                mod.ClientHeader = Header(mod.Body.transform, ui("for_you"), 22, SubHeaderColor, false, 34f);
                AddGroups(mod, client, mod.ClientGroups);
            }
            if (server.Count > 0)
            {
                mod.ServerHeader = Header(mod.Body.transform, ui("server_rules"), 22, SubHeaderColor, false, 34f);
                AddGroups(mod, server, mod.ServerGroups);
            }
        }

        private void AddGroups(ForeignMod mod, List<ForeignEntry> entries, List<ForeignGroup> groups)
        {
            // Sections sorted by name, ignoring case. Inside each, higher Order comes first, then
            // discovery Index.
            foreach (IGrouping<string, ForeignEntry> section in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                var group = new ForeignGroup { Header = Header(mod.Body.transform, section.Key, 17, SectionColor, false, 28f) };
                groups.Add(group);
                foreach (ForeignEntry entry in section.OrderByDescending(e => e.Order).ThenBy(e => e.Index))
                {
                    // Rows are parented to the mod body, not to content, so hiding the body hides
                    // them.
                    Row row = CreateRow(ForeignItem(entry), mod.Guid, mod.Body.transform, entry);
                    if (row == null)
                    {
                        continue;
                    }
                    row.Mod = mod;
                    row.Search = entry.Search;
                    string description = entry.Description;
                    // The description gets the advanced marker and, for editable rows, the default
                    // value formatted like the live value.
                    if (entry.Advanced)
                    {
                        description += (description.Length > 0 ? " " : "") + ui("advanced");
                    }
                    if (!row.ReadOnly)
                    {
                        description += (description.Length > 0 ? " " : "")
                            + ui("default_value").Replace("$1", FormatValue(row, entry.Entry.DefaultValue));
                    }
                    row.BaseDescription = description;
                    row.Description.text = description;
                    // Editable is set here because rows built during RefreshForeign miss that
                    // refresh's Editable pass but are still drawn by its final loop.
                    row.Editable = ComputeEditable(row);
                    rows.Add(row);
                    mod.Rows.Add(row);
                    group.Rows.Add(row);
                }
            }
        }

        private static Dictionary<string, object> ForeignItem(ForeignEntry entry)
        {
            // Wraps a foreign entry in the same item shape own rows use, so CreateRow and the
            // format and parse code treat both alike.
            return new Dictionary<string, object>
            {
                ["key"] = entry.Entry.Definition.Key,
                ["entry"] = entry.Entry,
                ["name"] = new Func<string>(() => entry.Name),
                ["desc"] = new Func<string>(() => entry.Description),
                ["level"] = 0,
                ["unit"] = "",
            };
        }

        private bool RefreshForeign(bool server)
        {
            bool any = false;
            bool searching = query.Length > 0;
            bool deep = query.Length >= DeepSearchLength;
            int opened = 0;
            foreach (ForeignMod mod in foreignMods)
            {
                bool own = searching && mod.Search.Contains(query);
                bool anyMatch = false;
                int hits = 0;
                // anyMatch means some entry shows under the server toggle. Short queries stop at
                // the first such entry and count no hits; longer ones count every matching entry.
                foreach (ForeignEntry entry in mod.Entries)
                {
                    if (entry.Sync != SyncKind.Local && !server)
                    {
                        continue;
                    }
                    anyMatch = true;
                    if (!deep)
                    {
                        break;
                    }
                    if (entry.Search.Contains(query))
                    {
                        hits++;
                    }
                }
                bool hit = hits > 0;
                // A mod shows with no search, on a name or guid match, or with entry hits. For
                // query "wolf" matching 2 entries of mod A and the name of mod B, A shows "2 hits"
                // and opens by itself, while B shows closed unless the player opened it.
                bool shown = anyMatch && (!searching || own || hit);
                bool expanded = ExpandedMods.Contains(mod.Guid);
                // At most AutoOpenLimit mods open by themselves per refresh, taken in alphabetical
                // order.
                bool automatic = shown && hit && !expanded && !searchClosed.Contains(mod.Guid) && opened < AutoOpenLimit;
                if (automatic)
                {
                    opened++;
                }
                bool body = shown && (expanded || automatic);
                // Without a name match, only the matching rows inside are shown.
                bool narrow = searching && !own;
                // Rows are built the first time a body is shown.
                if (body && !mod.Built)
                {
                    BuildModRows(mod);
                }

                SetActive(mod.Header, shown);
                SetActive(mod.Body, body);
                // The heading starts with − when open and + when closed.
                string heading = (body ? "− " : "+ ") + mod.Name + "  " + mod.Version
                    + (hit ? "  ·  " + ui("hits").Replace("$1", hits.ToString()) : "");
                if (mod.HeaderLabel.text != heading)
                {
                    mod.HeaderLabel.text = heading;
                }
                if (mod.Built)
                {
                    foreach (Row row in mod.Rows)
                    {
                        row.Visible = body && (!row.Server || server) && (!narrow || row.Search.Contains(query));
                        SetActive(row.Root, row.Visible);
                    }
                    UpdateGroups(mod.ClientHeader, mod.ClientGroups);
                    UpdateGroups(mod.ServerHeader, mod.ServerGroups);
                }
                any |= shown;
            }
            if (foreignHeader != null)
            {
                SetActive(foreignHeader, any);
            }
            return any;
        }

        private static void UpdateGroups(GameObject header, List<ForeignGroup> groups)
        {
            // Each group header shows only above visible rows, and the client or server header
            // only above a visible group.
            bool any = false;
            foreach (ForeignGroup group in groups)
            {
                bool visible = group.Rows.Any(r => r.Visible);
                SetActive(group.Header, visible);
                any |= visible;
            }
            if (header != null)
            {
                SetActive(header, any);
            }
        }

        private void BuildTabs(RectTransform inner)
        {
            // Three tab buttons side by side, TabWidth + 8 apart. The label references let
            // SwitchView colour the active tab.
            tabs.Clear();
            View[] views = { View.Settings, View.Mods, View.Profiles };
            string[] labels = { "tab_settings", "tab_mods", "tab_profiles" };
            for (int i = 0; i < views.Length; i++)
            {
                View target = views[i];
                Button button = GcUi.CreateButton(inner, ui(labels[i]), new Vector2(0f, 1f), Vector2.zero, TabWidth, 36f,
                    () => SwitchView(target));
                button.name = "Tab_" + target;
                RectTransform rect = (RectTransform)button.transform;
                rect.pivot = new Vector2(0f, 1f);
                rect.anchoredPosition = new Vector2(16f + i * (TabWidth + 8f), -6f);
                tabs.Add((target, button.GetComponentInChildren<Text>(true)));
            }
        }

        private static GameObject ToolRow(RectTransform inner, string name)
        {
            // Strip under the tabs, 50 units down and 40 high, full width. Each tab has its own,
            // and SwitchView shows one.
            var row = new GameObject(name, typeof(RectTransform));
            row.transform.SetParent(inner, false);
            RectTransform rect = (RectTransform)row.transform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(0f, -50f);
            rect.sizeDelta = new Vector2(0f, 40f);
            return row;
        }

        private static RectTransform TopLeft(Component component, float x, float y = 0f)
        {
            RectTransform rect = (RectTransform)component.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, y);
            return rect;
        }

        private InputField ToolInput(Transform parent, string placeholder, float x, float width)
        {
            InputField field = GUIManager.Instance.CreateInputField(parent, new Vector2(0f, 1f), new Vector2(0f, 1f),
                Vector2.zero, InputField.ContentType.Standard, placeholder, 18, width, ToolButtonHeight)
                .GetComponent<InputField>();
            field.lineType = InputField.LineType.SingleLine;
            TopLeft(field, x, 0f);
            return field;
        }

        private Button ToolButton(Transform parent, string text, float x, float width, Action onClick)
        {
            Button button = GcUi.CreateButton(parent, text, new Vector2(0f, 1f), Vector2.zero, width, ToolButtonHeight, onClick);
            TopLeft(button, x, 0f);
            return button;
        }

        private Text ToolStatus(Transform parent, float x)
        {
            // Status text filling the rest of the tool row to the right of x.
            Text text = GcUi.CreateLabel(parent, "", new Vector2(0f, 0f), new Vector2(1f, 1f),
                new Vector2(x, 0f), new Vector2(-16f, -6f), 16, TextAnchor.MiddleLeft, MutedColor);
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            return text;
        }

        /// <summary>
        /// Ein Reiter-Bereich wie der Einstellungs-Reiter: Kopfzeile darüber, Scrollfläche
        /// darunter, dieselbe Höhe.
        /// </summary>
        private GameObject ViewArea(RectTransform inner, string name, out RectTransform viewContent)
        {
            var area = new GameObject(name, typeof(RectTransform));
            area.transform.SetParent(inner, false);
            RectTransform rect = (RectTransform)area.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = new Vector2(0f, -TopBarHeight);
            // Uses builtSize, so the tab has the same size as the settings area.
            viewContent = GcUi.CreateScroll(rect, builtSize.x - 88f, builtSize.y - 172f - TopBarHeight);
            return area;
        }

        private void SwitchView(View target)
        {
            // A tab click during capture only cancels the capture.
            if (CancelCapture())
            {
                return;
            }
            try
            {
                // The Mods and Profiles areas are built on first visit. A failure falls back to
                // the settings tab.
                if (target == View.Mods && modsArea == null && innerRect != null)
                {
                    BuildModsView(innerRect);
                }
                if (target == View.Profiles && profilesArea == null && innerRect != null)
                {
                    BuildProfilesView(innerRect);
                }
            }
            catch (Exception error)
            {
                LogError("Ansicht " + target, error);
                target = View.Settings;
            }
            view = target;
            // Remembered statically for the next Show.
            lastView = target;
            SetActiveIf(settingsArea, target == View.Settings);
            SetActiveIf(settingsTools, target == View.Settings);
            SetActiveIf(modsArea, target == View.Mods);
            SetActiveIf(modsTools, target == View.Mods);
            SetActiveIf(profilesArea, target == View.Profiles);
            SetActiveIf(profilesTools, target == View.Profiles);
            foreach ((View tab, Text label) in tabs)
            {
                if (label != null)
                {
                    label.color = tab == target ? GUIManager.Instance.ValheimOrange : Color.white;
                }
            }
            Refresh();
        }

        private static void SetActiveIf(GameObject go, bool active)
        {
            if (go != null)
            {
                SetActive(go, active);
            }
        }

        private void RefreshBottom()
        {
            // The bottom hint follows the tab. The ModSwitch restart notice replaces it unless a
            // key is being captured.
            bool pending = ModSwitch.RestartNeeded;
            if (hintLabel != null)
            {
                string hint = capturing != null ? ui("capture_hint")
                    : view == View.Mods ? ui("hint_mods")
                    : view == View.Profiles ? ui("hint_profiles")
                    : ui("hint_config");
                if (pending && capturing == null)
                {
                    hint = ui("restart_needed");
                }
                hintLabel.text = hint;
            }
        }

        private void BuildModsView(RectTransform inner)
        {
            // One row per ModSwitch.Catalog entry, plus a warning row shown while the patcher is
            // inactive.
            modsArea = ViewArea(inner, "ModsArea", out RectTransform inside);
            modsContent = inside;
            modsNoPatcher = HintRow(inside, ui("mods_no_patcher"), out Text noPatcher);
            noPatcher.color = OffColor;
            modRows.Clear();
            foreach (ModSwitch.Mod mod in ModSwitch.Catalog)
            {
                modRows.Add(CreateModRow(inside, mod));
            }
        }

        private void BuildModsTools(RectTransform inner)
        {
            modsTools = ToolRow(inner, "ModsTools");
            modsSearch = ToolInput(modsTools.transform, ui("mods_search"), 16f, 360f);
            modsSearch.SetTextWithoutNotify(modsQuery);
            // The mods search filters at once, without the debounce the settings search has.
            modsSearch.onValueChanged.AddListener(text =>
            {
                modsQuery = NormalizeSearch(text);
                RefreshMods();
            });
            ToolButton(modsTools.transform, ui("mods_all_on"), 392f, 220f, () =>
            {
                // All on acts only with the patcher active and reports a save error if one
                // occurred.
                if (ModSwitch.PatcherActive)
                {
                    ModSwitch.AllOn();
                    modsMessage = SaveError();
                    Refresh();
                }
            });
            modsStatus = ToolStatus(modsTools.transform, 628f);
            modsTools.SetActive(false);
        }

        private ModRow CreateModRow(Transform parent, ModSwitch.Mod mod)
        {
            var row = new GameObject("ModRow", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            row.transform.SetParent(parent, false);
            HorizontalLayoutGroup layout = row.GetComponent<HorizontalLayoutGroup>();
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.spacing = 12f;
            layout.padding = new RectOffset(10, 4, 6, 6);
            row.GetComponent<LayoutElement>().minHeight = 58f;
            var editing = new ModRow { Mod = mod, Root = row };

            GameObject switchCell = FixedCell(row.transform, "Switch", RowHeight);
            GameObject toggleObject = GUIManager.Instance.CreateToggle(switchCell.transform, 30f, 30f);
            toggleObject.transform.SetParent(switchCell.transform, false);
            toggleObject.transform.localScale = Vector3.one;
            RectTransform toggleRect = (RectTransform)toggleObject.transform;
            toggleRect.pivot = new Vector2(0.5f, 0.5f);
            toggleRect.anchorMin = toggleRect.anchorMax = new Vector2(0.5f, 0.5f);
            toggleRect.anchoredPosition = Vector2.zero;
            if (toggleObject.transform.Find("Background") is RectTransform background)
            {
                background.pivot = new Vector2(0.5f, 0.5f);
                background.anchorMin = background.anchorMax = new Vector2(0.5f, 0.5f);
                background.anchoredPosition = Vector2.zero;
            }
            (toggleObject.transform.Find("Label"))?.gameObject.SetActive(false);
            // The toggle's own label is hidden; the text cell beside it holds the title.
            editing.Toggle = toggleObject.GetComponent<Toggle>();
            editing.Toggle.onValueChanged.AddListener(on => OnModToggle(editing, on));

            GameObject textCell = Cell(row.transform, 300f, 1f);
            textCell.GetComponent<VerticalLayoutGroup>().spacing = 1f;
            editing.Title = FlowText(textCell.transform, "", 19, Color.white);
            editing.Sub = FlowText(textCell.transform, "", 13, MutedColor);
            editing.Status = FlowText(textCell.transform, "", 14, MutedColor);

            GameObject buttonCell = FixedCell(row.transform, "Buttons", 176f);
            // A settings button only for mods that have own rows or a foreign block in this
            // window. HasSettings reads the settings tab's lists, filled by Build.
            if (HasSettings(mod))
            {
                GcUi.CreateButton(buttonCell.transform, ui("mod_settings"), new Vector2(0.5f, 0.5f), Vector2.zero,
                    160f, ToolButtonHeight, () => JumpToSettings(mod));
            }
            return editing;
        }

        private static GameObject FixedCell(Transform parent, string name, float width)
        {
            var cell = new GameObject(name, typeof(RectTransform), typeof(LayoutElement));
            cell.transform.SetParent(parent, false);
            LayoutElement limit = cell.GetComponent<LayoutElement>();
            limit.minWidth = limit.preferredWidth = width;
            limit.minHeight = limit.preferredHeight = RowHeight;
            return cell;
        }

        private bool HasSettings(ModSwitch.Mod mod)
        {
            return foreignMods.Any(f => string.Equals(f.Guid, mod.Guid, StringComparison.OrdinalIgnoreCase))
                || rows.Any(r => !r.Foreign && string.Equals(r.Guid, mod.Guid, StringComparison.OrdinalIgnoreCase));
        }

        private void JumpToSettings(ModSwitch.Mod mod)
        {
            // Keeps the mod's foreign block open, switches to settings and applies its name as the
            // query at once, without the debounce.
            ExpandedMods.Add(mod.Guid);
            SwitchView(View.Settings);
            if (searchField != null)
            {
                searchField.text = mod.Name;
            }
            query = pendingQuery = NormalizeSearch(mod.Name);
            // queryAt is reset because setting searchField.text just scheduled the same query
            // again.
            queryAt = -1f;
            searchClosed.Clear();
            Refresh();
        }

        private void OnModToggle(ModRow row, bool on)
        {
            // Refused changes go through Refresh, which puts the toggle back.
            if (!ModSwitch.PatcherActive || row.Mod.Protected)
            {
                Refresh();
                return;
            }

            // The toggle being off means the mod is wanted off after the restart.
            List<ModSwitch.Mod> also = ModSwitch.SetOff(row.Mod, !on);
            modsMessage = SaveError();
            // SetOff returns the mods it changed. The message names all but the first as changed
            // along with it.
            if (modsMessage.Length == 0 && also.Count > 1)
            {
                modsMessage = ui(on ? "mods_also_on" : "mods_also_off")
                    .Replace("$1", string.Join(", ", also.Skip(1).Select(m => m.Name)));
            }
            log.LogInfo("Mod " + (on ? "an" : "aus") + " nach dem Neustart: " + string.Join(", ", also.Select(m => m.Name)));
            Refresh();
        }

        /// <summary>Meldung des zuletzt fehlgeschlagenen Speicherns, sonst leer.</summary>
        private string SaveError()
        {
            // Empty while ModSwitch.LastError is empty.
            return ModSwitch.LastError.Length > 0
                ? ui("save_failed").Replace("$1", ModSwitch.LastError)
                : "";
        }

        private void RefreshMods()
        {
            if (modsContent == null)
            {
                return;
            }
            bool available = ModSwitch.PatcherActive;
            if (modsNoPatcher != null)
            {
                SetActive(modsNoPatcher, !available);
            }
            foreach (ModRow row in modRows)
            {
                ModSwitch.Mod mod = row.Mod;
                bool visible = modsQuery.Length == 0 || mod.Search.Contains(modsQuery);
                SetActive(row.Root, visible);
                if (!visible)
                {
                    continue;
                }
                // Without the patcher every mod shows as on, and the toggles are locked.
                bool off = available && ModSwitch.IsWantedOff(mod);
                row.Toggle.SetIsOnWithoutNotify(!off);
                row.Toggle.interactable = available && !mod.Protected;
                row.Title.text = mod.Name + "  <size=15><color=#c8b89a>" + mod.Version + "</color></size>";
                // The title greys out when the mod is switched off or not loaded.
                row.Title.color = off || mod.State != ModSwitch.State.Loaded ? LockedColor : Color.white;
                string package = mod.Package.Length > 0
                    ? mod.Package + (mod.PackageVersion.Length > 0 ? " " + mod.PackageVersion : "") + "  ·  "
                    : "";
                row.Sub.text = package + mod.Guid;
                row.Status.text = StatusText(mod, off, out Color color);
                row.Status.color = color;
            }
            if (modsStatus != null)
            {
                modsStatus.text = modsMessage;
            }
        }

        private string StatusText(ModSwitch.Mod mod, bool off, out Color color)
        {
            // Status line and colour from protection, load state and the wished state: GoodColor
            // while running as wanted, WarnColor for changes waiting on a restart, OffColor for
            // failures.
            color = MutedColor;
            string text;
            if (mod.Protected)
            {
                text = ui("mod_protected");
            }
            else
            {
                switch (mod.State)
                {
                    case ModSwitch.State.Loaded:
                        if (off)
                        {
                            text = ui("mod_off_after");
                            color = WarnColor;
                        }
                        else
                        {
                            text = ui("mod_running");
                            color = GoodColor;
                        }
                        break;
                    case ModSwitch.State.Off:
                        if (off)
                        {
                            text = ui("mod_off");
                        }
                        else
                        {
                            // Missing dependencies are listed when the mod comes on after the
                            // restart.
                            List<string> missing = ModSwitch.MissingDeps(mod);
                            text = ui("mod_on_after") + (missing.Count > 0 ? " · " + ui("mod_needs").Replace("$1", string.Join(", ", missing)) : "");
                            color = WarnColor;
                        }
                        break;
                    case ModSwitch.State.Failed:
                        if (off)
                        {
                            text = ui("mod_off");
                        }
                        else
                        {
                            text = ui("mod_failed").Replace("$1", mod.Reason.Length > 0 ? mod.Reason : ui("mod_failed_log"));
                            color = OffColor;
                        }
                        break;
                    case ModSwitch.State.OtherProcess:
                        text = ui("mod_other_process").Replace("$1", mod.Reason);
                        break;
                    default:
                        text = off ? ui("mod_off") : ui("mod_not_loaded");
                        break;
                }
            }
            // In a client session, a mod that GcKern reports on the server gets a note, in
            // OffColor when it is switched off.
            if (ZNet.instance != null && !ZNet.instance.IsServer() && GcKern.ServerHas(mod.Guid))
            {
                if (off)
                {
                    text += " · " + ui("mod_server_needs");
                    color = OffColor;
                }
                else
                {
                    text += " · " + ui("mod_on_server");
                }
            }
            return text;
        }

        private void BuildProfilesTools(RectTransform inner)
        {
            profilesTools = ToolRow(inner, "ProfilesTools");
            profileName = ToolInput(profilesTools.transform, ui("profile_name"), 16f, 320f);
            Button save = ToolButton(profilesTools.transform, ui("profile_save"), 352f, 180f, SaveProfile);
            profileSaveLabel = save.GetComponentInChildren<Text>(true);
            ToolButton(profilesTools.transform, ui("profile_paste"), 544f, 240f, PasteProfile);
            profilesStatus = ToolStatus(profilesTools.transform, 800f);
            profilesTools.SetActive(false);
        }

        private void BuildProfilesView(RectTransform inner)
        {
            profilesArea = ViewArea(inner, "ProfilesArea", out RectTransform inside);
            profilesContent = inside;
            profilesEmpty = HintRow(inside, ui("profile_none"), out _);
            RebuildProfiles();
        }

        private void RebuildProfiles()
        {
            // Destroys and recreates every profile row from ModSwitch.Profiles(). Runs after each
            // save, delete or paste.
            if (profilesContent == null)
            {
                return;
            }
            foreach (ProfileRow row in profileRows)
            {
                UnityEngine.Object.Destroy(row.Root);
            }
            profileRows.Clear();
            foreach (ModSwitch.Profile profile in ModSwitch.Profiles())
            {
                profileRows.Add(CreateProfileRow(profilesContent, profile));
            }
        }

        private ProfileRow CreateProfileRow(Transform parent, ModSwitch.Profile profile)
        {
            var row = new GameObject("ProfileRow", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            row.transform.SetParent(parent, false);
            HorizontalLayoutGroup layout = row.GetComponent<HorizontalLayoutGroup>();
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.spacing = 12f;
            layout.padding = new RectOffset(10, 4, 6, 6);
            row.GetComponent<LayoutElement>().minHeight = 54f;
            // Load and copy act at once; overwrite and delete go through Confirm.
            var editing = new ProfileRow { Profile = profile, Root = row };

            GameObject textCell = Cell(row.transform, 260f, 1f);
            FlowText(textCell.transform, profile.Name, 19, Color.white);
            editing.Info = FlowText(textCell.transform, "", 14, MutedColor);

            GameObject buttonCell = FixedCell(row.transform, "Buttons", 624f);
            var corner = new Vector2(0f, 0.5f);
            editing.Load = GcUi.CreateButton(buttonCell.transform, ui("profile_load"), corner, new Vector2(75f, 0f),
                150f, ToolButtonHeight, () => LoadProfile(editing));
            editing.Overwrite = GcUi.CreateButton(buttonCell.transform, ui("profile_overwrite"), corner, new Vector2(233f, 0f),
                150f, ToolButtonHeight, () => Confirm(editing, "overwrite"));
            GcUi.CreateButton(buttonCell.transform, ui("profile_copy"), corner, new Vector2(391f, 0f),
                150f, ToolButtonHeight, () => CopyProfile(editing));
            editing.Delete = GcUi.CreateButton(buttonCell.transform, ui("profile_delete"), corner, new Vector2(549f, 0f),
                150f, ToolButtonHeight, () => Confirm(editing, "delete"));
            return editing;
        }

        private void Confirm(ProfileRow row, string action)
        {
            // Two-click confirmation: the first click arms the action for 4 seconds, and
            // RefreshProfiles shows profile_sure on it. A second click of the same action in that
            // time runs it, and clicking the other action arms that one instead.
            if (row.Pending == action && Time.unscaledTime < row.PendingUntil)
            {
                row.Pending = "";
                bool done = action == "overwrite"
                    ? ModSwitch.SaveProfile(row.Profile.Name)
                    : ModSwitch.DeleteProfile(row.Profile);
                profilesMessage = done
                    ? ui(action == "overwrite" ? "profile_saved" : "profile_deleted").Replace("$1", row.Profile.Name)
                    : SaveError();
                RebuildProfiles();
            }
            else
            {
                row.Pending = action;
                row.PendingUntil = Time.unscaledTime + 4f;
            }
            Refresh();
        }

        private void LoadProfile(ProfileRow row)
        {
            if (!ModSwitch.PatcherActive)
            {
                return;
            }
            // A negative result is reported as a save error. A positive one is a count that goes
            // into the profile_loaded_missing text.
            int missing = ModSwitch.ApplyProfile(row.Profile);
            profilesMessage = missing < 0 ? SaveError()
                : missing > 0 ? ui("profile_loaded_missing").Replace("$1", row.Profile.Name).Replace("$2", missing.ToString())
                : ui("profile_loaded").Replace("$1", row.Profile.Name);
            modsMessage = "";
            Refresh();
        }

        private void CopyProfile(ProfileRow row)
        {
            // Puts the text from ModSwitch.ProfileText on the system clipboard.
            GUIUtility.systemCopyBuffer = ModSwitch.ProfileText(row.Profile);
            profilesMessage = ui("profile_copied").Replace("$1", row.Profile.Name);
            Refresh();
        }

        private void SaveProfile()
        {
            // An empty name from CleanName is refused.
            string name = ModSwitch.CleanName(profileName?.text ?? "");
            if (name.Length == 0)
            {
                profilesMessage = ui("profile_bad_name");
                Refresh();
                return;
            }
            // Reusing an existing name, compared ignoring case, needs a second Save within 4
            // seconds; the first click only sets savePending.
            bool exists = ModSwitch.Profiles().Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (exists)
            {
                if (savePending != name || Time.unscaledTime >= savePendingUntil)
                {
                    savePending = name;
                    savePendingUntil = Time.unscaledTime + 4f;
                    Refresh();
                    return;
                }
            }
            savePending = "";
            profilesMessage = ModSwitch.SaveProfile(name)
                ? ui("profile_saved").Replace("$1", name)
                : SaveError();
            RebuildProfiles();
            Refresh();
        }

        private void PasteProfile()
        {
            // Reads guids from the clipboard. With none, it reports that and stops.
            HashSet<string> guids = ModSwitch.ParseGuids(GUIUtility.systemCopyBuffer ?? "");
            if (guids.Count == 0)
            {
                profilesMessage = ui("profile_paste_empty");
                Refresh();
                return;
            }
            string name = ModSwitch.CleanName(profileName?.text ?? "");
            // Without a typed name, one is built from the current local time, and FreeName is
            // applied before writing.
            if (name.Length == 0)
            {
                name = ui("profile_pasted_name").Replace("$1", DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"));
            }
            name = ModSwitch.FreeName(name);
            profilesMessage = ModSwitch.WriteProfile(name, guids)
                ? ui("profile_pasted").Replace("$1", name)
                : SaveError();
            RebuildProfiles();
            Refresh();
        }

        private void RefreshProfiles()
        {
            if (profilesContent == null)
            {
                return;
            }
            if (profilesEmpty != null)
            {
                SetActive(profilesEmpty, profileRows.Count == 0);
            }
            bool available = ModSwitch.PatcherActive;
            foreach (ProfileRow row in profileRows)
            {
                // Load is disabled for the current profile or when the patcher is inactive.
                bool current = ModSwitch.IsCurrent(row.Profile);
                int missing = ModSwitch.MissingIn(row.Profile);
                string text = (current ? ui("profile_current") + "  " : "")
                    + ui("profile_off").Replace("$1", row.Profile.Off.Count.ToString());
                if (missing > 0)
                {
                    text += "  ·  " + ui("profile_missing").Replace("$1", missing.ToString());
                }
                row.Info.text = text;
                row.Info.color = current ? GoodColor : MutedColor;
                row.Load.interactable = available && !current;
                // Expired confirmations fall back to their normal labels.
                if (row.Pending.Length > 0 && Time.unscaledTime >= row.PendingUntil)
                {
                    row.Pending = "";
                }
                SetLabel(row.Overwrite, ui(row.Pending == "overwrite" ? "profile_sure" : "profile_overwrite"));
                SetLabel(row.Delete, ui(row.Pending == "delete" ? "profile_sure" : "profile_delete"));
            }
            if (savePending.Length > 0 && Time.unscaledTime >= savePendingUntil)
            {
                savePending = "";
            }
            if (profileSaveLabel != null)
            {
                profileSaveLabel.text = ui(savePending.Length > 0 ? "profile_sure" : "profile_save");
            }
            if (profilesStatus != null)
            {
                profilesStatus.text = profilesMessage;
            }
        }

        private static void SetLabel(Button button, string text)
        {
            Text label = button.GetComponentInChildren<Text>(true);
            if (label != null && label.text != text)
            {
                label.text = text;
            }
        }

        public void CheckHotkey()
        {
            // The hotkey from KernPlugin.MenuKey both opens and closes the window.
            if (Gc.IsHeadless || !canHost || KernPlugin.MenuKey == null)
            {
                return;
            }

            KeyboardShortcut key = KernPlugin.MenuKey.Value;
            if (key.MainKey == KeyCode.None || !key.IsDown())
            {
                return;
            }

            if (IsOpen)
            {
                InputField field = Typing();
                bool own = field == searchField || field == modsSearch;
                // While open, it closes unless a key capture runs or a value field has focus. In a
                // search box it closes only when Writes says the key does not type text.
                if (capturing == null && (field == null || (own && !Writes(key))))
                {
                    Hide();
                }
                return;
            }
            // While closed, the window does not open as long as Gc.TextInputActive() returns true.
            if (Gc.TextInputActive())
            {
                return;
            }
            // Pauses only in a running game outside the main menu, and pausedByKey lets Hide
            // unpause.
            if (Show() && Game.instance != null && FejdStartup.instance == null)
            {
                Game.Pause();
                pausedByKey = true;
            }
        }

        private static bool Writes(KeyboardShortcut key)
        {
            // A shortcut counts as typing unless it has Ctrl or Alt, or its main key is F1–F15 or
            // one of the listed special keys. A plain M therefore counts as typing and does not
            // close the window from a search box.
            if (key.Modifiers.Any(m => m is KeyCode.RightControl or KeyCode.LeftControl or KeyCode.RightAlt or KeyCode.LeftAlt or KeyCode.AltGr))
            {
                return false;
            }

            KeyCode value = key.MainKey;
            bool function = value >= KeyCode.F1 && value <= KeyCode.F15;
            bool special = value is KeyCode.Pause or KeyCode.Insert or KeyCode.Home or KeyCode.End or KeyCode.PageUp or KeyCode.PageDown or KeyCode.ScrollLock or KeyCode.Print;
            return !function && !special;
        }

        private static EditorKind KindOf(Type type, object[] choices)
        {
            // The first rule wins: bool is a toggle, then keys, then listed values and non-flags
            // enums cycle, then numbers; strings and TOML-convertible types become text, and
            // anything else is read-only.
            if (type == typeof(bool))
            {
                return EditorKind.Toggle;
            }
            if (type == typeof(KeyboardShortcut) || type == typeof(KeyCode))
            {
                return EditorKind.Key;
            }
            if (choices != null && choices.Length > 0)
            {
                return EditorKind.Cycle;
            }
            if (type.IsEnum && !type.IsDefined(typeof(FlagsAttribute), false))
            {
                return EditorKind.Cycle;
            }
            if (IsNumeric(type))
            {
                return EditorKind.Number;
            }
            return type == typeof(string) || TomlTypeConverter.CanConvert(type) ? EditorKind.Text : EditorKind.ReadOnly;
        }

        private static bool IsIntegral(Type type)
        {
            return type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte) || type == typeof(sbyte) || type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort);
        }

        private static bool IsNumeric(Type type)
        {
            return IsIntegral(type) || type == typeof(float) || type == typeof(double) || type == typeof(decimal);
        }

        private static double ItemStep(Dictionary<string, object> item)
        {
            // The authored "step", or 0 when it is missing. CreateRow adds − and + when it is
            // positive.
            return item.TryGetValue("step", out object raw) && raw is IConvertible
                ? Convert.ToDouble(raw, CultureInfo.InvariantCulture) : 0d;
        }

        /// <summary>
        /// Per-entry cache of ReadRange results in a static dictionary, never cleared here.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, (bool ok, double min, double max)> Ranges = new Dictionary<ConfigEntryBase, (bool, double, double)>();

        private static bool Range(ConfigEntryBase entry, out double min, out double max)
        {
            if (!Ranges.TryGetValue(entry, out (bool ok, double min, double max) cached))
            {
                cached = ReadRange(entry.Description?.AcceptableValues);
                Ranges[entry] = cached;
            }
            min = cached.min;
            max = cached.max;
            return cached.ok;
        }

        private static (bool ok, double min, double max) ReadRange(AcceptableValueBase acceptable)
        {
            // Walks the type chain to an AcceptableValueRange<T> and reads MinValue and MaxValue
            // as doubles. Anything else, or a failed conversion, gives no range.
            for (Type type = acceptable?.GetType(); type != null; type = type.BaseType)
            {
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(AcceptableValueRange<>))
                {
                    try
                    {
                        double min = Convert.ToDouble(type.GetProperty("MinValue")?.GetValue(acceptable), CultureInfo.InvariantCulture);
                        double max = Convert.ToDouble(type.GetProperty("MaxValue")?.GetValue(acceptable), CultureInfo.InvariantCulture);
                        return (true, min, max);
                    }
                    catch
                    {
                        return (false, 0, 0);
                    }
                }
            }
            return (false, 0, 0);
        }

        private static object[] Choices(ConfigEntryBase entry)
        {
            AcceptableValueBase acceptable = entry.Description?.AcceptableValues;
            // Values of an AcceptableValueList<T>, boxed into object[]; null otherwise.
            for (Type type = acceptable?.GetType(); type != null; type = type.BaseType)
            {
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(AcceptableValueList<>))
                {
                    try
                    {
                        return type.GetProperty("AcceptableValues")?.GetValue(acceptable) is Array values ? values.Cast<object>().ToArray() : null;
                    }
                    catch
                    {
                        return null;
                    }
                }
            }
            return null;
        }

        private static bool TryNumber(double number, Type type, out object value)
        {
            value = null;
            if (double.IsNaN(number) || double.IsInfinity(number))
            {
                return false;
            }
            try
            {
                // Integral types round first, with Math.Round's default to-even rounding. decimal
                // casts directly. Values the type cannot hold throw and give false.
                value = IsIntegral(type)
                    ? Convert.ChangeType(Math.Round(number), type, CultureInfo.InvariantCulture)
                    : type == typeof(decimal) ? (object)(decimal)number : Convert.ChangeType(number, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool TryParse(Row row, string text, out object value)
        {
            value = null;
            Type type = row.Entry.SettingType;
            try
            {
                if (IsNumeric(type))
                {
                    // Numbers accept a trailing unit, spaces, a Unicode minus and a comma as
                    // decimal point. With unit "m", "12,5 m" becomes "12.5".
                    string raw = text.Trim();
                    string unit = Str(row.Item, "unit").Trim();
                    if (unit.Length > 0 && raw.EndsWith(unit, StringComparison.Ordinal))
                    {
                        raw = raw.Substring(0, raw.Length - unit.Length);
                    }
                    raw = raw.Replace(" ", "").Replace('−', '-').Replace(',', '.');
                    if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
                        || !TryNumber(number, type, out value))
                    {
                        return false;
                    }
                }
                else if (type == typeof(string))
                {
                    // Strings pass exactly as typed. Other types go through the TOML converter.
                    value = text;
                }
                else
                {
                    value = TomlTypeConverter.ConvertToValue(text.Trim(), type);
                }
            }
            catch
            {
                return false;
            }
            if (value == null)
            {
                return false;
            }

            // A range clamps the value into its bounds. A list or other rule rejects invalid
            // values.
            AcceptableValueBase acceptable = row.Entry.Description?.AcceptableValues;
            if (acceptable != null)
            {
                if (Range(row.Entry, out _, out _))
                {
                    value = acceptable.Clamp(value);
                }
                else if (!acceptable.IsValid(value))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// State of one settings row, own or foreign: source item and entry, its controls, and the
        /// Editable and Visible flags that RefreshSettings recomputes.
        /// </summary>
        private sealed class Row
        {
            public Dictionary<string, object> Item;
            public ConfigEntryBase Entry;
            public Func<bool> Allowed;
            public int Level;
            public bool Server;
            public GameObject Root;
            public Row Parent;
            public readonly List<Row> Subs = new List<Row>();
            public string Guid = "";
            public Text Name;
            public Text Description;
            public Text Scope;
            public string BaseDescription = "";
            public EditorKind Kind;
            public Button Main;
            public Text MainLabel;
            public Button Minus;
            public Button Plus;
            public InputField Input;
            public bool InputError;
            public object[] Choices;
            public bool Foreign;
            public ForeignMod Mod;
            public SyncKind Sync;
            public bool ReadOnly;
            public Func<bool> ReadOnlyCheck;
            public object SyncTag;
            public Button Reset;
            public bool HideDefault;
            public bool Editable;
            public string Search = "";
            public bool Visible;
        }

        /// <summary>
        /// What DiscoverForeign learned about one entry of another mod, before any row exists.
        /// </summary>
        private sealed class ForeignEntry
        {
            public ConfigEntryBase Entry;
            public string Name = "";
            public string Section = "";
            public string Description = "";
            public string Search = "";
            public SyncKind Sync;
            public Func<bool> ReadOnlyCheck;
            public bool HideDefault;
            public bool Advanced;
            public int Order;
            public int Index;
        }

        private sealed class ForeignGroup
        {
            public GameObject Header;
            public readonly List<Row> Rows = new List<Row>();
        }

        private sealed class ModRow
        {
            public ModSwitch.Mod Mod;
            public GameObject Root;
            public Toggle Toggle;
            public Text Title;
            public Text Sub;
            public Text Status;
        }

        /// <summary>
        /// Pending names the armed action, "overwrite" or "delete", until PendingUntil.
        /// </summary>
        private sealed class ProfileRow
        {
            public ModSwitch.Profile Profile;
            public GameObject Root;
            public Text Info;
            public Button Load;
            public Button Overwrite;
            public Button Delete;
            public string Pending = "";
            public float PendingUntil;
        }

        /// <summary>
        /// A header with rows for a group, or with child blocks for a section, so empty headers can
        /// be hidden.
        /// </summary>
        private sealed class Block
        {
            public GameObject Header;
            public readonly List<Row> Rows = new List<Row>();
            public readonly List<Block> Children = new List<Block>();
        }
    }
}
