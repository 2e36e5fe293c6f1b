using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BelvoTec;

// Champions get a band of monsters from their biome that follows them and takes up their
// alerts. The band scatters when the champion is gone or no player has been near it for
// a long time.
internal static class Bands
{
	/// <summary>
	/// The leader's ZDOID is stored under the pair of keys GetHashZDOID makes.
	/// </summary>
	private static readonly KeyValuePair<int, int> LeaderKey = ZDO.GetHashZDOID("BelvoTec_BandLeader");
	private static readonly int FleeUntilKey = "BelvoTec_FleeUntil".GetStableHashCode();
	private static readonly int FleeFromKey = "BelvoTec_FleeFrom".GetStableHashCode();
	private static readonly int NearKey = "BelvoTec_BandNear".GetStableHashCode();
	private static readonly int BrokenKey = "BelvoTec_BandBroken".GetStableHashCode();
	private const float FleeSeconds = 15f;
	private const float NearRange = 100f;
	private const float BreakUpSeconds = 300f;
	private const float MissingSeconds = 3f;
	private static readonly System.Func<BaseAI, float, Vector3, bool> Flee = AccessTools.MethodDelegate<System.Func<BaseAI, float, Vector3, bool>>(AccessTools.Method(typeof(BaseAI), "Flee"));
	private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetCreature = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
	private static readonly AccessTools.FieldRef<BaseAI, Character> Owner = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");

	internal static bool On => Plugin.ChampionBands.Value && Creatures.On;

	// Read from the ZDO, so it holds on every copy.
	internal static ZDOID LeaderOf(Character c) => Creatures.Zdo(c)?.GetZDOID(LeaderKey) ?? ZDOID.None;
	internal static bool IsMember(Character c) => !LeaderOf(c).IsNone();

	// When a member first found its champion's ZDO missing.
	private static readonly Dictionary<ZDOID, float> missingSince = new Dictionary<ZDOID, float>();

	// The game's clock, which all band timers use.
	internal static double Now => ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0;

	// Stored as tenths of a second.
	private static void SetTime(ZDO zdo, int key, double seconds) => zdo.Set(key, (long)(seconds * 10));
	/// <summary>
	/// A stored value is never negative, so -1 marks an unset key and yields the fallback. For
	/// example, 123.47 s is stored as 1234 and read back as 123.4.
	/// </summary>
	private static double GetTime(ZDO zdo, int key, double fallback)
	{
		long tenths = zdo.GetLong(key, -1L);
		return tenths >= 0 ? tenths / 10.0 : fallback;
	}

	// Which monsters make up each biome's band.
	private static readonly Dictionary<Heightmap.Biome, string[]> Lists = new Dictionary<Heightmap.Biome, string[]>
	{
		[Heightmap.Biome.Meadows] = ["Bjorn", "Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman"],
		[Heightmap.Biome.BlackForest] = ["Bjorn", "Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman"],
		[Heightmap.Biome.Swamp] = ["Draugr", "Draugr_Elite", "Skeleton_Poison"],
		[Heightmap.Biome.Mountain] = ["Wolf", "Ulv", "Fenring"],
		[Heightmap.Biome.Plains] = ["Goblin", "GoblinBrute", "GoblinShaman", "Unbjorn"],
		[Heightmap.Biome.Mistlands] = ["Seeker", "SeekerBrute"],
		[Heightmap.Biome.AshLands] = ["Charred_Melee", "Charred_Archer", "Charred_Twitcher"],
	};

	// Monsters already reported missing, so each is warned about once.
	private static readonly HashSet<string> missingLogged = new HashSet<string>();

	// Gives a champion a band of monsters from its biome, sized at random between the
	// configured bounds.
	internal static void Make(Character champion) => MakeNow(champion);

