using System;
using System.Collections.Generic;
using UnityEngine;

namespace GC.Server.Leash
{
    // Zeichnet das Seil zwischen Halter und angeleintem Tier.
    internal static class Rope
    {
        private const float MeshRange = 60f;

        private static readonly HashSet<Tameable> Known = new HashSet<Tameable>();

        private static readonly Dictionary<Tameable, LineRenderer> Lines = new Dictionary<Tameable, LineRenderer>();

        private static readonly Dictionary<Tameable, RopeView> Meshes = new Dictionary<Tameable, RopeView>();
        private static readonly Dictionary<Tameable, float> MissingSince = new Dictionary<Tameable, float>();
        private static readonly Dictionary<int, Material> Materials = new Dictionary<int, Material>();
        private static readonly List<Tameable> Dead = new List<Tameable>();
        private static readonly Vector3[] Points = new Vector3[24];

        // Tiere ohne Leine kosten fast nichts: nur die, die an einer hängen oder hingen, werden je Bild
        // angefasst.
        private static readonly HashSet<Tameable> Idle = new HashSet<Tameable>();

        private static Shader shader;
        private static bool noShader;
        private static bool reportedError;

        public static void Register(Tameable tame)
        {
            // Der Dedizierte Server zeichnet nichts: kein Sichtschirm, keine Materialien.
            if (GC.Shared.Gc.IsHeadless) return;
            Known.Add(tame);
        }

        public static IEnumerable<Tameable> All => Known;

        public static void Tick()
        {
            Cleanup();
            foreach (Tameable tame in Known)
            {
                // Die Leinen haengen an einem Tier der Welt. Was der Bund dort tut, darf den Bildaufbau
                // nicht mit sich reissen und damit alle anderen Tiere, an deren Seil die Reihe noch kommt.
                try { TickOne(tame); }
                catch (Exception ex)
                {
                    Hide(tame);
                    // Only the first failure is logged, so a rope that fails every frame does not
                    // flood the log. Later failures only hide the rope.
                    if (!reportedError)
                    {
                        reportedError = true;
                        Plugin.Log.LogWarning("Tierleinen: Seil für " + tame.name + " konnte nicht gezeichnet werden: " + ex.Message);
                    }
                }
            }
        }

        private static void Cleanup()
        {
            // Unity destroyed objects compare equal to null, so this removes animals that have
            // been unloaded.
            Known.RemoveWhere(t => t == null);
            Idle.RemoveWhere(t => t == null);
            Dead.Clear();
            // Keys are collected first and removed afterwards, because a dictionary cannot be
            // changed while it is being enumerated.
            foreach (Tameable tame in Lines.Keys) if (tame == null) Dead.Add(tame);
            foreach (Tameable tame in MissingSince.Keys) if (tame == null) Dead.Add(tame);
            foreach (Tameable tame in Meshes.Keys) if (tame == null) Dead.Add(tame);
            foreach (Tameable tame in Dead)
            {
                Lines.Remove(tame);
                MissingSince.Remove(tame);
                if (Meshes.TryGetValue(tame, out RopeView view))
                {
                    view.Destroy();
                    Meshes.Remove(tame);
                }
            }
            Posts.Cleanup();
        }

