using BepInEx;
using GC.Shared;
using HarmonyLib;
using UnityEngine;

namespace GC.Server.Deflect;

//! Das Finale nach einer Schilddeckung: Eine perfekte Parade (der erste
//! Treffer nach dem Wechsel in die Deckung) gegen ein Geschoss schlägt dieses
//! zurück. Ob die Parade gegriffen hat, zeigt der blockbare Schaden: Bleibt er
//! unverändert, geschieht nichts. Das getroffene Geschoss steht im gemeinsamen
//! ProjectileOnHitPatch.Current.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
[HarmonyAfter("randyknapp.mods.epicloot")]
internal static class BlockAttackPatch
{
	/// <summary>
	/// Keeps what the prefix saw before BlockAttack changes the hit.
	/// </summary>
	private struct State
	{
		public bool Perfect;
		public HitData.DamageTypes Damage;
		public float Blockable;
	}

	private static float lastDeflect;

	private static void Prefix(Humanoid __instance, HitData hit, out State __state)
	{
		__state = default;
		//! Nur der lokale Spieler und nur gegen Fernangriffe. Lokaler Schaden, auf einem Dedicated Server also
		//! nichts
		if (!Plugin.On || __instance != Player.m_localPlayer || !hit.m_ranged)
			return;
		ItemDrop.ItemData? blocker = __instance.GetCurrentBlocker();
		// Perfect parry: a blocker with a timed bonus above 1, a block started under 0.25 s ago
		// (-1 means no block), and a hit coming from the front (dot product at most 0).
		__state.Perfect = blocker != null && blocker.m_shared.m_timedBlockBonus > 1f && __instance.m_blockTimer != -1f && __instance.m_blockTimer < 0.25f &&
			Vector3.Dot(hit.m_dir, __instance.transform.forward) <= 0f;
		// Copied before blocking reduces it; the rebound carries the unreduced damage.
		__state.Damage = hit.m_damage.Clone();
		__state.Blockable = hit.GetTotalBlockableDamage();
	}

	private static void Postfix(Humanoid __instance, HitData hit, Character attacker, State __state)
	{
		// At most one deflection per 0.15 s.
		if (!__state.Perfect || attacker == null || attacker.IsDead() || Time.time - lastDeflect < 0.15f)
			return;
		// If the blockable damage did not drop, the parry did not take effect. Example: 40 before
		// and 39.995 after counts as unchanged. Zero blockable damage beforehand skips this check.
		if (__state.Blockable > 0f && hit.GetTotalBlockableDamage() >= __state.Blockable - 0.01f)
			return;

		//! Projektil und Geschwindigkeit wie im Wurf
		GameObject? bolt = null;
		float speed = Plugin.FallbackSpeed.Value;
		Projectile? current = ProjectileOnHitPatch.Current;
		if (current != null)
		{
			bolt = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(current.gameObject));
			// The speed is at least 5, so a slow or stopped projectile still returns.
			speed = Mathf.Max(5f, current.m_vel.magnitude);
		}
		//! Spieler gegen Spieler: Das Geschoss des anderen Clients
		else if (Time.time - ProjectileOnHitPatch.RemoteTime < 1.5f && ProjectileOnHitPatch.RemotePrefab.Length > 0)
		{
			bolt = ZNetScene.instance.GetPrefab(ProjectileOnHitPatch.RemotePrefab);
			speed = Mathf.Max(5f, ProjectileOnHitPatch.RemoteVelocity.magnitude);
			// Pushing the time far back closes the 1.5 s window for this data.
			ProjectileOnHitPatch.RemoteTime = -10f; //! Nur ein Finale pro Daten
		}
		// Last resort: the attacker's current or previous attack projectile.
		if (bolt == null && attacker is Humanoid humanoid)
		{
			Attack? attack = humanoid.m_currentAttack ?? humanoid.m_previousAttack;
			if (attack?.m_attackProjectile != null)
			{
				bolt = attack.m_attackProjectile;
				speed = Mathf.Max(5f, attack.m_projectileVel);
			}
		}
		Projectile? prefabProjectile = bolt != null ? bolt.GetComponent<Projectile>() : null;
		if (prefabProjectile == null)
			return;

		string name = bolt!.name;
		if (Plugin.LogProjectiles.Value)
			Plugin.Log.LogInfo($"Perfekte Parade gegen Geschoss '{name}' von {attacker.m_name}.");
		if (!Plugin.IsSolid(prefabProjectile, name, hit.m_skill))
			return;

		lastDeflect = Time.time;
		//! Der Angreifer ist das Ziel, das Geschoss setzt an dem Punkt an, an dem es pariert wurde
		Vector3 target = attacker.GetCenterPoint();
		// Starts 0.8 toward the attacker and 0.3 up from the hit point, away from the player.
		Vector3 origin = hit.m_point + (target - hit.m_point).normalized * 0.8f + Vector3.up * 0.3f;
		Vector3 aim = Plugin.Aim(origin, target, speed, prefabProjectile.m_gravity);

		HitData rebound = new()
		{
			m_damage = __state.Damage,
			m_pushForce = 30f,
			m_blockable = true,
			m_dodgeable = true,
			m_skill = Skills.SkillType.Blocking,
			m_hitType = HitData.HitType.PlayerHit
		};
		// Scales the copied damage, not the damage of the parried hit.
		rebound.m_damage.Modify(Plugin.DamageFactor.Value);
		GameObject shot = UnityEngine.Object.Instantiate(bolt, origin, Quaternion.LookRotation(aim));
		// The player becomes the shooter of the rebound.
		shot.GetComponent<Projectile>().Setup(__instance, aim, -1f, rebound, null, null);
		GC.Shared.Gc.TopLeft(GcLoc.Get("gcd_deflected"));
	}
}
