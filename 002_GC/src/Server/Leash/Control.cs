/*
 * Handles a leash held in the right hand. It builds the hand item's stats and visible coil, turns
 * presses into go-to and attack orders for the linked animal, drops stale orders, and lets Shift
 * plus the mouse wheel change rope length. An order passes through CommandLink and Ready, then
 * TrySend or TrySic, which set order fields on the Link. Obeyed then starts a cooldown, stored as
 * an absolute network-time tick deadline in the animal's ZDO under ReadyHash. Check must be called
 * repeatedly to clear expired or out-of-reach orders. TickWheel sets WheelTaken, which the camera
 * zoom patch reads, and two static timestamps throttle messages until Reset zeroes them.
 */
using System;
using System.Globalization;
using GC.Shared;
using UnityEngine;
using static GC.Server.Leash.Plugin;

namespace GC.Server.Leash
{
    internal static class Control
    {
        /// <summary>
        /// Seconds a go-to order may stay unreached before Check drops it.
        /// </summary>
        private const float GoToTimeout = 20f;
        /// <summary>
        /// An attack order is dropped once this many seconds have passed since it was given and the
        /// animal has also not attacked for this long.
        /// </summary>
        private const float AttackTimeout = 30f;
        /// <summary>
        /// Minimum seconds between two equip hints.
        /// </summary>
        private const float HintPause = 120f;
        /// <summary>
        /// Scale of the coil mesh; the grip offset is scaled by the same factor so the grip stays
        /// on the anchor.
        /// </summary>
        private const float HandScale = 0.55f;
        /// <summary>
        /// ZDO key for the cooldown deadline; a stable hash gives every peer the same key.
        /// </summary>
        internal static readonly int ReadyHash = "gc_leash_cmd_ready".GetStableHashCode();

        /// <summary>
        /// Built lazily by Aim or Ground; zero means not built yet.
        /// </summary>
        private static int aimMask;
        /// <summary>
        /// Time.time before which no equip hint is shown.
        /// </summary>
        private static float nextHint;
        /// <summary>
        /// Time.time before which the "no animal" wheel message is not repeated.
        /// </summary>
        private static float nextNoAnimal;

        internal static void Reset()
        {
            // Zeroing both lets the next hint and message show at once.
            nextHint = 0f;
            nextNoAnimal = 0f;
        }

        internal static ItemDrop.ItemData Held(Player player)
        {
            // A null result is how callers tell that the player is not in leash mode.
            if (!On || player == null) return null;
            var right = player.GetRightItem();
            return right != null && IsLeash(right, out _) ? right : null;
        }

        /// <summary>Здесь ручная верёвка собирается целой: у неё нет урона, блока, расхода выносливости и износа.</summary>
        internal static void MakeHandItem(GameObject prefab, ItemDrop.ItemData.SharedData shared, Tier tier)
        {
            // Stats first, then the visual coil on the prefab.
            MakeHandShared(shared);
            AddCoil(prefab, tier);
        }

        internal static void MakeHandShared(ItemDrop.ItemData.SharedData shared)
        {
            // As a one-handed weapon it sits in the right hand, where Held looks for it.
            shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            shared.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
            // Falls back to Unarmed when the care skill is not registered.
            shared.m_skillType = Care.Skill != Skills.SkillType.None ? Care.Skill : Skills.SkillType.Unarmed;
            shared.m_damages = default;
            shared.m_damagesPerLevel = default;
            shared.m_blockPower = 0f;
            shared.m_blockPowerPerLevel = 0f;
            shared.m_deflectionForce = 0f;
            shared.m_deflectionForcePerLevel = 0f;
            // Timed-block and backstab are multipliers, so 1 leaves them neutral where 0 would
            // not.
            shared.m_timedBlockBonus = 1f;
            shared.m_perfectBlockAdrenaline = 0f;
            shared.m_attackForce = 0f;
            shared.m_backstabBonus = 1f;
            shared.m_equipDuration = 0.3f;
            shared.m_destroyBroken = false;
            shared.m_durabilityDrain = 0f;
            shared.m_useDurabilityDrain = 0f;
            // Attacks can be null on some prefabs, so each is guarded.
            if (shared.m_attack != null) shared.m_attack.m_attackStamina = 0f;
            if (shared.m_secondaryAttack != null) shared.m_secondaryAttack.m_attackStamina = 0f;
        }

