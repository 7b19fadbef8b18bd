/*
 * Turns an externally installed water-status hook into a growth factor: yes gives 1 + waterBonus,
 * no gives 1 - waterPenalty, and anything else gives null so the caller skips the water step.
 */
using System;
using Verse;

namespace PrivateBasement
{
    /// <summary>
    /// Optional soft-dep adapter for Dubs Hygiene. Water status is supplied
    /// through <see cref="WaterStatusHook"/>; when the hook is unset or
    /// reports unknown, no water adjustment is applied.
    /// </summary>
    public static class DubsHygieneAdapter
    {
        /// <summary>
        /// Set this to a function returning <c>true</c> when water is available,
        /// <c>false</c> when not, or <c>null</c> when unknown.
        /// </summary>
        public static Func<ThingWithComps, bool?> WaterStatusHook;

        /// <summary>
        /// Returns a multiplier adjustment based on water status, or <c>null</c>
        /// if the hook is not configured / returns unknown.
        /// </summary>
        public static float? GrowthWaterModifier(ThingWithComps parent, CompProperties_TieredHydroponics props)
        {
            if (parent == null || props == null)
            {
                return null;
            }

            // Reading the static field once means the null check and the call use the same
            // delegate even if it is reassigned in between.
            Func<ThingWithComps, bool?> hook = WaterStatusHook;
            if (hook == null)
            {
                return null;
            }

            bool? hasWater = hook(parent);
            if (!hasWater.HasValue)
            {
                return null;
            }

            // With waterPenalty 0.25 and no water, the result is 0.75.
            return hasWater.Value ? (1f + props.waterBonus) : (1f - props.waterPenalty);
        }
    }
}
