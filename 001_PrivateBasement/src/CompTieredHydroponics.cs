/*
 * Computes a planter's growth multiplier for a cell by starting from the configured base value,
 * scaling it by ground light, then by the optional water factor from DubsHygieneAdapter.
 */
using UnityEngine;
using Verse;

namespace PrivateBasement
{
    public class CompTieredHydroponics : ThingComp
    {
        public CompProperties_TieredHydroponics Props => (CompProperties_TieredHydroponics)props;

        /// <summary>
        /// Compute current growth multiplier at the given cell, factoring in
        /// ground glow and Dubs Hygiene water availability.
        /// </summary>
        public float CurrentMultiplier(IntVec3 cell)
        {
            float mult = Props.baseMultiplier;

            // Without a map the light step is skipped, but the water factor still applies.
            Map map = parent?.Map;
            if (map != null)
            {
                float glow = map.glowGrid.GroundGlowAt(cell, false, false);
                // Glow from 0.3 up to just under 0.7 leaves the value unchanged; base 1.0 with
                // sunBonus 0.2 in bright light gives 1.2.
                if (glow >= 0.7f)
                {
                    mult *= 1f + Props.sunBonus;
                }
                else if (glow < 0.3f)
                {
                    mult *= 1f - Props.darkPenalty;
                }
            }

            float? waterMod = DubsHygieneAdapter.GrowthWaterModifier(parent, Props);
            if (waterMod.HasValue)
            {
                mult *= waterMod.Value;
            }

            return mult;
        }
    }
}
