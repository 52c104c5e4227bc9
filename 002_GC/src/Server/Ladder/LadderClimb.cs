using System.Collections.Generic;
using GC.Shared;
using UnityEngine;

namespace GC.Server.Ladder;

// Ein Mast zum Hochklettern. Uebereinander stehende Masten zaehlen zusammen als einer.
// Der Ausstieg liegt auf der Seite, die gerade frei ist.
public class LadderClimb : MonoBehaviour, Interactable, Hoverable
{
    public float m_bottom;
    public float m_top = 2f;

    /// <summary>
    /// Every enabled ladder in the scene, scanned linearly by Neighbour; OnEnable and OnDisable
    /// keep it current.
    /// </summary>
    private static readonly List<LadderClimb> All = new List<LadderClimb>();
    /// <summary>
    /// One shared buffer for overlap checks; more than 16 colliders around a spot are not seen.
    /// </summary>
    private static readonly Collider[] Hits = new Collider[16];

    private void OnEnable() => All.Add(this);
    private void OnDisable() => All.Remove(this);

    private Vector3 Bottom => transform.TransformPoint(new Vector3(0f, m_bottom, 0f));
    private Vector3 Top => transform.TransformPoint(new Vector3(0f, m_top, 0f));

    // Der Nachbar oben oder unten. Einen kleinen Abstand gibt es, weil zwei Masten
    // selten genau deckend stehen.
    private LadderClimb Neighbour(bool up)
    {
        // Going up, this top must meet another mast's bottom; going down, this bottom must meet
        // another's top.
        var needed = up ? Top : Bottom;
        foreach (var other in All) {
            if (other == this || other == null) continue;
            var point = up ? other.Bottom : other.Top;
            // Matches within 0.45 m count as joined; the first match in the list wins if several
            // are close.
            if (Vector3.Distance(needed, point) < 0.45f) return other;
        }
        return null;
    }

    // Das oberste oder unterste Ende einer Kette zwischen Masten.
    private LadderClimb End(bool up)
    {
        // The seen set stops the walk if masts form a loop, so End always returns.
        var seen = new HashSet<LadderClimb> { this };
        var end = this;
        while (true) {
            var next = end.Neighbour(up);
            if (next == null || !seen.Add(next)) return end;
            end = next;
        }
    }

    // Druecken mit Alt faehrt ab. Sonst entscheidet die Hoehe des Spielers gegen die Mitte
    // der Kette; am obersten und untersten Mast schon einen halben Meter vor dessen Ende.
    private bool GoesUp(Humanoid user, bool alt, LadderClimb top, LadderClimb bottom)
    {
        if (alt) return false;

        var here = user.transform.position.y;
        // On the top mast of a chain, a player more than half a metre above its bottom goes down;
        // a single mast is both ends and skips this.
        if (this == top && this != bottom && here > Bottom.y + 0.5f) return false;
        if (this == bottom && this != top && here < Top.y - 0.5f) return true;
        // Example: chain from y 0 to y 6 gives a middle of 3, so a player at y 2 climbs up.
        return here < (top.Top.y + bottom.Bottom.y) * 0.5f;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Returning false in every case, including after a move, reports the interaction as not
        // consumed.
        if (hold || user != Player.m_localPlayer || !Plugin.On) return false;

        var top = End(true);
        var bottom = End(false);
        var topPoint = top.Top;
        var bottomPoint = bottom.Bottom;

        var up = GoesUp(user, alt, top, bottom);
        var distance = Plugin.ExitDistance.Value;

        // Zur freien Seite raus, die an beiden Enden gilt.
        var front = bottom.FrontOf(topPoint, bottomPoint, distance, user);

        // Up tries the side opposite the front first, then the front, then bare ground, and
        // finally just above the top; down prefers the front side and falls back to a point in
        // front even without ground.
        var target = up ?
            Spot(topPoint - front * distance, 1.6f, user) ??
            Spot(topPoint + front * distance, 1.6f, user) ?? Ground(topPoint - front * distance, 1.6f) ?? topPoint + Vector3.up * 0.2f :
            Spot(bottomPoint + front * distance, 2.5f, user) ??
            Spot(bottomPoint - front * distance, 2.5f, user) ?? Ground(bottomPoint + front * distance, 2.5f) ?? bottomPoint + front * distance;

        // The target is checked against private areas before the player is moved.
        if (!PrivateArea.CheckAccess(target)) {
            user.Message(MessageHud.MessageType.Center, "$msg_privatezone");
            return false;
        }

        user.transform.position = target;
        // Resetting the air altitude to the landing height keeps the jump from counting as a fall.
        user.m_maxAirAltitude = target.y;
        var body = user.GetComponent<Rigidbody>();
        if (body != null) {
            body.position = target;
            body.linearVelocity = Vector3.zero;
        }
        // Forces physics to take the new position at once, before the next simulation step.
        Physics.SyncTransforms();
        return false;
    }