        private static void TickOne(Tameable tame)
        {
            ZNetView view = tame.m_nview;
            if (view == null || !view.IsValid()) { Hide(tame); return; }
            ZDO zdo = view.GetZDO();
            // Tied to a post or held by someone counts as leashed. Anything else is handled once,
            // on the frame it enters Idle, and then skipped until it is leashed again.
            if (!Posts.IsTied(zdo) && zdo.GetLong(Plugin.HolderHash, 0L) == 0L)
            {
                if (Idle.Add(tame)) { Posts.NotTied(tame); Hide(tame); MissingSince.Remove(tame); }
                return;
            }
            Idle.Remove(tame);
            if (Posts.IsTied(zdo))
            {
                // Angepflocktes Seil: der Mast hält Ende und Durchhang.
                if (Plugin.On) Posts.TickTied(tame, view, view.GetZDO());
                else { Hide(tame); Posts.NotTied(tame); }
                return;
            }
            Posts.NotTied(tame);
            long holder = view.GetZDO().GetLong(Plugin.HolderHash, 0L);
            if (holder == 0L) { Hide(tame); MissingSince.Remove(tame); return; }

            Player player = Links.FindBySession(holder);
            // Nur der Besitzer des Tiers hebt eine liegengebliebene Leine auf. Jeder andere Rechner könnte sie nur vom ZDO
            // lesen, uns als verwaist erkennen und zurückschreiben – und damit eine lebende Leine zerreißen, sobald
            // der Halter gerade nicht unter den in der Nähe geladenen Spielern steht.
            if (view.IsOwner() && Stale(tame, view, player, holder)) { Hide(tame); return; }

            Character animal = tame.m_character;
            if (player == null || animal == null) { Hide(tame); return; }

            // Tier 0 and unknown values are passed to TierAt unchanged. Draw and DrawTo also
            // accept a null tier.
            Tier tier = Plugin.TierAt(view.GetZDO().GetInt(Plugin.TierHash, 0));
            Draw(tame, player, animal, tier);
        }

        private static bool Stale(Tameable tame, ZNetView view, Player holder, long session)
        {
            bool gone = false;

            long user = view.GetZDO().GetLong(ZDOVars.s_user, 0L);
            // Our own leash is stale once the local link for this animal is gone. The ZDO still
            // naming our session does not keep it alive.
            if (session == Links.Session(Player.m_localPlayer))
                gone = Links.ForTame(tame) == null;
            else if (user != 0L && Plugin.FindPlayer(user) != null &&
                     (holder == null || user != holder.GetPlayerID()))
                // Der Besitzer des Tieres hat es mit einer fremden Leine geholt: der alte Halter ist nur noch
                // in seinem eigenen Client am anderen Ende der Leine.
                gone = true;
            else if (holder != null &&
                     Vector3.Distance(holder.transform.position, tame.transform.position) >
                     2f * Plugin.SlipFrom(view.GetZDO().GetFloat(Plugin.MaxLengthHash, Plugin.LongestMaxLength)))
                gone = true;
            else if (holder == null)
            {
                // The first frame without a holder only starts the clock. The leash is released
                // after the holder has been missing for more than 10 seconds in a row.
                if (!MissingSince.TryGetValue(tame, out float since))
                    MissingSince[tame] = Time.time;
                else
                    gone = Time.time - since > 10f;
            }
            else
                MissingSince.Remove(tame);

            if (gone)
            {
                // Holder, tier, lengths and light are all reset together, so other clients reading
                // the ZDO see a fully released leash.
                view.GetZDO().Set(Plugin.HolderHash, 0L);
                view.GetZDO().Set(Plugin.TierHash, 0);
                Links.ClearLengths(view.GetZDO());
                view.GetZDO().Set(Bonds.LightHash, 0f);
                MissingSince.Remove(tame);
            }
            return gone;
        }

        // Sichtbarkeit ist billiger als das Aufräumen: auch die Anzeige schaltet nur, was an- oder aus-
        // geht, statt ein Seil je Bild neu anzulegen.
        public static void Hide(Tameable tame)
        {
            if (Lines.TryGetValue(tame, out LineRenderer renderer) && renderer != null)
                renderer.enabled = false;
            if (Meshes.TryGetValue(tame, out RopeView view) && view.Renderer != null)
                view.Renderer.enabled = false;
        }

        private static void Draw(Tameable tame, Player holder, Character animal, Tier tier)
        {
            // Die Leine geht von der Hand aus, an der das Halfter getragen wird.
            VisEquipment equipment = holder.m_visEquipment;
            // The right hand is used only when it holds the tier's halter prefab. Otherwise the
            // left hand is used, and without equipment the point 1.1 m above the holder's feet.
            Transform hand = equipment == null ? null
                : tier != null && equipment.m_currentRightItemHash == tier.PrefabHash && equipment.m_rightHand != null
                ? equipment.m_rightHand
                : equipment.m_leftHand;
            DrawTo(tame, hand != null ? hand.position : holder.transform.position + Vector3.up * 1.1f, animal, tier);
        }

