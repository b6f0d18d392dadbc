using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UsefulSkills;

// Extra wood and ore, seeds back when planting, longer-lasting food and less durability loss.

// What a hit being processed gives extra of.
internal enum DropKind
{
	None,
	Wood,
	Ore
}

// While the local player's hit on a tree or rock is being processed, each drop from a drop
// table may be doubled: the drop list is extended with copies of the same drops.

[HarmonyPatch]
internal static class DropScopePatch
{
	// The kind of drop the hit being processed gives extra of; restored when it ends.
	internal static DropKind Kind;

	private static IEnumerable<MethodBase> TargetMethods()
	{
		yield return AccessTools.Method(typeof(TreeBase), nameof(TreeBase.RPC_Damage));
		yield return AccessTools.Method(typeof(TreeLog), nameof(TreeLog.Destroy));
		yield return AccessTools.Method(typeof(Destructible), nameof(Destructible.Destroy));
		yield return AccessTools.Method(typeof(MineRock5), nameof(MineRock5.DamageArea));
		yield return AccessTools.Method(typeof(MineRock), nameof(MineRock.RPC_Hit));
	}

	/// <summary>
	/// The kind in force before is kept in __state so a nested call restores it rather than
	/// clearing it.
	/// </summary>
	private static void Prefix(object __instance, object[] __args, out DropKind __state)
	{
		__state = Kind;
		Player player = Player.m_localPlayer;
		if (!player)
			return;
		DropKind kind;
		// A destructible of the tree type, such as a stump, gives wood; every other one gives ore.
		if (__instance is TreeBase or TreeLog)
			kind = DropKind.Wood;
		else if (__instance is Destructible d)
			kind = d.GetDestructibleType() == DestructibleType.Tree ? DropKind.Wood : DropKind.Ore;
		else
			kind = DropKind.Ore; // MineRock
		ConfigEntry<int> setting = kind == DropKind.Wood ? Plugin.WoodDrops : Plugin.OreDrops;
		// No kind is set when the bonus is off, so GetDropList adds nothing.
		if (setting.Value <= 0)
			return;
		HitData hit = null;
		// The last HitData argument is used; a target method with none leaves it null for
		// FromLocal to judge.
		foreach (var arg in __args)
			if (arg is HitData h)
				hit = h;
		if (!Perks.FromLocal(hit, player))
			return;
		Kind = kind;
	}

	/// <summary>
	/// Runs even when the game method throws, so Kind never stays set after the hit.
	/// </summary>
	private static void Finalizer(DropKind __state) => Kind = __state;
}

[HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), [])]
internal static class ExtraDropsPatch
{
	private static void Postfix(List<GameObject> __result)
	{
		DropKind kind = DropScopePatch.Kind;
		if (kind == DropKind.None || __result == null)
			return;
		Player player = Player.m_localPlayer;
		if (!player)
			return;
		// Each drop is rolled on its own: wood at 50% with factor 0.5 gives a 0.25 chance per
		// drop.
		float chance = kind == DropKind.Wood
			? Plugin.WoodDrops.Value / 100f * player.GetSkillFactor(Skills.SkillType.WoodCutting)
			: Perks.Bonus(Plugin.OreDrops, player, Skills.SkillType.Pickaxes);
		if (chance <= 0)
			return;
		int before = __result.Count;
		int added = 0;
		// Only the drops present before are rolled, so a copy is never rolled again and a drop is
		// at most doubled.
		for (int i = 0; i < before; i++)
		{
			GameObject drop = __result[i];
			if (drop == null || UnityEngine.Random.value >= chance)
				continue;
			// Only drops whose names ArmorClasses accepts for this kind are copied.
			if (kind == DropKind.Wood ? !ArmorClasses.IsWood(drop.name) : !ArmorClasses.IsOre(drop.name))
				continue;
			__result.Add(drop);
			added++;
		}
		if (added > 0)
			Plugin.Debugf($"{(kind == DropKind.Wood ? "Woodcutting" : "Pickaxes")}: +{added} ({before} dropped)");
	}
}