        private static void AddCoil(GameObject prefab, Tier tier)
        {
            // The existing "attach" child makes repeated calls a no-op, so no second coil is
            // added.
            if (prefab.transform.Find("attach") != null) return;
            var anchor = new GameObject("attach");
            anchor.SetActive(false);
            anchor.transform.SetParent(prefab.transform, false);
            // On a headless server the anchor is still added but stays empty.
            var mesh = Gc.IsHeadless ? null : RopeModel.Coil;
            var cord = mesh != null ? RopeLook.Rope(tier) : null;
            var gold = mesh != null ? RopeLook.Metal() : null;
            // The mesh coil needs the mesh and both materials; if any is missing it falls back to
            // the drawn line.
            if (mesh != null && cord != null && gold != null)
            {
                var coil = new GameObject("coil");
                coil.transform.SetParent(anchor.transform, false);
                coil.transform.localScale = Vector3.one * HandScale;
                // Moving by the scaled grip point puts the grip, not the mesh origin, at the
                // anchor.
                coil.transform.localPosition = -RopeModel.CoilGrip * HandScale;
                coil.AddComponent<MeshFilter>().sharedMesh = mesh;
                coil.AddComponent<MeshRenderer>().sharedMaterials = new[] { cord, gold };
                return;
            }
            var material = Gc.IsHeadless ? null : Rope.MaterialFor(tier);
            // With no rope material the anchor stays empty.
            if (material == null) return;
            var loops = new GameObject("coil");
            loops.transform.SetParent(anchor.transform, false);
            var line = loops.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.sharedMaterial = material;
            line.widthMultiplier = 0.022f;
            line.numCapVertices = 2;
            line.numCornerVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            // Two strands of 40 points each, 80 positions. The polar angle runs from 0.25 to
            // π−0.25 rad, leaving a gap at each pole, while the azimuth makes 3.5 full turns. At i
            // = 0, t = 0 gives direction (sin 0.25, cos 0.25, 0) ≈ (0.247, 0.969, 0) times 0.055
            // m. The second strand is the first turned 90° about z at 92% radius. Because it is
            // one line, a segment joins point 39 to point 40.
            const int Per = 40;
            var points = new Vector3[Per * 2];
            for (var i = 0; i < Per; i++)
            {
                var t = i / (float)(Per - 1);
                var azimuth = Mathf.Lerp(0.25f, Mathf.PI - 0.25f, t);
                var turn = t * Mathf.PI * 2f * 3.5f;
                var direction = new Vector3(Mathf.Sin(azimuth) * Mathf.Cos(turn), Mathf.Cos(azimuth), Mathf.Sin(azimuth) * Mathf.Sin(turn));
                points[i] = direction * 0.055f;
                points[Per + i] = new Vector3(direction.y, -direction.x, direction.z) * 0.0506f;
            }
            line.positionCount = points.Length;
            line.SetPositions(points);
            // Only the line coil gets LeashHandCoil, which tints the line colours.
            anchor.AddComponent<LeashHandCoil>();
        }

        internal static bool Pet(Tameable tame, Player player)
        {
            // A repeat within one second is refused and returns false.
            if (Time.time - tame.m_lastPetTime <= 1f) return false;
            tame.m_lastPetTime = Time.time;
            tame.m_petEffect.Create(tame.transform.position, tame.transform.rotation);
            Game.instance?.IncrementPlayerStat(PlayerStatType.TamingPets, 1f, false);
            var text = tame.m_tameTextGetter?.Invoke() ?? "";
            // An empty or missing getter result falls back to the tame text, with the hover name
            // in front only when m_nameBeforeText is set.
            if (text.Length == 0) text = tame.m_nameBeforeText ? tame.GetHoverName() + " " + tame.m_tameText : tame.m_tameText;
            player.Message(MessageHud.MessageType.Center, text);
            return true;
        }