        public static void DrawTo(Tameable tame, Vector3 start, Character animal, Tier tier)
        {
            Vector3 head = animal.m_head != null ? animal.m_head.position : animal.GetTopPoint();
            // The rope ends halfway between the head and a point at 80% of the head's height above
            // the animal's origin, which places it roughly at the neck.
            Vector3 end = Vector3.Lerp(animal.transform.position + Vector3.up * (head.y - animal.transform.position.y) * 0.8f, head, 0.5f);
            float span = Vector3.Distance(start, end);
            float limit = tame.m_nview != null && tame.m_nview.IsValid()
                ? tame.m_nview.GetZDO().GetFloat(Plugin.MaxLengthHash, 0f) : 0f;
            // A missing or zero length in the ZDO falls back to the tier's length, or to the first
            // tier's length when there is no tier.
            if (limit <= 0f) limit = tier != null ? Plugin.MaxLength(tier, 1) : Plugin.Tiers[0].MaxLength;
            // free is the unused length. A taut rope (span at or beyond free length plus reach)
            // gets only the 0.04 m minimum sag.
            float free = Mathf.Max(0f, Plugin.FreeUntil(limit) + Links.Reach(animal) - span);
            // The sag is capped by how high the lower end sits above the animal's feet, so the
            // rope does not dip far below the ground. Example: free 2 m gives 0.9 m, but with the
            // lower end 0.6 m up the sag is 0.04 + 0.6 = 0.64 m.
            float slack = Mathf.Max(0f, Mathf.Min(start.y, end.y) - animal.transform.position.y);
            float sag = 0.04f + Mathf.Min(free * 0.45f, slack);
            for (int i = 0; i < Points.Length; i++)
            {
                // t runs from 0 to 1 over the 24 points, so the first and last points are exactly
                // start and end.
                float t = i / (float)(Points.Length - 1);
                // Der Bogen ist in der Mitte am tiefsten (4 t (1 - t) ist eine Parabel) und hängt nach unten.
                Points[i] = Vector3.Lerp(start, end, t) + Vector3.down * (4f * t * (1f - t) * sag);
            }

            // Das Modell zuerst: fehlt es, steht noch der gemalte Streifen bereit.
            if (DrawMesh(tame, tier, start, end, sag))
            {
                if (Lines.TryGetValue(tame, out LineRenderer old) && old != null) old.enabled = false;
                return;
            }

            LineRenderer line = GetLine(tame, tier);
            if (line == null) return;
            line.positionCount = Points.Length;
            line.SetPositions(Points);
            Color ambient = RenderSettings.ambientLight;
            // The line material ignores scene lighting, so it is darkened by the ambient light. It
            // is clamped to at least 0.2 so it stays visible at night.
            float bright = Mathf.Clamp(ambient.maxColorComponent * 1.6f, 0.2f, 1f);
            line.endColor = line.startColor = new Color(bright, bright, bright, 1f);
            line.enabled = true;
        }

