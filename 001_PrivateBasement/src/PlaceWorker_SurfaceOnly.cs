/*
 * Rejects placement on basement maps with a translated reason. Any other map is allowed, and so is
 * a null map.
 */
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace PrivateBasement
{
    public class PlaceWorker_SurfaceOnly : PlaceWorker
    {
        public override AcceptanceReport AllowsPlacing(
            BuildableDef checkingDef, IntVec3 loc, Rot4 rot, Map map,
            Thing thingToIgnore = null, Thing thing = null)
        {
            // The condition is the inverse of PlaceWorker_BasementOnly's test. A null parent here
            // means surface, so placement is allowed.
            var parent = map?.Parent as PocketMapParent;
            return parent != null && parent.mapGenerator == PrivateBasementDefOf.PB_PrivateBasementMapGen
                ? new AcceptanceReport("PrivateBasement_ShuttleElevator_SurfaceOnly".Translate())
                : true;
        }
    }
}