        private static Link CommandLink(Player player, ItemDrop.ItemData held)
        {
            var link = Links.ForItem(held);
            // The item must be linked to this very player and have an animal and Tameable;
            // otherwise the idle message is shown.
            if (link == null || link.Holder != player || link.Animal == null || link.Tame == null)
            {
                Gc.TopLeft(GcLoc.Get("gcls_cmd_idle"));
                return null;
            }
            // While the link is Traveling, it returns null with no message.
            return !link.Traveling ? link : null;
        }

        internal static bool Ready(Link link, string name, out string refusal)
        {
            refusal = "";
            // The level gate applies only when Care is enabled and is checked before the cooldown.
            if (Care.Enabled.Value && Care.AnimalLevelExact(link.Tame) < CommandMinLevel.Value)
            {
                refusal = GcLoc.Get("gcls_cmd_level", name, CommandMinLevel.Value);
                return false;
            }
            var left = Remaining(link);
            if (left > 0f)
            {
                // Rounded up, so 0.2 s left shows as 1.
                refusal = GcLoc.Get("gcls_cmd_wait", name, Mathf.CeilToInt(left));
                return false;
            }
            return true;
        }

        /// <summary>Пауза между приказами: её сокращают уровень зверя и половина умения заботы у игрока.</summary>
        internal static float Cooldown(Player player, Link link)
        {
            // Skill counts as 0 when Care is off or no skill exists. With CommandCooldown 60,
            // animal level 40, skill 60 and SkillShare 1, level = (40 + 60) × 0.5 = 50, so the
            // pause is 60 × 0.5 = 30 s. A sum of 200 or more gives zero.
            var care = Care.Enabled.Value && Care.Skill != Skills.SkillType.None ? player.GetSkillLevel(Care.Skill) : 0f;
            var level = (Care.AnimalLevelExact(link.Tame) + Care.SkillShare * care) * 0.5f;
            return CommandCooldown.Value * Mathf.Clamp01(1f - level / 100f);
        }

        /// <summary>Сколько осталось ждать. Срок хранится в ZDO зверя.</summary>
        internal static float Remaining(Link link)
        {
            // No network, an invalid view or a zero key all mean no wait.
            if (ZNet.instance == null || link.View == null || !link.View.IsValid()) return 0f;
            var until = link.View.GetZDO().GetLong(ReadyHash);
            if (until <= 0) return 0f;
            var time = ZNet.instance.GetTime();
            var left = (new DateTime(until) - time).TotalSeconds;
            // A deadline farther off than the configured cooldown plus one second is ignored, so
            // lowering CommandCooldown cannot leave an animal waiting longer than the new value.
            return left > 0 && left <= CommandCooldown.Value + 1f ? (float)left : 0f;
        }

        /// <summary>Послушался — начинает ждать паузу, уменьшенную множителем.</summary>
        private static void Obeyed(Player player, Link link, float pauseFactor)
        {
            if (ZNet.instance == null || link.View == null || !link.View.IsValid()) return;
            // The factor is clamped to 0..1, so callers can only shorten the pause.
            var pause = Cooldown(player, link) * Mathf.Clamp01(pauseFactor);
            // A zero pause stores 0, the same "no deadline" value that Remaining and EndPause
            // check for.
            link.View.GetZDO().Set(ReadyHash, pause <= 0f ? 0L : ZNet.instance.GetTime().AddSeconds(pause).Ticks);
        }

        /// <summary>Снимает паузу; ключ пишет владелец объекта зверя.</summary>
        internal static void EndPause(Link link)
        {
            // Already clear: no ownership claim or write is needed.
            if (link.View == null || !link.View.IsValid() || link.View.GetZDO().GetLong(ReadyHash) == 0L) return;
            // Ownership is taken before writing, since only the owner's ZDO write should stand.
            if (!link.View.IsOwner()) link.View.ClaimOwnership();
            link.View.GetZDO().Set(ReadyHash, 0L);
        }

        /// <summary>Готовность строкой под шкалой силы: сколько ждать или с какого уровня слушается.</summary>
        internal static string Status(Player player, Link link)
        {
            // Uses the same checks as Ready, but words them for the hover line and shows the full
            // cooldown when ready.
            if (Care.Enabled.Value && Care.AnimalLevelExact(link.Tame) < CommandMinLevel.Value) return GcLoc.Get("gcls_hover_cmd_level", CommandMinLevel.Value);
            var left = Remaining(link);
            return left > 0f ? GcLoc.Get("gcls_hover_cmd_wait", Mathf.CeilToInt(left)) : GcLoc.Get("gcls_hover_cmd_ready", Mathf.CeilToInt(Cooldown(player, link)));
        }

