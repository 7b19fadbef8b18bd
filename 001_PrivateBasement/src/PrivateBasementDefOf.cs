using RimWorld;
using Verse;

namespace PrivateBasement
{
    [DefOf]
    public static class PrivateBasementDefOf
    {
#pragma warning disable 0649
        public static ThingDef PB_BasementHatch;
        public static ThingDef PB_BasementHatchExit;
        public static ThingDef PB_Skylight;
        public static ThingDef PB_SkylightProjector;
        public static ThingDef PB_IntakeElevator;
        public static ThingDef PB_UtilityBridge;
        public static ThingDef PB_VentDuct;
        public static ThingDef PB_TieredHydroponics;
        public static MapGeneratorDef PB_PrivateBasementMapGen;
        public static GenStepDef PB_PlacePrefabBasement;
        public static JobDef PB_OperateShuttleElevator;
        public static KeyBindingDef PB_QuickSwapMap;
        public static ThoughtDef PB_BasementSnugness;
#pragma warning restore 0649

        static PrivateBasementDefOf()
        {
            // If this class is touched before the game has bound the fields,
            // EnsureInitializedInCtor reports it instead of letting null fields pass silently.
            DefOfHelper.EnsureInitializedInCtor(typeof(PrivateBasementDefOf));
        }
    }
}
