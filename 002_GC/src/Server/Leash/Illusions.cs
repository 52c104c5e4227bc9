/*
 * Keeps up to two non-persistent copies of a leashed tame creature following the local player,
 * driven by Tick. For each active link held by that player whose bond grants illusions, Tick
 * creates a Mirage record once. Announce then subtracts the cooldowns stored on the leash item,
 * and Keep spawns, steers and removes copies. Deaths reach OnKilled either through the OnDeath
 * prefix or through MarkKilled and the Dying queue, and OnKilled appends a cooldown timestamp to
 * the item. Mirages, Known and Dying are shared static state, so Reset must run when a new world
 * starts.
 */
using System;
using System.Collections.Generic;
using GC.Shared;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace GC.Server.Leash
{
    /// <summary>Lokis Trugbilder: eine Leine kann bis zu zwei Abbilder ihres Wesens erscheinen lassen, die dem Halter folgen.
    /// Sie sind rein örtlich und werden nicht gespeichert. Sie vergehen, sobald die Leine endet oder keine Abbilder mehr gibt.
    /// Wird ein Abbild getötet, erhält das Schmuckstück eine Abklingzeit, bis wieder eines erscheinen darf.
    /// Ein Wächter entfernt alle verwaisten Abbilder.</summary>
    internal static class Illusions
    {
        /// <summary>Abklingmarke auf dem Schmuckstück — „gc_loki_back“ → Zeitpunkte (Weltzeit-Ticks), bis wann wieder ein Abbild erscheinen darf.</summary>
        internal const string CooldownKey = "gc_loki_back";

        /// <summary>Höchstzahl der Abbilder je Leine.</summary>
        private const int MaxCopies = 2;

        /// <summary>ZDO-Schlüssel an Abbildern: welcher Sitzung gehören sie?</summary>
        internal static readonly int IllusionHash = "gc_illusion".GetStableHashCode();
        /// <summary>
        /// Base highlight colour; UpdateTint scales it by a pulse factor that swings between 0.6
        /// and 1.0.
        /// </summary>
        private static readonly Color Tint = new Color(0.55f, 1f, 0.85f);

        /// <summary>Effekt beim Erscheinen und Vergehen; genommen wird der erste vorhandene ohne Netzobjekt, sonst bleibt der Vorgang ohne Effekt.</summary>
        private static readonly string[] PoofEffects =
        {
            "vfx_odin_despawn",
            "vfx_spawn_small",
            "vfx_spawn",
        };

        /// <summary>Pro Leine: wie viele Abbilder da sind. Gehalten wird über <see cref="Links.Active"/>.</summary>
        private static readonly Dictionary<Link, Mirage> Mirages = new Dictionary<Link, Mirage>();

        /// <summary>Alle hier bekannten Abbilder.</summary>
        private static readonly HashSet<Character> Known = new HashSet<Character>();

        /// <summary>Abbilder, die der Spielbetrieb töten will.</summary>
        private static readonly HashSet<Character> Dying = new HashSet<Character>();
        /// <summary>
        /// Reused scratch list so Tick can work on a snapshot while Dying itself is cleared,
        /// without allocating each tick.
        /// </summary>
        private static readonly List<Character> DyingNow = new List<Character>();
        /// <summary>
        /// Links to remove are collected here first, because removing from Mirages while
        /// enumerating it would throw.
        /// </summary>
        private static readonly List<Link> Ended = new List<Link>();
        /// <summary>
        /// Entries are collected here and removed from Known after the loop, since a HashSet cannot
        /// be changed during enumeration.
        /// </summary>
        private static readonly List<Character> Gone = new List<Character>();
        /// <summary>
        /// Each distinct failure text is logged only once, so a spawn that keeps failing every few
        /// seconds does not flood the log.
        /// </summary>
        private static readonly HashSet<string> ReportedSpawnErrors = new HashSet<string>();
        /// <summary>
        /// Cached effect prefab for Poof; it stays null if no listed candidate fits.
        /// </summary>
        private static GameObject poof;
        /// <summary>
        /// Set on first use so the prefab lookup runs once, even when it finds nothing.
        /// </summary>
        private static bool poofResolved;
        /// <summary>
        /// Time.time threshold that limits Watchdog to at most one run per second.
        /// </summary>
        private static float nextWatchdog;
        /// <summary>
        /// Lazily built layer mask; 0 means it has not been computed yet.
        /// </summary>
        private static int groundMask;

        /// <summary>
        /// True while at least one copy is tracked locally; Tick only runs the tint and watchdog
        /// steps when this holds.
        /// </summary>
        internal static bool Any { get { return Known.Count > 0; } }

        // ---- Erkennen ----

        /// <summary>Ist dies ein Abbild? (nur örtlich bekannte.)</summary>
        internal static bool IsIllusion(Character character)
        {
            // The count check is a cheap early exit before hashing when no copies exist.
            return character != null && Known.Count > 0 && Known.Contains(character);
        }

        /// <summary>Wie IsIllusion – anhand der Netzdaten des Wesens.</summary>
        internal static bool IsIllusion(ZDO zdo)
        {
            // Any nonzero session value in the network data marks a copy, so this also recognises
            // copies that were never added to Known here.
            return zdo != null && zdo.GetLong(IllusionHash, 0L) != 0L;
        }

        /// <summary>Das Original hinter einem Abbild, oder null.</summary>
        internal static Character RealOf(Character copy)
        {
            // Linear search over all links; the first link whose copy list holds the character
            // wins, and a link without a Tame gives null.
            foreach (KeyValuePair<Link, Mirage> entry in Mirages)
            {
                if (entry.Value.Copies.Contains(copy))
                {
                    return entry.Key.Tame != null ? entry.Key.Tame.m_character : null;
                }
            }
            return null;
        }

        /// <summary>Wie lang die Leine des Trägers eines Abbilds ist.</summary>
        internal static float FollowLength(Character copy)
        {
            foreach (KeyValuePair<Link, Mirage> entry in Mirages)
            {
                if (entry.Value.Copies.Contains(copy))
                {
                    // A tracked copy uses its link's SlackUntil; an untracked character falls back
                    // to the configured default length.
                    return entry.Key.SlackUntil;
                }
            }
            return Plugin.IllusionFollowLength;
        }

        // ---- Erscheinen: was ein Abbild von einem echten Wesen unterscheidet ----

        /// <summary>Beim Erwachen: ein Abbild verliert Zucht und Wachstum, frisst nichts und soll nichts hergeben.</summary>
        internal static void OnAwake(Tameable tame)
        {
            // Any instance whose network data carries the marker is stripped, including ones not
            // created by Spawn on this client.
            ZNetView netView = tame.m_nview;
            if (netView != null && netView.IsValid() && tame.m_character != null && IsIllusion(netView.GetZDO()))
            {
                Strip(tame);
            }
        }

        /// <summary>
        /// Registers the copy in Known, removes its breeding and growth components, turns off its
        /// drops and gives its AI an empty consume list, so nothing counts as food.
        /// </summary>
        private static void Strip(Tameable tame)
        {
            Known.Add(tame.m_character);
            GameObject go = tame.gameObject;
            go.name = Utils.GetPrefabName(go) + "(GC_Illusion)";
            Procreation procreation = go.GetComponent<Procreation>();
            if (procreation != null)
            {
                UnityEngine.Object.Destroy(procreation);
            }
            Growup growup = go.GetComponent<Growup>();
            if (growup != null)
            {
                UnityEngine.Object.Destroy(growup);
            }
            CharacterDrop drops = go.GetComponent<CharacterDrop>();
            if (drops != null)
            {
                drops.SetDropsEnabled(false);
            }
            if (tame.m_monsterAI != null)
            {
                // A fresh empty list replaces the shared one, so the AI has no item it will eat.
                tame.m_monsterAI.m_consumeItems = new List<ItemDrop>();
            }
        }

        // ---- Hauptablauf ----

        /// <summary>Regelmäßig: Abbilder an den Leinen halten, beendete Leinen räumen, verwaiste entfernen.</summary>
        internal static void Tick()
        {
            // Order per tick: keep copies at the local player's links, bill queued deaths, end
            // finished links, then tint and watchdog.
            Player player = Player.m_localPlayer;
            if (player != null && LeashMagic.Available)
            {
                foreach (Link link in Links.Active)
                {
                    // Skips links held by someone else, links without illusions, and links whose
                    // animal or network view is missing or invalid.
                    if (link.Holder != player || link.Bond.Illusions <= 0 || link.Animal == null || link.View == null || !link.View.IsValid())
                    {
                        continue;
                    }
                    Mirage mirage;
                    if (!Mirages.TryGetValue(link, out mirage))
                    {
                        // Count is fixed when the record is made, clamped to 0..2; a bond giving 3
                        // yields 2. Later changes only take effect after the record ends and is
                        // rebuilt.
                        mirage = new Mirage { Count = Mathf.Clamp(link.Bond.Illusions, 0, MaxCopies) };
                        Mirages[link] = mirage;
                        Announce(link, mirage);
                    }
                    // Keep runs every tick for each qualifying link, including the one just
                    // announced.
                    Keep(link, mirage);
                }
            }
            // Abbilder, die der Spielbetrieb tötet, werden hier abgerechnet.
            if (Dying.Count > 0)
            {
                // The queue is copied and cleared before billing, so each marked copy is processed
                // once.
                DyingNow.Clear();
                DyingNow.AddRange(Dying);
                Dying.Clear();
                foreach (Character copy in DyingNow)
                {
                    OnKilled(copy);
                }
            }
            // Leinen, die nicht mehr gehalten werden oder keine Abbilder mehr geben, verlieren ihre Abbilder.
            if (Mirages.Count > 0)
            {
                // A link ends when its holder is no longer the local player or when it stops
                // giving illusions. It also ends when it has left Links.Active. With no local
                // player, player is null, so every held link ends.
                Ended.Clear();
                foreach (KeyValuePair<Link, Mirage> entry in Mirages)
                {
                    Link link = entry.Key;
                    if (link.Holder != player || link.Bond.Illusions <= 0 || !Links.Active.Contains(link))
                    {
                        Ended.Add(link);
                    }
                }
                foreach (Link link in Ended)
                {
                    // Despawn only destroys copies this client owns, but the list is cleared
                    // regardless.
                    DespawnAll(Mirages[link]);
                    Mirages.Remove(link);
                }
            }
            if (Known.Count > 0)
            {
                // The tint is refreshed every tick, while the watchdog runs on the one-second
                // timer.
                UpdateTint();
                if (Time.time >= nextWatchdog)
                {
                    nextWatchdog = Time.time + 1f;
                    Watchdog();
                }
            }
        }

        /// <summary>Beim Anlegen: wie viele nach Abzug der Abklingzeiten kommen dürfen, und melden, was sich getan hat.</summary>
        private static void Announce(Link link, Mirage mirage)
        {
            // Allowed is Count minus the running cooldowns, never below 0. Example: Count 2 with
            // one cooldown gives Allowed 1; Count 2 with two cooldowns gives 0. The first expiry
            // check happens half a second later.
            long now = WorldNow();
            List<long> cooling = Cooling(link.Item, now);
            int available = Mathf.Max(0, mirage.Count - cooling.Count);
            mirage.Allowed = available;
            mirage.CoolingBefore = cooling.Count;
            mirage.NextCoolCheck = Time.time + 0.5f;
            if (mirage.Count <= 0)
            {
                return;
            }
            Plugin.Log.LogDebug("Lokis Trugbilder: Leine gibt " + mirage.Count + ", davon " + cooling.Count + " in der Abklingzeit, jetzt " + available + ".");
            string by = NameOf(link);
            // Message choice: with no cooldowns it reports one or two copies. If some copies are
            // still free, it reports the earliest remaining time. If none are free, it reports one
            // or both waiting times.
            Gc.TopLeft(cooling.Count == 0
                           ? GcLoc.Get(mirage.Count >= 2 ? "gcls_loki_two" : "gcls_loki_one", by)
                           : available > 0
                               ? GcLoc.Get("gcls_loki_one_wait", by, Remaining(cooling[0], now))
                               : GcLoc.Get(cooling.Count >= 2 ? "gcls_loki_wait_two" : "gcls_loki_wait_one", by, Times(cooling, now)));
        }

        private static string NameOf(Link link)
        {
            // An empty name is used when the link has no Tame.
            return link.Tame != null ? link.Tame.GetHoverName() : "";
        }

        private static void SpawnFailed(string why)
        {
            if (ReportedSpawnErrors.Add(why))
            {
                Plugin.Log.LogWarning("Lokis Trugbild konnte nicht erscheinen: " + why);
            }
        }

        /// <summary>Weltzeit in Ticks; 0, wenn sie noch nicht bekannt ist (dann gibt es keine Abklingzeiten).</summary>
        private static long WorldNow()
        {
            // When no ZNet instance exists this returns 0; Cooling then reports nothing and
            // OnKilled stores no cooldown.
            return ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;
        }

        /// <summary>Die noch laufenden Abklingzeiten auf einem Schmuckstück, aufsteigend; Einträge, die weiter als eine volle Abklingzeit in der Zukunft liegen, werden übergangen.</summary>
        private static List<long> Cooling(ItemDrop.ItemData item, long now)
        {
            // Parses the semicolon-separated tick list and keeps entries strictly after now and no
            // later than now plus one cooldown. Expired entries are only dropped from the stored
            // text the next time OnKilled saves it.
            List<long> all = new List<long>();
            string raw;
            if (now <= 0 || item == null || item.m_customData == null || !item.m_customData.TryGetValue(CooldownKey, out raw) || string.IsNullOrEmpty(raw))
            {
                return all;
            }
            // The upper bound is one full configured cooldown in ticks. Example: 600 s from now;
            // an entry 1200 s ahead is ignored.
            long longest = now + TimeSpan.FromSeconds(Plugin.IllusionCooldown.Value).Ticks;
            foreach (string part in raw.Split(';'))
            {
                long until;
                // Parsing uses invariant culture, matching SaveCooling; malformed parts are
                // skipped silently.
                if (long.TryParse(part, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out until) && until > now && until <= longest)
                {
                    all.Add(until);
                }
            }
            all.Sort();
            return all;
        }

        /// <summary>
        /// Writes the list back in the format Cooling reads, or removes the key when the list is
        /// empty. Callers must ensure m_customData is not null.
        /// </summary>
        private static void SaveCooling(ItemDrop.ItemData item, List<long> cooling)
        {
            if (cooling.Count == 0)
            {
                item.m_customData.Remove(CooldownKey);
                return;
            }
            string[] parts = new string[cooling.Count];
            for (int i = 0; i < cooling.Count; i++)
            {
                parts[i] = cooling[i].ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            item.m_customData[CooldownKey] = string.Join(";", parts);
        }

        /// <summary>Wie lange noch, als Text („21:05 min“, „40 s“).</summary>
        private static string Remaining(long until, long now)
        {
            // Seconds are rounded up and never shown below 1. Example: 1265 s gives "21:05 min",
            // 39.2 s gives "40 s", and an already past time gives "1 s".
            int seconds = Mathf.Max(1, Mathf.CeilToInt((float)TimeSpan.FromTicks(until - now).TotalSeconds));
            return seconds < 60 ? seconds + " s" : (seconds / 60) + ":" + (seconds % 60).ToString("00") + " min";
        }

        /// <summary>
        /// Expects at least one entry; with two or more, the first two times are joined by the
        /// localized "and".
        /// </summary>
        private static string Times(List<long> cooling, long now)
        {
            return cooling.Count >= 2
                       ? Remaining(cooling[0], now) + " " + GcLoc.Get("gcls_loki_and") + " " + Remaining(cooling[1], now)
                       : Remaining(cooling[0], now);
        }

        /// <summary>
        /// Destroyed copies compare equal to null in Unity, so they are dropped first and can be
        /// replaced by new spawns.
        /// </summary>
        private static void Keep(Link link, Mirage mirage)
        {
            for (int i = mirage.Copies.Count - 1; i >= 0; i--)
            {
                if (mirage.Copies[i] == null)
                {
                    mirage.Copies.RemoveAt(i);
                }
            }
            // While the link travels, the holder is dead or teleporting, or the animal is dead or
            // fainted, all copies vanish every tick. The one-second spawn delay keeps being pushed
            // forward.
            if (link.Traveling || link.Holder.IsDead() || link.Holder.IsTeleporting() || link.Animal.IsDead() || Bonds.IsFainted(link.Animal))
            {
                // Unterwegs, tot, beim Teleportieren oder bei ohnmächtigem Wesen verschwinden sie; nach kurzer Pause dürfen sie wiederkommen.
                DespawnAll(mirage);
                mirage.NextSpawn = Time.time + 1f;
                return;
            }
            // Positions are read once per tick and used for the distance check of every copy.
            Vector3 animal = link.Animal.transform.position;
            Vector3 holder = link.Holder.transform.position;
            for (int i = mirage.Copies.Count - 1; i >= 0; i--)
            {
                Character copy = mirage.Copies[i];
                // Ein Abbild, das weit von Halter und Wesen entfernt ist, verschwindet.
                if (Vector3.Distance(copy.transform.position, holder) > 40f && Vector3.Distance(copy.transform.position, animal) > 40f)
                {
                    // Removed without a cooldown, unlike a kill, and it can be respawned by the
                    // spawn step below.
                    Despawn(copy);
                    mirage.Copies.RemoveAt(i);
                    continue;
                }
                // Only the owner of a copy steers its AI; the follow target is reapplied whenever
                // it drifts away from the holder.
                if (copy.m_nview != null && copy.m_nview.IsValid() && copy.m_nview.IsOwner())
                {
                    MonsterAI follow = copy.m_baseAI as MonsterAI;
                    if (follow != null && follow.GetFollowTarget() != link.Holder.gameObject)
                    {
                        follow.SetFollowTarget(link.Holder.gameObject);
                    }
                }
            }
            // Ist eine Abklingzeit abgelaufen, darf wieder ein Abbild erscheinen; das wird gemeldet.
            if (Time.time >= mirage.NextCoolCheck)
            {
                // Polled every half second. A drop in the cooldown count means one expired, which
                // is announced, and Allowed grows again.
                mirage.NextCoolCheck = Time.time + 0.5f;
                int still = Cooling(link.Item, WorldNow()).Count;
                if (still < mirage.CoolingBefore)
                {
                    Gc.TopLeft(GcLoc.Get("gcls_loki_back", NameOf(link)));
                }
                mirage.CoolingBefore = still;
                mirage.Allowed = Mathf.Max(0, mirage.Count - still);
            }
            if (mirage.Copies.Count < mirage.Allowed && Time.time >= mirage.NextSpawn)
            {
                // At most one spawn per call, the next 0.4 s after a success or 5 s after a
                // failure. Example: two allowed copies from zero appear at t and t+0.4.
                Character copy = Spawn(link);
                mirage.NextSpawn = Time.time + (copy != null ? 0.4f : 5f);
                if (copy != null)
                {
                    mirage.Copies.Add(copy);
                }
            }
        }

        // ---- Erscheinen ----

        private static Character Spawn(Link link)
        {
            // The copy is made from the same prefab as the animal, looked up by the animal's
            // network prefab id.
            ZNetScene zNetScene = ZNetScene.instance;
            if (zNetScene == null)
            {
                return null;
            }
            ZDO zdo = link.View.GetZDO();
            GameObject prefab = zNetScene.GetPrefab(zdo.GetPrefab());
            if (prefab == null)
            {
                SpawnFailed("kein Prefab für das Tier " + zdo.GetPrefab());
                return null;
            }
            Vector3 position = Place(link.Animal);
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            ZNetView netView = go.GetComponent<ZNetView>();
            Character character = go.GetComponent<Character>();
            Tameable tameable = go.GetComponent<Tameable>();
            // Incomplete instances are removed: through ZNetScene when they have a valid network
            // view, otherwise by a plain Destroy.
            if (netView == null || !netView.IsValid() || character == null || tameable == null)
            {
                SpawnFailed("Kopie von " + prefab.name + " unvollständig (Netz " + (netView != null && netView.IsValid() ? "ok" : "fehlt") + ", Figur " + (character != null ? "ok" : "fehlt") + ", zähmbar " + (tameable != null ? "ok" : "fehlt") + ")");
                if (netView != null && netView.IsValid())
                {
                    zNetScene.Destroy(go);
                }
                else
                {
                    UnityEngine.Object.Destroy(go);
                }
                return null;
            }
            ZDO copyZdo = netView.GetZDO();
            // Marked as non-persistent, so it is not saved with the world. The marker holds the
            // holder's session value.
            copyZdo.Persistent = false;
            copyZdo.Set(IllusionHash, Links.Session(link.Holder));
            // The tamed name is carried over only if the animal has one, so the copy shows the
            // same hover name.
            string name = zdo.GetString(ZDOVars.s_tamedName, "");
            if (name.Length > 0)
            {
                copyZdo.Set(ZDOVars.s_tamedName, name);
            }
            // Awake already ran inside Instantiate, before the marker was set, so OnAwake did not
            // strip this copy; that is why it is stripped here.
            Strip(tameable);
            // The copy gets the original's level.
            character.SetLevel(link.Animal.GetLevel());
            if (tameable.m_monsterAI != null)
            {
                // With a MonsterAI the copy is tamed and told to follow the holder; without one it
                // is only flagged tamed.
                tameable.m_monsterAI.MakeTame();
                tameable.m_monsterAI.SetFollowTarget(link.Holder.gameObject);
            }
            else
            {
                character.SetTamed(true);
            }
            // The follow entry in the network data is set to the holder's player name.
            copyZdo.Set(ZDOVars.s_follow, link.Holder.GetPlayerName());
            Poof(position);
            return character;
        }

        /// <summary>Wo ein Abbild erscheint: neben dem Wesen, auf dem Boden; ohne passenden Boden knapp über dem Wesen.</summary>
        private static Vector3 Place(Character animal)
        {
            // Picks a random direction at a distance of twice the animal's radius plus 1 to 2 m.
            // Example: radius 0.5 gives 2 to 3 m.
            Vector3 origin = animal.transform.position;
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float distance = animal.GetRadius() * 2f + UnityEngine.Random.Range(1f, 2f);
            Vector3 wanted = origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
            if (groundMask == 0)
            {
                // Built once on first placement and reused from then on.
                groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }
            RaycastHit hit;
            // Casts from 3 m above the chosen spot down 8 m. A hit is only accepted within 2.5 m
            // of the animal's height, which rejects ledges and pits.
            if (Physics.Raycast(wanted + Vector3.up * 3f, Vector3.down, out hit, 8f, groundMask, QueryTriggerInteraction.Ignore) && Mathf.Abs(hit.point.y - origin.y) < 2.5f)
            {
                return hit.point + Vector3.up * 0.1f;
            }
            return origin + Vector3.up * 0.2f;
        }

        /// <summary>
        /// The list is cleared even for copies that Despawn left alone because another client owns
        /// them.
        /// </summary>
        private static void DespawnAll(Mirage mirage)
        {
            foreach (Character copy in mirage.Copies)
            {
                Despawn(copy);
            }
            mirage.Copies.Clear();
        }

        private static void Despawn(Character copy)
        {
            // Only the owner destroys a copy, through ZNetScene, with the effect at its position.
            // Invalid or non-owned copies, or a missing scene, are skipped.
            if (copy == null)
            {
                return;
            }
            ZNetView netView = copy.m_nview;
            if (netView == null || !netView.IsValid() || !netView.IsOwner() || ZNetScene.instance == null)
            {
                return;
            }
            Poof(copy.transform.position);
            ZNetScene.instance.Destroy(copy.gameObject);
        }

        /// <summary>
        /// Only the owner queues the copy; the set collapses repeat marks, and Tick bills it on its
        /// next run.
        /// </summary>
        internal static void MarkKilled(Character copy)
        {
            ZNetView netView = copy.m_nview;
            if (netView != null && netView.IsValid() && netView.IsOwner())
            {
                Dying.Add(copy);
            }
        }

        /// <summary>Abbild getötet: der Zauber bezahlt mit einer Abklingzeit am Schmuckstück.</summary>
        internal static void OnKilled(Character copy)
        {
            // Finds the link that held the copy and removes it from that link's list. If world
            // time or item data is missing, the death costs no cooldown.
            if (copy == null)
            {
                return;
            }
            foreach (KeyValuePair<Link, Mirage> entry in Mirages)
            {
                Mirage mirage = entry.Value;
                if (!mirage.Copies.Remove(copy))
                {
                    continue;
                }
                Link link = entry.Key;
                long now = WorldNow();
                if (now <= 0 || link.Item == null || link.Item.m_customData == null)
                {
                    break;
                }
                // Appends now plus one cooldown and rewrites the item, which also drops expired
                // entries. Example: Count 2 with no cooldowns gives Allowed 1 after one kill. When
                // it expires, the half-second check announces it and a copy may spawn again.
                List<long> cooling = Cooling(link.Item, now);
                long until = now + TimeSpan.FromSeconds(Plugin.IllusionCooldown.Value).Ticks;
                cooling.Add(until);
                cooling.Sort();
                SaveCooling(link.Item, cooling);
                // CoolingBefore rises with the new entry, so the expiry check does not mistake
                // this for a finished cooldown.
                mirage.CoolingBefore = cooling.Count;
                mirage.Allowed = Mathf.Max(0, mirage.Count - cooling.Count);
                Gc.TopLeft(GcLoc.Get("gcls_loki_killed", NameOf(link), Remaining(until, now)));
                break;
            }
            // Runs even when no link held the copy; Known keeps the destroyed entry until Watchdog
            // sees it as null.
            Despawn(copy);
        }

        /// <summary>
        /// The prefab is resolved on first use only. Candidates with a ZNetView are skipped, so the
        /// effect is instantiated as a local object.
        /// </summary>
        private static void Poof(Vector3 position)
        {
            if (!poofResolved)
            {
                poofResolved = true;
                foreach (string name in PoofEffects)
                {
                    GameObject candidate = PrefabManager.Cache.GetPrefab<GameObject>(name);
                    if (candidate != null && candidate.GetComponent<ZNetView>() == null)
                    {
                        poof = candidate;
                        break;
                    }
                }
            }
            if (poof != null)
            {
                UnityEngine.Object.Instantiate(poof, position, Quaternion.identity);
            }
        }

        // ---- Färbung / Sicherung / Reset ----

        private static void UpdateTint()
        {
            // A sine of period about 2.5 s scales the colour between 0.6 and 1.0 of the base tint.
            float pulse = 0.8f + 0.2f * Mathf.Sin(Time.time * 2.5f);
            Color color = new Color(Tint.r * pulse, Tint.g * pulse, Tint.b * pulse, 1f);
            foreach (Character character in Known)
            {
                if (character != null)
                {
                    // Every known copy is highlighted, whichever link it belongs to.
                    Gc.Highlight(Bonds.Visual(character), color);
                }
            }
        }

        /// <summary>
        /// Drops destroyed entries from Known and despawns live copies this client owns that no
        /// Mirage lists anymore. Copies owned elsewhere stay in Known.
        /// </summary>
        private static void Watchdog()
        {
            Gone.Clear();
            foreach (Character character in Known)
            {
                if (character == null)
                {
                    Gone.Add(character);
                    continue;
                }
                ZNetView netView = character.m_nview;
                if (netView != null && netView.IsValid() && netView.IsOwner() && !Owned(character))
                {
                    Gone.Add(character);
                }
            }
            foreach (Character copy in Gone)
            {
                Known.Remove(copy);
                Despawn(copy);
            }
        }

        /// <summary>Gehört dieses Abbild zu einer laufenden Leine?</summary>
        private static bool Owned(Character copy)
        {
            // Searches all Mirages; a copy counts as owned if any link's list contains it.
            foreach (Mirage mirage in Mirages.Values)
            {
                if (mirage.Copies.Contains(copy))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Trägt die Abbilder mit den für Abbilder abgeleiteten Bandwerten ihrer Leine ein.</summary>
        internal static void AddBonds(Dictionary<Character, BondStats> animals)
        {
            // Links whose derived copy bond has no animal effect are skipped; otherwise each live
            // copy gets that bond, overwriting any entry already present.
            foreach (KeyValuePair<Link, Mirage> entry in Mirages)
            {
                BondStats bond = Bonds.Current(entry.Key).ForCopy();
                if (!bond.AnimalAny)
                {
                    continue;
                }
                foreach (Character copy in entry.Value.Copies)
                {
                    if (copy != null)
                    {
                        animals[copy] = bond;
                    }
                }
            }
        }

        /// <summary>Spielbeginn: alles vergessen, was von der letzten Welt noch übrig ist.</summary>
        internal static void Reset()
        {
            // Only the bookkeeping is cleared; no objects are destroyed, and cooldowns stored on
            // items and the cached effect stay.
            Mirages.Clear();
            Known.Clear();
            Dying.Clear();
        }

        /// <summary>
        /// Per-link state: Copies are the live copies and Count is the number granted at creation.
        /// Allowed is Count minus running cooldowns, and CoolingBefore is the last cooldown count,
        /// used to detect expiry. NextCoolCheck and NextSpawn are Time.time thresholds.
        /// </summary>
        private sealed class Mirage
        {
            internal readonly List<Character> Copies = new List<Character>();
            internal int Count;
            internal int Allowed;
            internal int CoolingBefore;
            internal float NextCoolCheck;
            internal float NextSpawn;
        }
    }

    /// <summary>Stirbt ein Abbild, läuft der normale Tod des Spiels nicht; beim Besitzer wird es stattdessen über <see cref="Illusions.OnKilled"/> abgerechnet und entfernt.</summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class IllusionDeathPatch
    {
        /// <summary>
        /// Runs first and returns false for every known copy, so the game's OnDeath is skipped on
        /// all clients. Only the owner bills the death through OnKilled.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Character __instance)
        {
            if (!Illusions.IsIllusion(__instance))
            {
                return true;
            }
            ZNetView netView = __instance.m_nview;
            if (netView != null && netView.IsValid() && netView.IsOwner())
            {
                Illusions.OnKilled(__instance);
            }
            return false;
        }
    }
}
