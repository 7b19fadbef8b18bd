/*
 * Before a new game starts, sets the starting map size from the scenario. The first
 * ScenPart_PB_MapSize in the scenario wins. If the scenario has no size part but does contain one
 * of four other mod parts, the configured surface size is used, or 51 when settings are missing.
 * Scenarios with none of these parts keep the size chosen in the game's setup screens.
 */
using RimWorld;
using Verse;
using HarmonyLib;

namespace PrivateBasement
{
    /// <summary>
    /// Syncs GameInitData.mapSize from ScenPart_PB_MapSize before map generation.
    /// Falls back to the mod settings surface size if the scenario part is absent.
    /// </summary>
    [HarmonyPatch(typeof(Game), nameof(Game.InitNewGame))]
    public static class Patch_Game_InitNewGame
    {
        /// <summary>
        /// A prefix runs before InitNewGame, so the size is already set when that method generates
        /// the starting map.
        /// </summary>
        public static void Prefix()
        {
            if (Find.Scenario == null) return;
            var init = Find.GameInitData;
            if (init == null) return;

            foreach (var part in Find.Scenario.AllParts)
            {
                if (part is ScenPart_PB_MapSize ps)
                {
                    // Returning here means any later size parts are ignored.
                    init.mapSize = ps.mapSize;
                    return;
                }
            }

            // No explicit size scenario part — check whether there are any PB parts at all,
            // and if so fall back to the configured surface size so the map isn't the wrong size.
            if (HasAnyPrivateBasementPart(Find.Scenario))
                init.mapSize = PrivateBasementMod.Settings?.surfaceMapSize ?? 51;
        }

        /// <summary>
        /// Only these four part types count. A scenario containing just other parts keeps the
        /// vanilla map size.
        /// </summary>
        private static bool HasAnyPrivateBasementPart(Scenario scen)
        {
            foreach (var part in scen.AllParts)
            {
                if (part is ScenPart_PrivateBasement) return true;
                if (part is ScenPart_PB_BasementHatch) return true;
                if (part is ScenPart_PB_IntakeElevator) return true;
                if (part is ScenPart_PB_UtilityBridge) return true;
            }
            return false;
        }
    }
}
