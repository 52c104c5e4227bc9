/*
 * Per-frame bookkeeping for leash bonds held by the local player. Tick rebuilds Animals and Holder
 * from the local player's active links, a ridden mount's saddle bond and Illusions, then changes
 * tame feed durations and monster fear flags, restoring through saved originals any entry not
 * reapplied in that same Tick. TickVisuals places minimap pins on enemies in range and highlights
 * them. TickFaint mirrors a faint deadline stored in each tame's ZDO: it hides fainted animals,
 * pauses their AI, and wakes them once network time passes the deadline. Cleanup drops destroyed
 * objects from the caches, and Reset clears every cache.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GC.Shared;
using HarmonyLib;
using UnityEngine;

namespace GC.Server.Leash;

internal static class Bonds
{
	/// <summary>
	/// ZDO keys, so light radius, faint deadline and tamer value replicate to every peer;
	/// UpdateScan reads the first two for every tame in Rope.All.
	/// </summary>
	internal static readonly int LightHash = "gc_leash_light".GetStableHashCode();

	internal static readonly int FaintHash = "gc_faint_until".GetStableHashCode();

	internal static readonly int TamerHash = "gc_leash_tamer".GetStableHashCode();

	/// <summary>
	/// Rebuilt from scratch on every Tick and read by the SEMan speed patch through TryGet.
	/// </summary>
	internal static readonly Dictionary<Character, BondStats> Animals = new Dictionary<Character, BondStats>();

	/// <summary>
	/// Holder-side totals across all of the local player's links, cleared at the start of each
	/// Tick.
	/// </summary>
	internal static readonly BondStats Holder = new BondStats();

	internal static float Tamer;

	/// <summary>
	/// Original fed durations keyed by tame, kept only while the tame is marked in FedThisFrame
	/// during the current Tick.
	/// </summary>
	private static readonly Dictionary<Tameable, float> OriginalFed = new Dictionary<Tameable, float>();

	private static readonly HashSet<Tameable> FedThisFrame = new HashSet<Tameable>();

	/// <summary>
	/// Original flee settings, kept only while the AI is marked in BraveThisFrame during the
	/// current Tick; the same restore scheme as the feed pair.
	/// </summary>
	private static readonly Dictionary<MonsterAI, Fear> OriginalFear = new Dictionary<MonsterAI, Fear>();

	private static readonly HashSet<MonsterAI> BraveThisFrame = new HashSet<MonsterAI>();

	/// <summary>
	/// Only the renderers SetHidden itself turned off, so unhiding leaves renderers that were
	/// already disabled switched off.
	/// </summary>
	private static readonly Dictionary<Character, List<Renderer>> Hidden = new Dictionary<Character, List<Renderer>>();

	/// <summary>
	/// AIs disabled by HoldFainted; LeaveFaint re-enables only the ones recorded here.
	/// </summary>
	private static readonly Dictionary<BaseAI, bool> PausedAi = new Dictionary<BaseAI, bool>();

	private static readonly Dictionary<Character, bool> OriginalSkip = new Dictionary<Character, bool>();

	private static readonly HashSet<Character> Fainted = new HashSet<Character>();

	internal static bool AnyFainted;

	private static readonly Dictionary<Tameable, Light> Lights = new Dictionary<Tameable, Light>();

	/// <summary>
	/// Watched holds the enemies highlighted on the previous pass, and WatchedNow holds this pass's
	/// set, so enemies that left range can be unhighlighted.
	/// </summary>
	private static readonly HashSet<Character> Watched = new HashSet<Character>();

	private static readonly HashSet<Character> WatchedNow = new HashSet<Character>();

	private static readonly List<Character> Nearby = new List<Character>();

	private static readonly List<object> RevealPins = new List<object>();

	private static float nextReveal;

	private static float nextHotbarScan;

	private static float nextScan;

	private static float nextWatch;

	/// <summary>
	/// Scratch lists for collecting keys to remove, because a dictionary or set cannot change while
	/// it is being enumerated.
	/// </summary>
	private static readonly List<Tameable> DeadTames = new List<Tameable>();

	private static readonly List<MonsterAI> DeadMonsters = new List<MonsterAI>();

	private static readonly List<Character> DeadCharacters = new List<Character>();

	private static readonly List<BaseAI> DeadAis = new List<BaseAI>();

	private static readonly Color WatchColor = new Color(1f, 0.8f, 0.3f);

	/// <summary>
	/// Found once by reflection in ResolvePins; they stay null if no matching Minimap method
	/// exists.
	/// </summary>
	private static MethodInfo addPin;

	private static MethodInfo removePin;

	private static bool pinsResolved;

	/// <summary>
	/// Accumulates deltaTime so Heal does its work about once per second.
	/// </summary>
	private static float healTimer;

	private static readonly List<Character> Waking = new List<Character>();

	private struct Fear
	{
		public float LowHealth;

		public bool Unreachable;

		public bool NotAlerted;

		public bool Fire;
	}

	/// <summary>
	/// Returns BondStats.None for a null item or when LeashMagic is unavailable.
	/// </summary>
	public static BondStats Of(ItemDrop.ItemData item)
	{
		if (item == null || !LeashMagic.Available)
		{
			return BondStats.None;
		}
		return LeashMagic.Read(item);
	}

	/// <summary>
	/// While a whistle is active, returns link.Bond combined with WhistleBond. The result is cached
	/// on the link and rebuilt only when Bond no longer equals WhistleBase.
	/// </summary>
	public static BondStats Current(Link link)
	{
		if (Time.time >= link.WhistleUntil)
		{
			return link.Bond;
		}
		if (link.WhistleCombined == null || link.WhistleBase != link.Bond)
		{
			link.WhistleBase = link.Bond;
			link.WhistleCombined = link.Bond.With(link.WhistleBond);
		}
		return link.WhistleCombined;
	}

	public static void Tick()
	{
		Player localPlayer = Player.m_localPlayer;
		// Clearing first means an animal that is no longer linked loses its bonuses on this frame.
		Animals.Clear();
		Holder.ClearHolder();
		foreach (Link link in Links.Active)
		{
			// Only links held by the local player that have an animal and are not traveling count.
			if (link.Holder != localPlayer || link.Animal == null || link.Traveling)
			{
				continue;
			}
			BondStats bond = Current(link);
			if (bond.AnimalAny)
			{
				Animals[link.Animal] = bond;
			}
			Character animal = link.Animal;
			// Carry, speed, regen and hunt add up across links, while reveal, watch, stealth and
			// swim take the highest value. For example, speeds of 10 and 15 give 25, but swims of
			// 10 and 15 give 15. The holder's swim is taken from the bond's Swim.
			Holder.HolderCarry += bond.HolderCarry + LeashUniqueEffects.Carry(animal, bond);
			Holder.HolderSpeed += bond.HolderSpeed;
			Holder.HolderRegen += bond.HolderRegen;
			Holder.HolderHunt += bond.HolderHunt;
			Holder.HolderReveal = Mathf.Max(Holder.HolderReveal, bond.HolderReveal);
			Holder.HolderWatch = Mathf.Max(Holder.HolderWatch, bond.HolderWatch);
			Holder.HolderStealth = Mathf.Max(Holder.HolderStealth, bond.HolderStealth);
			Holder.HolderSwim = Mathf.Max(Holder.HolderSwim, bond.Swim);
			ApplyFeed(link.Tame, bond.Feed);
			ApplyLight(link.View, bond.Light);
		}
		Character mount = Saddles.RiddenMount(localPlayer);
		if (mount != null)
		{
			BondStats saddleBond = Saddles.Bond(mount);
			if (saddleBond.AnimalAny)
			{
				// A mount that is also leashed gets both bonds merged with With.
				Animals[mount] = Animals.TryGetValue(mount, out var leashBond) ? leashBond.With(saddleBond) : saddleBond;
			}
		}
		Illusions.AddBonds(Animals);
		foreach (KeyValuePair<Character, BondStats> pair in Animals)
		{
			if (pair.Value.Fearless && pair.Key != null && pair.Key.m_baseAI is MonsterAI ai)
			{
				ApplyFearless(ai);
			}
		}
		// The restores must run after every Apply call in this Tick; otherwise entries reapplied
		// this frame would be reset.
		RestoreFeed();
		RestoreFearless();
		Heal(localPlayer);
		// Hotbar scan and ZDO publish are throttled to once per second.
		if (Time.time >= nextHotbarScan)
		{
			nextHotbarScan = Time.time + 1f;
			Tamer = localPlayer != null ? HotbarTamer(localPlayer) : 0f;
			PublishTamer(localPlayer);
		}
	}

	public static void TickVisuals()
	{
		Player localPlayer = Player.m_localPlayer;
		UpdateReveal(localPlayer, Holder.HolderReveal);
		UpdateWatch(localPlayer, Holder.HolderWatch);
	}

	public static void TickFaint()
	{
		UpdateScan();
		HoldFainted();
	}

	/// <summary>
	/// Returns the highest Tamer value among leashes in the first row's first eight slots (fewer if
	/// the inventory is narrower) and in LeashBar.OpenItems; it returns 0 when there are none.
	/// </summary>
	private static float HotbarTamer(Player player)
	{
		float tamer = 0f;
		Inventory inventory = player.GetInventory();
		for (int i = 0; i < Math.Min(8, inventory.GetWidth()); i++)
		{
			ItemDrop.ItemData slotItem = inventory.GetItemAt(i, 0);
			if (slotItem != null && Plugin.IsLeash(slotItem, out Tier _))
			{
				tamer = Mathf.Max(tamer, Of(slotItem).Tamer);
			}
		}
		foreach (ItemDrop.ItemData item in LeashBar.OpenItems(player))
		{
			if (Plugin.IsLeash(item, out Tier _))
			{
				tamer = Mathf.Max(tamer, Of(item).Tamer);
			}
		}
		return tamer;
	}

	/// <summary>
	/// Writes only when the local view is owned and the value differs from the stored one by more
	/// than 0.01, which avoids redundant ZDO updates.
	/// </summary>
	private static void PublishTamer(Player local)
	{
		ZNetView view = local != null ? local.m_nview : null;
		if (view == null || !view.IsValid() || !view.IsOwner())
		{
			return;
		}
		ZDO zdo = view.GetZDO();
		if (Mathf.Abs(zdo.GetFloat(TamerHash, 0f) - Tamer) > 0.01f)
		{
			zdo.Set(TamerHash, Tamer);
		}
	}

	/// <summary>
	/// Runs once at least a second has accumulated, and caps the elapsed time at 2 seconds, so a
	/// long stall yields no large burst of healing. Youth fully heals an animal unhurt for at least
	/// Youth seconds. Otherwise Regen heals Regen percent of max health per ten seconds: max 200,
	/// Regen 5, 1 second gives 200 × 5 / 100 / 10 = 1 hp. The holder heals a flat HolderRegen per
	/// second.
	/// </summary>
	private static void Heal(Player local)
	{
		healTimer += Time.deltaTime;
		if (healTimer < 1f)
		{
			return;
		}
		float seconds = Mathf.Min(healTimer, 2f);
		healTimer = 0f;
		foreach (KeyValuePair<Character, BondStats> pair in Animals)
		{
			Character animal = pair.Key;
			BondStats bond = pair.Value;
			if (animal == null || (bond.Regen <= 0f && bond.Youth <= 0f) || animal.IsDead())
			{
				continue;
			}
			float maxHealth = animal.GetMaxHealth();
			float health = animal.GetHealth();
			if (!(health >= maxHealth))
			{
				BaseAI ai = animal.m_baseAI;
				if (bond.Youth > 0f && ai != null && ai.m_timeSinceHurt >= bond.Youth)
				{
					animal.Heal(maxHealth - health, showText: true);
				}
				else if (bond.Regen > 0f)
				{
					animal.Heal(maxHealth * bond.Regen / 100f / 10f * seconds, showText: false);
				}
			}
		}
		if (local != null && Holder.HolderRegen > 0f && !local.IsDead() && local.GetHealth() < local.GetMaxHealth())
		{
			local.Heal(Holder.HolderRegen * seconds, showText: false);
		}
	}

	/// <summary>
	/// Scales from the saved original rather than the current value, so repeated Ticks do not
	/// compound: an original of 600 with Feed 50 gives 900. Feed of zero or less leaves the tame
	/// unmarked, so it is restored.
	/// </summary>
	private static void ApplyFeed(Tameable tame, float feed)
	{
		if (tame != null && !(feed <= 0f))
		{
			if (!OriginalFed.ContainsKey(tame))
			{
				OriginalFed[tame] = tame.m_fedDuration;
			}
			tame.m_fedDuration = OriginalFed[tame] * (1f + feed / 100f);
			FedThisFrame.Add(tame);
		}
	}

	/// <summary>
	/// Restores and forgets every tame not marked this Tick. Destroyed tames are forgotten without
	/// any write.
	/// </summary>
	private static void RestoreFeed()
	{
		if (OriginalFed.Count == 0)
		{
			FedThisFrame.Clear();
			return;
		}
		DeadTames.Clear();
		foreach (KeyValuePair<Tameable, float> pair in OriginalFed)
		{
			if (pair.Key == null || !FedThisFrame.Contains(pair.Key))
			{
				DeadTames.Add(pair.Key);
			}
		}
		foreach (Tameable deadTame in DeadTames)
		{
			if (deadTame != null)
			{
				deadTame.m_fedDuration = OriginalFed[deadTame];
			}
			OriginalFed.Remove(deadTame);
		}
		FedThisFrame.Clear();
	}

	/// <summary>
	/// Saves the flee settings only the first time, so the values saved are the ones before any
	/// change, then switches all fleeing off.
	/// </summary>
	private static void ApplyFearless(MonsterAI ai)
	{
		if (!OriginalFear.ContainsKey(ai))
		{
			OriginalFear[ai] = new Fear
			{
				LowHealth = ai.m_fleeIfLowHealth,
				Unreachable = ai.m_fleeIfHurtWhenTargetCantBeReached,
				NotAlerted = ai.m_fleeIfNotAlerted,
				Fire = ai.m_afraidOfFire
			};
		}
		ai.m_fleeIfLowHealth = 0f;
		ai.m_fleeIfHurtWhenTargetCantBeReached = false;
		ai.m_fleeIfNotAlerted = false;
		ai.m_afraidOfFire = false;
		BraveThisFrame.Add(ai);
	}

	/// <summary>
	/// Mirror of RestoreFeed for fear settings.
	/// </summary>
	private static void RestoreFearless()
	{
		if (OriginalFear.Count == 0)
		{
			BraveThisFrame.Clear();
			return;
		}
		DeadMonsters.Clear();
		foreach (KeyValuePair<MonsterAI, Fear> pair in OriginalFear)
		{
			if (pair.Key == null || !BraveThisFrame.Contains(pair.Key))
			{
				DeadMonsters.Add(pair.Key);
			}
		}
		foreach (MonsterAI deadMonster in DeadMonsters)
		{
			if (deadMonster != null && OriginalFear.TryGetValue(deadMonster, out var fear))
			{
				deadMonster.m_fleeIfLowHealth = fear.LowHealth;
				deadMonster.m_fleeIfHurtWhenTargetCantBeReached = fear.Unreachable;
				deadMonster.m_fleeIfNotAlerted = fear.NotAlerted;
				deadMonster.m_afraidOfFire = fear.Fire;
			}
			OriginalFear.Remove(deadMonster);
		}
		BraveThisFrame.Clear();
	}

	/// <summary>
	/// Only the owner writes the radius, and only when it changed by more than 0.01. The Light
	/// component itself is managed by UpdateLight on every peer.
	/// </summary>
	private static void ApplyLight(ZNetView view, float radius)
	{
		if (view == null || !view.IsValid() || !view.IsOwner())
		{
			return;
		}
		ZDO zdo = view.GetZDO();
		if (Mathf.Abs(zdo.GetFloat(LightHash, 0f) - radius) > 0.01f)
		{
			zdo.Set(LightHash, radius);
		}
	}

	/// <summary>
	/// The radius is forced to 0 when no holder is found for the ZDO, so an unleashed animal drops
	/// its light even if the ZDO still holds a radius. The point light is created once as a child
	/// 1.2 units above the tame, and only its range follows later changes.
	/// </summary>
	private static void UpdateLight(Tameable tame, ZDO zdo)
	{
		float radius = zdo.GetFloat(LightHash);
		if (radius > 0f && Links.HolderOf(zdo) == null)
		{
			radius = 0f;
		}
		Lights.TryGetValue(tame, out var light);
		if (radius <= 0f)
		{
			if (light != null)
			{
				UnityEngine.Object.Destroy(light.gameObject);
			}
			Lights.Remove(tame);
			return;
		}
		if (light == null)
		{
			GameObject lightObject = new GameObject("GC_LeashLight");
			lightObject.transform.SetParent(tame.transform, worldPositionStays: false);
			lightObject.transform.localPosition = Vector3.up * 1.2f;
			light = lightObject.AddComponent<Light>();
			light.type = LightType.Point;
			light.color = new Color(1f, 0.82f, 0.45f);
			light.intensity = 1.4f;
			light.shadows = LightShadows.None;
			Lights[tame] = light;
		}
		light.range = radius;
	}

	/// <summary>
	/// Zeroes the replicated radius if this peer owns the view and a light is set.
	/// </summary>
	internal static void ClearLight(ZNetView view)
	{
		if (view != null && view.IsValid() && view.IsOwner() && view.GetZDO().GetFloat(LightHash, 0f) > 0f)
		{
			view.GetZDO().Set(LightHash, 0f);
		}
	}

	/// <summary>
	/// Runs every 2 seconds. It first removes all pins from the previous pass, then adds one pin
	/// per living, untamed, non-player enemy in range, unless the radius is 0, AddPin was not
	/// found, or the RandomEvent icon type is hidden. Reflection lets the call adapt to AddPin's
	/// parameter list.
	/// </summary>
	private static void UpdateReveal(Player local, float radius)
	{
		if (Time.time < nextReveal)
		{
			return;
		}
		nextReveal = Time.time + 2f;
		Minimap minimap = Minimap.instance;
		if (minimap == null)
		{
			return;
		}
		ResolvePins();
		foreach (object revealPin in RevealPins)
		{
			removePin?.Invoke(minimap, new object[1] { revealPin });
		}
		RevealPins.Clear();
		if (local == null || radius <= 0f || addPin == null)
		{
			return;
		}
		bool[] visibleIconTypes = minimap.m_visibleIconTypes;
		int pinType = (int)Minimap.PinType.RandomEvent;
		if (visibleIconTypes != null && pinType < visibleIconTypes.Length && !visibleIconTypes[pinType])
		{
			return;
		}
		Nearby.Clear();
		Character.GetCharactersInRange(local.transform.position, radius, Nearby);
		ParameterInfo[] parameters = addPin.GetParameters();
		foreach (Character character in Nearby)
		{
			if (character != null && !character.IsPlayer() && !character.IsTamed() && !character.IsDead() && BaseAI.IsEnemy(local, character))
			{
				object[] args = new object[parameters.Length];
				args[0] = character.transform.position;
				args[1] = Minimap.PinType.RandomEvent;
				args[2] = "";
				args[3] = false;
				args[4] = false;
				for (int i = 5; i < parameters.Length; i++)
				{
					// Each parameter after the fifth gets its declared default, or a zeroed
					// value-type instance, or null.
					args[i] = ((!parameters[i].HasDefaultValue) ? (parameters[i].ParameterType.IsValueType ? Activator.CreateInstance(parameters[i].ParameterType) : null) : (parameters[i].DefaultValue ?? (parameters[i].ParameterType.IsValueType ? Activator.CreateInstance(parameters[i].ParameterType) : null)));
				}
				object pin = addPin.Invoke(minimap, args);
				if (pin != null)
				{
					RevealPins.Add(pin);
				}
			}
		}
	}

	/// <summary>
	/// Runs once. If no match is found, the reveal pass adds nothing and removePin's invoke is
	/// skipped.
	/// </summary>
	private static void ResolvePins()
	{
		if (pinsResolved)
		{
			return;
		}
		pinsResolved = true;
		MethodInfo[] methods = typeof(Minimap).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		foreach (MethodInfo method in methods)
		{
			ParameterInfo[] parameters = method.GetParameters();
			if (method.Name == "AddPin" && parameters.Length >= 5 && parameters[0].ParameterType == typeof(Vector3) && parameters[1].ParameterType == typeof(Minimap.PinType))
			{
				addPin = method;
			}
			else if (method.Name == "RemovePin" && parameters.Length == 1 && parameters[0].ParameterType == typeof(Minimap.PinData))
			{
				removePin = method;
			}
		}
	}

	private static void UpdateWatch(Player local, float radius)
	{
		// Keeps running at radius 0 while anything is still highlighted, so those highlights get
		// reset.
		if (Time.time < nextWatch || (radius <= 0f && Watched.Count == 0))
		{
			return;
		}
		nextWatch = Time.time + 0.5f;
		WatchedNow.Clear();
		if (local != null && radius > 0f)
		{
			Nearby.Clear();
			Character.GetCharactersInRange(local.transform.position, radius, Nearby);
			foreach (Character character in Nearby)
			{
				if (character != null && !character.IsPlayer() && !character.IsTamed() && !character.IsDead() && BaseAI.IsEnemy(local, character))
				{
					WatchedNow.Add(character);
					Gc.Highlight(Visual(character), WatchColor);
				}
			}
		}
		foreach (Character character in Watched)
		{
			if (character != null && !WatchedNow.Contains(character))
			{
				Gc.ResetHighlight(Visual(character));
			}
		}
		Watched.Clear();
		Watched.UnionWith(WatchedNow);
	}

	/// <summary>
	/// Falls back to the root object when the character has no separate visual.
	/// </summary>
	internal static GameObject Visual(Character character)
	{
		if (character.m_visual == null)
		{
			return character.gameObject;
		}
		return character.m_visual;
	}

	internal static bool TryGet(Character character, out BondStats bond)
	{
		bond = BondStats.None;
		// The Count check skips the lookup when no animal has a bond.
		return Animals.Count > 0 && character != null && Animals.TryGetValue(character, out bond);
	}

	/// <summary>
	/// Any nonzero ZDO value counts as fainted, including the 1 written by Wake.
	/// </summary>
	internal static bool IsFainted(Character character)
	{
		ZNetView view = character != null ? character.m_nview : null;
		return view != null && view.IsValid() && view.GetZDO().GetLong(FaintHash, 0L) != 0;
	}

	/// <summary>
	/// Called with a pending health value. On the owner of a tamed animal it clamps health to 1 if
	/// the animal is already fainted. Otherwise, if the bond's Revive is above 0, it stores a
	/// deadline (network time plus Revive seconds, in ticks), enters the faint and detaches the
	/// leash with a message.
	/// </summary>
	internal static void PreventDeath(Character animal, ref float health)
	{
		ZNetView view = animal.m_nview;
		if (view != null && view.IsValid() && view.IsOwner() && ZNet.instance != null && animal.IsTamed())
		{
			if (IsFainted(animal))
			{
				health = 1f;
			}
			else if (TryGet(animal, out var bond) && !(bond.Revive <= 0f))
			{
				health = 1f;
				view.GetZDO().Set(FaintHash, ZNet.instance.GetTime().AddSeconds(bond.Revive).Ticks);
				EnterFaint(animal);
				Link link = Links.ForAnimal(animal);
				if (link != null)
				{
					Links.Detach(link, "gcls_fainted", release: true);
				}
			}
		}
	}

	/// <summary>
	/// Ownership is claimed so this peer may write the deadline. It returns false for a dead or
	/// already fainted animal.
	/// </summary>
	internal static bool FaintFor(Character animal, float seconds)
	{
		ZNetView view = animal != null ? animal.m_nview : null;
		if (animal == null || view == null || !view.IsValid() || ZNet.instance == null || animal.IsDead() || IsFainted(animal))
		{
			return false;
		}
		if (!view.IsOwner())
		{
			view.ClaimOwnership();
		}
		view.GetZDO().Set(FaintHash, ZNet.instance.GetTime().AddSeconds(seconds).Ticks);
		EnterFaint(animal);
		Link link = Links.ForAnimal(animal);
		if (link != null)
		{
			Links.Detach(link, null, release: true);
		}
		return true;
	}

	/// <summary>
	/// Writes 1, a tick count long past, so the owner's next HoldFainted sees the deadline as
	/// reached and wakes the animal with full health. It returns false if the animal was not
	/// fainted.
	/// </summary>
	internal static bool Wake(Character animal)
	{
		ZNetView view = animal != null ? animal.m_nview : null;
		if (animal == null || view == null || !view.IsValid() || !IsFainted(animal))
		{
			return false;
		}
		if (!view.IsOwner())
		{
			view.ClaimOwnership();
		}
		view.GetZDO().Set(FaintHash, 1L);
		return true;
	}

	/// <summary>
	/// Every 0.25 s it syncs every known tame from its ZDO: it refreshes the light, and a zero
	/// deadline leaves the faint state while a nonzero one claims the tame through Posts and enters
	/// the faint state.
	/// </summary>
	private static void UpdateScan()
	{
		if (Time.time < nextScan)
		{
			return;
		}
		nextScan = Time.time + 0.25f;
		foreach (Tameable tame in Rope.All)
		{
			if (tame != null && tame.m_nview != null && tame.m_nview.IsValid())
			{
				ZDO zdo = tame.m_nview.GetZDO();
				UpdateLight(tame, zdo);
				Character animal = tame.m_character;
				if (animal != null)
				{
					if (zdo.GetLong(FaintHash, 0L) == 0L)
					{
						LeaveFaint(animal);
						continue;
					}
					Posts.ClaimFromServer(tame.m_nview);
					EnterFaint(animal);
				}
			}
		}
		AnyFainted = Fainted.Count > 0;
	}

	/// <summary>
	/// For each fainted animal this peer owns, it pauses the AI, stops movement and strips burning,
	/// poison and spirit effects. Animals past their deadline are gathered in Waking first, because
	/// LeaveFaint removes them from Fainted, which is being enumerated.
	/// </summary>
	private static void HoldFainted()
	{
		if (Fainted.Count == 0 || ZNet.instance == null)
		{
			return;
		}
		long now = ZNet.instance.GetTime().Ticks;
		Waking.Clear();
		foreach (Character animal in Fainted)
		{
			if (animal == null || animal.m_nview == null || !animal.m_nview.IsValid() || !animal.m_nview.IsOwner())
			{
				continue;
			}
			BaseAI ai = animal.m_baseAI;
			if (ai != null && ai.enabled)
			{
				PausedAi[ai] = true;
				ai.enabled = false;
			}
			animal.SetMoveDir(Vector3.zero);
			animal.SetRun(run: false);
			ClearLingering(animal);
			long deadline = animal.m_nview.GetZDO().GetLong(FaintHash, 0L);
			if (deadline != 0L && now >= deadline)
			{
				Waking.Add(animal);
			}
		}
		foreach (Character animal in Waking)
		{
			// Waking restores full health and zeroes the ZDO deadline; the message shows only if
			// the local player is within 40 units.
			animal.SetHealth(animal.GetMaxHealth());
			animal.m_nview.GetZDO().Set(FaintHash, 0L);
			LeaveFaint(animal);
			Player localPlayer = Player.m_localPlayer;
			if (localPlayer != null && Vector3.Distance(localPlayer.transform.position, animal.transform.position) < 40f)
			{
				Gc.TopLeft(GcLoc.Get("gcls_revived", animal.GetHoverName()));
			}
		}
		AnyFainted = Fainted.Count > 0;
	}

	private static void ClearLingering(Character animal)
	{
		SEMan seman = animal.GetSEMan();
		if (seman != null)
		{
			seman.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
			seman.RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
			seman.RemoveStatusEffect(SEMan.s_statusEffectSpirit, true);
		}
	}

	/// <summary>
	/// HashSet.Add returns false for an animal already fainted, so hiding and the target-skip flag
	/// are applied only once.
	/// </summary>
	private static void EnterFaint(Character animal)
	{
		if (Fainted.Add(animal))
		{
			AnyFainted = true;
			SetHidden(animal, hide: true);
			if (!OriginalSkip.ContainsKey(animal))
			{
				OriginalSkip[animal] = animal.m_aiSkipTarget;
			}
			animal.m_aiSkipTarget = true;
		}
	}

	/// <summary>
	/// Reverses EnterFaint: it shows the renderers, restores the saved target-skip flag and
	/// re-enables the AI only if HoldFainted paused it.
	/// </summary>
	private static void LeaveFaint(Character animal)
	{
		if (!Fainted.Remove(animal))
		{
			return;
		}
		SetHidden(animal, hide: false);
		if (OriginalSkip.TryGetValue(animal, out var skipTarget))
		{
			animal.m_aiSkipTarget = skipTarget;
			OriginalSkip.Remove(animal);
		}
		BaseAI ai = animal.m_baseAI;
		if (ai != null && PausedAi.Remove(ai))
		{
			ai.enabled = true;
		}
	}

	/// <summary>
	/// Hiding records the renderers it turned off; unhiding re-enables only those that still exist.
	/// </summary>
	private static void SetHidden(Character animal, bool hide)
	{
		if (hide)
		{
			if (!Hidden.ContainsKey(animal) && animal.m_visual != null)
			{
				List<Renderer> disabled = new List<Renderer>();
				Renderer[] renderers = animal.m_visual.GetComponentsInChildren<Renderer>();
				foreach (Renderer renderer in renderers)
				{
					if (renderer.enabled)
					{
						renderer.enabled = false;
						disabled.Add(renderer);
					}
				}
				Hidden[animal] = disabled;
			}
		}
		else if (Hidden.TryGetValue(animal, out var disabled))
		{
			foreach (Renderer renderer in disabled)
			{
				if (renderer != null)
				{
					renderer.enabled = true;
				}
			}
			Hidden.Remove(animal);
		}
	}

	/// <summary>
	/// Destroyed Unity objects compare equal to null but remain as keys, so these passes drop them
	/// from each cache.
	/// </summary>
	internal static void Cleanup()
	{
		if (Lights.Count > 0)
		{
			DeadTames.Clear();
			foreach (Tameable tame in Lights.Keys)
			{
				if (tame == null)
				{
					DeadTames.Add(tame);
				}
			}
			foreach (Tameable deadTame in DeadTames)
			{
				Lights.Remove(deadTame);
			}
		}
		if (Hidden.Count > 0 || Fainted.Count > 0 || OriginalSkip.Count > 0 || Watched.Count > 0)
		{
			DeadCharacters.Clear();
			foreach (Character character in Hidden.Keys)
			{
				if (character == null)
				{
					DeadCharacters.Add(character);
				}
			}
			foreach (Character character in Fainted)
			{
				if (character == null)
				{
					DeadCharacters.Add(character);
				}
			}
			foreach (Character character in OriginalSkip.Keys)
			{
				if (character == null)
				{
					DeadCharacters.Add(character);
				}
			}
			foreach (Character character in Watched)
			{
				if (character == null)
				{
					DeadCharacters.Add(character);
				}
			}
			foreach (Character deadCharacter in DeadCharacters)
			{
				Hidden.Remove(deadCharacter);
				Fainted.Remove(deadCharacter);
				OriginalSkip.Remove(deadCharacter);
				Watched.Remove(deadCharacter);
			}
		}
		if (PausedAi.Count <= 0)
		{
			return;
		}
		DeadAis.Clear();
		foreach (BaseAI ai in PausedAi.Keys)
		{
			if (ai == null)
			{
				DeadAis.Add(ai);
			}
		}
		foreach (BaseAI deadAi in DeadAis)
		{
			PausedAi.Remove(deadAi);
		}
	}

	/// <summary>
	/// Clears every cache and total; nothing is written back to the tracked components, ZDOs or
	/// renderers.
	/// </summary>
	internal static void Reset()
	{
		Animals.Clear();
		Holder.ClearHolder();
		OriginalFed.Clear();
		FedThisFrame.Clear();
		OriginalFear.Clear();
		BraveThisFrame.Clear();
		Hidden.Clear();
		PausedAi.Clear();
		OriginalSkip.Clear();
		Fainted.Clear();
		Lights.Clear();
		Watched.Clear();
		RevealPins.Clear();
		AnyFainted = false;
		Tamer = 0f;
	}
}
