/*
 * Rewrites the caravan's Reroll so the list from GetItems is cut down to ids that resolve to an
 * item, and the loop bound on chosen entries is capped at the count of distinct resolvable ids.
 * Filtering is done by OfferPool.Registered, and the count comes back through a new local.
 */
using BepInEx.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using Object = UnityEngine.Object;
using Math = System.Math;
using SuperFantasyKingdom;
using UnityEngine;

namespace DailyCaravan
{
    [HarmonyPatch(typeof(GuestCaravan), "Reroll")]
    internal static class NativeDraw
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator il)
        {
            var code = new List<CodeInstruction>(instructions);
            var getItems = AccessTools.Method(typeof(GuestCaravan), "GetItems");
            // Only the first GetItems call is rewritten; if there is none, the method is left as
            // it is.
            int at = code.FindIndex(op => op.Calls(getItems));
            if (at < 0) return code;

            var m_Chosen = AccessTools.Field(typeof(GuestCaravan), "m_Chosen");
            var Count = AccessTools.PropertyGetter(typeof(List<string>), nameof(List<string>.Count));
            // Finds the test m_Chosen.Count < bound followed by blt or blt.s. code[cut] is the
            // bound, so the inserted Math.Min turns the test into Count < Min(bound, distinct).
            int cut = at + 3;
            for (; cut + 1 < code.Count; cut++)
                if (code[cut - 2].LoadsField(m_Chosen) && code[cut - 1].Calls(Count) && (code[cut + 1].opcode == OpCodes.Blt || code[cut + 1].opcode == OpCodes.Blt_S))
                    break;
            if (cut + 1 >= code.Count) return code;

            var n = il.DeclareLocal(typeof(int));
            // This is inserted before the GetItems edit because cut lies after at, and inserting
            // at at+1 first would shift cut by two.
            code.InsertRange(cut + 1, new[] {
                new CodeInstruction(OpCodes.Ldloc, n),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Math), nameof(Math.Min), new[] { typeof(int), typeof(int) })),
            });
            code.InsertRange(at + 1, new[] {
                new CodeInstruction(OpCodes.Ldloca, n),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(NativeDraw), nameof(Registered))),
            });
            return code;
        }

        static List<string> Registered(List<string> items, out int distinct)
        {
            return OfferPool.Registered(items, id => AddressablesManager.Instance.GetItem(id) != null, out distinct);
        }
    }

    internal static class OfferPool
    {
        /// <summary>
        /// Keeps each resolvable occurrence in pool order, duplicates included, and calls resolves
        /// once per distinct non-empty id. Example: a, b, a, empty, with only a resolving, gives
        /// [a, a] and distinct 1.
        /// </summary>
        internal static List<string> Registered(List<string> pool, Func<string, bool> resolves, out int distinct)
        {
            var result = new List<string>();
            var seen = new Dictionary<string, bool>(StringComparer.Ordinal);
            distinct = 0;
            if (pool == null) return result;
            foreach (string id in pool)
            {
                if (string.IsNullOrEmpty(id)) continue;
                bool ok;
                if (!seen.TryGetValue(id, out ok)) { seen.Add(id, ok = resolves(id)); if (ok) distinct++; }
                if (ok) result.Add(id);
            }
            return result;
        }
    }
}
