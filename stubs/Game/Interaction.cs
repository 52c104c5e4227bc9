// Stand-in for the game's use of objects: what can be used (E, Alt+E) and hovered, messages to a creature, the height a fall is measured from, and wards refusing strangers.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public partial interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public partial class Character
{
    // The highest point since the feet left the ground; a landing far below it hurts.
    public float m_maxAirAltitude;

    // Only a player's screen shows messages.
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public partial class Player
{
    // Using the object (E; with alt: Alt+E): the first usable component from it upwards is asked.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go != null ? go.GetComponentInParent<Interactable>() : null;
        return interactable != null && interactable.Interact(this, hold, alt);
    }
}

public partial class PrivateArea
{
    // False where an enabled ward that the local player did not build covers the point.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas)
        {
            Piece piece = area != null ? area.GetComponent<Piece>() : null;
            if (area != null && area.IsEnabled() && area.IsInside(point, radius) && (piece == null || piece.GetCreator() != me)) return false;
        }
        return true;
    }
}
