/*
 * Places the mod's fixed surface structures on a map and picks where the player starts. Each
 * placer returns early when its def is unresolved or one already exists on the map, so calling it
 * again adds nothing. Otherwise it clears destroyable non-pawn things from the footprint and
 * spawns the building facing north. The elevator and bridge check the whole footprint with
 * FootprintInBounds before clearing anything. The hatch instead checks cells while clearing them.
 * MarkActiveGame only sets a flag on the game component.
 */
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace PrivateBasement
{
    // ─── Shared placement helpers ─────────────────────────────────────────
    internal static class BasementPlacement
    {
        // Sets MapGenerator.PlayerStartSpot to the first standable, unroofed cell
        // going north from the middle of the map's south edge, falling back to
        // the map center.
        public static void SetSouthEdgePlayerStartSpot(Map map)
        {
            // Scans the middle column from row 1 up to, but not including, half the map height;
            // row 0 is never tested. Example: on a 250x250 map, midX is 125 and z runs from 1 to
            // 124.
            int midX = map.Size.x / 2;
            for (int z = 1; z < map.Size.z / 2; z++)
            {
                var c = new IntVec3(midX, 0, z);
                if (c.InBounds(map) && c.Standable(map) && !c.Roofed(map))
                {
                    MapGenerator.PlayerStartSpot = c;
                    return;
                }
            }
            // Reached only when no cell in the scanned southern half is standable and unroofed.
            MapGenerator.PlayerStartSpot = map.Center;
        }

        // Places the hatch dead-center of the map, clearing its 3x3 footprint
        // first so nothing blocks it. No-op if the def isn't resolved or a hatch
        // already exists.
        public static void PlaceCenterHatch(Map map)
        {
            if (PrivateBasementDefOf.PB_BasementHatch == null) return;
            if (map.listerThings.ThingsOfDef(PrivateBasementDefOf.PB_BasementHatch).Count > 0) return;
            IntVec3 center = map.Center;
            // Clear the 3x3 footprint dead-center
            CellRect rect = GenAdj.OccupiedRect(center, Rot4.North, new IntVec2(3, 3));
            foreach (IntVec3 c in rect.Cells)
            {
                // An off-map cell returns from the whole method, so no hatch is spawned; cells
                // already cleared stay cleared.
                if (!c.InBounds(map)) return;
                // ToArray takes a copy, so Destroy can remove things from the cell's list without
                // breaking this loop.
                foreach (Thing t in c.GetThingList(map).ToArray())
                {
                    // Pawns and skyfallers are never destroyed; anything not destroyable is also
                    // left in place.
                    if (t is Pawn || t is Skyfaller) continue;
                    if (!t.def.destroyable) continue;
                    t.Destroy(DestroyMode.Vanish);
                }
            }
            Thing hatch = ThingMaker.MakeThing(PrivateBasementDefOf.PB_BasementHatch);
            GenSpawn.Spawn(hatch, center, map, Rot4.North, WipeMode.Vanish);
        }

        // Places the 7x7 intake elevator 12 cells north of the map center,
        // clearing its footprint (sparing pawns and hatches) first. Skipped if
        // the footprint doesn't fit on the map.
        public static void PlaceSurfaceShuttleElevator(Map map)
        {
            if (PrivateBasementDefOf.PB_IntakeElevator == null) return;
            if (map.listerThings.ThingsOfDef(PrivateBasementDefOf.PB_IntakeElevator).Count > 0) return;

            var size = new IntVec2(7, 7);
            // The 7x7 footprint spans three cells on each side of its center. Example: with the
            // map center at (125,125), the elevator sits at (125,137) and covers rows 134 to 140.
            IntVec3 center = map.Center + new IntVec3(0, 0, 12);
            if (!FootprintInBounds(map, center, size))
                return;

            foreach (IntVec3 c in GenAdj.OccupiedRect(center, Rot4.North, size))
            {
                if (!c.InBounds(map)) continue;
                foreach (Thing t in c.GetThingList(map).ToArray())
                {
                    if (t is Pawn) continue;
                    // Hatch entrances and exits inside the footprint are kept, so placing the
                    // elevator never removes a hatch.
                    if (t.def == PrivateBasementDefOf.PB_BasementHatch || t.def == PrivateBasementDefOf.PB_BasementHatchExit) continue;
                    if (!t.def.destroyable) continue;
                    t.Destroy(DestroyMode.Vanish);
                }
            }

            Thing elevator = ThingMaker.MakeThing(PrivateBasementDefOf.PB_IntakeElevator);
            if (elevator == null) return;
            if (elevator.def.CanHaveFaction)
                elevator.SetFaction(Faction.OfPlayer);
            // VanishOrMoveAside handles the pawns that the clearing loop spared.
            GenSpawn.Spawn(elevator, center, map, Rot4.North, WipeMode.VanishOrMoveAside);
        }

        // Places the 2x2 utility bridge beside the map center, preferring an
        // offset of (3, -1) and falling back to (3, 0) if that doesn't fit.
        public static void PlaceSurfaceUtilityBridge(Map map)
        {
            if (PrivateBasementDefOf.PB_UtilityBridge == null) return;
            if (map.listerThings.ThingsOfDef(PrivateBasementDefOf.PB_UtilityBridge).Count > 0) return;

            var size = new IntVec2(2, 2);
            // The first choice is 3 cells east and 1 south of the center; the second drops the
            // southward step. If neither fits, nothing is placed.
            IntVec3 center = map.Center + new IntVec3(3, 0, -1);
            if (!FootprintInBounds(map, center, size))
                center = map.Center + new IntVec3(3, 0, 0);
            if (!FootprintInBounds(map, center, size))
                return;

            foreach (IntVec3 c in GenAdj.OccupiedRect(center, Rot4.North, size))
            {
                if (!c.InBounds(map)) continue;
                foreach (Thing t in c.GetThingList(map).ToArray())
                {
                    if (t is Pawn) continue;
                    if (!t.def.destroyable) continue;
                    t.Destroy(DestroyMode.Vanish);
                }
            }

            Thing bridge = ThingMaker.MakeThing(PrivateBasementDefOf.PB_UtilityBridge);
            if (bridge == null) return;
            if (bridge.def.CanHaveFaction)
                bridge.SetFaction(Faction.OfPlayer);
            // This uses the default wipe mode, unlike the hatch and elevator spawns.
            GenSpawn.Spawn(bridge, center, map, Rot4.North);
        }

        /// <summary>
        /// Does nothing when no game is running or the component is absent.
        /// </summary>
        public static void MarkActiveGame()
        {
            var comp = Current.Game?.GetComponent<PrivateBasementGameComponent>();
            if (comp != null) comp.isPrivateBasementGame = true;
        }

        // Shared footprint-fit guard used by both surface keepers (7x7 intake elevator,
        // 2x2 utility bridge): true only if every cell of the footprint is on the map.
        public static bool FootprintInBounds(Map map, IntVec3 center, IntVec2 size)
        {
            // Returns false at the first cell off the map, so a footprint that is only partly out
            // of bounds is rejected.
            foreach (IntVec3 c in GenAdj.OccupiedRect(center, Rot4.North, size))
            {
                if (!c.InBounds(map))
                    return false;
            }
            return true;
        }
    }
}
