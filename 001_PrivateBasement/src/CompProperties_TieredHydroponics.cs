/*
 * Settings for tiered hydroponics with default values that XML defs can override; the constructor
 * names CompTieredHydroponics as the comp class created from them.
 */
using RimWorld;
using Verse;

namespace PrivateBasement
{
    public class CompProperties_TieredHydroponics : CompProperties
    {
        public float baseMultiplier = 1.0f;
        public float yieldMultiplier = 4.0f;
        public float sunBonus = 0.25f;
        public float darkPenalty = 0.25f;
        public float waterBonus = 0.25f;
        public float waterPenalty = 0.25f;

        public CompProperties_TieredHydroponics()
        {
            compClass = typeof(CompTieredHydroponics);
        }
    }
}
