using System.Collections.Generic;
using BepInEx.Configuration;
using GC.Server.Leash;
using GC.Shared;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GC.Server.Outfit;

/// <summary>
/// The wardrobe panel inside the inventory window. The outfit's slots appear as
/// three labelled tables, with an eye per slot that hides a piece. Each set has
/// its own tab with its gear, hotbar, supply and leash rows. Empty slots show a
/// grey silhouette of an item that fits.
/// </summary>
internal static class WardrobeWindow
{
    /// <summary>How close the player has to stay before the wardrobe closes.</summary>
    private const float MaxDistance = 4f;

    /// <summary>Displayed size of the inventory elements (normal size is 1.0).</summary>
    private const float RowScale = 0.85f;
    private const float LabelWidth = 150f;
    private const float EyeWidth = 28f;
    private const float HeaderHeight = 30f;
    private const float TableGap = 12f;
    private const float Margin = 12f;

    /// <summary>The row of tabs above the panel.</summary>
    private const float TabsHeight = 36f;
    private const float TabGap = 6f;

    private const float SetHeaderHeight = 38f;
    private const float SectionHeight = 26f;
    private const float BarGap = 10f;
    private const float SetButtonWidth = 160f;
    private const string LeashGhostItem = "GC_Leash_DeerHide";

    /// <summary>How far the panel is moved from its place; dragging its border changes it.</summary>
    private static UnityEngine.Vector2 offset;
    private static bool offsetRead;

    /// <summary>The saved offset of the panel.</summary>
    internal static ConfigEntry<float> OffsetX = null!;
    internal static ConfigEntry<float> OffsetY = null!;
    private static PanelDrag? drag;

    /// <summary>The tabs above the panel: the outfit plus one per set.</summary>
    private static GameObject? tabBar;
    private static Button[]? tabButtons;
    private static TMP_Text[]? tabTexts;

    /// <summary>What a set tab shows besides the elements.</summary>
    private static GameObject? setOverlay;
    private static TMP_Text? setHint;
    private static TMP_Text[]? setHeaders;
    private static TMP_Text[]? setNames;
    private static TMP_Text[]? setItems;
    private static TMP_Text[]? barHeaders;
    private static Button? wearButton;
    private static TMP_Text? wearText;
    private static Button? renameButton;
    private static TMP_Text? renameText;

    /// <summary>Whether the container panel has been changed and has to be put back.</summary>
    private static bool panelTouched;
    private static bool takeAllWasActive;
    private static bool stackAllWasActive;
    private static readonly List<GameObject> otherButtons = [];

    private static GameObject? overlay;
    private static TMP_Text[]? headers;
    private static TMP_Text[]? rowNames;
    private static TMP_Text[]? rowItems;
    private static Image[]? eyes;
    private static Sprite? eyeOpen;
    private static Sprite? eyeClosed;

    private static bool grown;
    private static UnityEngine.Vector2 panelSize;
    private static UnityEngine.Vector2 panelPos;
    private static UnityEngine.Vector2 gridSize;
    private static UnityEngine.Vector2 gridPos;
    private static UnityEngine.Vector2 targetSize;
    private static bool logged;

    private static int SetTables => LeashLink.Loaded ? 3 : 2;
    private static int SetTableRows => LeashLink.Loaded ? LeashLink.Slots : 4;
    private static int SetBars => SupplyLink.Loaded ? 2 : 1;

    private static int SupplyRows(Player? player)
    {
        // Without the supply mod no supply rows exist at all; with it but no player, one row is
        // kept so the layout never shrinks to nothing.
        if (!SupplyLink.Loaded || player == null) return SupplyLink.Loaded ? 1 : 0;

        var needed = SupplyLink.Slots;
        // Cells already filled in any set beyond the bar's own size still count, so an item there
        // stays reachable and visible.
        foreach (var set in Sets.Of(player) ?? [])
        foreach (var item in set.GetAllItems())
            if (Sets.IsSupplyRow(item.m_gridPos.y))
                needed = Mathf.Max(needed, Sets.SupplyIndex(item.m_gridPos) + 1);
        var bar = SupplyLink.Bar(player);
        // The live bar may show more cells than the configured count; the larger of the two
        // decides the height.
        if (bar != null) needed = Mathf.Max(needed, SupplyLink.Shown(bar));
        // Rounds the needed supply cells up to whole rows of eight and keeps the result between 1
        // and 8 rows; 9 cells give (9 + 7) / 8 = 2 rows, 0 cells still give 1 row.
        return Mathf.Clamp((needed + Sets.Width - 1) / Sets.Width, 1, Sets.SupplyRows);
    }

    internal static void Init(ConfigFile config)
    {
        OffsetX = Gc.Bind(config, "1 - Outfit", "WindowOffsetX", 0f,
            "Kleiderschrank-Feld: so weit nach rechts verschoben (Einheiten der Oberfläche). Am Rahmen des Felds ziehen, Doppelklick setzt zurück.",
            null);
        OffsetY = Gc.Bind(config, "1 - Outfit", "WindowOffsetY", 0f,
            "Kleiderschrank-Feld: so weit nach oben verschoben (Einheiten der Oberfläche).", null);
    }

    private static UnityEngine.Vector2 Offset
    {
        get
        {
            // The saved offset is read lazily on first use, since the config entries are only
            // bound in Init; before that OffsetX is still null.
            if (!offsetRead && OffsetX != null)
            {
                offsetRead = true;
                offset = new UnityEngine.Vector2(OffsetX.Value, OffsetY.Value);
            }

            return offset;
        }
    }

    /// <summary>Lets the player drag the panel by its border while the wardrobe is open.</summary>
    private static void EnsureDrag(InventoryGui gui)
    {
        // Added only once per container panel; the Allowed check keeps the drag inactive while a
        // normal chest uses the same panel.
        if (drag != null || gui.m_container == null) return;

        PanelDrag.Frame(gui.m_container, 0f);
        drag = gui.m_container.gameObject.AddComponent<PanelDrag>();
        drag.Allowed = () => Active;
        drag.Moved = delta =>
        {
            // Loads the saved offset before adding to it.
            _ = Offset;
            offset += delta;
        };
        drag.Done = () =>
        {
            OffsetX.Value = offset.x;
            OffsetY.Value = offset.y;
        };
        drag.Reset = () =>
        {
            offset = UnityEngine.Vector2.zero;
            // Marks the offset as read so a later access does not load the old saved value back
            // over the reset.
            offsetRead = true;
            OffsetX.Value = 0f;
            OffsetY.Value = 0f;
        };
    }

    /// <summary>The wardrobe the panel is open at; null when it's closed.</summary>
    internal static Wardrobe? Open { get; private set; }

    internal static bool Active => Open != null;

    /// <summary>Opens the inventory window with the panel for this wardrobe and opens its doors.</summary>
    internal static void Begin(Wardrobe wardrobe)
    {
        var gui = InventoryGui.instance;
        var player = Player.m_localPlayer;
        if (gui == null || player == null || Outfits.Of(player) == null) return;

        // Switching to another wardrobe first closes the old one so its doors shut and the panel
        // is put back.
        if (Open != null && Open != wardrobe) End();

        Open = wardrobe;
        gui.Show(null);
        wardrobe.SetDoors(true);
    }

