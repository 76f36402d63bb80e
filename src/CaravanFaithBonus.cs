/*
 * Rewrites GuestCaravan.OnCaravan so that each call to the shard spawner's Spawn goes to Grant
 * instead. Grant receives the same arguments plus the caravan itself. It hands the reward to the
 * plugin when the plugin owns that caravan, and otherwise spawns it as before.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using Spawner = SuperFantasyKingdom.Spawner.DroppedShardSpawner;

namespace DailyCaravan;

[HarmonyPatch(typeof(SuperFantasyKingdom.GuestCaravan), nameof(SuperFantasyKingdom.GuestCaravan.OnCaravan))]
static class CaravanFaithBonus
{
  static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
  {
    MethodInfo spawn = AccessTools.Method(typeof(Spawner), nameof(Spawner.Spawn));
    MethodInfo grant = AccessTools.Method(typeof(CaravanFaithBonus), nameof(Grant));
    foreach (CodeInstruction instruction in instructions)
    {
      if (instruction.Calls(spawn))
      {
        // Spawn's receiver and arguments are already on the stack, so pushing the caravan adds it
        // as Grant's last parameter. Moving the labels makes jumps that targeted the call land on
        // this push.
        yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
        instruction.opcode = OpCodes.Call;
        instruction.operand = grant;
      }
      yield return instruction;
    }
  }

  /// <summary>
  /// The parameter order must match that stack layout.
  /// </summary>
  static void Grant(Spawner spawner, Vector3 position, int amount, SuperFantasyKingdom.ResourceType resource,
      bool onScreen, SuperFantasyKingdom.GuestCaravan guest)
  {
    DailyCaravanPlugin plugin = DailyCaravanPlugin.Instance;
    if (plugin != null && plugin.Owns(guest))
      plugin.GrantFaithBonus(spawner, position, amount, resource, onScreen);
    else
      spawner.Spawn(position, amount, resource, onScreen);
  }
}
