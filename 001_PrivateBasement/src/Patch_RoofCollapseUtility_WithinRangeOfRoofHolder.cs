/*
 * On basement maps, a cell counts as roof-supported when any roof-holding edifice stands within 12
 * cells on both the x and z axes. This applies only when the vanilla check already returned false.
 * Other maps keep the vanilla result.
 */
using RimWorld;
using Verse;
using HarmonyLib;

namespace PrivateBasement
{
    /// <summary>
    /// Extends the roof-holder detection for Private Basement maps so that any
    /// roof-holding edifice within a 12-cell square around the cell counts.
    /// </summary>
    [HarmonyPatch(typeof(RoofCollapseUtility), nameof(RoofCollapseUtility.WithinRangeOfRoofHolder))]
    public static class Patch_RoofCollapseUtility_WithinRangeOfRoofHolder
    {
        /// <summary>
        /// The range is measured per axis, so the scan covers a 25 × 25 square: 625 cells, centre
        /// included.
        /// </summary>
        private const int ExtendedRadius = 12;

        public static void Postfix(IntVec3 c, Map map, ref bool __result)
        {
            // A true result from the vanilla check is kept, which avoids scanning for cells that
            // are already supported.
            if (__result) return; // already found — nothing to do

            if (!PatchHelpers.IsPrivateBasementMap(map)) return;

            int minX = c.x - ExtendedRadius, maxX = c.x + ExtendedRadius;
            int minZ = c.z - ExtendedRadius, maxZ = c.z + ExtendedRadius;

            for (int x = minX; x <= maxX; x++)
                for (int z = minZ; z <= maxZ; z++)
                {
                    IntVec3 cell = new IntVec3(x, c.y, z);
                    // Cells beyond the map edge are skipped, so a cell near a corner scans only
                    // the part of the square that lies inside the map.
                    if (!cell.InBounds(map)) continue;

                    Building edifice = cell.GetEdifice(map);
                    if (edifice == null) continue;

                    // The scan stops at the first holder found; the number of holders makes no
                    // difference.
                    if (edifice.def.holdsRoof)
                    {
                        __result = true;
                        return;
                    }
                }
        }
    }
}