    /// <summary>Closes the panel, shuts the wardrobe's doors and puts the inventory window back.</summary>
    internal static void End()
    {
        var was = Open;
        // Open is cleared before Restore so the next Draw sees the panel as not belonging to the
        // wardrobe.
        Open = null;
        if (was != null) was.SetDoors(false);
        Restore(InventoryGui.instance);
    }

    /// <summary>
    /// Closes the panel when the inventory window goes away, the player dies or
    /// walks off, or the wardrobe is no longer valid.
    /// </summary>
    internal static void Tick()
    {
        if (Open == null)
        {
            // The panel can still be changed after Open was cleared elsewhere; this puts it back
            // on the next tick.
            if (panelTouched) Restore(InventoryGui.instance);
            return;
        }

        var player = Player.m_localPlayer;
        // A missing player counts as walking away, which also hides the inventory window below.
        var walkingAway = player == null || Vector3.Distance(player.transform.position,
            Open.transform.position) > MaxDistance;
        if (player == null || player.IsDead() || !Open.Valid || !InventoryGui.IsVisible()
            || walkingAway)
        {
            // Only walking off hides the inventory window; on death or an invalid wardrobe the
            // window is left to the engine.
            if (walkingAway && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            End();
        }
    }

    /// <summary>The slot names and help texts, read once; each help text gets its slot's name.</summary>
    private static string[]? names;
    private static string[]? helps;
    private static string[]? tables;
    private static string empty = "";

    private static void Texts()
    {
        // The texts are read once; later language changes are not picked up until restart.
        if (names != null) return;

        names = new string[Outfits.Slots];
        helps = new string[Outfits.Slots];
        for (var slot = 0; slot < Outfits.Slots; slot++)
        {
            names[slot] = GcLoc.Get("gcof_slot_" + slot);
            // The help text takes the slot's name as its argument, so each slot gets its own help.
            helps[slot] = GcLoc.Get(Outfits.IsArmor(slot) ? "gcof_help_armor" : "gcof_help_weapon",
                names[slot]);
        }

        tables = [GcLoc.Get("gcof_table_armor"), GcLoc.Get("gcof_table_onehand"),
            GcLoc.Get("gcof_table_twohand")];
        empty = GcLoc.Get("gcof_empty");
    }

    internal static string SlotName(int slot)
    {
        Texts();
        // Out-of-range slots give an empty name instead of throwing.
        return slot >= 0 && slot < Outfits.Slots ? names![slot] : "";
    }

    /// <param name="gui">The engine's inventory window.</param>
    /// <param name="player">The player the gear is equipped on.</param>
    /// <returns>
    /// true when the container panel does not belong to the wardrobe, so the
    /// normal UI update can run as usual.
    /// </returns>
    internal static bool Draw(InventoryGui gui, Player player)
    {
        // A chest opened the normal way is left to the engine.
        var outfit = Open != null && !gui.m_currentContainer ? Outfits.Of(player) : null;
        if (outfit == null)
        {
            Restore(gui);
            return true;
        }

        // While the window is still animating in or out, the engine's own update runs unchanged.
        if (!gui.m_animator.GetBool("visible")) return true;

        Texts();
        // The button states are saved only on the first frame of a wardrobe session, so Restore
        // brings back what the engine had, not the hidden state.
        if (!panelTouched)
        {
            panelTouched = true;
            takeAllWasActive = gui.m_takeAllButton.gameObject.activeSelf;
            stackAllWasActive = gui.m_stackAllButton.gameObject.activeSelf;

            // Every other button of the container panel is hidden while the
            // wardrobe is shown.
            otherButtons.Clear();
            foreach (var b in gui.m_container.GetComponentsInChildren<Button>())
            {
                var buttonGo = b.gameObject;
                // Grid cells and the two take-all and stack-all buttons are left out; those two
                // are restored from their saved state instead.
                if (b.transform.IsChildOf(gui.m_containerGrid.transform)
                    || buttonGo == gui.m_takeAllButton.gameObject
                    || buttonGo == gui.m_stackAllButton.gameObject) continue;
                otherButtons.Add(buttonGo);
            }
        }

        // Hidden every frame, because the engine may turn these buttons back on while the window
        // is open.
        foreach (var go in otherButtons)
            if (go != null && go.activeSelf) go.SetActive(false);
        gui.m_container.gameObject.SetActive(true);
        gui.m_takeAllButton.gameObject.SetActive(false);
        gui.m_stackAllButton.gameObject.SetActive(false);

        var sets = Sets.Of(player);
        // Tab 4 or above is out of range for the four sets, and set tabs need the player's sets;
        // either falls back to the outfit tab.
        if (Tab >= Sets.Count || Tab >= 0 && sets == null) Tab = -1;

        // The worn set shows the live gear instead of its stored inventory.
        var shown = Tab < 0 ? outfit : Tab == Sets.Worn ? LiveSet.Of(player) : sets![Tab];
        gui.m_containerGrid.UpdateInventory(shown, null, gui.m_dragItem);
        gui.m_containerName.text = Tab < 0
            ? GcLoc.Get(Outfits.On ? "gcof_title" : "gcof_title_off")
            : Sets.Name(Tab);
        gui.m_containerWeight.text = "";

        Layout(gui, outfit, shown);
        // false tells the caller to skip the engine's normal container update.
        return false;
    }

    /// <summary>
    /// Sizes the panel so that both the outfit tables and the set view fit,
    /// then lays out the current tab.
    /// </summary>
    private static void Layout(InventoryGui gui, Inventory outfit, Inventory shown)
    {
        var grid = gui.m_containerGrid;
        // The first element is the anchor for all overlays, so nothing can be laid out without
        // one.
        if (grid.m_elements.Count == 0) return;

        // Each row is one scaled element: with an element space of 70, a row is 70 * 0.85 = 59.5.
        var row = grid.m_elementSpace * RowScale;
        var tableWidth = LabelWidth + row + EyeWidth;
        var outfitWidth = 3f * tableWidth + 2f * TableGap;
        // Six rows per outfit table: the 18 slots split into three tables of six.
        var outfitHeight = HeaderHeight + 6f * row;

        var setWidth = outfitWidth;
        var supplyRows = SupplyRows(Player.m_localPlayer);
        var setHeight = SetHeaderHeight + HeaderHeight + SetTableRows * row + BarGap
            + SetBars * (SectionHeight + row) + Mathf.Max(0, supplyRows - 1) * row;
        var contentWidth = Mathf.Max(outfitWidth, setWidth);
        var contentHeight = TabsHeight + Mathf.Max(outfitHeight, setHeight);

        // The margin is added on both sides horizontally but only once vertically.
        Arrange(gui, contentWidth + Margin * 2f, contentHeight + Margin);
        var anchor = (RectTransform)grid.m_elements[0].transform;
        if (overlay == null) BuildOverlay(grid, anchor, gui.m_containerName);
        if (tabBar == null) BuildTabs(gui, grid, anchor);

        // Centres the content horizontally inside the grid.
        var left = ((RectTransform)grid.transform).rect.width / 2f - contentWidth / 2f;
        LayoutTabs(left, contentWidth);
        if (!tabBar!.activeSelf) tabBar.SetActive(true);

        if (Tab >= 0)
        {
            overlay!.SetActive(false);
            LayoutSet(grid, shown, left + (contentWidth - setWidth) / 2f, setWidth, tableWidth,
                row);
        }
        else
        {
            setOverlay!.SetActive(false);
            LayoutOutfit(grid, outfit, left + (contentWidth - outfitWidth) / 2f, tableWidth, row);
        }

        // The grid root gets the content's height so the whole view fits inside the masked area.
        grid.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, contentHeight);
    }

