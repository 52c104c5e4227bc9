/*
 * After collects raids in a first-in, first-out queue, each with position, the hen flag, a
 * Transport.Now timestamp and the cargo ZDOID. ServerTick runs at most every 2 seconds. It first
 * ends active raids whose event no longer runs at their spot and unlocks their cargo as unlimited.
 * It then starts the head of the queue once no event is running. Expired or failed entries unlock
 * as not unlimited. Reset clears both lists and the throttle.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace GC.Server.Courier
{
    // Raids nach dem Abholen einer Lieferung: sie warten in einer Schlange und starten,
    // sobald kein anderes Ereignis läuft.
    internal static class Raids
    {
        // Wie nah ein Spieler am Karren sein muss, damit der Raid startet.
        private const float PlayerRange = 96f;
        /// <summary>
        /// Compared against now minus Since, so a queue head waiting longer than this is dropped.
        /// </summary>
        private const double PendingMaxAge = 600;

        private static double nextCheck;

        internal static void Reset()
        {
            Queue.Clear();
            Active.Clear();
            // Zero lets the next ServerTick check immediately.
            nextCheck = 0;
        }

        internal static void After(Vector3 position, bool easter, ZDOID cargo)
        {
            Queue.Add(new Pending { Position = position, Easter = easter, Since = Transport.Now, Cargo = cargo });
        }

        // Im 2-Sekunden-Takt: erst beenden, was vorbei ist (den Cargo freigeben),
        // dann gegebenenfalls den nächsten anfangen.
        internal static void ServerTick(double now)
        {
            // Skips all work when nothing is queued or running and while the 2-step throttle has
            // not expired.
            if ((Queue.Count == 0 && Active.Count == 0) || now < nextCheck) return;
            nextCheck = now + 2;

            var events = RandEventSystem.instance;
            if (events == null) return;

            var current = events.GetCurrentRandomEvent();
            // Iterates a copy because finished raids are removed from Active in the loop. A raid
            // counts as over when no event runs, or the running one has another name, or its
            // centre lies more than 1 m away.
            foreach (var raid in Active.ToArray())
            {
                if (current == null || current.m_name != raid.Name
                    || Utils.DistanceXZ(current.m_pos, raid.Position) > 1f)
                {
                    Active.Remove(raid);
                    Transport.Unlock(raid.Cargo, unlimited: true);
                }
            }
            if (Queue.Count == 0) return;

            var pending = Queue[0];
            // Only the queue head is aged, so later entries wait behind it.
            if (now - pending.Since > PendingMaxAge)
            {
                Queue.RemoveAt(0);
                CourierAnchor.Log.LogInfo("Walküren-Transport: Raid nach dem Abholen entfällt, es lief zu lange ein anderer.");
                Transport.Unlock(pending.Cargo, unlimited: false);
                return;
            }
            // Warten, bis das laufende Ereignis zu Ende ist.
            if (events.GetCurrentRandomEvent() != null) return;

            // The entry leaves the queue before Start, so an exception does not retry it on every
            // tick; any failure unlocks its cargo.
            Queue.RemoveAt(0);
            var started = false;
            try { started = Start(events, pending); }
            catch (Exception e) { CourierAnchor.Log.LogWarning("Walküren-Transport: Raid nicht gestartet: " + e); }
            if (!started) Transport.Unlock(pending.Cargo, unlimited: false);
        }

        private static bool Start(RandEventSystem events, Pending raid)
        {
            if (!AnyPlayerNear(raid.Position))
            {
                CourierAnchor.Log.LogInfo("Walküren-Transport: Raid nach dem Abholen entfällt, niemand ist mehr am Karren.");
                return false;
            }
            // An event rate of zero or less means the world settings turn raids off.
            if (Game.m_eventRate <= 0f)
            {
                CourierAnchor.Log.LogInfo("Walküren-Transport: kein Raid, die Welt-Einstellung schaltet Raids aus.");
                return false;
            }

            var randomEvent = raid.Easter
                ? events.GetEvent(RaidHens.EventName)
                : Choose(events, raid.Position);
            if (randomEvent == null)
            {
                CourierAnchor.Log.LogInfo("Walküren-Transport: kein Raid möglich ("
                    + (raid.Easter ? "Kampfhühner fehlen" : "Weltstand, Einstellungen") + ").");
                return false;
            }

            events.SetRandomEvent(randomEvent, raid.Position);
            // Der Raid soll nicht pausieren, wenn die Spieler sich entfernen.
            var running = events.GetCurrentRandomEvent();
            if (running != null) running.m_pauseIfNoPlayerInArea = false;

            Transport.AnnounceRaid(raid.Position, randomEvent.m_name);
            Active.Add(new Running { Name = randomEvent.m_name, Position = raid.Position, Cargo = raid.Cargo });
            CourierAnchor.Log.LogInfo($"Walküren-Transport: Raid „{randomEvent.m_name}“ bei {raid.Position:F0}, der Karren lässt sich danach rufen.");
            return true;
        }

        private static RandomEvent Choose(RandEventSystem events, Vector3 position)
        {
            RandEventSystem.RefreshPlayerEventData();
            var players  = RandEventSystem.s_playerEventDatas;
            var perPlayer = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PlayerEvents);
            var eligible = new List<RandomEvent>();
            foreach (var ev in events.m_events)
            {
                // Only enabled, random, not dev-disabled events whose global key requirements the
                // players meet and whose biome matches the position qualify. The hen event is left
                // out because it is never random.
                if (ev == null || !ev.m_enabled || ev.m_devDisabled || !ev.m_random
                    || ev.m_name == RaidHens.EventName
                    || !events.HaveGlobalKeys(ev, players)) continue;
                if (!events.InValidBiome(ev, position)) continue;
                // Bei Ereignissen je Spieler muss ein Spieler in der Nähe das Ereignis haben können.
                if (perPlayer && !System.Linq.Enumerable.Any(players, p => Utils.DistanceXZ(p.position, position) < 150f
                        && p.possibleEvents != null && p.possibleEvents.Contains(ev.m_name))) continue;
                eligible.Add(ev);
            }
            // Picks uniformly among eligible events, or returns null when there are none.
            return eligible.Count > 0 ? eligible[UnityEngine.Random.Range(0, eligible.Count)] : null;
        }

        private static bool AnyPlayerNear(Vector3 position)
        {
            // The local player is checked first; then any character ZDO within range and below a
            // height of 3000 counts.
            if (Player.m_localPlayer != null && Utils.DistanceXZ(Player.m_localPlayer.transform.position, position) < PlayerRange)
            {
                return true;
            }
            foreach (var player in ZNet.instance.GetAllCharacterZDOS())
            {
                if (Utils.DistanceXZ(player.GetPosition(), position) < PlayerRange && player.GetPosition().y < 3000f)
                {
                    return true;
                }
            }
            return false;
        }

        private static readonly List<Pending> Queue = new();
        private static readonly List<Running> Active = new();

        private sealed class Pending
        {
            public Vector3       Position;
            public bool          Easter;
            public double        Since;
            public ZDOID         Cargo;
        }

        private sealed class Running
        {
            /// <summary>
            /// Name and Position are compared with the running event each tick to detect when this
            /// raid has ended.
            /// </summary>
            public string Name = "";
            public Vector3 Position;
            public ZDOID  Cargo;
        }
    }
}
