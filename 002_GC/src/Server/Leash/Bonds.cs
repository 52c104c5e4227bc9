using System;
using System.Collections.Generic;
using System.Reflection;
using GC.Shared;
using HarmonyLib;
using UnityEngine;

namespace GC.Server.Leash;

internal static class Bonds
{
	internal static readonly int LightHash = "gc_leash_light".GetStableHashCode();

	internal static readonly int FaintHash = "gc_faint_until".GetStableHashCode();

	internal static readonly int TamerHash = "gc_leash_tamer".GetStableHashCode();

	internal static readonly Dictionary<Character, BondStats> Animals = new Dictionary<Character, BondStats>();

	internal static readonly BondStats Holder = new BondStats();

	internal static float Tamer;

	private static readonly Dictionary<Tameable, float> OriginalFed = new Dictionary<Tameable, float>();

	private static readonly HashSet<Tameable> FedThisFrame = new HashSet<Tameable>();

	private static readonly Dictionary<MonsterAI, Fear> OriginalFear = new Dictionary<MonsterAI, Fear>();

	private static readonly HashSet<MonsterAI> BraveThisFrame = new HashSet<MonsterAI>();

	private static readonly Dictionary<Character, List<Renderer>> Hidden = new Dictionary<Character, List<Renderer>>();

	private static readonly Dictionary<BaseAI, bool> PausedAi = new Dictionary<BaseAI, bool>();

	private static readonly Dictionary<Character, bool> OriginalSkip = new Dictionary<Character, bool>();

	private static readonly HashSet<Character> Fainted = new HashSet<Character>();

	internal static bool AnyFainted;

	private static readonly Dictionary<Tameable, Light> Lights = new Dictionary<Tameable, Light>();

	private static readonly HashSet<Character> Watched = new HashSet<Character>();

	private static readonly HashSet<Character> WatchedNow = new HashSet<Character>();

	private static readonly List<Character> Nearby = new List<Character>();

	private static readonly List<object> RevealPins = new List<object>();

	private static float nextReveal;

	private static float nextHotbarScan;

	private static float nextScan;

	private static float nextWatch;

	private static readonly List<Tameable> DeadTames = new List<Tameable>();

	private static readonly List<MonsterAI> DeadMonsters = new List<MonsterAI>();

	private static readonly List<Character> DeadCharacters = new List<Character>();

	private static readonly List<BaseAI> DeadAis = new List<BaseAI>();

	private static readonly Color WatchColor = new Color(1f, 0.8f, 0.3f);

	private static MethodInfo addPin;

	private static MethodInfo removePin;

	private static bool pinsResolved;

	private static float healTimer;

	private static readonly List<Character> Waking = new List<Character>();

	private struct Fear
	{
		public float LowHealth;

		public bool Unreachable;

		public bool NotAlerted;

		public bool Fire;
	}

	public static BondStats Of(ItemDrop.ItemData item)
	{
		if (item == null || !LeashMagic.Available)
		{
			return BondStats.None;
		}
		return LeashMagic.Read(item);
	}

	/// <summary>
	/// While a whistle is active the combined bond is cached and rebuilt only when the link's base
	/// bond changes, avoiding a new combination every frame.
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

