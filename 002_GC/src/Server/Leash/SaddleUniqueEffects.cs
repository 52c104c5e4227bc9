using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GC.Shared;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace GC.Server.Leash;

/**
 * Die Sonderwirkungen der Sättel am gerittenen Tier: Sprung, Angriff,
 * Niedertrampeln, Gleiten, Feuer- und Giftschutz, Herdenfrieden mit wilden
 * Loxen, Funkenflug und die Anbindung an EpicLoot.
 */
internal static class SaddleUniqueEffects
{
	private const string SprintAbility = "GC_SaddleSprint";
	private const string SprintIcon = "GC_SaddleSprintIcon";
	private const string ProviderId = "GC_Tiere.Saddle";
	internal const float SprintFactor = 2f;
	private const float SprintCooldown = 20f;
	/** Höchste Sinkgeschwindigkeit des Tieres beim Gleiten. */
	private const float GlideFall = 2f;
	private const float AttackLock = 0.8f;
	private const float FacingTime = 0.6f;
	/** Sekunden, bis dasselbe Tier wieder niedergetrampelt werden darf. */
	private const float TrampleRepeat = 2f;
	/** Schonfrist nach dem Abstieg, in der noch kein Fallschaden zählt. */
	private const float FallGrace = 10f;
	internal static readonly int HerdHash = "gc_saddle_herd".GetStableHashCode();
	private static readonly int LoxHash = "Lox".GetStableHashCode();
	private static readonly int LoxCalfHash = "Lox_Calf".GetStableHashCode();

	/** Taste für den Funkenflug, wenn EpicLoot keine Fähigkeiten-Leiste hat. */
	internal static ConfigEntry<KeyboardShortcut> SprintKey = null!;

	internal static void Init(ConfigFile config)
	{
		SprintKey = Gc.Bind(config, "9 - Saddles", "SprintKey", new KeyboardShortcut(KeyCode.G), "Funkensattel (EpicLoot, nur Asksvin): Taste für den Funkenflug, nur wenn EpicLoot keine Fähigkeiten-Leiste hat (ältere Fassung). Sonst gilt die Taste in EpicLoots Leiste.");
		PrefabManager.OnVanillaPrefabsAvailable += SetupEpicLoot;
		PatchLoot();
	}

	private static int frame = -1;
	private static Character? mount;
	private static Sadle? saddle;
	private static BondStats ride = BondStats.None;

	/** Einmal je Bild: das Tier, das der lokale Spieler reitet, und seine Bindung. */
	private static void Refresh()
	{
		// Several hooks call this in one frame; the frame counter makes the lookup run once per
		// frame and returns the cached mount, saddle and bond otherwise.
		if (frame == Time.frameCount) return;
		frame = Time.frameCount;
		mount = null;
		saddle = null;
		ride = BondStats.None;
		var player = Player.m_localPlayer;
		if (!LeashMagic.Available || player == null) return;
		if (player.m_doodadController is not Sadle sadle || !sadle.IsValid()) return;
		var character = sadle.GetCharacter();
		if (character == null) return;
		mount = character;
		saddle = sadle;
		ride = Saddles.Bond(character);
	}

	/** Das Tier, das der lokale Spieler gerade reitet. */
	internal static Character? LocalMount { get { Refresh(); return mount; } }
	internal static BondStats LocalRide { get { Refresh(); return ride; } }

	/** Die Bindung eines gezähmten Tieres, das gerade geritten wird. */
	internal static BondStats MountBond(Character animal)
	{
		// Players, wild animals and untamed ones never have a bond, so all saddle effects are
		// skipped for them.
		if (animal == null || !LeashMagic.Available || animal.IsPlayer() || !animal.IsTamed()) return BondStats.None;
		var ai = animal.m_baseAI;
		var tameable = ai != null ? ai.m_tamable : null;
		var sattel = tameable != null ? tameable.m_saddle : null;
		// The saddle must be active and have a rider; an unridden saddled animal gets no effects.
		if (sattel == null || !sattel.isActiveAndEnabled || !sattel.HaveValidUser()) return BondStats.None;
		return Saddles.Bond(animal);
	}

	internal static BondStats RideBond(Character? character)
	{
		if (character == null) return BondStats.None;
		// The local rider gets the bond of the mount he sits on; any other character is treated as
		// a possibly ridden animal and checked through its own saddle.
		if (character == Player.m_localPlayer) return LocalRide;
		return MountBond(character);
	}

	private static readonly HashSet<string> Reported = new();

	private static void Report(string part, Exception e)
	{
		if (Reported.Add(part))
		{
			Plugin.Log.LogWarning($"Sondersättel ({part}): {e}");
		}
	}

	/** Je Bild vom Kern: Absteigen erkennen, Fallschaden-Schonfrist ablaufen lassen,
	 *  Herden-Flag und Schutz setzen, Funkenflug über die eigene Taste. */
	internal static void Tick() => LeashAnchor.Module?.Guard("Sondersättel", TickAction);

	private static readonly Action TickAction = TickLocal;
	private static bool wasRiding;
	private static Character? lastMount;
	private static bool lastJumpRide;
	private static float graceFrom;
	private static float graceUntil;
	private static float nextCleanup;

	/** Zuletzt niedergetrampelte Opfer mit der Zeit des Stoßes. */
	private static readonly Dictionary<Character, float> Trampled = new();
	private static readonly List<Character> TrampledOld = new();