        // Meldet false, wenn kein Modell oder kein Material geladen ist.
        private static bool DrawMesh(Tameable tame, Tier tier, Vector3 start, Vector3 end, float sag)
        {
            if (RopeModel.Tile == null) return false;
            Material material = RopeLook.Rope(tier);
            if (material == null) return false;
            if (!Meshes.TryGetValue(tame, out RopeView view) || view.Go == null || view.Renderer == null || view.Mesh == null)
            {
                // A view whose object, renderer or mesh has been destroyed is torn down and built
                // again as a whole.
                view?.Destroy();
                GameObject go = new GameObject("GC_LeashRope");
                view = new RopeView { Go = go, Mesh = new RopeMesh("GC_LeashRope") };
                go.AddComponent<MeshFilter>().sharedMesh = view.Mesh.Mesh;
                view.Renderer = go.AddComponent<MeshRenderer>();
                view.Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                Meshes[tame] = view;
            }
            if (view.Renderer.sharedMaterial != material) view.Renderer.sharedMaterial = material;

            // Ganz gebaut wird das Netz nur, wenn sich die Kurve spürbar bewegt hat.
            Camera camera = Utils.GetMainCamera();
            float distance = camera != null ? Vector3.Distance(camera.transform.position, start) : 0f;
            // Beyond MeshRange the rope is hidden but true is still returned, so no line is drawn
            // for far ropes either.
            if (distance > MeshRange)
            {
                view.Renderer.enabled = false;
                return true;
            }
            // Näher am Spieler genauer: wer das Seil vor der Nase hat, sieht jeden Zoll der Krümmung, wer
            // zwanzig Meter weg ist, nichts davon.
            float threshold = 0.002f + 0.001f * distance;
            // Squared lengths are compared with the squared threshold, so no square root is taken.
            // At 20 m the threshold is 0.002 + 0.02 = 0.022 m.
            bool moved = (start - view.Start).sqrMagnitude > threshold * threshold
                || (end - view.End).sqrMagnitude > threshold * threshold
                || Mathf.Abs(sag - view.Sag) > threshold;
            // Ein fernes oder unsichtbares Seil baut nicht je Bild neu.
            float hold = view.Renderer.isVisible ? (distance > 10f ? 0.15f : 0f) : 0.5f;
            // A rebuild is held back only while the mesh is showing and was built less than hold
            // seconds ago. Close visible ropes (hold 0) rebuild on every move, visible ones past
            // 10 m at most every 0.15 s, and off-screen ones every 0.5 s.
            if (moved && view.Renderer.enabled && Time.time - view.BuiltAt < hold) moved = false;
            // Ein ausgeblendetes Netz wird beim Einblenden immer neu gebaut.
            if (moved || !view.Renderer.enabled)
            {
                view.Go.transform.SetPositionAndRotation(start, Quaternion.identity);
                // Das Netz sitzt am Ursprung: Punkte, Pruefung und Grenze sind alle um ihn herum gerechnet.
                if (!view.Mesh.Build(Points, Points.Length, start)) { view.Renderer.enabled = false; return true; }
                // The reference values are only updated after a successful build, so a failed
                // build is tried again next frame.
                view.Start = start;
                view.End = end;
                view.Sag = sag;
                view.BuiltAt = Time.time;
            }
            view.Renderer.enabled = true;
            return true;
        }

        // Ein Tier, eine Linie.
        private static LineRenderer GetLine(Tameable tame, Tier tier)
        {
            Material material = MaterialFor(tier);
            if (material == null) return null;
            if (!Lines.TryGetValue(tame, out LineRenderer line) || line == null)
            {
                GameObject go = new GameObject("GC_LeashRope");
                // Die Leine haengt am Tier: endet das, endet auch sie.
                go.transform.SetParent(tame.transform, false);
                line = go.AddComponent<LineRenderer>();
                line.useWorldSpace = true;
                line.widthMultiplier = 0.035f;
                line.numCapVertices = 2;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.enabled = false;
                Lines[tame] = line;
            }
            if (line.sharedMaterial != material) line.sharedMaterial = material;
            return line;
        }

        // Ein Material je Stufe.
        internal static Material MaterialFor(Tier tier)
        {
            // A null tier shares key 0 with any tier of level 0.
            int key = tier?.Level ?? 0;
            if (Materials.TryGetValue(key, out Material material) && material != null) return material;
            // noShader remembers a failed lookup, so Shader.Find is not tried again on every call
            // and the warning is logged only once.
            if (shader == null && !noShader)
            {
                shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (shader == null)
                {
                    noShader = true;
                    Plugin.Log.LogWarning("Tierleinen: kein passender Shader gefunden, das Seil wird nicht gezeichnet.");
                }
            }
            if (shader == null) return null;

            material = new Material(shader)
            {
                color = tier?.Color ?? new Color(0.55f, 0.36f, 0.22f)
            };
            Materials[key] = material;
            return material;
        }

        private sealed class RopeView
        {
            internal GameObject Go;
            internal MeshRenderer Renderer;
            internal RopeMesh Mesh;
            internal Vector3 Start;
            internal Vector3 End;
            internal float BuiltAt;
            /// <summary>
            /// -1 can never match a real sag, which is always at least 0.04, so the first
            /// comparison always counts as moved.
            /// </summary>
            internal float Sag = -1f;

            internal void Destroy()
            {
                Mesh?.Destroy();
                if (Go != null) UnityEngine.Object.Destroy(Go);
            }
        }
    }
}