	private static void MakeNow(Character champion)
	{
		if (!On || !champion)
		{
			return;
		}
		ZDO zdo = Creatures.Zdo(champion);
		if (zdo == null)
		{
			return;
		}
		SetTime(zdo, NearKey, Now);
		// Bounds given the wrong way round settle on the largest: smallest 5 and largest 2 give a
		// size of 2. Negative bounds count as 0. Random.Range excludes its int upper bound, hence
		// max + 1.
		int min = Mathf.Max(0, Mathf.Min(Plugin.ChampionBandSmallest.Value, Plugin.ChampionBandLargest.Value));
		int max = Mathf.Max(min, Plugin.ChampionBandLargest.Value);
		int size = Random.Range(min, max + 1);
		Vector3 center = champion.transform.position;
		Heightmap.Biome biome = Heightmap.FindBiome(center);
		List<GameObject> kinds = Kinds(biome);
		string name = Champions.NameOf(champion);
		if (size == 0 || kinds.Count == 0)
		{
			Plugin.Log.LogInfo($"[Band] {name} has no band ({(size == 0 ? "size 0" : $"no band kinds for the {biome}")})");
			return;
		}
		List<string> spawned = [];
		for (int i = 0; i < size; i++)
		{
			GameObject kind = kinds[Random.Range(0, kinds.Count)];
			// A member with no free spot is dropped, so the band can come out smaller than size.
			if (!Spot(center, out Vector3 spot))
			{
				continue;
			}
			Character member = Object.Instantiate(kind, spot, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)).GetComponent<Character>();
			ZDO memberZdo = Creatures.Zdo(member);
			if (memberZdo == null)
			{
				continue;
			}
			// Set on the member's ZDO, so every copy of the member knows its leader.
			memberZdo.Set(LeaderKey, zdo.m_uid);
			// Following the champion from the start.
			if (member.GetComponent<BaseAI>() is MonsterAI ai)
			{
				ai.SetFollowTarget(champion.gameObject);
			}
			spawned.Add(kind.name);
		}
		Plugin.Log.LogInfo($"[Band] {name}'s band: {spawned.Count} in {biome} ({string.Join(", ", spawned.GroupBy(n => n).Select(g => g.Count() > 1 ? $"{g.Key} x{g.Count()}" : g.Key))}); its kinds: {string.Join(", ", kinds.Select(k => k.name))}");
	}

	private static List<GameObject> Kinds(Heightmap.Biome biome)
	{
		List<GameObject> kinds = [];
		if (!Lists.TryGetValue(biome, out string[] names) || !ZNetScene.instance)
		{
			return kinds;
		}
		foreach (string name in names)
		{
			GameObject prefab = ZNetScene.instance.GetPrefab(name);
			// A prefab without a Character and a MonsterAI is treated the same as a missing one.
			if (prefab && prefab.GetComponent<Character>() && prefab.GetComponent<MonsterAI>())
			{
				kinds.Add(prefab);
			}
			else if (missingLogged.Add(name))
			{
				Plugin.Log.LogWarning($"[Band] the game has no monster called {name}; {biome} bands go without it");
			}
		}
		return kinds;
	}

	// A free spot close around the champion, off the water and outside player bases.
	private static bool Spot(Vector3 center, out Vector3 spot)
	{
		// Twelve tries on a ring 4 to 8 m out. If all fail, spot is just the center and false is
		// returned.
		for (int i = 0; i < 12; i++)
		{
			Vector3 offset = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
			Vector3 candidate = center + offset * Random.Range(4f, 8f);
			if (!ZoneSystem.instance.GetGroundHeight(candidate, out float height))
			{
				continue;
			}
			// The spot is set half a metre above the ground. Ground more than 0.3 m under the
			// water level counts as water.
			candidate.y = height + 0.5f;
			if (height < ZoneSystem.instance.m_waterLevel - 0.3f || EffectArea.IsPointInsideArea(candidate, EffectArea.Type.PlayerBase))
			{
				continue;
			}
			spot = candidate;
			return true;
		}
		spot = center;
		return false;
	}

	// Owner only.
	internal static void Tick(Character c) => TickNow(c);

	// A champion keeps track of when a player was last near it; a member keeps following its
	// champion and takes up its alert, or leaves when the champion is gone or its band broke up.
	private static void TickNow(Character c)
	{
		if (!On || !c || c.IsDead())
		{
			return;
		}
		ZNetView view = Creatures.View.Invoke(c);
		if (!view || !view.IsValid() || !view.IsOwner())
		{
			return;
		}
		ZDO zdo = view.GetZDO();
		if (Champions.Is(c))
		{
			// Too far out for too long and the band breaks up for good.
			if (zdo.GetBool(BrokenKey, false))
			{
				return;
			}
			if (Player.IsPlayerInRange(c.transform.position, NearRange))
			{
				// The time is rewritten at most every 10 s while a player is near. An unset time
				// reads as 0, so it is written at once.
				if (Now - GetTime(zdo, NearKey, 0) > 10)
				{
					SetTime(zdo, NearKey, Now);
				}
			}
			else if (Now - GetTime(zdo, NearKey, Now) > BreakUpSeconds)
			{
				zdo.Set(BrokenKey, true);
				Plugin.Log.LogInfo($"[Band] {Champions.NameOf(c)}'s band breaks up: no player within {NearRange} m for {BreakUpSeconds / 60:0} minutes");
			}
			return;
		}
		ZDOID leader = zdo.GetZDOID(LeaderKey);
		if (leader.IsNone())
		{
			return;
		}
		MonsterAI ai = c.GetComponent<BaseAI>() as MonsterAI;
		ZDO leaderZdo = ZDOMan.instance.GetZDO(leader);
		// The champion's ZDO may turn up a few seconds late; only a longer absence counts as
		// the champion being gone.
		if (leaderZdo == null)
		{
			// The first miss only starts the clock. The member leaves after MissingSeconds without
			// the ZDO, and finding it again resets the clock.
			if (!missingSince.TryGetValue(zdo.m_uid, out float since))
			{
				missingSince[zdo.m_uid] = Time.time;
				return;
			}
			if (Time.time - since < MissingSeconds)
			{
				return;
			}
			missingSince.Remove(zdo.m_uid);
			Leave(c, zdo, ai, killed: true);
			return;
		}
		missingSince.Remove(zdo.m_uid);
		if (leaderZdo.GetBool(BrokenKey, false))
		{
			Leave(c, zdo, ai, killed: false);
			return;
		}
		GameObject follow = ZNetScene.instance.FindInstance(leader);
		if (!follow || !ai)
		{
			return;
		}
		// Only set when it changes.
		if (ai.GetFollowTarget() != follow)
		{
			ai.SetFollowTarget(follow);
		}
		// Alerts only pass from champion to member; nothing here calms a member.
		if (leaderZdo.GetBool(ZDOVars.s_alert) && !ai.IsAlerted())
		{
			ai.Alert();
		}
	}

	private static void Leave(Character c, ZDO zdo, MonsterAI ai, bool killed)
	{
		// With no leader, later ticks return early and IsMember is false.
		zdo.Set(LeaderKey, ZDOID.None);
		if (ai)
		{
			ai.SetFollowTarget(null);
		}
		// Only a champion that is gone sends its band running from the closest player; a
		// band that broke up just disperses.
		Player threat = killed ? Player.GetClosestPlayer(c.transform.position, 60f) : null;
		if (threat)
		{
			SetTime(zdo, FleeUntilKey, Now + FleeSeconds);
			zdo.Set(FleeFromKey, threat.transform.position);
			if (ai)
			{
				ai.Alert();
			}
		}
		Plugin.Log.LogInfo($"[Band] {Utils.GetPrefabName(c.gameObject)} leaves its band ({(killed ? "its champion is gone" : "the band broke up")})" + (threat ? $", runs from {threat.GetPlayerName()} for {FleeSeconds:0} s" : ""));
	}

	// A member that left a champion that is gone runs from the position it was given until
	// its flee time is up.
	[HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
	internal static class Behaviour
	{
		private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
		{
			return PrefixNow(__instance, dt, ref __result);
		}

		private static bool PrefixNow(MonsterAI __instance, float dt, ref bool __result)
		{
			if (!On)
			{
				return true;
			}
			Character c = Owner.Invoke(__instance);
			ZNetView view = c ? Creatures.View.Invoke(c) : null;
			// Only the owner's copy flees; every other copy runs the game's AI.
			if (!view || !view.IsValid() || !view.IsOwner())
			{
				return true;
			}
			ZDO zdo = view.GetZDO();
			// Zero means no flee. An expired flee is reset to zero, so later updates skip this
			// block.
			double fleeUntil = GetTime(zdo, FleeUntilKey, 0);
			if (fleeUntil > 0)
			{
				if (Now < fleeUntil)
				{
					// The target is dropped so the member doesn't turn back to fight. With no
					// stored position it flees from its own.
					TargetCreature.Invoke(__instance) = null;
					Flee(__instance, dt, zdo.GetVec3(FleeFromKey, c.transform.position));
					__result = true;
					// __result is set and the game's AI update is skipped for this frame.
					return false;
				}
				SetTime(zdo, FleeUntilKey, 0);
			}
			return true;
		}
	}
}