    /// <summary>
    /// The outfit tab: three tables side by side, each slot with its name, the
    /// item in it, its element and the eye that hides the piece.
    /// </summary>
    private static void LayoutOutfit(InventoryGrid grid, Inventory outfit, float originX,
        float tableWidth, float row)
    {
        if (!overlay!.activeSelf) overlay.SetActive(true);

        for (var table = 0; table < 3; table++)
            Place(headers![table].rectTransform, originX + table * (tableWidth + TableGap),
                -TabsHeight, tableWidth, SectionHeight);

        foreach (var element in grid.m_elements)
        {
            // Grid cells without an outfit slot are skipped and keep their old place.
            var slot = Outfits.SlotAt(element.Position);
            if (slot < 0) continue;

            // The grid's y picks the table and its x the row within that table.
            var x = originX + element.Position.y * (tableWidth + TableGap);
            var y = -(TabsHeight + HeaderHeight + element.Position.x * row);
            var rt = (RectTransform)element.transform;
            rt.localScale = new Vector3(RowScale, RowScale, 1f);
            // The rect size is unscaled, so it is multiplied by the scale to place the pivot
            // correctly.
            var size = rt.rect.size * RowScale;
            rt.anchoredPosition = new Vector2(x + LabelWidth + rt.pivot.x * size.x,
                y - (1f - rt.pivot.y) * size.y);

            var binding = element.transform.Find("binding")?.GetComponent<TMP_Text>();
            // The key binding text is only for hotbar cells; the outfit hides it.
            if (binding != null && binding.enabled) binding.enabled = false;

            var hidden = Outfits.IsHidden(slot);
            var item = outfit.GetItemAt(element.Position.x, element.Position.y);
            SetText(rowNames![slot], names![slot], hidden ? Dim : NameColor);
            SetText(rowItems![slot], item != null
                ? Localization.instance.Localize(item.m_shared.m_name) : empty,
                hidden ? Dim : ItemColor);
            Place(rowNames[slot].rectTransform, x, y - 3f, 142f, row * 0.5f);
            Place(rowItems[slot].rectTransform, x, y - row * 0.5f, 142f, row * 0.38f);

            var eye = eyes![slot];
            if (eye != null)
            {
                eye.sprite = hidden ? eyeClosed : eyeOpen;
                eye.color = hidden ? Dim : NameColor;
                Place(eye.rectTransform, x + LabelWidth + row + 6f, y - (row - 16f) / 2f, 24f, 16f);
            }

            if (element.m_button != null && element.m_button.image != null)
                element.m_button.image.color = hidden ? Dim : Color.white;
            Ghost(element, OutfitGhost(slot));

            // Only an empty slot gets the slot tooltip; a filled one keeps the item's own tooltip.
            if (!element.m_used)
            {
                element.m_tooltip.m_topic = names[slot];
                element.m_tooltip.m_text = helps![slot];
            }
        }
    }

    // ---------------------------------------------------------------
    // Tabs
    // ---------------------------------------------------------------

    /// <summary>
    /// Builds the tab buttons above the panel and the set view's captions and
    /// buttons, all as masked children of the grid root.
    /// </summary>
    private static void BuildTabs(InventoryGui gui, InventoryGrid grid, RectTransform anchor)
    {
        var font = gui.m_containerName;
        var template = gui.m_takeAllButton;
        // Five tabs: the outfit, then four sets; the button index minus one is the tab number.
        const int cells = 5;
        tabBar = Root("GC_WardrobeTabs", grid, anchor);
        tabButtons = new Button[cells];
        tabTexts = new TMP_Text[cells];
        for (var i = 0; i < cells; i++)
        {
            // Copied into a local so each lambda keeps its own tab number instead of the loop
            // variable.
            var tab = i - 1;
            tabButtons[i] = MakeButton(tabBar.transform, template, font,
                () => SelectTab(tab), out tabTexts[i]);
        }

        // The set's table headers and slot captions.
        setOverlay = Root("GC_WardrobeSet", grid, anchor);
        var parent = setOverlay.transform;
        var headers = new[] { "gcof_table_armor", "gcof_set_table_hands", "gcof_set_leashes" };
        setHeaders = new TMP_Text[headers.Length];
        for (var i = 0; i < headers.Length; i++)
        {
            setHeaders![i] = Text(parent, font, 19f, TextAlignmentOptions.BottomLeft);
            setHeaders[i].text = GcLoc.Get(headers[i]);
            setHeaders[i].color = font.color;
        }

        // Eight gear captions followed by one per leash slot.
        setNames = new TMP_Text[Sets.GearSlots + LeashLink.Slots];
        setItems = new TMP_Text[setNames.Length];
        for (var i = 0; i < setNames.Length; i++)
        {
            setNames![i] = Text(parent, font, 17f, TextAlignmentOptions.BottomLeft);
            setItems![i] = Text(parent, font, 13f, TextAlignmentOptions.TopLeft);
            // Leash captions are numbered from Alt+1.
            setNames[i].text = i < Sets.GearSlots ? Sets.SlotName(i) : "Alt+" + (i - Sets.GearSlots + 1);
        }

        // The bar headers carry their help in a smaller, dimmer colour through rich-text tags.
        var dim = "#" + ColorUtility.ToHtmlStringRGB(ItemColor);
        var headersByBar = new[,]
        {
            { "gcof_set_hotbar", "gcof_set_help_hotbar" },
            { "gcof_set_inventory", "gcof_set_help_supplies" },
        };
        barHeaders = new TMP_Text[headersByBar.GetLength(0)];
        for (var bar = 0; bar < barHeaders.Length; bar++)
        {
            barHeaders![bar] = Text(parent, font, 19f, TextAlignmentOptions.BottomLeft);
            barHeaders[bar].text = GcLoc.Get(headersByBar[bar, 0])
                + "   <size=70%><color=" + dim + ">"
                + GcLoc.Get(headersByBar[bar, 1]).TrimEnd('.') + "</color></size>";
            barHeaders[bar].color = font.color;
        }

        setHint = Text(parent, font, 15f, TextAlignmentOptions.Left);
        setHint.color = ItemColor;
        renameButton = MakeButton(parent, template, font, Rename, out renameText);
        renameText.text = GcLoc.Get("gcof_set_rename");
        wearButton = MakeButton(parent, template, font, Wear, out wearText);
    }

    /// <summary>
    /// An empty object in the panel's coordinates under the grid root, so it is
    /// masked together with the grid.
    /// </summary>
    private static GameObject Root(string name, InventoryGrid grid, RectTransform anchor)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(grid.m_gridRoot, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = anchor.anchorMin;
        rt.anchorMax = anchor.anchorMin;
        rt.pivot = new Vector2(0f, 1f);
        rt.sizeDelta = Vector2.zero;
        rt.anchoredPosition = Vector2.zero;
        return go;
    }

