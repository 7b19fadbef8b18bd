/*
 * Each time the think tree asks, compares a pawn's scheduled location for the local hour with the
 * side it is on now. If they differ, it returns a job to walk through the hatch. A Free hour, a
 * pawn already on the right side, or any missing piece (shift component, hatch def, hatch,
 * reachability, job def) gives null, so other think nodes decide what the pawn does.
 */
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Verse.AI;

namespace PrivateBasement
{
    public class JobGiver_ObeyPrivateBasementShift : ThinkNode_JobGiver
    {
        protected override Job TryGiveJob(Pawn pawn)
        {
            if (pawn == null) return null;

            var gc = GameComponent_BasementShifts.Get;
            if (gc == null) return null;

            // The hour comes from the pawn's local date, so it follows the pawn's tile longitude
            // rather than a global clock.
            int hour = GenLocalDate.HourOfDay(pawn);
            var loc  = gc.GetLocation(pawn, hour);

            if (loc == BasementLocation.Free) return null;

            bool shouldBeInBasement = loc == BasementLocation.Basement;
            var parent              = pawn.Map?.Parent as PocketMapParent;
            bool isInBasement       = parent != null
                                      && parent.mapGenerator == PrivateBasementDefOf.PB_PrivateBasementMapGen;

            // A pawn already on the scheduled side gets no job here.
            if (shouldBeInBasement == isInBasement) return null;

            // From the basement, the pawn heads for the exit hatch; from the surface, for the
            // entry hatch.
            var targetDef = isInBasement
                ? PrivateBasementDefOf.PB_BasementHatchExit
                : PrivateBasementDefOf.PB_BasementHatch;
            if (targetDef == null) return null;

            // Only the first hatch of the def on the pawn's current map is considered.
            var building = pawn.Map.listerThings.ThingsOfDef(targetDef).FirstOrDefault() as Building;
            if (building == null) return null;

            // Entry hatches that report they cannot be entered give null. Other building types
            // skip this check.
            if (building is Building_BasementHatch ent && !ent.IsEnterable(out _)) return null;

            // Danger.Some lets the path cross some danger, but not deadly ground.
            if (!pawn.CanReach(building, PathEndMode.InteractionCell, Danger.Some)) return null;

            // The job def is looked up by name without logging an error. If it is missing, this
            // giver produces nothing.
            var jobDef = DefDatabase<JobDef>.GetNamedSilentFail("EnterPortal");
            if (jobDef == null) return null;
            return JobMaker.MakeJob(jobDef, building);
        }
    }
}
