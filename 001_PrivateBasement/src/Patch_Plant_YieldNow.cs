/*
 * Multiplies a plant's current harvest yield by the yield multiplier of the first tiered
 * hydroponics comp found on the plant's cell. The result is rounded, and it is never less than one
 * once the plant had a positive yield.
 */
using RimWorld;
using Verse;
using HarmonyLib;

namespace PrivateBasement
{
    /// <summary>
    /// Scales plant harvest yield using the tiered hydroponics multiplier.
    /// </summary>
    [HarmonyPatch(typeof(Plant), nameof(Plant.YieldNow))]
    public static class Patch_Plant_YieldNow
    {
        public static void Postfix(Plant __instance, ref int __result)
        {
            // A yield of zero or less is returned unchanged, so the Max below never turns a plant
            // with nothing to harvest into a yield of one.
            if (__instance == null || !__instance.Spawned || __result <= 0) return;

            var pos = __instance.Position;
            var map = __instance.Map;
            if (map == null) return;

            var things = pos.GetThingList(map);
            for (int i = 0; i < things.Count; i++)
            {
                if (things[i] is ThingWithComps withComps)
                {
                    var comp = withComps.GetComp<CompTieredHydroponics>();
                    if (comp != null)
                    {
                        // Mathf.RoundToInt rounds halves to even, so 7 × 1.5 = 10.5 gives 10. The
                        // Max keeps small multipliers from rounding a positive yield down to zero;
                        // for example, 1 × 0.3 gives 1.
                        __result = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.RoundToInt(__result * comp.Props.yieldMultiplier));
                        break;
                    }
                }
            }
        }
    }
}
