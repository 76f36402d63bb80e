/*
 * Rewrites the IL of GuestCaravan.Reroll in two places. The list that GetItems returns is filtered
 * to the ids AddressablesManager can resolve. The loop that fills m_Chosen is then capped at a
 * clamped choice count. The filter stores the number of distinct resolvable ids in a new local,
 * and the clamp reads that local. The IL is returned unchanged unless both patch points are found.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using SuperFantasyKingdom;

namespace DailyCaravan
{
    // ── Native draw never picks a dropped id ──
    [HarmonyPatch(typeof(GuestCaravan), nameof(GuestCaravan.Reroll))]
    static class NativeDraw
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,
            ILGenerator il)
        {
            var list = new List<CodeInstruction>(instructions);
            var getItems = AccessTools.Method(typeof(GuestCaravan), "GetItems");

            int itemsCall = list.FindIndex(op => op.Calls(getItems));
            if (itemsCall < 0) return list;

            var chosenField = AccessTools.Field(typeof(GuestCaravan), "m_Chosen");
            var countGet = AccessTools.PropertyGetter(typeof(List<string>), nameof(List<string>.Count));
            // The search starts three instructions past GetItems, so branch - 2 never reaches back
            // before that call. The match is m_Chosen, get_Count, one instruction that pushes the
            // loop bound, and then a blt.
            int branch = itemsCall + 3;
            for (; branch + 1 < list.Count; branch++)
                if (list[branch - 2].LoadsField(chosenField) &&
                    list[branch - 1].Calls(countGet) &&
                    (list[branch + 1].opcode == OpCodes.Blt ||
                     list[branch + 1].opcode == OpCodes.Blt_S))
                    break;
            // If the loop test is not found, the list is returned without either insertion.
            if (branch + 1 >= list.Count)
                return list;

            var count = il.DeclareLocal(typeof(int));
            // This goes in just before the blt. It takes the bound already on the stack, adds the
            // distinct count and pushes the clamped bound. It is inserted before the GetItems
            // patch so that the index itemsCall still points at the right instruction.
            list.InsertRange(branch + 1, new[] {
                new CodeInstruction(OpCodes.Ldloc, count),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(NativeDraw), nameof(ChoiceCount)))
            });
            // GetItems' result is on the stack here. Registered replaces it with the filtered list
            // and writes the distinct count through the local's address.
            list.InsertRange(itemsCall + 1, new[] {
                new CodeInstruction(OpCodes.Ldloca, count),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(NativeDraw), nameof(Registered)))
            });
            return list;
        }

        static List<string> Registered(List<string> items, out int distinct)
            => OfferPool.Registered(items,
                id => AddressablesManager.Instance.GetItem(id) != null,
                out distinct);

        /// <summary>
        /// If the plugin instance is not yet set, the configured limit falls back to 3.
        /// </summary>
        static int ChoiceCount(int requested, int distinct)
            => OfferPool.ChoiceCount(requested, distinct,
                DailyCaravanPlugin.Instance?.ChoicesPerOffer ?? 3);
    }
}
