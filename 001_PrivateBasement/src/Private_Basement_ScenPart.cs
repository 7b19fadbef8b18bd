/*
 * Scenario options that act once a map has been generated, placing basement entry structures on
 * the player's home map through static helpers in BasementPlacement. Each option returns early for
 * a null map or any map that is not the player's home, runs only its own placements, then calls
 * MarkActiveGame. The combined option runs all three placements and the south-edge start spot in
 * one pass. Summaries come from translation keys, and Randomize is left empty, so none of the
 * options carries values to roll.
 */
using RimWorld;
using RimWorld.Planet;
using Verse;
using UnityEngine;


namespace PrivateBasement
{
    // Places the center hatch on the player's home map.
    public class ScenPart_PB_BasementHatch : ScenPart
    {
        public override void PostMapGenerate(Map map)
        {
            base.PostMapGenerate(map);
            // PostMapGenerate runs for any generated map, so this guard keeps the structures off
            // maps other than the home colony.
            if (map == null || !map.IsPlayerHome)
            {
                return;
            }
            BasementPlacement.PlaceCenterHatch(map);
            // Apart from the combined option, only the hatch option moves the player start spot;
            // the bridge and elevator options leave it alone.
            BasementPlacement.SetSouthEdgePlayerStartSpot(map);
            // Called after placement, so an early return above leaves the game unmarked.
            BasementPlacement.MarkActiveGame();
        }

        public override string Summary(Scenario scen)
        {
            return "PrivateBasement_ScenPart_Hatch_Summary".Translate();
        }

        public override void Randomize()
        {
        }

    }

    // Places the surface utility bridge.
    public class ScenPart_PB_UtilityBridge : ScenPart
    {
        public override void PostMapGenerate(Map map)
        {
            base.PostMapGenerate(map);
            if (map == null || !map.IsPlayerHome)
            {
                return;
            }
            BasementPlacement.PlaceSurfaceUtilityBridge(map);
            BasementPlacement.MarkActiveGame();
        }

        public override string Summary(Scenario scen)
        {
            return "PrivateBasement_ScenPart_UtilityBridge_Summary".Translate();
        }

        public override void Randomize()
        {
        }

    }

    // ScenPart for the Surface Shuttle Elevator.
    public class ScenPart_PB_IntakeElevator : ScenPart
    {
        public override void PostMapGenerate(Map map)
        {
            base.PostMapGenerate(map);
            if (map == null || !map.IsPlayerHome)
            {
                return;
            }
            BasementPlacement.PlaceSurfaceShuttleElevator(map);
            BasementPlacement.MarkActiveGame();
        }

        public override string Summary(Scenario scen)
        {
            return "PrivateBasement_ScenPart_IntakeElevator_Summary".Translate();
        }

        public override void Randomize()
        {
        }

    }

    // Convenience ScenPart that places the center hatch, surface elevator, and surface utility bridge.
    public class ScenPart_PrivateBasement : ScenPart
    {
        public override void PostMapGenerate(Map map)
        {
            base.PostMapGenerate(map);
            if (map == null || !map.IsPlayerHome)
            {
                return;
            }
            // Same steps as the three single options, in the order hatch, elevator, bridge, then
            // the start spot.
            BasementPlacement.PlaceCenterHatch(map);
            BasementPlacement.PlaceSurfaceShuttleElevator(map);
            BasementPlacement.PlaceSurfaceUtilityBridge(map);
            BasementPlacement.SetSouthEdgePlayerStartSpot(map);
            BasementPlacement.MarkActiveGame();
        }

        public override void Randomize()
        {
        }

        public override string Summary(Scenario scen)
        {
            return "PrivateBasement_ScenPart_Summary".Translate();
        }



    }
}