	/// <summary>
	/// Rebuilds the animal and holder bonuses from scratch every call, so a leash that stops
	/// applying drops its effect on the next tick. Only links held by the local player and not
	/// traveling count.
	/// </summary>
	public static void Tick()
	{
		Player localPlayer = Player.m_localPlayer;
		Animals.Clear();
		Holder.ClearHolder();
		foreach (Link item in Links.Active)
		{
			if ((UnityEngine.Object)item.Holder != (UnityEngine.Object)localPlayer || item.Animal == null || item.Traveling)
			{
				continue;
			}
			BondStats bondStats = Current(item);
			if (bondStats.AnimalAny)
			{
				Animals[item.Animal] = bondStats;
			}
			Character animal = item.Animal;
			Holder.HolderCarry += bondStats.HolderCarry + LeashUniqueEffects.Carry(animal, bondStats);
			Holder.HolderSpeed += bondStats.HolderSpeed;
			Holder.HolderRegen += bondStats.HolderRegen;
			Holder.HolderHunt += bondStats.HolderHunt;
			// Additive stats stack across several leashes; reveal, watch, stealth and swim take
			// the largest single value instead.
			Holder.HolderReveal = Mathf.Max(Holder.HolderReveal, bondStats.HolderReveal);
			Holder.HolderWatch = Mathf.Max(Holder.HolderWatch, bondStats.HolderWatch);
			Holder.HolderStealth = Mathf.Max(Holder.HolderStealth, bondStats.HolderStealth);
			Holder.HolderSwim = Mathf.Max(Holder.HolderSwim, bondStats.Swim);
			ApplyFeed(item.Tame, bondStats.Feed);
			ApplyLight(item.View, bondStats.Light);
		}
		Character character = Saddles.RiddenMount(localPlayer);
		if ((UnityEngine.Object)character != (UnityEngine.Object)null)
		{
			BondStats bondStats2 = Saddles.Bond(character);
			if (bondStats2.AnimalAny)
			{
				// A ridden mount that is also leashed merges both bonds rather than letting the
				// saddle overwrite the leash.
				Animals[character] = (Animals.TryGetValue(character, out var value) ? value.With(bondStats2) : bondStats2);
			}
		}
		Illusions.AddBonds(Animals);
		foreach (KeyValuePair<Character, BondStats> animal2 in Animals)
		{
			if (animal2.Value.Fearless && !(animal2.Key == null) && animal2.Key.m_baseAI is MonsterAI ai)
			{
				ApplyFearless(ai);
			}
		}
		// Restores must run after this tick's applies, since anything not re-marked this frame is
		// reverted to its saved original.
		RestoreFeed();
		RestoreFearless();
		Heal(localPlayer);
		if (Time.time >= nextHotbarScan)
		{
			nextHotbarScan = Time.time + 1f;
			Tamer = ((localPlayer != null) ? HotbarTamer(localPlayer) : 0f);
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

	private static float HotbarTamer(Player player)
	{
		float num = 0f;
		Inventory inventory = player.GetInventory();
		for (int i = 0; i < Math.Min(8, inventory.GetWidth()); i++)
		{
			ItemDrop.ItemData itemAt = inventory.GetItemAt(i, 0);
			if (itemAt != null && Plugin.IsLeash(itemAt, out Tier _))
			{
				num = Mathf.Max(num, Of(itemAt).Tamer);
			}
		}
		foreach (ItemDrop.ItemData item in LeashBar.OpenItems(player))
		{
			if (Plugin.IsLeash(item, out Tier _))
			{
				num = Mathf.Max(num, Of(item).Tamer);
			}
		}
		return num;
	}

	private static void PublishTamer(Player local)
	{
		ZNetView zNetView = (((UnityEngine.Object)local != (UnityEngine.Object)null) ? local.m_nview : null);
		if ((UnityEngine.Object)zNetView == (UnityEngine.Object)null || !zNetView.IsValid() || !zNetView.IsOwner())
		{
			return;
		}
		ZDO zDO = zNetView.GetZDO();
		if (Mathf.Abs(zDO.GetFloat(TamerHash, 0f) - Tamer) > 0.01f)
		{
			zDO.Set(TamerHash, Tamer);
		}
	}

	/// <summary>
	/// Heals once per second of accumulated time, scaled by the elapsed time capped at 2 seconds,
	/// so a long frame stall cannot grant a burst of healing.
	/// </summary>
	private static void Heal(Player local)
	{
		healTimer += Time.deltaTime;
		if (healTimer < 1f)
		{
			return;
		}
		float num = Mathf.Min(healTimer, 2f);
		healTimer = 0f;
		foreach (KeyValuePair<Character, BondStats> animal in Animals)
		{
			Character key = animal.Key;
			BondStats value = animal.Value;
			if (key == null || (value.Regen <= 0f && value.Youth <= 0f) || key.IsDead())
			{
				continue;
			}
			float maxHealth = key.GetMaxHealth();
			float health = key.GetHealth();
			if (!(health >= maxHealth))
			{
				BaseAI mBaseAI = key.m_baseAI;
				// Youth fully heals an animal that has gone unhurt for at least Youth seconds;
				// otherwise Regen heals a percentage of max health. For example, Regen 10 on 500
				// max health over 1 second heals 500*10/100/10 = 5.
				if (value.Youth > 0f && (UnityEngine.Object)mBaseAI != (UnityEngine.Object)null && mBaseAI.m_timeSinceHurt >= value.Youth)
				{
					key.Heal(maxHealth - health, showText: true);
				}
				else if (value.Regen > 0f)
				{
					key.Heal(maxHealth * value.Regen / 100f / 10f * num, showText: false);
				}
			}
		}
		if ((UnityEngine.Object)local != (UnityEngine.Object)null && Holder.HolderRegen > 0f && !local.IsDead() && local.GetHealth() < local.GetMaxHealth())
		{
			local.Heal(Holder.HolderRegen * num, showText: false);
		}
	}

	/// <summary>
	/// The first unmodified duration is saved once and every later multiply starts from it, so
	/// repeated ticks never compound. Feed 50 turns 100 into 150, not 225.
	/// </summary>
	private static void ApplyFeed(Tameable tame, float feed)
	{
		if (!(tame == null) && !(feed <= 0f))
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
	/// Tames not boosted this frame, or destroyed, get their saved duration back and leave the
	/// table.
	/// </summary>
	private static void RestoreFeed()
	{
		if (OriginalFed.Count == 0)
		{
			FedThisFrame.Clear();
			return;
		}
		DeadTames.Clear();
		foreach (KeyValuePair<Tameable, float> item in OriginalFed)
		{
			if (item.Key == null || !FedThisFrame.Contains(item.Key))
			{
				DeadTames.Add(item.Key);
			}
		}
		foreach (Tameable deadTame in DeadTames)
		{
			if ((UnityEngine.Object)deadTame != (UnityEngine.Object)null)
			{
				deadTame.m_fedDuration = OriginalFed[deadTame];
			}
			OriginalFed.Remove(deadTame);
		}
		FedThisFrame.Clear();
	}

	/// <summary>
	/// Saves the original flee settings once, before the first override, so the restore returns the
	/// animal's real values instead of the zeroed ones.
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

	private static void RestoreFearless()
	{
		if (OriginalFear.Count == 0)
		{
			BraveThisFrame.Clear();
			return;
		}
		DeadMonsters.Clear();
		foreach (KeyValuePair<MonsterAI, Fear> item in OriginalFear)
		{
			if (item.Key == null || !BraveThisFrame.Contains(item.Key))
			{
				DeadMonsters.Add(item.Key);
			}
		}
		foreach (MonsterAI deadMonster in DeadMonsters)
		{
			if ((UnityEngine.Object)deadMonster != (UnityEngine.Object)null && OriginalFear.TryGetValue(deadMonster, out var value))
			{
				deadMonster.m_fleeIfLowHealth = value.LowHealth;
				deadMonster.m_fleeIfHurtWhenTargetCantBeReached = value.Unreachable;
				deadMonster.m_fleeIfNotAlerted = value.NotAlerted;
				deadMonster.m_afraidOfFire = value.Fire;
			}
			OriginalFear.Remove(deadMonster);
		}
		BraveThisFrame.Clear();
	}

	/// <summary>
	/// Only the owner writes the light radius to the synced data; changes under 0.01 are skipped to
	/// avoid needless network updates.
	/// </summary>
	private static void ApplyLight(ZNetView view, float radius)
	{
		if ((UnityEngine.Object)view == (UnityEngine.Object)null || !view.IsValid() || !view.IsOwner())
		{
			return;
		}
		ZDO zDO = view.GetZDO();
		if (Mathf.Abs(zDO.GetFloat(LightHash, 0f) - radius) > 0.01f)
		{
			zDO.Set(LightHash, radius);
		}
	}

	/// <summary>
	/// Every peer builds its own local light from the synced radius; a radius with no current
	/// holder is treated as zero, so an unleashed animal goes dark.
	/// </summary>
	private static void UpdateLight(Tameable tame, ZDO zdo)
	{
		float num = zdo.GetFloat(LightHash);
		if (num > 0f && (UnityEngine.Object)Links.HolderOf(zdo) == (UnityEngine.Object)null)
		{
			num = 0f;
		}
		Lights.TryGetValue(tame, out var value);
		if (num <= 0f)
		{
			if ((UnityEngine.Object)value != (UnityEngine.Object)null)
			{
				UnityEngine.Object.Destroy(value.gameObject);
			}
			Lights.Remove(tame);
			return;
		}
		if ((UnityEngine.Object)value == (UnityEngine.Object)null)
		{
			GameObject gameObject = new GameObject("GC_LeashLight");
			gameObject.transform.SetParent(tame.transform, worldPositionStays: false);
			gameObject.transform.localPosition = Vector3.up * 1.2f;
			value = gameObject.AddComponent<Light>();
			value.type = LightType.Point;
			value.color = new Color(1f, 0.82f, 0.45f);
			value.intensity = 1.4f;
			value.shadows = LightShadows.None;
			Lights[tame] = value;
		}
		value.range = num;
	}

	internal static void ClearLight(ZNetView view)
	{
		if (!((UnityEngine.Object)view == (UnityEngine.Object)null) && view.IsValid() && view.IsOwner() && view.GetZDO().GetFloat(LightHash, 0f) > 0f)
		{
			view.GetZDO().Set(LightHash, 0f);
		}
	}

	/// <summary>
	/// Runs every 2 seconds at most. Old pins are always removed before new ones are added, so pins
	/// never pile up, even when the reveal ends.
	/// </summary>
	private static void UpdateReveal(Player local, float radius)
	{
		if (Time.time < nextReveal)
		{
			return;
		}
		nextReveal = Time.time + 2f;
		Minimap instance = Minimap.instance;
		if ((UnityEngine.Object)instance == (UnityEngine.Object)null)
		{
			return;
		}
		ResolvePins();
		foreach (object revealPin in RevealPins)
		{
			removePin?.Invoke(instance, new object[1] { revealPin });
		}
		RevealPins.Clear();
		if ((UnityEngine.Object)local == (UnityEngine.Object)null || radius <= 0f || addPin == null)
		{
			return;
		}
		bool[] mVisibleIconTypes = instance.m_visibleIconTypes;
		// Enemy pins are skipped when the map has this icon type turned off.
		int num = 11;
		if (mVisibleIconTypes != null && num < mVisibleIconTypes.Length && !mVisibleIconTypes[num])
		{
			return;
		}
		Nearby.Clear();
		Character.GetCharactersInRange(local.transform.position, radius, Nearby);
		ParameterInfo[] parameters = addPin.GetParameters();
		foreach (Character item in Nearby)
		{
			if (!(item == null) && !item.IsPlayer() && !item.IsTamed() && !item.IsDead() && BaseAI.IsEnemy(local, item))
			{
				object[] array = new object[parameters.Length];
				array[0] = item.transform.position;
				array[1] = Minimap.PinType.RandomEvent;
				array[2] = "";
				array[3] = false;
				array[4] = false;
				// Trailing AddPin parameters get their declared default or a zero value, so the
				// call works whatever the parameter count beyond five.
				for (int i = 5; i < parameters.Length; i++)
				{
					array[i] = ((!parameters[i].HasDefaultValue) ? (parameters[i].ParameterType.IsValueType ? Activator.CreateInstance(parameters[i].ParameterType) : null) : (parameters[i].DefaultValue ?? (parameters[i].ParameterType.IsValueType ? Activator.CreateInstance(parameters[i].ParameterType) : null)));
				}
				object obj = addPin.Invoke(instance, array);
				if (obj != null)
				{
					RevealPins.Add(obj);
				}
			}
		}
	}

	/// <summary>
	/// Looks the pin methods up by name and signature only once; when no match is found the fields
	/// stay null and reveal does nothing.
	/// </summary>
	private static void ResolvePins()
	{
		if (pinsResolved)
		{
			return;
		}
		pinsResolved = true;
		MethodInfo[] methods = typeof(Minimap).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		foreach (MethodInfo methodInfo in methods)
		{
			ParameterInfo[] parameters = methodInfo.GetParameters();
			if (methodInfo.Name == "AddPin" && parameters.Length >= 5 && parameters[0].ParameterType == typeof(Vector3) && parameters[1].ParameterType == typeof(Minimap.PinType))
			{
				addPin = methodInfo;
			}
			else if (methodInfo.Name == "RemovePin" && parameters.Length == 1 && parameters[0].ParameterType == typeof(Minimap.PinData))
			{
				removePin = methodInfo;
			}
		}
	}

	/// <summary>
	/// Skips all work when there is nothing to highlight and nothing left to clear. Enemies that
	/// drop out of range lose their highlight.
	/// </summary>
	private static void UpdateWatch(Player local, float radius)
	{
		if (Time.time < nextWatch || (radius <= 0f && Watched.Count == 0))
		{
			return;
		}
		nextWatch = Time.time + 0.5f;
		WatchedNow.Clear();
		if ((UnityEngine.Object)local != (UnityEngine.Object)null && radius > 0f)
		{
			Nearby.Clear();
			Character.GetCharactersInRange(local.transform.position, radius, Nearby);
			foreach (Character item in Nearby)
			{
				if (!(item == null) && !item.IsPlayer() && !item.IsTamed() && !item.IsDead() && BaseAI.IsEnemy(local, item))
				{
					WatchedNow.Add(item);
					Gc.Highlight(Visual(item), WatchColor);
				}
			}
		}
		foreach (Character item2 in Watched)
		{
			if (!(item2 == null) && !WatchedNow.Contains(item2))
			{
				Gc.ResetHighlight(Visual(item2));
			}
		}
		Watched.Clear();
		Watched.UnionWith(WatchedNow);
	}

	internal static GameObject Visual(Character character)
	{
		if (!(character.m_visual != null))
		{
			return character.gameObject;
		}
		return character.m_visual;
	}

	internal static bool TryGet(Character character, out BondStats bond)
	{
		bond = BondStats.None;
		return Animals.Count > 0 && !(character == null) && Animals.TryGetValue(character, out bond);
	}

	internal static bool IsFainted(Character character)
	{
		ZNetView zNetView = (((UnityEngine.Object)character != (UnityEngine.Object)null) ? character.m_nview : null);
		return (UnityEngine.Object)zNetView != (UnityEngine.Object)null && zNetView.IsValid() && zNetView.GetZDO().GetLong(FaintHash, 0L) != 0;
	}

	/// <summary>
	/// Runs only on the owner of a tamed animal; while fainted, health is pinned at 1 so further
	/// damage cannot kill it. A bond with Revive above zero turns a lethal hit into a faint lasting
	/// that many seconds and detaches the leash.
	/// </summary>
	internal static void PreventDeath(Character animal, ref float health)
	{
		ZNetView mNview = animal.m_nview;
		if (!((UnityEngine.Object)mNview == (UnityEngine.Object)null) && mNview.IsValid() && mNview.IsOwner() && !((UnityEngine.Object)ZNet.instance == (UnityEngine.Object)null) && animal.IsTamed())
		{
			if (IsFainted(animal))
			{
				health = 1f;
			}
			else if (TryGet(animal, out var bond) && !(bond.Revive <= 0f))
			{
				health = 1f;
				// The faint deadline is stored as server-time ticks, so every peer compares it
				// against the same clock; zero means not fainted.
				mNview.GetZDO().Set(FaintHash, ZNet.instance.GetTime().AddSeconds(bond.Revive).Ticks);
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
	/// Returns false if the animal is gone, dead, unsynced or already fainted. Ownership is claimed
	/// first so the deadline write and the leash detach take effect from this peer.
	/// </summary>
	internal static bool FaintFor(Character animal, float seconds)
	{
		ZNetView zNetView = (((UnityEngine.Object)animal != (UnityEngine.Object)null) ? animal.m_nview : null);
		if ((UnityEngine.Object)animal == (UnityEngine.Object)null || (UnityEngine.Object)zNetView == (UnityEngine.Object)null || !zNetView.IsValid() || (UnityEngine.Object)ZNet.instance == (UnityEngine.Object)null || animal.IsDead() || IsFainted(animal))
		{
			return false;
		}
		if (!zNetView.IsOwner())
		{
			zNetView.ClaimOwnership();
		}
		zNetView.GetZDO().Set(FaintHash, ZNet.instance.GetTime().AddSeconds(seconds).Ticks);
		EnterFaint(animal);
		Link link = Links.ForAnimal(animal);
		if (link != null)
		{
			Links.Detach(link, null, release: true);
		}
		return true;
	}

	internal static bool Wake(Character animal)
	{
		ZNetView zNetView = (((UnityEngine.Object)animal != (UnityEngine.Object)null) ? animal.m_nview : null);
		if ((UnityEngine.Object)animal == (UnityEngine.Object)null || (UnityEngine.Object)zNetView == (UnityEngine.Object)null || !zNetView.IsValid() || !IsFainted(animal))
		{
			return false;
		}
		if (!zNetView.IsOwner())
		{
			zNetView.ClaimOwnership();
		}
		// Setting the deadline to 1 tick keeps the animal marked fainted until the owner's next
		// hold pass, which sees the deadline as already past and runs the normal revive.
		zNetView.GetZDO().Set(FaintHash, 1L);
		return true;
	}

	/// <summary>
	/// Four times a second, mirrors each synced faint flag into local state, so every peer hides
	/// and freezes fainted animals.
	/// </summary>
	private static void UpdateScan()
	{
		if (Time.time < nextScan)
		{
			return;
		}
		nextScan = Time.time + 0.25f;
		foreach (Tameable item in Rope.All)
		{
			if (!(item == null) && !(item.m_nview == null) && item.m_nview.IsValid())
			{
				ZDO zDO = item.m_nview.GetZDO();
				UpdateLight(item, zDO);
				Character character = item.m_character;
				if (!(character == null))
				{
					if (zDO.GetLong(FaintHash, 0L) == 0L)
					{
						LeaveFaint(character);
						continue;
					}
					Posts.ClaimFromServer(item.m_nview);
					EnterFaint(character);
				}
			}
		}
		AnyFainted = Fainted.Count > 0;
	}

	/// <summary>
	/// Only the owner freezes fainted animals and checks deadlines. Wakers are gathered first,
	/// because LeaveFaint changes Fainted, which is being iterated.
	/// </summary>
	private static void HoldFainted()
	{
		if (Fainted.Count == 0 || (UnityEngine.Object)ZNet.instance == (UnityEngine.Object)null)
		{
			return;
		}
		long ticks = ZNet.instance.GetTime().Ticks;
		Waking.Clear();
		foreach (Character item in Fainted)
		{
			if (item == null || item.m_nview == null || !item.m_nview.IsValid() || !item.m_nview.IsOwner())
			{
				continue;
			}
			BaseAI mBaseAI = item.m_baseAI;
			if (mBaseAI != null && mBaseAI.enabled)
			{
				PausedAi[mBaseAI] = true;
				mBaseAI.enabled = false;
			}
			item.SetMoveDir(Vector3.zero);
			item.SetRun(run: false);
			ClearLingering(item);
			long @long = item.m_nview.GetZDO().GetLong(FaintHash, 0L);
			if (@long != 0L && ticks >= @long)
			{
				Waking.Add(item);
			}
		}
		foreach (Character item2 in Waking)
		{
			// Clearing the flag to 0 is what other peers see on their next scan to leave the
			// faint.
			item2.SetHealth(item2.GetMaxHealth());
			item2.m_nview.GetZDO().Set(FaintHash, 0L);
			LeaveFaint(item2);
			Player localPlayer = Player.m_localPlayer;
			if ((UnityEngine.Object)localPlayer != (UnityEngine.Object)null && Vector3.Distance(localPlayer.transform.position, item2.transform.position) < 40f)
			{
				Gc.TopLeft(GcLoc.Get("gcls_revived", item2.GetHoverName()));
			}
		}
		AnyFainted = Fainted.Count > 0;
	}

	private static void ClearLingering(Character animal)
	{
		SEMan sEMan = animal.GetSEMan();
		if (sEMan != null)
		{
			sEMan.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
			sEMan.RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
			sEMan.RemoveStatusEffect(SEMan.s_statusEffectSpirit, true);
		}
	}

	/// <summary>
	/// Acts only on the first entry; the original skip-target flag is kept once, so re-entering
	/// cannot save the overridden true value.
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

	private static void LeaveFaint(Character animal)
	{
		if (!Fainted.Remove(animal))
		{
			return;
		}
		SetHidden(animal, hide: false);
		if (OriginalSkip.TryGetValue(animal, out var value))
		{
			animal.m_aiSkipTarget = value;
			OriginalSkip.Remove(animal);
		}
		BaseAI mBaseAI = animal.m_baseAI;
		if (!(mBaseAI == null) && PausedAi.Remove(mBaseAI))
		{
			mBaseAI.enabled = true;
		}
	}

	/// <summary>
	/// Hides only renderers that were enabled and remembers them, so unhiding will not turn on
	/// parts that started hidden.
	/// </summary>
	private static void SetHidden(Character animal, bool hide)
	{
		if (hide)
		{
			if (!Hidden.ContainsKey(animal) && !(animal.m_visual == null))
			{
				List<Renderer> list = new List<Renderer>();
				Renderer[] componentsInChildren = animal.m_visual.GetComponentsInChildren<Renderer>();
				foreach (Renderer renderer in componentsInChildren)
				{
					if (renderer.enabled)
					{
						renderer.enabled = false;
						list.Add(renderer);
					}
				}
				Hidden[animal] = list;
			}
		}
		else if (Hidden.TryGetValue(animal, out var value))
		{
			foreach (Renderer item in value)
			{
				if (item != null)
				{
					item.enabled = true;
				}
			}
			Hidden.Remove(animal);
		}
	}

	/// <summary>
	/// Drops entries for destroyed Unity objects, which compare equal to null, so the static tables
	/// do not keep dead keys forever.
	/// </summary>
	internal static void Cleanup()
	{
		if (Lights.Count > 0)
		{
			DeadTames.Clear();
			foreach (Tameable key in Lights.Keys)
			{
				if (key == null)
				{
					DeadTames.Add(key);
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
			foreach (Character key2 in Hidden.Keys)
			{
				if (key2 == null)
				{
					DeadCharacters.Add(key2);
				}
			}
			foreach (Character item in Fainted)
			{
				if (item == null)
				{
					DeadCharacters.Add(item);
				}
			}
			foreach (Character key3 in OriginalSkip.Keys)
			{
				if (key3 == null)
				{
					DeadCharacters.Add(key3);
				}
			}
			foreach (Character item2 in Watched)
			{
				if (item2 == null)
				{
					DeadCharacters.Add(item2);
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
		foreach (BaseAI key4 in PausedAi.Keys)
		{
			if (key4 == null)
			{
				DeadAis.Add(key4);
			}
		}
		foreach (BaseAI deadAi in DeadAis)
		{
			PausedAi.Remove(deadAi);
		}
	}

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