        /// <summary>Приказ идти туда, куда указывает игрок.</summary>
        internal static void Send(Player player, ItemDrop.ItemData held)
        {
            // Checks run in order: link, readiness, aim point; each refusal is reported in the
            // top-left.
            var link = CommandLink(player, held);
            if (link == null) return;
            var name = link.Tame.GetHoverName();
            if (!Ready(link, name, out var refusal))
            {
                Gc.TopLeft(refusal);
                return;
            }
            if (!Aim(out var point))
            {
                Gc.TopLeft(GcLoc.Get("gcls_cmd_no_point", name));
                return;
            }
            // A factor of 1 applies the full cooldown.
            TrySend(player, link, point, 1f, out var message);
            Gc.TopLeft(message);
        }

        /// <summary>Приказ на точку: дальняя точка подтягивается к длине верёвки, без пути к ней приказ не принимается.</summary>
        internal static bool TrySend(Player player, Link link, Vector3 point, float pauseFactor, out string message)
        {
            var name = link.Tame.GetHoverName();
            if (!Ready(link, name, out message)) return false;
            var holder = player.transform.position;
            var reach = FreeReach(link);
            // Only horizontal distance counts. With reach 8 and the point 6 m along x and 10 m
            // along z from the holder, the distance is 11.66, so the point moves to (4.12, 6.86)
            // and its height is found again by Ground.
            var offset = new Vector3(point.x - holder.x, 0f, point.z - holder.z);
            var shortened = offset.magnitude > reach;
            if (shortened)
            {
                point = holder + offset.normalized * reach;
                point.y = Ground(point, holder.y);
            }
            // The path is tested after shortening, so the clamped point is the one that must be
            // reachable; with no Ai the test is skipped.
            if (link.Ai != null && !link.Ai.HavePath(point))
            {
                message = GcLoc.Get("gcls_cmd_no_path", name);
                return false;
            }
            // Clearing first keeps only one active order.
            link.ClearCommands();
            link.PaidOut = link.Shortened ? 1f : 0f;
            link.GoTo = point;
            link.GoToSince = Time.time;
            // The cooldown starts only after every check has passed, so refused orders cost
            // nothing.
            Obeyed(player, link, pauseFactor);
            message = shortened ? GcLoc.Get("gcls_cmd_go_short", name, reach.ToString("0.#")) : GcLoc.Get("gcls_cmd_go", name);
            return true;
        }

        /// <summary>Приказ атаковать существо под прицелом игрока.</summary>
        internal static void Sic(Player player, ItemDrop.ItemData held)
        {
            var link = CommandLink(player, held);
            if (link == null) return;
            TrySic(player, link, player.GetHoverCreature(), 1f, out var message);
            Gc.TopLeft(message);
        }

        /// <summary>Травля: слушает, когда цель — враг, не слишком далеко от зверя и в досягаемости от хозяина.</summary>
        internal static bool TrySic(Player player, Link link, Character target, float pauseFactor, out string message)
        {
            var name = link.Tame.GetHoverName();
            // Checks run in order: ability to attack, readiness, target validity, enmity, distance
            // from the animal, then distance from the holder.
            if (!Young.CanAttack(link))
            {
                message = GcLoc.Get("gcls_cmd_cant_attack", name);
                return false;
            }
            if (!Ready(link, name, out message)) return false;
            // Sic passes the creature under the crosshair, which may be null.
            if (target == null || target.IsDead() || target == link.Animal)
            {
                message = GcLoc.Get("gcls_cmd_no_target", name);
                return false;
            }
            // Players, tamed creatures, training dummies, creatures with m_aiSkipTarget and
            // anything SpeciesLink does not count as an enemy are refused.
            if (target.IsPlayer() || target.IsTamed() || !SpeciesLink.EnemyForOrder(link.Animal, target) || target.GetFaction() == Character.Faction.TrainingDummy || target.m_aiSkipTarget)
            {
                message = GcLoc.Get("gcls_cmd_not_enemy", name, target.GetHoverName());
                return false;
            }
            if (Vector3.Distance(link.Animal.transform.position, target.transform.position) > ChaseDistance.Value)
            {
                message = GcLoc.Get("gcls_cmd_too_far", name, ChaseDistance.Value.ToString("0"));
                return false;
            }
            // FightReach is DragFrom + 2, so a DragFrom of 10 allows targets within 12 m of the
            // holder.
            if (Vector3.Distance(link.Holder.transform.position, target.transform.position) > FightReach(link))
            {
                message = GcLoc.Get("gcls_cmd_out_of_reach", name, FightReach(link).ToString("0"));
                return false;
            }
            link.ClearCommands();
            link.PaidOut = link.Shortened ? 1f : 0f;
            link.AttackTarget = target;
            link.AttackSince = Time.time;
            Obeyed(player, link, pauseFactor);
            message = GcLoc.Get("gcls_cmd_attack", name, target.GetHoverName());
            return true;
        }

