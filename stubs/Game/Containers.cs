// Stand-in for the game's containers: Container (inventory kept in its ZDO, open and take-all by request to the owner) and TombStone.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

// The owner's side answers a request: granted unless the container is in use, and the requester becomes the owner.
// The RPC names are the handler names without their RPC_ prefix: RequestOpen, OpenResponse, RequestTakeAll, TakeAllResponse, RequestStack, StackResponse.
public partial class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 4;
    public int m_height = 2;
    public ZNetView m_nview;
    public Inventory m_inventory;
    bool m_loading;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview == null) return;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenResponse", RPC_OpenResponse);
        m_nview.Register<long>("RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("TakeAllResponse", RPC_TakeAllResponse);
        m_nview.Register<long>("RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("StackResponse", RPC_StackResponse);
        Load();
    }

    public Inventory GetInventory() => m_inventory;

    bool InUse() => m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1;

    // Saves what changed, on the owner only.
    void OnContainerChanged()
    {
        if (!m_loading && m_nview != null && m_nview.IsOwner()) Save();
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetBase64());
    }

    // Reads the contents back from the ZDO.
    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        string data = m_nview.GetZDO().GetString(ZDOVars.s_items, "");
        if (data.Length == 0) return;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
    }

    // Asks the owner to open the container.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.InvokeRPC("RequestOpen", PlayerID(character));
        return true;
    }

    // Asks the owner for all of the contents.
    internal void TakeAll(Humanoid character)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.InvokeRPC("RequestTakeAll", PlayerID(character));
    }

    static long PlayerID(Humanoid character) =>
        character is Player player ? player.GetPlayerID() : Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;

    public void RPC_RequestOpen(long uid, long playerID)
    {
        bool granted = !InUse();
        if (granted) m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "OpenResponse", granted);
    }

    // Granted: the container window opens (GameHost.OpenedContainer); refused: the player is told it is in use.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (granted) GameHost.OpenedContainer = this;
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    public void RPC_RequestTakeAll(long uid, long playerID)
    {
        bool granted = !InUse();
        if (granted) m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "TakeAllResponse", granted);
    }

    // Granted: everything that fits moves into the local player's inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_TakeAllResponse(long uid, bool granted)
    {
        if (m_nview == null || !m_nview.IsValid() || Player.m_localPlayer == null) return;
        if (!granted)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }
        Player.m_localPlayer.GetInventory().MoveAll(m_inventory);
        Save();
    }
}

// A dead player's grave: a container that remembers whose it is.
public partial class TombStone : MonoBehaviour
{
    public Container m_container;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    public void Setup(string ownerName, long ownerUID)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, ownerName);
    }

    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner) : 0L;
    public string GetOwnerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName) : "";

    // The grave belongs to the player of this game.
    public bool IsOwner() => Game.instance != null && GetOwner() != 0L && GetOwner() == Game.instance.GetPlayerProfile().GetPlayerID();

    // Every stack fits into a free slot of the player's inventory.
    public bool EasyFitInInventory(Player player) =>
        player != null && m_container != null && player.GetInventory().GetEmptySlots() >= m_container.GetInventory().NrOfItems();

    // The owner takes everything at once when it fits; otherwise the container opens.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_container == null) return false;
        if (IsOwner() && character is Player player && EasyFitInInventory(player))
        {
            m_container.TakeAll(character);
            return true;
        }
        return m_container.Interact(character, hold, alt);
    }
}