	private static void TickLocal()
	{
		var player = Player.m_localPlayer;
		if (player == null) return;
		Refresh();
		var current = mount;
		var bond = ride;
		var riding = current != null;
		// A change of mount without a frame in between still counts as a dismount, so grace, air
		// jump, target and sprint never carry over to a different animal.
		if (wasRiding && (!riding || current != lastMount)) OnDismount(player);
		wasRiding = riding;
		lastMount = current;
		lastJumpRide = riding && bond.MountJump;
		// The grace ends at its deadline or, once at least half a second has passed since
		// dismounting, as soon as the player touches ground; the half second keeps the first
		// grounded frame after dismounting from ending the grace before the fall starts.
		if (graceUntil > 0f && !riding && (Time.time >= graceUntil || Time.time > graceFrom + 0.5f && player.IsOnGround())) graceUntil = 0f;
		SetHerdFlag(player, riding && bond.MountHerdPeace);
		if (riding)
		{
			if (bond.MountFireproof)
			{
				Cleanse(player, SEMan.s_statusEffectBurning);
				Cleanse(current!, SEMan.s_statusEffectBurning);
			}
			if (bond.MountDeathRide > 0f)
			{
				Cleanse(player, SEMan.s_statusEffectPoison);
				Cleanse(current!, SEMan.s_statusEffectPoison);
			}
		}
		if (providerReady && UpdateProvided(current)) RefreshAbilities(player);
		if (riding && !abilityReady && bond.MountSprint > 0f && Gc.Down(SprintKey) && player.TakeInput()) SprintByKey();
		if (Time.time >= nextCleanup)
		{
			nextCleanup = Time.time + 5f;
			CleanTrampled();
		}
	}

	/** Nach dem Absteigen: Fallschaden-Schonfrist nach einem Sprungsattel, Luftsprung,
	 *  Ziel und Funkenflug zurücksetzen. */
	private static void OnDismount(Player player)
	{
		if (lastJumpRide)
		{
			graceFrom = Time.time;
			graceUntil = Time.time + FallGrace;
			// Resetting the peak altitude to the current height measures fall distance from the
			// dismount point, so height gained while riding a jumping mount does not count as a
			// fall.
			player.m_maxAirAltitude = player.transform.position.y;
		}
		airJumpUsed = false;
		facing = null;
		sprinting = null;
	}

	/** Das Herden-Flag an der Spielerfigur, nur am Besitzer geschrieben. */
	private static void SetHerdFlag(Player player, bool on)
	{
		var view = player.m_nview;
		// Only the owner may write the player's synced object; other clients read the flag in
		// HerdAnywhere and InHerd.
		if (view == null || !view.IsValid() || !view.IsOwner()) return;
		var zdo = view.GetZDO();
		// The flag is only written when it changes, so the synced object is not marked dirty every
		// frame.
		if (zdo.GetBool(HerdHash) != on) zdo.Set(HerdHash, on);
	}

	private static void Cleanse(Character character, int hash)
	{
		var view = character.m_nview;
		var manager = character.GetSEMan();
		// Only the owner of a character removes its effects, so each status effect is removed on
		// one client only.
		if (view != null && view.IsValid() && view.IsOwner() && manager != null && manager.HaveStatusEffect(hash)) manager.RemoveStatusEffect(hash, true);
	}

	/** Aus den Steuerbefehlen des Reiters: Sprung und Angriff gehen an das Tier,
	 *  wenn der Sattel es erlaubt. */
	internal static void OnControls(Player player, ref bool attack, ref bool attackHold, ref bool jump)
	{
		Refresh();
		var animal = mount;
		if (animal == null) return;
		var bond = ride;
		try
		{
			// Jump is cleared before the animal jumps so the rider does not also jump; with a jump
			// saddle the jump input always belongs to the animal.
			if (bond.MountJump & jump)
			{
				jump = false;
				Jump(animal, bond);
			}
			// A held attack is swallowed as well, so the rider never swings while the mount has
			// the attack; only a fresh press starts the animal's attack.
			if (bond.MountAttack && (attack | attackHold))
			{
				if (attack) Attack(player, animal);
				attack = false;
				attackHold = false;
			}
		}
		catch (Exception e)
		{
			Report("Sattel-Tasten", e);
		}
	}

	// -- Sprung: vom Boden, mit dem Himmelsritt einmal auch aus der Luft ---------

	/** Sprung des Tieres: am Boden, mit dem Himmelsritt einmal auch in der Luft;
	 *  nicht im Angriff, Taumel, Stoß, Ausweichen oder Wasser. */
	private static void Jump(Character animal, BondStats bond)
	{
		var view = animal.m_nview;
		if (view == null || !view.IsValid() || !view.IsOwner()) return;
		if (animal.IsDead() || animal.IsSwimming() || animal.InAttack() || animal.IsStaggering() || animal.IsKnockedBack() || animal.InDodge()) return;
		var onGround = animal.IsOnGround();
		// In the air a jump needs the sky ride and an unused air jump; FixedTick frees it again on
		// landing.
		if (!onGround && (!bond.MountSkyRide || airJumpUsed)) return;
		// Horizontal speed is kept and only the vertical part is replaced, so a jump at a gallop
		// carries the animal forward.
		var velocity = animal.m_body.linearVelocity;
		velocity.y = JumpSpeed(animal);
		animal.ForceJump(velocity, false);
		animal.m_jumpEffects.Create(animal.transform.position, animal.transform.rotation, animal.transform, 1f, -1, animal.GetZDOID());
		if (!onGround) airJumpUsed = true;
	}

	/** Sprunggeschwindigkeit aus der halben Körperhöhe des Tieres (1,2 bis 2,5 m),
	 *  v = sqrt(2gh). */
	private static float JumpSpeed(Character animal)
	{
		var collider = animal.m_collider;
		// Half the collider height, clamped to 1.2..2.5 m, with 2 m assumed without a collider
		// (giving 1 m, clamped to 1.2 m).
		var hoehe = Mathf.Clamp((collider != null ? collider.bounds.size.y : 2f) * 0.5f, 1.2f, 2.5f);
		var gravity = Physics.gravity.magnitude;
		// Example: gravity 20 and a 4 m tall animal give h = 2 m and v = sqrt(2 * 20 * 2) ≈ 8.9
		// m/s. A gravity of 1 or less falls back to 20 so the speed never becomes near zero.
		return Mathf.Sqrt(2f * (gravity > 1f ? gravity : 20f) * hoehe);
	}