    // Die Ausstiegsrichtung: unten zaehlt die Seite, die vorne frei ist; ist das nicht
    // eindeutig, die Seite, die oben hinten frei ist.
    private Vector3 FrontOf(Vector3 topPoint, Vector3 bottomPoint, float distance, Humanoid user)
    {
        var forward = transform.forward;
        forward.y = 0f;
        // A mast lying flat has no horizontal forward; world forward is used instead.
        forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;

        var atBottom = Spot(bottomPoint + forward * distance, 2.5f, user) != null;
        var atBarBottom = Spot(bottomPoint - forward * distance, 2.5f, user) != null;
        // At the bottom, a side free on one face only decides the direction.
        if (atBottom != atBarBottom) return atBottom ? forward : -forward;

        var atTop = Spot(topPoint + forward * distance, 1.6f, user) != null;
        var atBarTop = Spot(topPoint - forward * distance, 1.6f, user) != null;
        // At the top the exit is on the back, so the free top side maps to the opposite direction.
        if (atTop != atBarTop) return atBarTop ? forward : -forward;

        return forward;
    }

    // Die Bodenflaeche, wenn darueber in Koerperhoehe nichts ausser Masten und Figuren steht.
    private static Vector3? Spot(Vector3 point, float depth, Humanoid user)
    {
        var ground = Ground(point, depth);
        if (ground == null) return null;

        var spot = (Vector3)ground;
        // The capsule spans body height from 0.6 m to 1.5 m above the spot with 0.3 m radius.
        var count = Physics.OverlapCapsuleNonAlloc(
            spot + Vector3.up * 0.6f, spot + Vector3.up * 1.5f, 0.3f, Hits, Mask, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < count; i++) {
            var collider = Hits[i];
            if (collider == null) continue;
            if (collider.GetComponentInParent<LadderClimb>() != null) continue;
            if (collider.GetComponentInParent<Character>() != null) continue;
            return null;
        }

        return spot;
    }

    private static int mask;
    /// <summary>
    /// Zero means not yet looked up; the mask is computed once and cached.
    /// </summary>
    private static int Mask => mask == 0 ? mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle") : mask;

    // Oberste Flaeche darunter. Der Nachbarmast ist nicht selbst Boden.
    private static Vector3? Ground(Vector3 point, float depth)
    {
        // The ray starts 1.2 m above the point so surfaces slightly higher are found, and reaches
        // depth below it.
        if (!Physics.Raycast(point + Vector3.up * 1.2f, Vector3.down, out var hit,
            1.2f + depth, Mask, QueryTriggerInteraction.Ignore)) return null;
        // A hit on a mast yields no ground so the exit never lands on a ladder; 5 cm are added to
        // lift the player off the surface.
        return hit.collider.GetComponentInParent<LadderClimb>() != null ? null : hit.point + Vector3.up * 0.05f;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() {
        var player = Player.m_localPlayer;
        // Das Ziel ist dasselbe wie im Interact.
        var up = player != null && GoesUp(player, false, End(true), End(false));
        var text = GcLoc.Get("gcld_name") + "\n[<color=yellow><b>$KEY_Use</b></color>] " + GcLoc.Get(up ? "gcld_up" : "gcld_down");
        if (up) text += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + GcLoc.Get("gcld_down");
        return Localization.instance.Localize(text);
    }

    public string GetHoverName() => GcLoc.Get("gcld_name");
    public float GetHoverOffset() => 0f;
}
