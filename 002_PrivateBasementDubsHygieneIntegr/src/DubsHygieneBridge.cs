/*
 * Gives the tiered hydroponics rack def a pipe component at game startup and registers a callback
 * that reports whether a rack's pipe network has a water tower holding water; any startup failure
 * is only logged as a warning.
 */
using Verse;
using DubsBadHygiene;

namespace PrivateBasement.DubsHygieneIntegration
{
    [StaticConstructorOnStartup]
    public static class DubsHygieneBridge
    {
        static DubsHygieneBridge()
        {
            try
            {
                var rackDef = DefDatabase<ThingDef>.GetNamedSilentFail("PB_TieredHydroponics");
                if (rackDef == null) { Log.Warning("[PrivateBasement] PB_TieredHydroponics def missing; DBH integration aborted."); return; }

                if (rackDef.comps == null) rackDef.comps = new System.Collections.Generic.List<CompProperties>();
                rackDef.comps.Add(new CompProperties_Pipe { mode = default(PipeType) });

                // Assigned only after the component is added, so a missing def or an earlier
                // exception leaves the hook unset.
                DubsHygieneAdapter.WaterStatusHook = CheckWaterStatus;
                Log.Message("[PrivateBasement] DubsHygiene integration loaded — PB_TieredHydroponics joined the water grid.");
            }
            catch (System.Exception e) { Log.Warning($"[PrivateBasement] DubsHygiene integration failed: {e}"); }
        }

        /// <summary>
        /// Returns null for a null rack or one without a pipe component, false when there is no
        /// network or no tower holds water, and true at the first tower whose storage is above
        /// zero.
        /// </summary>
        private static bool? CheckWaterStatus(ThingWithComps rack)
        {
            var pipeComp = rack?.GetComp<CompPipe>();
            if (pipeComp == null) return null;
            var net = pipeComp.pipeNet;
            if (net == null) return false;
            foreach (var tower in net.WaterTowers)
                if (tower != null && tower.WaterStorage > 0) return true;
            return false;
        }
    }
}