        /// <summary>Приказ идти снимается, когда хозяин отошёл от точки дальше свободы верёвки или зверь долго не добирается. Цель убитая, пропавшая или ушедшая далеко отпускается, как и после долгой погони без ударов.</summary>
        internal static void Check(Link link)
        {
            if (link.GoTo.HasValue)
            {
                var point = link.GoTo.Value;
                // && binds tighter than ||: the order is dropped when the holder is more than
                // FreeUntil + 0.5 m from the point horizontally, or when it is still unreached
                // after 20 s.
                if (Utils.DistanceXZ(link.Holder.transform.position, point) > link.FreeUntil + 0.5f || !link.GoToReached && Time.time - link.GoToSince > GoToTimeout)
                {
                    link.GoTo = null;
                    link.GoToReached = false;
                }
            }
            var target = link.AttackTarget;
            // ReferenceEquals sees a destroyed Unity object as still set, while Unity's == reports
            // it as null, so a destroyed target is caught here and cleared. The timeout needs both
            // 30 s since the order and 30 s since the animal's last attack.
            if (!ReferenceEquals(link.AttackTarget, null) && (target == null || target.IsDead() || !target.gameObject.activeInHierarchy || Vector3.Distance(link.Animal.transform.position, target.transform.position) > ChaseDistance.Value || Vector3.Distance(link.Holder.transform.position, target.transform.position) > FightReach(link) || Time.time - link.AttackSince > AttackTimeout && link.Animal.GetTimeSinceLastAttack() > AttackTimeout))
                link.AttackTarget = null;
        }

        /// <summary>Куда указывает взгляд: в счёт идут скала, стена, постройка, земля. Звери и игроки в маску не входят.</summary>
        internal static bool Aim(out Vector3 point)
        {
            // A 60 m camera ray ignores triggers; with no camera or no hit it returns false and
            // the point stays zero.
            point = Vector3.zero;
            var camera = GameCamera.instance;
            if (camera == null) return false;
            if (aimMask == 0) aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            var t = camera.transform;
            if (!Physics.Raycast(t.position, t.forward, out var hit, 60f, aimMask, QueryTriggerInteraction.Ignore)) return false;
            point = hit.point;
            return true;
        }

        /// <summary>Дальность приказа идти: на полметра ближе свободной длины; драка — на два метра дальше рывка.</summary>
        internal static float FreeReach(Link link) => Mathf.Max(1f, FreeUntil(link.FullStrainFrom) - 0.5f);
        /// <summary>
        /// Two metres beyond DragFrom.
        /// </summary>
        internal static float FightReach(Link link) => link.DragFrom + 2f;

        /// <summary>
        /// Same clamp as TrySend, without a path check; a point already within reach keeps its own
        /// height.
        /// </summary>
        internal static Vector3 Within(Vector3 holder, Vector3 point, float reach)
        {
            var offset = new Vector3(point.x - holder.x, 0f, point.z - holder.z);
            if (offset.magnitude <= reach) return point;
            var clamped = holder + offset.normalized * reach;
            clamped.y = Ground(clamped, holder.y);
            return clamped;
        }

