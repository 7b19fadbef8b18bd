/*
 * Makes basement maps report the outdoor temperature of the surface tile instead of their own.
 * Other maps keep the game's value.
 */
using RimWorld;
using RimWorld.Planet;
using Verse;
using HarmonyLib;
using System.Reflection;

namespace PrivateBasement
{
    /// <summary>
    /// Uses the surface tile's outdoor temperature for basement maps.
    /// Leaves all other maps unchanged.
    /// </summary>
    [HarmonyPatch(typeof(MapTemperature), nameof(MapTemperature.OutdoorTemp), MethodType.Getter)]
    public static class Patch_MapTemperature_OutdoorTemp
    {
        /// <summary>
        /// The map is held in a private field, so it is read by reflection. If the field is not
        /// found, F_map is null and every result stays unchanged.
        /// </summary>
        private static readonly FieldInfo F_map = AccessTools.Field(typeof(MapTemperature), "map");

        public static void Postfix(MapTemperature __instance, ref float __result)
        {
            var map = F_map?.GetValue(__instance) as Map;
            if (map == null || !PatchHelpers.IsPrivateBasementMap(map)) return;

            // The source map's tile is preferred. The basement's own tile is used when the parent
            // or its source map is missing.
            int tile = ((map.Parent as PocketMapParent)?.sourceMap?.Tile ?? map.Tile);

            // A negative tile, or a world grid that does not exist, falls back to a fixed
            // temperature.
            if (Find.WorldGrid != null && tile >= 0)
                __result = Find.WorldGrid[tile].temperature;
            else
                __result = 12f;
        }
    }
}
