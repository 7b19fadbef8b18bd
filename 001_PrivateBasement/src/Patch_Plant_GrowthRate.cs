/*
 * Multiplies a plant's growth rate by the growth multiplier of the first thing on the plant's cell
 * that carries the tiered hydroponics comp. Plants on other cells, and plants that are despawned,
 * keep the rate the game computed.
 */
using RimWorld;
using Verse;
using HarmonyLib;

namespace PrivateBasement
{
    /// <summary>
    /// Scales plant growth speed using the tiered hydroponics multiplier.
    /// </summary>
    [HarmonyPatch(typeof(Plant), nameof(Plant.GrowthRate), MethodType.Getter)]
    public static class Patch_Plant_GrowthRate
    {
        public static void Postfix(Plant __instance, ref float __result)
        {
            if (__instance == null || !__instance.Spawned) return;

            var pos = __instance.Position;
            var map = __instance.Map;
            if (map == null) return;

            // Every thing on the plant's cell is scanned, so the comp is found whether it sits on
            // the plant's own cell or on a building under it.
            var things = pos.GetThingList(map);
            for (int i = 0; i < things.Count; i++)
            {
                if (things[i] is ThingWithComps withComps)
                {
                    var comp = withComps.GetComp<CompTieredHydroponics>();
                    if (comp != null)
                    {
                        // The loop stops at the first comp found, so two comps on one cell never
                        // compound their multipliers.
                        __result *= comp.CurrentMultiplier(pos);
                        break;
                    }
                }
            }
        }
    }
}
