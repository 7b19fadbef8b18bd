/*
 * A map counts as a basement only when its parent is a pocket map built by the basement map
 * generator. A null map gives false.
 */
using RimWorld.Planet;
using Verse;

namespace PrivateBasement
{
    internal static class PatchHelpers
    {
        public static bool IsPrivateBasementMap(Map map)
        {
            var parent = map?.Parent as PocketMapParent;
            return parent != null && parent.mapGenerator == PrivateBasementDefOf.PB_PrivateBasementMapGen;
        }
    }
}
