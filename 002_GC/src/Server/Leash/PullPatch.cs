using HarmonyLib;
using System;
using UnityEngine;

namespace GC.Server.Leash
{
	//Inactive unless an animal is leashed or tied.
	//The tether isn't enforced by stopping movement: a leashed or tied animal that goes further
	//than its rope allows gets a pull toward its holder or post.
	[HarmonyPatch(typeof(Character), nameof(Character.AddPushbackForce))]
	internal static class PullPatch
	{
		//How hard the rope pulls: the slack an animal opens is pulled in at this rate (m/s per
		//metre of it), capped, and past the drag point the holder's own motion is added on top.
		private const float GuidePerMeter = 2f;
		private const float GuideMax = 3f;
		private const float DragPerMeter = 8f;
		private const float MaxSpeed = 12f;
		private const float OverGain = 0.5f;

		private static void Postfix(Character __instance, ref Vector3 velocity)
		{
			// A ridden animal is never pulled.
			if (Posts.Pulling.Count > 0 || Links.Active.Count > 0)
				if (__instance.HaveRider())
					return;

			if (Posts.Pulling.Count > 0 && Posts.Pulling.TryGetValue(__instance, out Vector3 anchor))
			{
				// Without a valid network view the tie length falls back to the first tier's
				// maximum.
				float max = __instance.m_nview != null && __instance.m_nview.IsValid()
					? Posts.TiedLengths(__instance.m_nview.GetZDO()).Item2 : Plugin.Tiers[0].MaxLength;
				Pull(__instance, ref velocity, anchor, Vector3.zero,
					Plugin.FreeUntil(max), Plugin.DragFrom(max), 1f);
				return;
			}

			if (Links.Active.Count == 0)
				return;

			Link link = Links.ForAnimal(__instance);
			if (link == null || link.Traveling || link.Holder == null || link.View == null || !link.View.IsValid() || !link.View.IsOwner())
				return;

			Vector3 heldVelocity = link.Holder.GetVelocity();
			// When holder and animal stand on the same moving body, its motion is taken out so
			// only the holder's own walking drags the animal.
			Rigidbody ground = link.Holder.IsOnGround() ? link.Holder.m_lastGroundBody : null;
			if (ground != null && __instance.m_lastGroundBody == ground)
				heldVelocity -= ground.GetPointVelocity(link.Holder.transform.position);

			Pull(__instance, ref velocity, link.Holder.transform.position, heldVelocity, link.FreeUntil, link.DragFrom,
				1 + link.Bond.Pull / 100f);
		}

		private static void Pull(Character animal, ref Vector3 velocity, Vector3 target, Vector3 targetVelocity,
			float free, float dragFrom, float factor)
		{
			float span = Links.Span(target, animal);

			//Inside the free radius there is nothing to pull.
			Vector3 toTarget = target - animal.transform.position;
			toTarget.y = 0f;
			// Either the rope span or the flat distance less the animal's reach within the free
			// radius stops the pull.
			if (span <= free || toTarget.magnitude - Links.Reach(animal) <= free)
				return;
			Vector3 awayFromTarget = toTarget.normalized;

			//Refuse to guide it over a drop.
			if (Behaviour.Ledge(animal, awayFromTarget))
				return;

			// Slack between the free radius and the drag point; for example free 3, drag 6, span 8
			// gives slack 3, over 2.
			float slackComp = Mathf.Min(span, dragFrom) - free;
			float over = Mathf.Max(0, span - dragFrom);

			//Swimming and flying animals are not guided through their slack.
			float guide = animal.IsSwimming() || animal.IsFlying() ? 0f : Mathf.Min(slackComp * GuidePerMeter * factor, GuideMax);
			if (over > 0)
			{
				targetVelocity.y = 0;
				// Past the drag point, only the holder's motion away from the animal is added,
				// plus 8 per metre over; 2 over adds 16, capped later at 12.
				guide += Mathf.Max(0, Vector3.Dot(targetVelocity, awayFromTarget)) + over * DragPerMeter * factor;
			}
			guide = Mathf.Min(guide, MaxSpeed);

			//Already moving toward the target at least this fast: nothing to add.
			float component = Vector3.Dot(new Vector3(velocity.x, 0, velocity.z), awayFromTarget);
			if (component >= guide)
				return;

			//Within the slack, an animal with a combat target only has its movement away cancelled.
			if (over <= 0)
			{
				// A fighting animal is not pushed toward the target, only its movement away is
				// cancelled.
				bool fighting = animal.GetBaseAI() is MonsterAI ai && ai.m_targetCreature != null;
				velocity += awayFromTarget * (fighting
					? Mathf.Clamp(-component, 0, guide) : Mathf.Min(guide - component, guide));
				return;
			}

			// The added speed blends up over the first half metre past the drag point.
			velocity += awayFromTarget * Mathf.Min(guide - component, Mathf.Lerp(guide, guide - component, Mathf.Clamp01(over / OverGain)));
		}
	}
}
