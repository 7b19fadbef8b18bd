/*
 * When the hideBasementWealth setting is on, reports zero storyteller wealth for basement maps.
 * Other maps, and games where the setting is off or not yet loaded, keep the game's value.
 */
using RimWorld;
using RimWorld.Planet;
using Verse;
using HarmonyLib;

namespace PrivateBasement
{
    /// <summary>
    /// Zeroes storyteller player wealth on Private Basement maps when enabled,
    /// so the basement's stockpile doesn't inflate raid size.
    /// </summary>
    [HarmonyPatch(typeof(Map), nameof(Map.PlayerWealthForStoryteller), MethodType.Getter)]
    public static class Patch_Map_PlayerWealthForStoryteller
    {
        public static void Postfix(Map __instance, ref float __result)
        {
            // A null Settings object, which exists only before the mod is constructed, leaves the
            // value unchanged.
            if (PrivateBasementMod.Settings == null || !PrivateBasementMod.Settings.hideBasementWealth)
                return;
            var parent = __instance?.Parent as PocketMapParent;
            // This is the same test as PatchHelpers.IsPrivateBasementMap, written out inline.
            if (parent != null && parent.mapGenerator == PrivateBasementDefOf.PB_PrivateBasementMapGen)
                __result = 0f;
        }
    }
}
