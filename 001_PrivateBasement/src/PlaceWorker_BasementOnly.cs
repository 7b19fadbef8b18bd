/*
 * Allows placement only on basement maps. A null map, or any other map, is rejected with a
 * translated reason.
 */
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace PrivateBasement
{
    public class PlaceWorker_BasementOnly : PlaceWorker
    {
        public override AcceptanceReport AllowsPlacing(
            BuildableDef checkingDef, IntVec3 loc, Rot4 rot, Map map,
            Thing thingToIgnore = null, Thing thing = null)
        {
            // The parent test matches PatchHelpers.IsPrivateBasementMap, so a null map fails here.
            var parent = map?.Parent as PocketMapParent;
            return parent != null && parent.mapGenerator == PrivateBasementDefOf.PB_PrivateBasementMapGen
                ? true
                : new AcceptanceReport("PrivateBasement_BasementOnly".Translate());
        }
    }
}