    /// <summary>A button that copies the look and feel of the engine's take-all button.</summary>
    private static Button MakeButton(Transform parent, Button template, TMP_Text font,
        System.Action onClick, out TMP_Text label)
    {
        var go = new GameObject("GC_Button", typeof(RectTransform));
        go.transform.SetParent(parent, false);

        var image = go.AddComponent<Image>();
        if (template.targetGraphic is Image from)
        {
            image.sprite = from.sprite;
            image.type = from.type;
            image.color = from.color;
            image.pixelsPerUnitMultiplier = from.pixelsPerUnitMultiplier;
        }

        var button = go.AddComponent<Button>();
        button.targetGraphic = image;
        button.transition = template.transition;
        button.colors = template.colors;
        button.spriteState = template.spriteState;
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        button.onClick.AddListener(() => onClick());

        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);

        label = Text(go.transform, font, 16f, TextAlignmentOptions.Center);
        var text = label.rectTransform;
        text.anchorMin = Vector2.zero;
        text.anchorMax = Vector2.one;
        text.pivot = new Vector2(0.5f, 0.5f);
        text.offsetMin = new Vector2(4f, 2f);
        text.offsetMax = new Vector2(-4f, -2f);
        return button;
    }

    private static void LayoutTabs(float originX, float contentWidth)
    {
        var cells = 5;
        // Five equal tabs across the content width with four gaps between them.
        var width = (contentWidth - (cells - 1) * TabGap) / cells;
        for (var i = 0; i < cells; i++)
        {
            var tab = i - 1;
            Place((RectTransform)tabButtons![i].transform, originX + i * (width + TabGap), 0f,
                width, HeaderHeight);
            var caption = tab < 0 ? GcLoc.Get("gcof_tab_style") : Sets.Name(tab);
            SetText(tabTexts![i], caption, tab == Tab ? Selected
                : tab >= 0 && tab == Sets.Worn ? WornColor : ItemColor);
        }
    }

    /// <summary>
    /// A set tab: the wear and rename buttons with the hint at the top, the gear
    /// and leash tables below, then the hotbar and supply bars.
    /// </summary>
    private static void LayoutSet(InventoryGrid grid, Inventory set, float originX,
        float width, float tableWidth, float row)
    {
        if (!setOverlay!.activeSelf) setOverlay.SetActive(true);

        var live = Tab == Sets.Worn;
        var y = -TabsHeight;

        Place((RectTransform)wearButton!.transform, originX + width - SetButtonWidth, y - 2f,
            SetButtonWidth, HeaderHeight);
        Place((RectTransform)renameButton!.transform, originX + width - SetButtonWidth * 2f - 6f,
            y - 2f, SetButtonWidth, HeaderHeight);
        Place(setHint!.rectTransform, originX, y - 2f,
            width - SetButtonWidth * 2f - Margin, HeaderHeight);
        SetText(wearText!, GcLoc.Get(live ? "gcof_set_worn" : "gcof_set_wear"),
            live ? Dim : NameColor);
        // The worn set cannot be put on again, and wearing is off while sets are disabled.
        wearButton.interactable = !live && Sets.On;

        var hint = live ? GcLoc.Get("gcof_set_hint_worn") :
            Sets.On ? GcLoc.Get("gcof_set_hint", Sets.Name(Sets.Worn)) : GcLoc.Get("gcof_sets_off");
        SetText(setHint!, hint, ItemColor);

        var tables = SetTables;
        // Centres the two or three tables within the width.
        var left = originX + (width - (tables * tableWidth + (tables - 1) * TableGap)) / 2f;
        var tableTop = y - SetHeaderHeight;
        for (var table = 0; table < setHeaders!.Length; table++)
        {
            if (setHeaders[table].gameObject.activeSelf != (table < tables))
                setHeaders[table].gameObject.SetActive(table < tables);
            Place(setHeaders[table].rectTransform,
                left + table * (tableWidth + TableGap), tableTop, tableWidth, SectionHeight);
        }

        // The supply bar's top follows the hotbar's top by one header and one row.
        var barTop = new[] { tableTop - HeaderHeight - SetTableRows * row - BarGap, 0f };
        barTop[1] = barTop[0] - SectionHeight - row;
        for (var bar = 0; bar < barHeaders!.Length; bar++)
        {
            // Only changes the active state when needed, since this runs every frame.
            if (barHeaders[bar].gameObject.activeSelf != (bar < SetBars))
                barHeaders[bar].gameObject.SetActive(bar < SetBars);
            Place(barHeaders[bar].rectTransform, left, barTop[bar],
                width - (left - originX), 24f);
        }

        // The leash captions only show while leashes are loaded.
        for (var i = 0; i < setNames!.Length; i++)
        {
            // The eight gear captions always show; leash captions only with leashes loaded.
            var visible = i < Sets.GearSlots || LeashLink.Loaded;
            if (setNames[i].gameObject.activeSelf != visible)
            {
                setNames[i].gameObject.SetActive(visible);
                setItems![i].gameObject.SetActive(visible);
            }
        }

        foreach (var element in grid.m_elements)
        {
            var pos = element.Position;
            // Supply cells beyond the bar's size only show while they hold an item.
            var shown = (pos.y != Sets.LeashRow || LeashLink.Loaded && pos.x < LeashLink.Slots)
                && (!Sets.IsSupplyRow(pos.y) || SupplyLink.Loaded
                    && (Sets.SupplyIndex(pos) < SupplyLink.Slots || set.GetItemAt(pos.x, pos.y) != null));
            if (element.gameObject.activeSelf != shown) element.gameObject.SetActive(shown);
            if (!shown) continue;

            // Gear and leash cells sit in the tables beside their captions; the
            // other rows form the bars.
            var column = pos.y == Sets.GearRow ? pos.x : pos.y == Sets.LeashRow ? Sets.GearSlots + pos.x : -1;
            float x, elementY;
            if (column >= 0)
            {
                // GearTable and GearLine place each of the eight gear slots in table 0 or 1 and a
                // line within it; leashes always go to table 2.
                var table = pos.y == Sets.GearRow ? GearTable[pos.x] : 2;
                var line = pos.y == Sets.GearRow ? GearLine[pos.x] : pos.x;
                var tableX = left + table * (tableWidth + TableGap);
                var rowTop = tableTop - HeaderHeight - line * row;
                x = tableX + LabelWidth;
                elementY = rowTop;
                var item = set.GetItemAt(pos.x, pos.y);
                SetText(setNames[column], setNames[column].text, NameColor);
                SetText(setItems![column], item != null
                    ? Localization.instance.Localize(item.m_shared.m_name) : empty, ItemColor);
                Place(setNames[column].rectTransform, tableX, rowTop - 3f, 142f, row * 0.5f);
                Place(setItems[column].rectTransform, tableX, rowTop - row * 0.5f, 142f,
                    row * 0.38f);
            }
            else
            {
                x = left + pos.x * row;
                // Row 1 is the hotbar; rows from 2 on stack the supply rows below the supply
                // header.
                elementY = pos.y == Sets.HotbarRow ? barTop[0] - SectionHeight
                    : barTop[1] - SectionHeight - (pos.y - Sets.SupplyRow) * row;
            }

            var rt = (RectTransform)element.transform;
            rt.localScale = new Vector3(RowScale, RowScale, 1f);
            var size = rt.rect.size * RowScale;
            rt.anchoredPosition = new Vector2(x + rt.pivot.x * size.x,
                elementY - (1f - rt.pivot.y) * size.y);

            // Hotbar cells show their key.
            var key = pos.y == Sets.HotbarRow ? (pos.x + 1).ToString() : "";
            if (element.transform.Find("binding")?.GetComponent<TMP_Text>() is { } binding)
            {
                // Only hotbar cells show their key from 1 to 8; the text is only set when it
                // changes.
                binding.enabled = key.Length > 0;
                if (binding.text != key) binding.text = key;
            }

            if (element.m_button != null && element.m_button.image != null)
                element.m_button.image.color = Color.white;
            Ghost(element, pos.y == Sets.GearRow ? SetGhost(pos.x) : pos.y == Sets.LeashRow
                ? ItemGhost(LeashGhostItem, LeashGhostItem) : null);

            if (!element.m_used)
            {
                var kind = Sets.Kind(pos.y);
                element.m_tooltip.m_topic = pos.y == Sets.GearRow ? Sets.SlotName(pos.x) : GcLoc.Get(RowTopics[kind]);
                element.m_tooltip.m_text = GcLoc.Get(live ? LiveHelps[kind] : RowHelps[kind]);
            }
        }
    }

    // ---------------------------------------------------------------
    // Ghosts
    // ---------------------------------------------------------------

    private static readonly int[] GearTable =
        [0, 0, 0, 0, 1, 1, 1, 1];
    private static readonly int[] GearLine =
        [0, 1, 2, 3, 2, 3, 0, 1];
    private static readonly string[] RowTopics =
        ["", "gcof_set_hotbar", "gcof_set_inventory", "gcof_set_leashes"];
    private static readonly string[] RowHelps =
        ["gcof_set_help_gear", "gcof_set_help_hotbar", "gcof_set_help_supplies",
            "gcof_set_help_leashes"];
    private static readonly string[] LiveHelps =
        ["gcof_set_live_gear", "gcof_set_live_row", "gcof_set_live_supplies", "gcof_set_live_leashes"];

    /// <summary>The vanilla item whose icon stands in an empty gear slot of a set.</summary>
    private static readonly string[] SetGhostItems =
    [
        "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide", "BeltStrength",
        "", "SwordBronze", "ShieldWood",
    ];

    /// <summary>Cache keys of the set gear silhouettes.</summary>
    private static readonly string[] SetGhostKeys =
        ["set0", "set1", "set2", "set3", "set4", "set5", "set6", "set7"];

    /// <summary>The vanilla item whose icon stands in an empty outfit slot.</summary>
    private static readonly string[] OutfitGhostItems =
    [
        "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide", "ShieldWood",
        "BeltStrength", "SwordBronze", "AxeBronze", "Club", "KnifeFlint", "SpearFlint", "AtgeirBronze",
        "THSwordKrom", "Battleaxe", "SledgeStagbreaker", "Bow", "CrossbowArbalest", "StaffFireball",
    ];

    /// <summary>The grey silhouette of that set slot, null where there is none.</summary>
    private static Sprite? SetGhost(int gearSlot)
    {
        // A cached hit, even a cached null, is returned without another search.
        return ghosts.TryGetValue(SetGhostKeys[gearSlot], out var cached) ? cached
            : ItemGhost(SetGhostKeys[gearSlot], SetGhostItems[gearSlot],
                item => Sets.GearSlot(item) == gearSlot);
    }

    /// <summary>The outfit's silhouette for a slot, null where there is none.</summary>
    internal static Sprite? OutfitGhost(int slot) =>
        slot >= 0 && slot < OutfitGhostItems.Length
            ? ItemGhost(OutfitGhostItems[slot], OutfitGhostItems[slot]) : null;

    /// <summary>
    /// The icon of the named item, or else of the first item that fits; cached
    /// by key, misses included, once the ObjectDB holds items.
    /// </summary>
    private static Sprite? ItemGhost(string key, string prefab,
        System.Func<ItemDrop.ItemData, bool>? fits = null)
    {
        // A cached null also counts, so a failed search is not repeated.
        if (ghosts.TryGetValue(key, out var hit)) return hit;

        var db = ObjectDB.instance;
        // Nothing is cached while the ObjectDB is still empty, so a later call can still find the
        // item.
        if (db == null || db.m_items.Count == 0) return null;

        var item = prefab.Length > 0 ? db.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
        if (item == null && fits != null)
            foreach (var prefabObject in db.m_items)
                if (prefabObject != null
                    && prefabObject.TryGetComponent(out ItemDrop candidate)
                    && candidate.m_itemData?.m_shared != null
                    && fits(candidate.m_itemData))
                {
                    item = candidate;
                    break;
                }

        // Without an icon there is nothing to show.
        Sprite? sprite = item != null && item.m_itemData.m_shared.m_icons is { Length: > 0 }
            ? item.m_itemData.GetIcon() : null;
        ghosts[key] = sprite;
        return sprite;
    }

    private static readonly Dictionary<string, Sprite?> ghosts = [];
    private static readonly Color GhostColor = new(0.6f, 0.56f, 0.5f, 0.3f);

    /// <summary>
    /// A grey image of a fitting item, placed just behind the element's icon and
    /// shown only while the slot is empty.
    /// </summary>
    internal static void Ghost(InventoryElement element, Sprite? sprite)
    {
        // The silhouette only shows while the slot is empty.
        var wanted = sprite != null && !element.m_used;
        var existing = element.transform.Find("GC_Ghost");
        var image = existing != null ? existing.GetComponent<Image>() : null;
        if (image == null)
        {
            // No image is built when none is needed yet, or when there is no icon to copy the
            // layout from.
            if (!wanted || element.m_icon == null) return;

            var go = new GameObject("GC_Ghost", typeof(RectTransform));
            go.transform.SetParent(element.transform, false);
            // Taking the icon's index puts the ghost just before it, so the real icon draws on
            // top.
            go.transform.SetSiblingIndex(element.m_icon.transform.GetSiblingIndex());
            image = go.AddComponent<Image>();
            // It ignores clicks so the element below still gets them.
            image.raycastTarget = false;
            image.preserveAspect = true;
            image.color = GhostColor;
            var rt = image.rectTransform;
            var source = element.m_icon.rectTransform;
            rt.anchorMin = source.anchorMin; rt.anchorMax = source.anchorMax;
            rt.pivot = source.pivot; rt.sizeDelta = source.sizeDelta;
            rt.anchoredPosition = source.anchoredPosition;
        }

        if (image.enabled != wanted) image.enabled = wanted;
        if (wanted && image.sprite != sprite) image.sprite = sprite;
    }

    private static readonly UnityEngine.Color Selected = new(1f, 0.82f, 0.45f);
    private static readonly UnityEngine.Color NameColor = new(0.93f, 0.89f, 0.8f);
    private static readonly UnityEngine.Color ItemColor = new(0.68f, 0.64f, 0.58f);
    private static readonly UnityEngine.Color Dim = new(0.48f, 0.46f, 0.43f);
    private static readonly UnityEngine.Color WornColor = new(0.56f, 0.82f, 0.56f);

    /// <summary>The tab shown: -1 for the outfit, otherwise the index of the set.</summary>
    internal static int Tab = -1;

    /// <summary>Switches to a tab with the engine's move sound.</summary>
    private static void SelectTab(int tab)
    {
        Tab = tab;
        var gui = InventoryGui.instance;
        gui?.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
    }

    /// <summary>Puts on the set of the current tab.</summary>
    private static void Wear()
    {
        var player = Player.m_localPlayer;
        if (player == null || Tab < 0) return;

        if (Sets.Wear(player, Tab) is { Length: > 0 } hint)
            player.Message(MessageHud.MessageType.Center, hint);
    }

    /// <summary>Receives the new name of a set.</summary>
    private sealed class SetName(int set) : TextReceiver
    {
        public string GetText() => Sets.Name(set);
        public void SetText(string text)
        {
            var player = Player.m_localPlayer;
            if (player != null) Sets.Rename(player, set, text);
        }
    }

    private static void Rename()
    {
        if (Tab < 0 || TextInput.instance == null) return;
        TextInput.instance.RequestText(new SetName(Tab),
            GcLoc.Get("gcof_set_rename_topic", Sets.Name(Tab)), 24);
    }

    private static void SetText(TMP_Text text, string value, Color color)
    {
        // Assigning the same text would make TextMeshPro rebuild it every frame.
        if (text.text != value) text.text = value;
        text.color = color;
    }

    /// <summary>Sets size and position of a panel-local element.</summary>
    private static void Place(RectTransform rt, float x, float y, float width, float height)
    {
        rt.sizeDelta = new Vector2(width, height);
        rt.anchoredPosition = new Vector2(x, y);
    }

    // ---------------------------------------------------------------
    // Outfit overlay
    // ---------------------------------------------------------------

    /// <summary>
    /// A child of the grid root gets masked with the whole element grid, so
    /// nothing is drawn outside of the panel.
    /// </summary>
    private static void BuildOverlay(InventoryGrid grid, RectTransform element, TMP_Text template)
    {
        overlay = new GameObject("GC_OutfitTables", typeof(RectTransform));
        overlay.transform.SetParent(grid.m_gridRoot, false);
        var rt = (RectTransform)overlay.transform;
        rt.anchorMin = element.anchorMin;
        rt.anchorMax = element.anchorMin;
        rt.pivot = new Vector2(0f, 1f);
        rt.sizeDelta = Vector2.zero;
        rt.anchoredPosition = Vector2.zero;

        eyeOpen ??= EyeSprite(true);
        eyeClosed ??= EyeSprite(false);

        headers = new TMP_Text[3];
        for (var table = 0; table < 3; table++)
        {
            headers[table] = Text(rt, template, 19f, TextAlignmentOptions.BottomLeft);
            headers[table].text = tables![table];
            headers[table].color = template.color;
        }

        rowNames = new TMP_Text[Outfits.Slots];
        rowItems = new TMP_Text[Outfits.Slots];
        eyes = new Image[Outfits.Slots];
        for (var slot = 0; slot < Outfits.Slots; slot++)
        {
            rowNames[slot] = Text(rt, template, 17f, TextAlignmentOptions.BottomLeft);
            rowItems[slot] = Text(rt, template, 13f, TextAlignmentOptions.TopLeft);
            eyes[slot] = Eye(rt, slot);
        }
    }

    /// <summary>A text in the engine's font, anchored at its top left corner, that shrinks to fit.</summary>
    private static TMP_Text Text(Transform parent, TMP_Text template, float size,
        TextAlignmentOptions alignment)
    {
        var go = new GameObject("Text", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var text = go.AddComponent<TextMeshProUGUI>();
        text.font = template.font;
        text.fontSharedMaterial = template.fontSharedMaterial;

        // A long item name would otherwise run over the neighbour of its column.
        text.enableAutoSizing = true;
        text.fontSizeMax = size;
        // A long name shrinks to 65% of the size before it is cut with an ellipsis.
        text.fontSizeMin = size * 0.65f;
        text.alignment = alignment;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.raycastTarget = false;

        var rt = text.rectTransform;
        rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        return text;
    }

    /// <summary>An eye button that hides or shows the slot's piece.</summary>
    private static Image Eye(Transform parent, int slot)
    {
        var go = new GameObject("Eye", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var image = go.AddComponent<Image>();
        image.sprite = eyeOpen;
        image.preserveAspect = true;

        var button = go.AddComponent<Button>();
        button.targetGraphic = image;
        // The eye's slot is turned into its grid position, which ToggleHide turns back into a
        // slot.
        button.onClick.AddListener(() => ToggleHide(Outfits.Pos(slot)));

        var rt = image.rectTransform;
        rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        return image;
    }

    /// <summary>Draws a small white eye, open with a pupil or closed with a slash.</summary>
    private static Sprite EyeSprite(bool open)
    {
        const int width = 24, height = 16;
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
        };

        const float half = 11f;
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var dx = x + 0.5f - width / 2f;
            var dy = y + 0.5f - height / 2f;
            // The lid curve is a parabola reaching 6.5 pixels above and below the centre and
            // closing at 11 pixels to each side.
            var lidCurve = 6.5f * (1f - dx * dx / (half * half));
            var lid = Mathf.Abs(dx) < half && Mathf.Abs(Mathf.Abs(dy) - lidCurve) < 1f;
            var pupil = open && dx * dx + dy * dy < 3f * 3f;
            // The closed eye adds a slash along the texture's diagonal.
            var closed = !open && Mathf.Abs(dy - dx * height / width) < 1f;
            texture.SetPixel(x, y, lid || pupil || closed ? Color.white : new Color(1f, 1f, 1f, 0f));
        }

        texture.Apply();

        return Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f),
            100f);
    }

    // ---------------------------------------------------------------
    // Placement
    // ---------------------------------------------------------------

    /// <summary>
    /// Grows the panel to the wanted size once, places it to the right of the
    /// player's inventory plus the saved offset, and keeps it inside the screen.
    /// </summary>
    private static void Arrange(InventoryGui gui, float width, float height)
    {
        var panel = gui.m_container;
        var grid = (RectTransform)gui.m_containerGrid.transform;
        var corners = new Vector3[4];

        // The first time panel and grid grow by what is missing, and the grid
        // keeps its place relative to the panel's top left corner.
        if (!grown)
        {
            grown = true;
            panelSize = panel.sizeDelta;
            panelPos = panel.anchoredPosition;
            gridSize = grid.sizeDelta;
            gridPos = grid.anchoredPosition;

            // Only grows, never shrinks; a grid already big enough stays as it is.
            var widen = Mathf.Max(0f, width - grid.rect.width);
            var raise = Mathf.Max(0f, height - grid.rect.height);
            targetSize = panelSize + new Vector2(widen, raise);

            panel.GetWorldCorners(corners);
            var panelCorner = corners[1];
            grid.GetWorldCorners(corners);
            // The grid's top left corner is kept at the same distance from the panel's top left
            // corner after resizing.
            var gap = corners[1] - panelCorner;
            grid.sizeDelta +=
                new Vector2(Stretched(grid, 0) ? 0f : widen, Stretched(grid, 1) ? 0f : raise);
            panel.sizeDelta = targetSize;
            panel.GetWorldCorners(corners);
            panelCorner = corners[1];
            grid.GetWorldCorners(corners);
            grid.position += panelCorner + gap - corners[1];
        }
        // Set again every frame because the engine may reset the panel's size.
        panel.sizeDelta = targetSize;

        panel.GetWorldCorners(corners);
        EnsureDrag(gui);
        // The offset is in UI units and the panel moves in world units, so it is scaled.
        var altered = Offset * panel.lossyScale.x;

        // The panel's top left corner goes right of the player's inventory; what
        // sticks out of the screen at the right or the bottom is moved back.
        var goal = RightOfInventory(gui, panel) + new Vector3(altered.x, altered.y, 0f);
        var shift = goal - corners[1];
        shift.z = 0f;
        var canvas = panel.GetComponentInParent<Canvas>();
        var frame = new Vector3[4];
        if (canvas != null && canvas.rootCanvas.transform is RectTransform raster)
        {
            raster.GetWorldCorners(frame);
            var airSpace = 12f * panel.lossyScale.x;
            // Pushes the panel back left when its right edge would go past the screen minus a
            // 12-unit gap.
            var beyond = corners[2].x + shift.x - (frame[2].x - airSpace);
            if (beyond > 0f) shift.x -= beyond;
            // Pushes it up when its bottom would go below the screen.
            var under = frame[0].y + airSpace - (corners[0].y + shift.y);
            if (under > 0f) shift.y += under;
        }

        // The placement is written to the log once per game session to help with odd screen
        // layouts.
        if (!logged)
        {
            logged = true;
            gui.m_player.GetWorldCorners(frame);
            Outfits.Log.LogInfo(
                $"Outfit-Fenster: Inventar {frame[1]}–{frame[3]}, Ziel {goal}, "
                + $"Feld {corners[1]}–{corners[3]} → Verschiebung {shift}, Canvas "
                + (canvas != null ? canvas.rootCanvas.name : "-"));
        }

        panel.position += shift;
    }

    /// <summary>Whether the element stretches along the axis, so its size follows its parent.</summary>
    private static bool Stretched(RectTransform rt, int axis) =>
        !Mathf.Approximately(rt.anchorMin[axis], rt.anchorMax[axis]);

    /// <summary>
    /// The top left point for the panel: right of the player's inventory and of
    /// its armour and weight texts, and below any leash bar that reaches further
    /// right.
    /// </summary>
    private static Vector3 RightOfInventory(InventoryGui gui, RectTransform panel)
    {
        var corners = new Vector3[4];
        gui.m_player.GetWorldCorners(corners);
        var right = corners[2].x;
        var bottom = corners[1].y;
        var airSpace = 12f * panel.lossyScale.x;

        // A text counts with its small parent frame; texts far off to the right
        // are not taken into account.
        var inventoryWidth = corners[2].x - corners[1].x;
        var captions = new[] { gui.m_armor, gui.m_weight };
        foreach (var caption in captions)
        {
            if (caption == null || !caption.gameObject.activeInHierarchy) continue;

            RectTransform rt;
            if (caption.transform.parent is not RectTransform bar
                || !(bar.rect.width * bar.lossyScale.x < inventoryWidth / 3f))
                rt = caption.rectTransform;
            else rt = bar;
            rt.GetWorldCorners(corners);
            // Texts reaching more than half the inventory's width past its right edge are ignored.
            if (corners[2].x < right + inventoryWidth / 2f) right = Mathf.Max(right, corners[2].x);
        }

        // The leash bar beyond the inventory's border.
        var bars = gui.m_inventoryRoot.Find("GC_LeashBarGrid");
        if (bars != null && bars.gameObject.activeInHierarchy)
            foreach (var element in bars.GetComponentsInChildren<InventoryElement>())
            {
                ((RectTransform)element.transform).GetWorldCorners(corners);
                // Leash cells sticking out past the right edge push the panel's top below them.
                if (corners[2].x > right) bottom = Mathf.Min(bottom, corners[0].y - airSpace);
            }
        return new Vector3(right + airSpace, bottom, 0f);
    }

    /// <summary>Puts the container panel back the way the engine had it.</summary>
    internal static void Restore(InventoryGui gui)
    {
        // Does nothing unless Draw changed the panel, so calling it twice is harmless.
        if (!panelTouched || gui == null) return;
        panelTouched = false;
        gui.m_takeAllButton.gameObject.SetActive(takeAllWasActive);
        gui.m_stackAllButton.gameObject.SetActive(stackAllWasActive);
        foreach (var go in otherButtons)
            if (go != null) go.SetActive(true);
        otherButtons.Clear();

        var grid = gui.m_containerGrid;
        if (grown)
        {
            grown = false;
            gui.m_container.sizeDelta = panelSize;
            gui.m_container.anchoredPosition = panelPos;
            ((RectTransform)grid.transform).sizeDelta = gridSize;
            ((RectTransform)grid.transform).anchoredPosition = gridPos;
        }

        foreach (var root in new[] { overlay, tabBar, setOverlay })
            if (root != null) root.SetActive(false);

        // The number of columns follows the highest x among the elements.
        var columns = 0;
        foreach (var element in grid.m_elements)
            columns = Mathf.Max(columns, element.Position.x + 1);

        // The elements go back to the plain centred grid.
        var gridOffset = new Vector2(((RectTransform)grid.transform).rect.width / 2f
            - columns * grid.m_elementSpace / 2f, 0f);
        foreach (var element in grid.m_elements)
        {
            if (!element.gameObject.activeSelf) element.gameObject.SetActive(true);
            // Silhouettes are destroyed so a normal chest does not show them.
            if (element.transform.Find("GC_Ghost") is { } ghost)
                Object.Destroy(ghost.gameObject);
            var rt = (RectTransform)element.transform;
            rt.localScale = Vector3.one;
            rt.anchoredPosition = gridOffset + new Vector2(element.Position.x * grid.m_elementSpace,
                -element.Position.y * grid.m_elementSpace);
            if (element.transform.Find("binding")?.GetComponent<TMP_Text>() is { } binding)
                binding.enabled = false;
            if (element.m_button != null && element.m_button.image != null)
                element.m_button.image.color = Color.white;
            element.m_tooltip.m_topic = "";
            element.m_tooltip.m_text = "";
        }
    }

    // ---------------------------------------------------------------
    // Moving items
    // ---------------------------------------------------------------

    /// <summary>Why the item may not go to this place; null when it may.</summary>
    internal static string? Refusal(Inventory? target, Inventory? from, ItemDrop.ItemData item,
        Vector2i pos)
    {
        // The worn set only shows the live gear.
        if (LiveSet.IsLive(target) || LiveSet.IsLive(from))
            return GcLoc.Get("gcof_set_hint_worn");

        var set = Sets.IndexOf(target);
        var fromSet = Sets.IndexOf(from);
        if (set >= 0 || fromSet >= 0)
        {
            // Putting an item back on its own cell, or moving it within the same
            // area of a set, is always allowed; supply cells beyond the bar's
            // size are checked.
            var occupant = target!.GetItemAt(pos.x, pos.y);
            var newLot = Sets.IsSupplyRow(pos.y) && Sets.SupplyIndex(pos) >= SupplyLink.Slots;
            // Putting an item back on its own cell is always allowed.
            if (occupant == item
                || target == from && set >= 0 && pos.y != Sets.GearRow && !newLot
                    && Sets.SameArea(pos.y, item.m_gridPos.y)) return null;
            if (set >= 0 && Sets.Refuse(set, item, pos) is { } here) return here;
            // On a swap out of a set, the other item has to fit the cell the dragged one leaves.
            return fromSet >= 0 && occupant != null ? Sets.Refuse(fromSet, occupant, item.m_gridPos) : null;
        }

        var placed = Outfits.IsOutfit(target);
        var taken = Outfits.IsOutfit(from);
        if (!placed && !taken) return null;

        var existing = target!.GetItemAt(pos.x, pos.y);
        // Dropping an item on itself is always allowed.
        if (existing == item) return null;

        if (placed)
        {
            if (!Outfits.On) return GcLoc.Get("gcof_off");
            var slot = Outfits.SlotAt(pos);
            if (!Outfits.Fits(slot, item))
                return Outfits.SlotOf(item) < 0 ? GcLoc.Get("gcof_no_slot")
                    : GcLoc.Get("gcof_not_fit", SlotName(slot));
        }

        // A swap puts the target's item into the slot the dragged one left.
        if (taken && existing != null)
        {
            var slot = Outfits.SlotAt(item.m_gridPos);
            if (!Outfits.On) return GcLoc.Get("gcof_off");
            if (!Outfits.Fits(slot, existing)) return GcLoc.Get("gcof_not_fit", SlotName(slot));
        }
        return null;
    }

    /// <summary>
    /// Moves a quick-clicked item between the player's inventory and the current
    /// tab: into its own outfit slot, swapping out what was there, or back into
    /// the inventory.
    /// </summary>
    internal static void QuickMove(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item)
    {
        var player = Player.m_localPlayer;
        if (player == null || Outfits.Of(player) is not { } outfit) return;

        var main = player.GetInventory();
        var source = grid.GetInventory();

        // The worn set shows the live gear: a click equips or unequips.
        if (Tab >= 0 && Tab == Sets.Worn)
        {
            if (source == main && item.IsEquipable())
            {
                player.ToggleEquipped(item);
                gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
            }
            return;
        }

        if (Tab >= 0 && Sets.Of(player) is { } configured)
        {
            QuickMoveSet(gui, player, main, configured[Tab], source, item);
            return;
        }

        if (source == outfit)
        {
            // Take off: back into whatever still has room.
            if (!main.HaveEmptySlot())
            {
                player.Message(MessageHud.MessageType.Center, GcLoc.Get("gcof_no_room"));
                return;
            }

            outfit.RemoveItem(item);
            if (!main.AddItem(item))
            {
                // If adding fails anyway the item goes back to its slot, so nothing is lost.
                outfit.AddItem(item, item.m_gridPos);
                return;
            }

            gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
            return;
        }

        if (source != main) return;
        if (!Outfits.On)
        {
            player.Message(MessageHud.MessageType.Center, GcLoc.Get("gcof_off"));
            return;
        }

        var slot = Outfits.SlotOf(item);
        // Quest items never go into the outfit.
        if (slot < 0 || item.m_shared.m_questItem)
        {
            player.Message(MessageHud.MessageType.Center, GcLoc.Get("gcof_no_slot"));
            return;
        }

        // The old grid position is kept so a replaced outfit item can take the same cell.
        var place = item.m_gridPos;
        var goal = Outfits.Pos(slot);
        var previously = outfit.GetItemAt(goal.x, goal.y);

        // The item is unequipped and leaves the inventory; what was in the slot
        // takes its place there.
        player.RemoveEquipAction(item);
        player.UnequipItem(item, false);
        main.RemoveItem(item);
        if (previously != null)
        {
            outfit.RemoveItem(previously);
            main.AddItem(previously, place);
        }

        outfit.AddItem(item, goal);
        gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
    }

    /// <summary>
    /// Moves an item between the inventory and a set: leashes to the leash row,
    /// gear to its own slot, everything else to the first free row that allows
    /// it; from the set back into the inventory.
    /// </summary>
    private static void QuickMoveSet(InventoryGui gui, Player player, Inventory main, Inventory set,
        Inventory source, ItemDrop.ItemData item)
    {
        if (source == set)
        {
            // Take off: back into whatever still has room.
            if (!main.HaveEmptySlot())
            {
                player.Message(MessageHud.MessageType.Center, GcLoc.Get("gcof_no_room"));
                return;
            }

            set.RemoveItem(item);
            // Same as the outfit: the item goes back to its set cell when the inventory rejects
            // it.
            if (!main.AddItem(item)) set.AddItem(item, item.m_gridPos);
            else gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
            return;
        }

        if (source != main) return;

        Vector2i? free = null;
        var gearSlot = Sets.GearSlot(item);
        // Gear slots 6 and 7 may also fall back to the bars, while slots 0 to 5 only go to their
        // own cell.
        var gear = gearSlot >= 0 && gearSlot < Sets.RightHand;
        // Leashes only go to the leash row, up to the number of leash slots.
        if (Sets.Allows(item, Sets.LeashRow)) free = FreeIn(set, Sets.LeashRow, LeashLink.Slots);
        else if (gearSlot >= 0 && set.GetItemAt(gearSlot, Sets.GearRow) == null)
            free = new Vector2i(gearSlot, Sets.GearRow);

        // Supplies try their own rows first, other items the hotbar.
        var lines = Sets.IsSupply(item) ? new[] { Sets.SupplyRow, Sets.HotbarRow } : new[] { Sets.HotbarRow, Sets.LeashRow };
        // Rows past the set's height are skipped, and the first row that allows the item wins.
        foreach (var row in lines) if (!free.HasValue && !gear && row < Sets.Height && Sets.Allows(item, row))
            free = row == Sets.SupplyRow
                ? FreeSupply(set) : FreeIn(set, row, row == Sets.LeashRow ? LeashLink.Slots : Sets.Width);

        if (free == null)
        {
            // The reason is checked against the gear cell or the first hotbar cell so the player
            // sees why nothing fit.
            var reason = Sets.Refuse(Tab, item, gear ? new Vector2i(gearSlot, Sets.GearRow) : new Vector2i(0, Sets.HotbarRow));
            player.Message(MessageHud.MessageType.Center,
                reason ?? (gear ? GcLoc.Get("gcof_set_slot_taken", Sets.SlotName(gearSlot))
                : GcLoc.Get("gcof_set_full")));
            return;
        }

        // The free cell is checked again, since a row that allows the item may still refuse this
        // cell.
        if (Sets.Refuse(Tab, item, free.Value) is { } refused)
        {
            player.Message(MessageHud.MessageType.Center, refused);
            return;
        }

        player.RemoveEquipAction(item);
        player.UnequipItem(item, false);
        main.RemoveItem(item);
        set.AddItem(item, free.Value);
        gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
    }

    /// <summary>First free place of the supply rows.</summary>
    private static Vector2i? FreeSupply(Inventory set)
    {
        // The supply cells run over rows of eight, starting at row 2.
        for (var i = 0; i < SupplyLink.Slots; i++)
        {
            // Supply cell 9 sits at column 1 of row 3; cells in rows past the set's height are
            // skipped.
            var cell = new Vector2i(i % Sets.Width, Sets.SupplyRow + i / Sets.Width);
            if (cell.y < set.GetHeight() && set.GetItemAt(cell.x, cell.y) == null) return cell;
        }

        return null;
    }

    /// <summary>First free place of a set row in its own number of fields.</summary>
    private static Vector2i? FreeIn(Inventory set, int y, int count)
    {
        // Only the first count cells of the row are searched, not the whole width.
        for (var x = 0; x < count; x++)
            if (set.GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    /// <summary>
    /// The eye's action: the chosen piece is left out of the look without taking
    /// it off.
    /// </summary>
    internal static void ToggleHide(Vector2i pos)
    {
        var player = Player.m_localPlayer;
        var slot = Outfits.SlotAt(pos);
        if (player == null || slot < 0) return;

        Outfits.ToggleHidden(player, slot);
        player.Message(MessageHud.MessageType.TopLeft,
            GcLoc.Get(Outfits.IsHidden(slot) ? "gcof_hide_on" : "gcof_hide_off", SlotName(slot)));
    }
}