	private static bool JumpHeld()
	{
		var player = Player.m_localPlayer;
		return player != null && player.TakeInput() && (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump"));
	}

	/** Der eine Luftsprung ist verbraucht, bis das Tier wieder landet. */
	private static bool airJumpUsed;

	// -- Angriff: Nahkampf und Zielwahl gehen an das Tier --------------------------
	private static float nextAttack;
	/** Gewähltes Ziel, auf das das Tier bis zum Ablauf des Festhaltens schaut. */
	private static Character? facing;
	/** Das Tier, das das Ziel festhält. */
	private static Character? facingMount;
	private static float facingUntil;

	/** Angriff des Tieres auf das Ziel im Blick des Reiters, mit der besten Waffe. */
	private static void Attack(Player rider, Character animal)
	{
		if (Time.time < nextAttack || animal is not Humanoid humanoid) return;
		var view = animal.m_nview;
		var baseAi = animal.m_baseAI;
		if (view == null || !view.IsValid() || !view.IsOwner() || baseAi == null) return;
		if (animal.IsDead() || animal.InAttack() || animal.IsStaggering()) return;
		var target = AimTarget(rider, humanoid);
		// With a target the best weapon is chosen for it; without one a weapon is only equipped if
		// the animal holds none, so the current one stays.
		if (target != null || humanoid.GetCurrentWeapon() == null) humanoid.EquipBestWeapon(target, null, null, null);
		var weapon = humanoid.GetCurrentWeapon();
		if (weapon == null || !baseAi.CanUseAttack(weapon)) return;
		if (target != null) Face(animal, target.transform.position);
		if (humanoid.StartAttack(target, false))
		{
			// Only a started attack sets the lock of AttackLock seconds and the facing hold; a
			// refused attack can be retried on the next press.
			nextAttack = Time.time + AttackLock;
			facing = target;
			facingMount = animal;
			facingUntil = Time.time + FacingTime;
		}
	}

	/** Ziel des Angriffs: der nächste Feind im Blick des Reiters, bis 60 Grad zur
	 *  Seite. Die Reichweite kommt aus den Waffen des Tieres. */
	internal static Character? AimTarget(Player rider, Humanoid animal)
	{
		// At least 2 m, raised to the longest enemy weapon range, then widened by the animal's
		// radius plus 1 m so close targets at its flank still count.
		var range = 2f;
		foreach (var item in animal.GetInventory().GetAllItems())
		{
			if (item == null || !item.IsWeapon() || item.m_shared.m_aiTargetType != ItemDrop.ItemData.AiTarget.Enemy) continue;
			range = Mathf.Max(range, item.m_shared.m_aiAttackRange);
		}
		range += animal.GetRadius() + 1f;
		var look = rider.GetLookDir();
		look.y = 0f;
		// A look direction almost straight up or down leaves nearly nothing after flattening; the
		// animal's own forward is used then.
		if (look.sqrMagnitude < 0.01f)
		{
			look = animal.transform.forward;
			look.y = 0f;
		}
		look.Normalize();
		var origin = animal.transform.position;
		Character? best = null;
		var bestScore = float.MaxValue;
		foreach (var candidate in Character.GetAllCharacters())
		{
			if (candidate == null || candidate == animal || candidate == rider || candidate.IsDead() || !BaseAI.IsEnemy(animal, candidate)) continue;
			var offset = candidate.transform.position - origin;
			// Candidates more than 4 m above or below are ignored, so enemies on ledges or beneath
			// are not picked.
			if (Mathf.Abs(offset.y) > 4f) continue;
			offset.y = 0f;
			var distance = offset.magnitude - candidate.GetRadius();
			if (distance > range) continue;
			// A candidate standing on the animal counts as straight ahead.
			var angle = offset.sqrMagnitude > 0.01f ? Vector3.Angle(look, offset) : 0f;
			if (angle > 60f) continue;
			// Angle and distance are each scaled to 0..1 and added; example with range 5: 30
			// degrees at 2 m gives 0.5 + 0.4 = 0.9, beating 0 degrees at 5 m with 1.0.
			var score = angle / 60f + Mathf.Max(0f, distance) / range;
			if (score < bestScore)
			{
				bestScore = score;
				best = candidate;
			}
		}
		return best;
	}

	/** Das Tier dreht sich waagerecht zum Punkt. */
	internal static void Face(Character animal, Vector3 point)
	{
		var direction = point - animal.transform.position;
		direction.y = 0f;
		// A point on top of the animal gives no direction and leaves it facing as it was.
		if (direction.sqrMagnitude < 0.01f) return;
		direction.Normalize();
		var rotation = Quaternion.LookRotation(direction);
		animal.transform.rotation = rotation;
		// The rigidbody rotation is set too, so the physics step does not turn the animal back.
		animal.m_body.rotation = rotation;
		animal.SetLookDir(direction);
	}

	/** Das Tier hält für kurze Zeit den Blick auf das Ziel. */
	internal static void HoldFacing(Character animal, Character target)
	{
		facing = target;
		facingMount = animal;
		facingUntil = Time.time + FacingTime;
	}

	/** Hält den Blick des Tieres nach dem Angriff auf das Ziel, bis die Zeit
	 *  abläuft oder das Ziel tot ist. */
	internal static void KeepFacing(Sadle sadle)
	{
		if (facing == null || Time.time >= facingUntil) return;
		var animal = sadle.m_character;
		// The hold belongs to one animal; after switching mounts the old target is not applied to
		// the new one.
		if (animal == null || animal != facingMount) return;
		if (facing.IsDead())
		{
			facing = null;
			return;
		}
		var look = facing.transform.position - animal.transform.position;
		look.y = 0f;
		if (look.sqrMagnitude > 0.01f) animal.SetLookDir(look.normalized);
	}

	// -- Niedertrampeln: im Galopp auframmen ---------------------------------------
	/** Nur im Galopp am Boden: Feinde direkt vor dem Tier kriegen stumpfen Schaden und
	 *  taumeln, jedes Opfer nur alle zwei Sekunden. Keine Spieler, Zahmen und Bosse. */
	private static float nextTrample;

	private static void Trample(Character animal, Sadle sadle, float damage)
	{
		// Checks run at most every 0.1 s, however often the physics step runs.
		if (Time.time < nextTrample) return;
		nextTrample = Time.time + 0.1f;
		if (sadle.m_speed != Sadle.Speed.Run || !animal.IsOnGround() || animal.IsSwimming()) return;
		var forward = animal.transform.forward;
		forward.y = 0f;
		var velocity = animal.GetVelocity();
		velocity.y = 0f;
		// The animal must move at least 60 percent of its run speed, and never under 2 m/s;
		// example run speed 8 gives 4.8 m/s.
		var fast = Mathf.Max(2f, animal.m_runSpeed * 0.6f);
		if (forward.sqrMagnitude < 0.01f || velocity.magnitude < fast) return;
		forward.Normalize();
		var origin = animal.transform.position;
		var radius = animal.GetRadius();
		foreach (var candidate in Character.GetAllCharacters())
		{
			if (candidate == null || candidate == animal || candidate.m_nview == null || !candidate.m_nview.IsValid() || candidate.IsDead() || candidate.IsPlayer() || candidate.IsTamed() || candidate.IsBoss() || candidate.m_baseAI is not MonsterAI || !BaseAI.IsEnemy(animal, candidate)) continue;
			var offset = candidate.transform.position - origin;
			if (Mathf.Abs(offset.y) > 3f) continue;
			offset.y = 0f;
			var candidateRadius = candidate.GetRadius();
			var forwardDistance = Vector3.Dot(offset, forward);
			// Only victims in front and no farther than both radii plus 1 m along the heading.
			if (forwardDistance <= 0f || forwardDistance > radius + candidateRadius + 1f) continue;
			// Sideways the strip is the animal's radius plus half the victim's, so glancing
			// contacts are not hit.
			if ((offset - forward * forwardDistance).magnitude > radius + candidateRadius * 0.5f) continue;
			// Each victim is hit at most once per TrampleRepeat seconds, even when several strikes
			// fall within that time.
			if (Trampled.TryGetValue(candidate, out var struckAt) && Time.time - struckAt < TrampleRepeat) continue;
			Trampled[candidate] = Time.time;
			var hit = new HitData
			{
				m_point = candidate.GetCenterPoint(),
				m_dir = forward,
				m_pushForce = 30f,
				m_hitType = HitData.HitType.EnemyHit
			};
			hit.m_damage.m_blunt = damage;
			hit.SetAttacker(animal);
			candidate.Damage(hit);
			candidate.Stagger(forward);
		}
	}

	private static void CleanTrampled()
	{
		if (Trampled.Count == 0) return;
		TrampledOld.Clear();
		foreach (var pair in Trampled)
		{
			// Destroyed Unity objects compare equal to null, so their entries are dropped with the
			// expired ones.
			if (pair.Key == null || Time.time - pair.Value >= TrampleRepeat) TrampledOld.Add(pair.Key);
		}
		// Removal goes through a separate list because a dictionary cannot change while it is
		// enumerated.
		foreach (var old in TrampledOld) Trampled.Remove(old);
		TrampledOld.Clear();
	}

	// -- Freier Lauf: ohne Feind in der Nähe ---------------------------------------
	private static Character? freeRunMount;
	private static float freeRunCheck;
	private static bool freeRunClear;

	/** Wahr, wenn kein Feind in der Reichweite des Sattels ist (halbsekündlich neu
	 *  geprüft, nicht im Wasser). */
	internal static bool FreeRun(Sadle sadle)
	{
		var animal = sadle.m_character;
		if (animal == null || animal.IsSwimming()) return false;
		var bond = Saddles.Bond(animal);
		if (bond.MountFreeRun <= 0f) return false;
		// The result is cached for half a second; a different mount forces a fresh check at once.
		if (animal != freeRunMount || Time.time >= freeRunCheck)
		{
			freeRunMount = animal;
			freeRunCheck = Time.time + 0.5f;
			freeRunClear = !EnemyNear(animal, bond.MountFreeRun);
		}
		return freeRunClear;
	}

	private static bool EnemyNear(Character animal, float range)
	{
		var rangeSquared = range * range;
		var origin = animal.transform.position;
		foreach (var candidate in Character.GetAllCharacters())
		{
			if (candidate == null || candidate == animal || candidate.IsDead() || candidate.IsPlayer() || candidate.IsTamed() || candidate.m_baseAI is not MonsterAI) continue;
			if ((candidate.transform.position - origin).sqrMagnitude < rangeSquared && BaseAI.IsEnemy(animal, candidate)) return true;
		}
		return false;
	}

	// -- Gleiten und Niedertrampeln je Physikbild ----------------------------------

	/**
	 * Je Physikbild am Sattel des Reiters, nur am Eigner des Tieres: am Boden wird der
	 * Luftsprung wieder frei, in der Luft mit gehaltener Sprungtaste wird das Sinken
	 * auf GlideFall begrenzt (Himmelsritt, nicht im Wasser), danach das Niedertrampeln.
	 */
	internal static void FixedTick(Sadle sadle)
	{
		Refresh();
		var animal = mount;
		// Only the saddle the local player sits on, and only if the bond has any special mount
		// power.
		if (animal == null || sadle != saddle || !ride.UniqueMountAny) return;
		var view = animal.m_nview;
		if (view == null || !view.IsValid() || !view.IsOwner()) return;
		try
		{
			if (animal.IsOnGround())
			{
				airJumpUsed = false;
			}
			else if (ride.MountSkyRide && !animal.IsSwimming() && JumpHeld())
			{
				var body = animal.m_body;
				var velocity = body.linearVelocity;
				// Only falling faster than GlideFall is cut; rising and slower sinking stay
				// untouched.
				if (velocity.y < -GlideFall)
				{
					velocity.y = -GlideFall;
					body.linearVelocity = velocity;
				}
			}
			if (ride.MountTrample > 0f) Trample(animal, sadle, ride.MountTrample);
		}
		catch (Exception e)
		{
			Report("Sattel-Physik", e);
		}
	}

	/** Vom Schadenshaken: kein Fallschaden für den lokalen Spieler auf einem
	 *  Sprungsattel oder in der Schonfrist nach dem Abstieg. */
	internal static bool NoFallDamage(Character character)
	{
		// No fall damage for the whole ride on a jump saddle and during the grace after
		// dismounting.
		return character != null && character == Player.m_localPlayer && (LocalRide.MountJump || Time.time < graceUntil);
	}

	/** Prefab-Namen der Leinen und Pfeifen, beim ersten Gebrauch gefüllt. */
	private static HashSet<string>? tools;
	/** Tiefe der laufenden EpicLoot-Würfe. */
	private static int rolling;
	private static FieldInfo? leveledField;
	private static FieldInfo? flatLootField;
	private static FieldInfo? levelLootField;
	private static FieldInfo? itemField;
	private static readonly ConditionalWeakTable<object, object> BearTables = new();

	/** EpicLoot-Beute: Bärensättel fallen nur, wenn Bären zähmbar sind; Leinen und
	 *  Pfeifen stehen außerhalb der eigenen Tabellen auf der Sperrliste. */
	private static void PatchLoot()
	{
		if (!Chainloader.PluginInfos.ContainsKey("randyknapp.mods.epicloot")) return;
		try
		{
			var rollerType = AccessTools.TypeByName("EpicLoot.LootRoller");
			var tableType = AccessTools.TypeByName("EpicLoot.LootTable");
			var leveledType = AccessTools.TypeByName("EpicLoot.LeveledLootDef");
			var dropType = AccessTools.TypeByName("EpicLoot.LootDrop");
			var deniedType = AccessTools.TypeByName("EpicLoot.LootDenyList");
			leveledField = tableType != null ? AccessTools.Field(tableType, "LeveledLoot") : null;
			flatLootField = tableType != null ? AccessTools.Field(tableType, "Loot") : null;
			levelLootField = leveledType != null ? AccessTools.Field(leveledType, "Loot") : null;
			itemField = dropType != null ? AccessTools.Field(dropType, "Item") : null;
			var deniedGet = deniedType != null ? AccessTools.Method(deniedType, "IsDenied", new[] { typeof(string) }) : null;
			MethodInfo? rollMethod = null;
			if (rollerType != null && tableType != null)
			{
				foreach (var candidate in rollerType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
				{
					var parameters = candidate.GetParameters();
					// The overload is chosen by name, five parameters and a loot table as first
					// parameter; without a match the table patch is left out.
					if (candidate.Name == "RollLootTableInternal" && parameters.Length == 5 && parameters[0].ParameterType == tableType) rollMethod = candidate;
				}
			}
			var harmony = new Harmony("sollavex.gc.tiere");
			var deniedOk = TryPatch(harmony, deniedGet, postfix: nameof(DeniedPostfix));
			var rollOk = rollMethod != null && leveledField != null && levelLootField != null && itemField != null && TryPatch(harmony, rollMethod, prefix: nameof(RollPrefix), finalizer: nameof(RollFinalizer));
			if (deniedOk && rollOk)
			{
				Plugin.Log.LogInfo("Sättel: Bär- und Unbjørn-Sättel fallen nur, wenn Bären zähmbar sind (EpicLoot-Beute).");
				Plugin.Log.LogInfo("Tierleinen: Leinen und Pfeifen stehen nicht in EpicLoots Waffenbeute und Glücksspiel, nur in den eigenen Tabellen.");
			}
			else Plugin.Log.LogWarning($"Sättel: Beute-Sperre für Bärensättel nur teilweise angebunden (Sperrliste {deniedOk}, Tabellen {rollOk}); sie könnten fallen, obwohl Bären nicht zähmbar sind.");
		}
		catch (Exception e)
		{
			Plugin.Log.LogWarning($"Sättel: Beute-Sperre für Bärensättel nicht angebunden: {e.GetBaseException().Message}");
		}
	}

	private static bool TryPatch(Harmony harmony, MethodBase? original, string? prefix = null, string? postfix = null, string? finalizer = null)
	{
		if (original == null) return false;
		try
		{
			harmony.Patch(original,
				prefix: prefix != null ? new HarmonyMethod(typeof(SaddleUniqueEffects), prefix) : null,
				postfix: postfix != null ? new HarmonyMethod(typeof(SaddleUniqueEffects), postfix) : null,
				finalizer: finalizer != null ? new HarmonyMethod(typeof(SaddleUniqueEffects), finalizer) : null);
			return true;
		}
		catch (Exception e)
		{
			Plugin.Log.LogWarning($"Sättel: EpicLoot-Haken {original.DeclaringType?.Name ?? "?"}.{original.Name} nicht angebunden: {e.GetBaseException().Message}");
			return false;
		}
	}

	private static bool BearsTameable()
	{
		return LeashMagic.SpeciesEnabled == null || LeashMagic.SpeciesEnabled.Invoke("Bjorn");
	}

	private static bool IsBearSaddle(string? prefab)
	{
		return prefab == "GC_SaddleBjorn" || prefab == "GC_SaddleUnbjorn";
	}

	/** Ein Wurf aus einer Tabelle, die nur Bärensättel hält, fällt aus, solange Bären
	 *  nicht zähmbar sind. */
	private static bool RollPrefix(object lootTable)
	{
		// The depth is counted so that nested rolls are handled; the finalizer lowers it even when
		// the roll throws.
		rolling++;
		// Returning false skips the original roll, so a table holding only bear saddles drops
		// nothing while bears cannot be tamed.
		return BearsTameable() || !OnlyBearSaddles(lootTable);
	}

	private static void RollFinalizer()
	{
		// The guard keeps the depth from going negative if the finalizer runs without a matching
		// prefix.
		if (rolling > 0) rolling--;
	}

	/** Im Wurf sind Bärensättel gesperrt, solange Bären nicht zähmbar sind; außerhalb
	 *  davon Leinen und Pfeifen. */
	private static void DeniedPostfix(string prefabName, ref bool __result)
	{
		// Something EpicLoot already denies stays denied.
		if (__result) return;
		// Only while a roll runs: bear saddles are denied when bears are not tameable. Outside a
		// roll, leashes and whistles are denied instead, keeping them out of gambling and other
		// lookups.
		if (rolling > 0 ? IsBearSaddle(prefabName) && !BearsTameable() : IsLeashOrWhistle(prefabName)) __result = true;
	}

	private static bool IsLeashOrWhistle(string? prefab)
	{
		if (prefab == null) return false;
		if (tools == null)
		{
			tools = new HashSet<string>(StringComparer.Ordinal);
			// The set is built on first use, when the tier lists are filled; later changes to them
			// are not picked up.
			foreach (var tier in Plugin.Tiers) tools.Add(tier.PrefabName);
			foreach (var whistle in Whistles.Tiers) tools.Add(whistle.PrefabName);
		}
		return tools.Contains(prefab);
	}

	/** Hält die Tabelle Bärensättel und sonst nichts? Je Tabelle einmal gezählt. */
	private static bool OnlyBearSaddles(object? lootTable)
	{
		if (lootTable == null || leveledField == null || levelLootField == null || itemField == null) return false;
		// The table is the weak key, so the cache does not keep discarded tables alive; the result
		// is worked out once per table object.
		if (BearTables.TryGetValue(lootTable, out var known)) return known is bool only && only;
		var bear = 0;
		var other = 0;
		Count(flatLootField?.GetValue(lootTable) as IEnumerable, ref bear, ref other);
		if (leveledField.GetValue(lootTable) is IEnumerable levels)
		{
			foreach (var level in levels)
			{
				if (level != null) Count(levelLootField.GetValue(level) as IEnumerable, ref bear, ref other);
			}
		}
		// An empty table gives false, so its roll is never skipped.
		var result = bear > 0 && other == 0;
		BearTables.Add(lootTable, result);
		return result;
	}

	private static void Count(IEnumerable? drops, ref int bear, ref int other)
	{
		if (drops == null) return;
		foreach (var drop in drops)
		{
			if (drop == null) continue;
			if (IsBearSaddle(itemField!.GetValue(drop) as string)) bear++;
			else other++;
		}
	}

	/** Der Todesritt dämpft das Schleich-Ziel des lokalen Reiters um seinen
	 *  Prozentwert. */
	internal static void Stealth(Player player)
	{
		// The timer is zero only on the frame the game recomputes the stealth target, so the
		// factor applies once per update and not on every frame.
		if (player != Player.m_localPlayer || player.m_stealthFactorUpdateTimer != 0f) return;
		var deathRide = LocalRide.MountDeathRide;
		// Example: a value of 30 multiplies the stealth target by 0.7; 100 or more sets it to 0.
		if (deathRide > 0f) player.m_stealthFactorTarget *= Mathf.Clamp01(1f - deathRide / 100f);
	}

	/** Vom Trefferhaken: der Feuerschutz lässt Lava- und Glutschaden ganz ausfallen,
	 *  streicht Feuerschaden und Brennen; der Todesritt streicht Gift. */
	internal static bool OnHit(Character target, HitData hit)
	{
		if (!LeashMagic.Available) return true;
		var sonder = RideBond(target);
		if (sonder.MountFireproof)
		{
			// Returning false drops the whole hit, so ocean and cinder damage cause nothing else
			// either.
			if (hit.m_hitType == HitData.HitType.AshlandsOcean || hit.m_hitType == HitData.HitType.CinderFire) return false;
			hit.m_damage.m_fire = 0f;
			if (hit.m_statusEffectHash == SEMan.s_statusEffectBurning) hit.m_statusEffectHash = 0;
		}
		if (sonder.MountDeathRide > 0f)
		{
			hit.m_damage.m_poison = 0f;
			if (hit.m_statusEffectHash == SEMan.s_statusEffectPoison) hit.m_statusEffectHash = 0;
		}
		return true;
	}

	/** Dasselbe für den Schadenshaken, ohne die Zustände. */
	internal static bool OnDamage(Character target, HitData hit)
	{
		if (!LeashMagic.Available) return true;
		var sonder = RideBond(target);
		if (sonder.MountFireproof)
		{
			if (hit.m_hitType == HitData.HitType.AshlandsOcean || hit.m_hitType == HitData.HitType.CinderFire) return false;
			hit.m_damage.m_fire = 0f;
		}
		if (sonder.MountDeathRide > 0f) hit.m_damage.m_poison = 0f;
		return true;
	}

	/** Vom Statuseffekt-Haken: Brennen bzw. Gift greifen nicht, wenn der Sattel
	 *  davor schützt. */
	internal static bool Blocks(StatusEffect effect, Character? character)
	{
		if (character == null || !LeashMagic.Available) return false;
		var hash = effect.NameHash();
		if (hash != SEMan.s_statusEffectBurning && hash != SEMan.s_statusEffectPoison) return false;
		var bond = RideBond(character);
		return hash == SEMan.s_statusEffectBurning ? bond.MountFireproof : bond.MountDeathRide > 0f;
	}

	/** Berserker: unter halber Gesundheit richtet der Angreifer um den Prozentwert
	 *  mehr Schaden an. */
	internal static void Berserk(Character attacker, HitData hit)
	{
		if (!LeashMagic.Available) return;
		var bond = RideBond(attacker);
		// Example: 25 percent below half health multiplies all damage by 1.25.
		if (bond.MountBerserk > 0f && attacker.GetHealthPercentage() < 0.5f) hit.m_damage.Modify(1f + bond.MountBerserk / 100f);
	}

	// -- Herdenfrieden: wilde Loxe und Reiter mit Herdensattel ---------------------

	private static float herdCheck;
	private static bool herdAnywhere;

	/** Wahr, wenn eine Seite ein wilder Lox ist und die andere zur Herde gehört. */
	internal static bool HerdPeace(Character a, Character b)
	{
		// The cheap check for any player with the herd flag comes first, so the common case
		// without one skips the per-character checks.
		if (!HerdAnywhere() || a == null || b == null) return false;
		if (IsWildLox(a)) return InHerd(b);
		return IsWildLox(b) && InHerd(a);
	}

	private static bool HerdAnywhere()
	{
		if (Time.time >= herdCheck)
		{
			// The player scan runs at most every half second; a flag change can take up to that
			// long to count.
			herdCheck = Time.time + 0.5f;
			herdAnywhere = false;
			foreach (var player in Player.GetAllPlayers())
			{
				var view = player != null ? player.m_nview : null;
				if (view != null && view.IsValid() && view.GetZDO().GetBool(HerdHash))
				{
					herdAnywhere = true;
					break;
				}
			}
		}
		return herdAnywhere;
	}

	private static bool IsWildLox(Character character)
	{
		if (character.IsPlayer() || character.IsTamed()) return false;
		var view = character.m_nview;
		var zdo = view != null ? view.GetZDO() : null;
		var prefab = zdo != null ? zdo.GetPrefab() : 0;
		return prefab == LoxHash || prefab == LoxCalfHash;
	}

	/** Zur Herde gehört ein Spieler mit gesetztem Herden-Flag oder ein gerittenes Tier
	 *  mit Herdensattel. */
	private static bool InHerd(Character character)
	{
		if (character is Player player)
		{
			var view = player.m_nview;
			return view != null && view.IsValid() && view.GetZDO().GetBool(HerdHash);
		}
		return MountBond(character).MountHerdPeace;
	}

	// -- Funkenflug ----------------------------------------------------------------
	/** Der Funkenflug läuft bis sprintUntil für das Tier in sprinting; über die eigene
	 *  Taste mit Abklingzeit, sonst über EpicLoots Fähigkeiten-Leiste. */
	private static float sprintUntil;
	private static Character? sprinting;
	private static float sprintReady;
	private static bool abilityReady;

	internal static bool Sprinting(Character character)
	{
		// The sprint only counts on the current mount, so after dismounting or switching it ends
		// even if time remains.
		return Time.time < sprintUntil && character != null && character == sprinting && character == LocalMount;
	}

	/** Der Funkenflug geht nur auf einem lebenden Tier mit Funkensattel. */
	private static bool CanSprint()
	{
		Refresh();
		return mount != null && ride.MountSprint > 0f && !mount.IsDead();
	}

	private static void StartSprint()
	{
		Refresh();
		if (mount == null || ride.MountSprint <= 0f) return;
		sprinting = mount;
		sprintUntil = Time.time + ride.MountSprint;
	}

	/** Funkenflug über die eigene Taste; in der Abklingzeit die Restsekunden melden. */
	private static void SprintByKey()
	{
		if (Time.time < sprintReady)
		{
			Gc.TopLeft(GcLoc.Get("gcsd_sprint_wait", Mathf.CeilToInt(sprintReady - Time.time)));
			return;
		}
		if (CanSprint())
		{
			StartSprint();
			// The cooldown starts only after a sprint really began; a refused press costs nothing.
			sprintReady = Time.time + SprintCooldown;
		}
	}

	// -- EpicLoot: Ausrüstungs-Anbieter (gerittene Sättel gelten als ausgerüstet) --

	private static bool providerReady;
	private static MethodInfo? invalidateCache;
	private static Type? abilityController;
	private static MethodInfo? updateAbilities;
	private static string? providedData;
	private static readonly List<ItemDrop.ItemData> RiddenItems = new();
	private static readonly List<ItemDrop.ItemData> NoItems = new();

	/** Bindet den Anbieter und die Funkenflug-Fähigkeit an EpicLoots Schnittstelle,
	 *  sobald die Prefabs stehen; einmalig und nicht auf dem Headless-Server. */
	private static void SetupEpicLoot()
	{
		// Unsubscribing first makes this run once even if the event fires again.
		PrefabManager.OnVanillaPrefabsAvailable -= SetupEpicLoot;
		if (!LeashMagic.Available || Gc.IsHeadless || providerReady) return;
		try
		{
			var api = AccessTools.TypeByName("EpicLoot.API");
			var registerProvider = ApiMethod(api, "RegisterEquipmentProvider", 2);
			var registerAbility = ApiMethod(api, "RegisterProxyAbility", 2);
			var registerAsset = ApiMethod(api, "RegisterAsset", 2);
			invalidateCache = ApiMethod(api, "InvalidatePlayerEffectCache", 1);
			abilityController = AccessTools.TypeByName("EpicLoot.Abilities.AbilityController");
			updateAbilities = abilityController != null ? AccessTools.Method(abilityController, "UpdatePlayerAbilities") : null;
			if (registerProvider == null)
			{
				Plugin.Log.LogInfo($"Sättel: EpicLoot ohne Ausrüstungs-Anbieter, der Funkenflug geht über die eigene Taste ({SprintKey.Value}).");
				return;
			}
			var registered = registerProvider.Invoke(null, new object[] { ProviderId, new Func<Player, List<ItemDrop.ItemData>>(Provided) });
			// Only a registration that returns true enables the provider; otherwise the sprint key
			// stays in use.
			providerReady = registered is bool ok && ok;
			abilityReady = providerReady && registerAbility != null && updateAbilities != null && BindSprintAbility() && RegisterSprint(registerAbility, registerAsset);
			Plugin.Log.LogInfo(abilityReady
				? "Sättel: EpicLoot-Fähigkeit Funkenflug angelegt (Taste und Abklingzeit in EpicLoots Fähigkeiten-Leiste), gerittene Sättel gelten als ausgerüstet."
				: $"Sättel: EpicLoot ohne Fähigkeiten-Schnittstelle, der Funkenflug geht über die eigene Taste ({SprintKey.Value}).");
		}
		catch (Exception e)
		{
			Plugin.Log.LogWarning("Sättel: EpicLoot-Fähigkeit nicht angelegt, der Funkenflug geht über die eigene Taste: " + e.GetBaseException().Message);
		}
	}

	private static MethodInfo? ApiMethod(Type? api, string name, int parameters)
	{
		if (api == null) return null;
		foreach (var method in api.GetMethods(BindingFlags.Public | BindingFlags.Static))
		{
			if (method.Name == name && method.GetParameters().Length == parameters) return method;
		}
		return null;
	}

	/** Trägt die Fähigkeit in EpicLoots Wirkungsdefinition des Funkensattels ein. */
	private static bool BindSprintAbility()
	{
		var definitionsType = AccessTools.TypeByName("EpicLoot.MagicItemEffectDefinitions");
		var definitionType = AccessTools.TypeByName("EpicLoot.MagicItemEffectDefinition");
		var allField = definitionsType != null ? AccessTools.Field(definitionsType, "AllDefinitions") : null;
		var abilityField = definitionType != null ? AccessTools.Field(definitionType, "Ability") : null;
		if (abilityField == null) return false;
		if (allField?.GetValue(null) is not IDictionary all || !all.Contains(SprintAbility)) return false;
		var definition = all[SprintAbility];
		if (definition == null) return false;
		abilityField.SetValue(definition, SprintAbility);
		return true;
	}

	/** Meldet den Funkenflug als Fähigkeit an, mit dem Symbol des Asksvin-Sattels,
	 *  wenn es sich anmelden lässt. */
	private static bool RegisterSprint(MethodInfo proxy, MethodInfo? asset)
	{
		var icon = "BerserkerIcon";
		var prefab = PrefabManager.Instance.GetPrefab("SaddleAsksvin");
		var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
		var sprite = item != null ? item.m_itemData.GetIcon() : null;
		if (asset != null && sprite != null)
		{
			var copy = sprite;
			try
			{
				// A separate sprite with a centred pivot and the SprintIcon name is handed over;
				// if creating it fails, the saddle's own sprite is used.
				copy = Sprite.Create(sprite.texture, sprite.textureRect, new Vector2(0.5f, 0.5f), sprite.pixelsPerUnit);
				copy.name = SprintIcon;
			}
			catch (Exception)
			{
				copy = sprite;
			}
			if (asset.Invoke(null, new object[] { SprintIcon, copy }) is bool ok && ok) icon = SprintIcon;
		}
		// The cooldown is written with the invariant culture so a comma decimal separator never
		// ends up in the JSON.
		var definition = "{\"ID\":\"" + SprintAbility + "\",\"IconAsset\":\"" + icon + "\",\"ActivationMode\":\"Activated\",\"Cooldown\":" + SprintCooldown.ToString("0.###", CultureInfo.InvariantCulture) + ",\"Action\":\"Custom\",\"ActionParams\":[]}";
		var callbacks = new Dictionary<string, Delegate>
		{
			["CanActivate"] = new Func<bool>(CanSprint),
			["ActivateCustomAction"] = new Action(StartSprint)
		};
		return proxy.Invoke(null, new object[] { definition, callbacks }) != null;
	}

	private static List<ItemDrop.ItemData> Provided(Player player)
	{
		// Only the local player is given the ridden saddle; everyone else gets the shared empty
		// list.
		if (player == null || player != Player.m_localPlayer) return NoItems;
		return RiddenItems;
	}

	/** Stellt den gerittenen Sattel mit seinen Daten als Ausrüstung bereit; wahr, wenn
	 *  sich etwas geändert hat. */
	private static bool UpdateProvided(Character? animal)
	{
		var data = "";
		Tameable? tameable = null;
		var ai = animal != null ? animal.m_baseAI : null;
		var view = animal != null ? animal.m_nview : null;
		if (ai != null && ai.m_tamable != null && ai.m_tamable.m_saddleItem != null && view != null && view.IsValid())
		{
			tameable = ai.m_tamable;
			data = view.GetZDO().GetString(Saddles.DataHash, "");
		}
		// providedData starts as null, so the first call always reports a change; afterwards only
		// a change of the saddle data does.
		if (providedData != null && data == providedData) return false;
		providedData = data;
		RiddenItems.Clear();
		if (data.Length > 0 && tameable != null)
		{
			// A clone of the saddle item gets the ridden saddle's data, so the prefab's item data
			// is never changed.
			var item = tameable.m_saddleItem.m_itemData.Clone();
			item.m_dropPrefab = tameable.m_saddleItem.gameObject;
			Saddles.Unpack(data, item);
			RiddenItems.Add(item);
		}
		return true;
	}

	/** Leert EpicLoots Wirkungs-Zwischenspeicher des Spielers und zieht seine
	 *  Fähigkeiten nach. */
	private static void RefreshAbilities(Player player)
	{
		invalidateCache?.Invoke(null, new object[] { player });
		if (abilityController == null || updateAbilities == null) return;
		var component = player.GetComponent(abilityController);
		if (component != null) updateAbilities?.Invoke(component, null);
	}
}