        internal static float Ground(Vector3 at, float fallback)
        {
            if (aimMask == 0) aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            // The ray starts 20 m above the fallback height and runs 60 m, so it finds surfaces
            // from 20 m above to 40 m below; with no hit it returns the fallback.
            return Physics.Raycast(new Vector3(at.x, fallback + 20f, at.z), Vector3.down, out var hit, 60f, aimMask, QueryTriggerInteraction.Ignore) ? hit.point.y : fallback;
        }

        /// <summary>
        /// Shift с верёвкой в руке: колесо мыши меняет длину верёвки, а не зум камеры.
        /// </summary>
        internal static bool WheelTaken;

        internal static void TickWheel()
        {
            // Cleared on every call, so the zoom patch sees only this call's result.
            WheelTaken = false;
            var player = Player.m_localPlayer;
            if (player == null || !Input.GetKey(KeyCode.LeftShift) || Gc.TextInputActive() || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || Hud.InRadial()) return;
            var held = Held(player);
            if (held == null) return;
            // Set before the scroll check, so zoom is blocked for as long as Shift is held with a
            // leash.
            WheelTaken = true;
            var wheel = ZInput.GetMouseScrollWheel();
            if (Mathf.Abs(wheel) < 0.0001f) return;
            var link = Links.ForItem(held);
            if (link == null || link.Holder != player || link.Item == null)
            {
                // This message repeats at most once every 2 s.
                if (Time.time >= nextNoAnimal)
                {
                    nextNoAnimal = Time.time + 2f;
                    Gc.TopLeft(GcLoc.Get("gcls_len_no_animal"));
                }
                return;
            }
            var tier = link.Tier;
            var quality = link.Item.m_quality;
            var max = MinLength(tier, quality);
            // One step per scroll, clamped between ShortestLength and the value from MinLength.
            var value = Mathf.Clamp(SetLength(tier, link.Item, quality) + (wheel > 0f ? LengthStep : -LengthStep), ShortestLength, max);
            // At the maximum the key is removed; otherwise it is stored with invariant culture, so
            // the separator is always a dot, for example 7.25 → "7.25".
            if (value >= max - 0.001f) link.Item.m_customData.Remove("gc_leash_len");
            else link.Item.m_customData["gc_leash_len"] = value.ToString("0.##", CultureInfo.InvariantCulture);
            var ratio = LengthRatio(tier, link.Item, quality);
            // Full length and strain point are scaled by the new ratio, shown with the wear
            // factor.
            Gc.TopLeft(GcLoc.Get("gcls_len_set", (max * ratio).ToString("0.#"), (link.FullStrainFrom * ratio).ToString("0.#"), WearFactor(tier, link.Item, quality).ToString("0.##")));
        }

        internal static void Hint(Player player, ItemDrop.ItemData item)
        {
            if (Time.time < nextHint) return;
            nextHint = Time.time + HintPause;
            var link = Links.ForItem(item);
            // Names the animal only when the item is linked to this player.
            var name = link != null && link.Holder == player && link.Tame != null ? link.Tame.GetHoverName() : "";
            Gc.TopLeft(name.Length > 0 ? GcLoc.Get("gcls_hand_hint", name) : GcLoc.Get("gcls_hand_hint_idle"));
        }
    }

    /// <summary>Яркость мотка верёвки в руке следует за окружающим светом.</summary>
    public class LeashHandCoil : MonoBehaviour
    {
        /// <summary>
        /// Found lazily on the first due update; if none exists, the component disables itself.
        /// </summary>
        private LineRenderer line;
        private float next;

        private void Update()
        {
            // Colour is updated twice a second, not every frame.
            if (Time.time < next) return;
            next = Time.time + 0.5f;
            if (line == null)
            {
                line = GetComponentInChildren<LineRenderer>();
                if (line == null) { enabled = false; return; }
            }
            var ambient = RenderSettings.ambientLight;
            // Brightness is the strongest ambient channel × 1.6, kept within 0.2..1, so an ambient
            // maximum of 0.3 gives 0.48.
            var light = Mathf.Clamp(ambient.maxColorComponent * 1.6f, 0.2f, 1f);
            line.startColor = line.endColor = new Color(light, light, light, 1f);
        }
    }
}