// Marks the local player's placement, so only planting by that player refunds seeds.
[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
internal static class SeedScopePatch
{
	internal static bool Placing;

	/// <summary>
	/// True only during the local player's placement, so ConsumeResources called for anything else
	/// refunds nothing.
	/// </summary>
	private static void Prefix(Player __instance) => Placing = __instance == Player.m_localPlayer;

	/// <summary>
	/// Clears the flag even when the game method throws.
	/// </summary>
	private static void Finalizer() => Placing = false;
}

[HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
internal static class SeedRefundPatch
{
	private static void Postfix(Player __instance, Piece.Requirement[] requirements, int multiplier)
	{
		if (!SeedScopePatch.Placing || __instance != Player.m_localPlayer || requirements == null)
			return;
		if (Plugin.SeedSave.Value <= 0)
			return;
		Piece piece = __instance.GetSelectedPiece();
		if (!piece || !piece.GetComponent<Plant>())
			return;
		// One roll for the whole placement: every requirement comes back or none does.
		if (UnityEngine.Random.value >= Plugin.SeedSave.Value / 100f *
			__instance.GetSkillFactor(Skills.SkillType.Farming))
			return;
		foreach (Piece.Requirement req in requirements)
		{
			if (req?.m_resItem == null || req.m_amount <= 0)
				continue;
			// A multiplier below 1 still refunds the base amount.
			int amount = req.m_amount * Mathf.Max(1, multiplier);
			Perks.Give(__instance, req.m_resItem.gameObject, amount);
			Plugin.Debugf($"Farming: gave back {amount} {req.m_resItem.name}");
		}
	}
}

// Food lasts longer: the food timer is held back by the cooking bonus, scaled by the game's
// food rate.
[HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
internal static class FoodDurationPatch
{
	private static void Prefix(Player __instance, float dt, ref float ___m_foodUpdateTimer)
	{
		if (__instance != Player.m_localPlayer || Plugin.FoodDuration.Value <= 0 || dt <= 0)
			return;
		float factor = 1f + Plugin.FoodDuration.Value / 100f *
			__instance.GetSkillFactor(Skills.SkillType.Cooking);
		// Takes off the share 1 - 1/factor of dt * m_foodRate: a 100% setting at factor 1 makes
		// factor 2, so half is taken off.
		___m_foodUpdateTimer -= dt * Game.m_foodRate * (1f - 1f / factor);
	}
}

// Less durability loss: part of what each equipped item loses during an action is given
// back, scaled by the crafting skill.
[HarmonyPatch]
internal static class DurabilityPatch
{
	private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter =
		AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

	private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>[] Slots =
	[
		AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem"),
		AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem"),
		AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem"),
		AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem"),
		AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem"),
		AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem"),
		AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem"),
		AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_trinketItem"),
	];

	/// <summary>
	/// Indexed like Slots: the item each slot held and its durability when the snapshot was taken.
	/// </summary>
	private static readonly ItemDrop.ItemData[] Items = new ItemDrop.ItemData[8];
	private static readonly float[] Before = new float[8];

	// Set while a snapshot is held, so a nested call doesn't take another.
	private static bool _active;

	private static IEnumerable<MethodBase> TargetMethods()
	{
		yield return AccessTools.Method(typeof(Attack), nameof(Attack.DoMeleeAttack));
		yield return AccessTools.Method(typeof(Attack), nameof(Attack.DoAreaAttack));
		yield return AccessTools.Method(typeof(Attack), nameof(Attack.ProjectileAttackTriggered));
		yield return AccessTools.Method(typeof(Attack), nameof(Attack.DoNonAttack));
		yield return AccessTools.Method(typeof(Humanoid), nameof(Humanoid.BlockAttack));
		yield return AccessTools.Method(typeof(Humanoid), nameof(Humanoid.DrainEquipedItemDurability));
		yield return AccessTools.Method(typeof(Player), nameof(Player.DamageArmorDurability));
		// Building and tilling wear the tool in here.
		yield return AccessTools.Method(typeof(Player), nameof(Player.UpdatePlacement));
	}

	private static void Prefix(object __instance, out bool __state)
	{
		// Stays false unless this call takes the snapshot, so only that call's finalizer gives
		// durability back.
		__state = false;
		// A target method running inside another would overwrite the held snapshot, so only the
		// outermost one takes it.
		if (_active || Plugin.Durability.Value <= 0)
			return;
		Player player = Player.m_localPlayer;
		if (!player)
			return;
		Humanoid owner = __instance switch
		{
			Attack attack => AttackCharacter(attack),
			Humanoid h => h,
			_ => null
		};
		// Only actions by the local player's own character are covered.
		if (owner != player)
			return;
		for (int i = 0; i < Slots.Length; i++)
		{
			ItemDrop.ItemData item = Slots[i](player);
			Items[i] = item;
			Before[i] = item == null ? 0 : item.m_durability;
		}
		_active = true;
		__state = true;
	}

	private static void Finalizer(bool __state)
	{
		if (!__state)
			return;
		_active = false;
		Player player = Player.m_localPlayer;
		if (!player)
			return;
		float reducing = Plugin.Durability.Value / 100f *
			player.GetSkillFactor(Skills.SkillType.Crafting);
		for (int i = 0; i < Items.Length; i++)
		{
			ItemDrop.ItemData item = Items[i];
			// Cleared so the array doesn't keep hold of the item after the call.
			Items[i] = null;
			// Skipped when the slot now holds another item or the item lost nothing.
			if (item == null || item != Slots[i](player) || item.m_durability >= Before[i])
				continue;
			// Gives back a share of the loss: 100 before, 90 after and 0.4 gives 4 back, ending at
			// 94.
			item.m_durability += (Before[i] - item.m_durability) * reducing;
		}
	}
}
