/*
 * Rejects placing a basement hatch on a map that already holds one, other than the thing being
 * checked. A null map or an unbound def lets placement through.
 */
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace PrivateBasement
{
    public class PlaceWorker_BasementHatchOnePerMap : PlaceWorker
    {
        public override AcceptanceReport AllowsPlacing(
            BuildableDef checkingDef, IntVec3 loc, Rot4 rot, Map map,
            Thing thingToIgnore = null, Thing thing = null)
        {
            if (map == null)
                return true;

            var def = PrivateBasementDefOf.PB_BasementHatch;
            if (def == null)
                return true;

            foreach (var existing in map.listerThings.ThingsOfDef(def))
            {
                // thingToIgnore is skipped so that a hatch being checked against itself does not
                // block its own placement.
                if (existing != thingToIgnore)
                    return new AcceptanceReport("PrivateBasement_Hatch_OnlyOnePerMap".Translate());
            }

            return true;
        }
    }
}
