/*
 * Checks the game rules the basement mod adds on top of RimWorld. These cover the bunker-dweller
 * trait earned by time spent below, the quick-swap key between maps and the snugness thought. They
 * also cover hidden storyteller wealth, letter tags, basement outdoor temperature, the roof-holder
 * range and placement refusals. Most tests start from Basement, which creates a surface game and
 * sends a colonist down so both maps exist. They then assert on values read from the game's own
 * systems, so the behaviour under test comes from the mod and not from helpers here.
 */
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Xunit;

namespace PrivateBasement.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Returns the basement map and passes the surface map out; sending a colonist down is what
        /// creates the second map.
        /// </summary>
        private static Map Basement(out Map surface)
        {
            surface = TestGame.NewGame();
            return TestGame.EnterBasement(TestGame.Colonist(surface));
        }

        private static void MoveTo(Pawn p, IntVec3 c, Map map)
        {
            // Despawning first lets the pawn be respawned at any cell, including one on the other
            // map.
            p.DeSpawn();
            GenSpawn.Spawn(p, c, map);
        }

        /// <summary>Walls around the w x h interior whose lower-left cell is (x, z).</summary>
        private static void Box(Map map, int x, int z, int w, int h)
        {
            // The loops cover the interior plus a one-cell border and wall only the border; for
            // (20, 20, 5, 5) that means x and z from 19 to 25.
            for (int i = x - 1; i <= x + w; i++)
                for (int j = z - 1; j <= z + h; j++)
                    if (i == x - 1 || i == x + w || j == z - 1 || j == z + h)
                        TestGame.Spawn<Building>(ThingDefOf.Wall, new IntVec3(i, 0, j), map);
        }

        [Fact]
        public void BunkerDwellerCountsBasementTimeAndGrantsTraitWithTaggedLetter()
        {
            Map basement = Basement(out Map surface);
            Pawn down = TestGame.Colonist(basement), up = TestGame.Colonist(surface);
            var gc = Current.Game.GetComponent<PrivateBasementGameComponent>();
            TraitDef trait = DefDatabase<TraitDef>.GetNamed("PB_BunkerDweller");
            // Clearing drops counts from setup, and the partial tick step lands on the next
            // multiple of 250, so the basement colonist gains exactly one 250-tick interval while
            // the surface colonist gets no entry.
            gc.basementTicks.Clear();
            TestGame.Tick(250 - Find.TickManager.TicksGame % 250);
            Assert.Equal(250, gc.basementTicks[down]);
            Assert.False(gc.basementTicks.ContainsKey(up));

            // 899500 plus one interval is 899750, still short; the next interval reaches 900000,
            // which grants the trait, removes the pawn's counter and sends one letter tagged as
            // basement.
            gc.basementTicks[down] = 899500;
            TestGame.Tick(250);
            Assert.Equal(899750, gc.basementTicks[down]);
            Assert.False(down.story.traits.HasTrait(trait));
            int letters = Find.LetterStack.letters.Count;
            TestGame.Tick(250);
            Assert.True(down.story.traits.HasTrait(trait));
            Assert.False(gc.basementTicks.ContainsKey(down));
            Letter l = Find.LetterStack.letters.Last();
            Assert.Equal(letters + 1, Find.LetterStack.letters.Count);
            Assert.Equal("PrivateBasement_Letter_Tag_Basement".Translate() + " " + "PrivateBasement_BunkerDweller_Letter_Label".Translate(down.LabelShortCap), l.Label.ToString());
            Assert.Equal(LetterDefOf.PositiveEvent, l.def);

            // After the grant, further intervals neither restart counting for that pawn nor send a
            // second letter.
            TestGame.Tick(500);
            Assert.False(gc.basementTicks.ContainsKey(down));
            Assert.Equal(letters + 1, Find.LetterStack.letters.Count);
        }

        [Fact]
        public void QuickSwapKeySwitchesBetweenSurfaceAndBasementAndCentresOnTheHatch()
        {
            Map surface = TestGame.NewGame();
            // Before the basement exists the B key leaves the current map unchanged.
            var press = new Event { type = EventType.KeyDown, keyCode = KeyCode.B };
            Event.current = press;
            Current.Game.OnGUI();
            Assert.Same(surface, Find.CurrentMap);
            Map basement = TestGame.EnterBasement(TestGame.Colonist(surface));
            Current.Game.CurrentMap = surface;

            // Other keys are ignored and the event is left unconsumed, still KeyDown.
            Event.current = new Event { type = EventType.KeyDown, keyCode = KeyCode.C };
            Current.Game.OnGUI();
            Assert.Same(surface, Find.CurrentMap);
            Assert.Equal(EventType.KeyDown, Event.current.type);

            // With both maps open, B swaps to the basement, marks the event Used and centres the
            // camera on the basement exit hatch; pressing it again returns to the surface hatch.
            Event.current = new Event { type = EventType.KeyDown, keyCode = KeyCode.B };
            Current.Game.OnGUI();
            Assert.Same(basement, Find.CurrentMap);
            Assert.Equal(EventType.Used, Event.current.type);
            Assert.Equal(basement.listerThings.ThingsOfDef(PrivateBasementDefOf.PB_BasementHatchExit).Single().Position, Find.CameraDriver.position);

            Event.current = new Event { type = EventType.KeyDown, keyCode = KeyCode.B };
            Current.Game.OnGUI();
            Assert.Same(surface, Find.CurrentMap);
            Assert.Equal(TestGame.Hatch(surface).Position, Find.CameraDriver.position);
            // A blank event is put back so the static Event.current does not carry into other
            // tests.
            Event.current = new Event();
        }

        [Fact]
        public void SnugnessOnlyInSmallIndoorBasementRooms()
        {
            Map basement = Basement(out Map surface);
            Pawn p = TestGame.Colonist(basement);
            ThoughtWorker w = PrivateBasementDefOf.PB_BasementSnugness.Worker;
            Assert.False(w.CurrentState(p).Active); // the 11x11 hatch room
            // A 5x5 and a 2x13 room in the basement, and a 3x3 room on the surface for comparison.
            Box(basement, 20, 20, 5, 5);
            Box(basement, 40, 20, 2, 13);
            Box(surface, 5, 5, 3, 3);
            // Only the 5x5 basement room gives the first stage; the long 2x13 room, the cell at
            // (10, 60) and the small surface room give none.
            MoveTo(p, new IntVec3(22, 0, 22), basement);
            Assert.Equal(0, w.CurrentState(p).StageIndex);
            MoveTo(p, new IntVec3(40, 0, 25), basement);
            Assert.False(w.CurrentState(p).Active);
            MoveTo(p, new IntVec3(10, 0, 60), basement);
            Assert.False(w.CurrentState(p).Active);
            MoveTo(p, new IntVec3(6, 0, 6), surface);
            Assert.False(w.CurrentState(p).Active);
        }

        [Fact]
        public void BasementWealthIsHiddenOnlyWhenTheSettingSaysSo()
        {
            Map basement = Basement(out Map surface);
            // Steel in the basement gives it wealth to count.
            TestGame.Spawn<Thing>(ThingDefOf.Steel, new IntVec3(20, 0, 20), basement);
            PrivateBasementSettings s = PrivateBasementMod.Settings;
            float up = surface.PlayerWealthForStoryteller;
            Assert.True(up > 0);
            // With the setting at its default the basement reports zero storyteller wealth.
            Assert.Equal(0f, basement.PlayerWealthForStoryteller);
            // Turning the setting off makes basement wealth count without changing the surface
            // figure; the finally block restores the default for other tests.
            s.hideBasementWealth = false;
            try
            {
                Assert.True(basement.PlayerWealthForStoryteller > 0);
                Assert.Equal(up, surface.PlayerWealthForStoryteller);
            }
            finally { s.hideBasementWealth = true; }
        }

        [Fact]
        public void LettersGetSurfaceOrBasementTagOnlyWhileBothAreOpen()
        {
            Map surface = TestGame.NewGame();
            Building_BasementHatch hatch = TestGame.Hatch(surface);
            LetterStack stack = Find.LetterStack;
            // With only the surface map open, labels stay untagged.
            stack.ReceiveLetter("a", "t", LetterDefOf.PositiveEvent, hatch);
            Assert.Equal("a", stack.letters.Last().Label.ToString());

            Map basement = TestGame.EnterBasement(TestGame.Colonist(surface));
            string up = "PrivateBasement_Letter_Tag_Surface".Translate(), down = "PrivateBasement_Letter_Tag_Basement".Translate();
            // Once the basement exists, a target on the hatch gets the surface tag and a cell on
            // the basement gets the basement tag, each followed by a space.
            stack.ReceiveLetter("b", "t", LetterDefOf.PositiveEvent, hatch);
            Assert.Equal(up + " b", stack.letters.Last().Label.ToString());
            stack.ReceiveLetter("c", "t", LetterDefOf.PositiveEvent, new TargetInfo(new IntVec3(3, 0, 3), basement));
            Assert.Equal(down + " c", stack.letters.Last().Label.ToString());
            // A letter with no targets has no map to tag, so its label stays unchanged.
            stack.ReceiveLetter("d", "t", LetterDefOf.PositiveEvent, new LookTargets(new TargetInfo[0]));
            Assert.Equal("d", stack.letters.Last().Label.ToString());
        }

        [Fact]
        public void BasementOutdoorTemperatureIsTheSurfaceTilesOrTwelve()
        {
            Map basement = Basement(out Map surface);
            // Setting world tile 0 makes both maps report -7, showing that the basement follows
            // the surface tile.
            Find.WorldGrid[0].temperature = -7f;
            Assert.Equal(-7f, basement.mapTemperature.OutdoorTemp);
            Assert.Equal(-7f, surface.mapTemperature.OutdoorTemp);
            // Without a tile the basement falls back to 12 degrees while the surface reports 21.
            surface.Parent.Tile = -1;
            Assert.Equal(12f, basement.mapTemperature.OutdoorTemp);
            Assert.Equal(21f, surface.mapTemperature.OutdoorTemp);
        }

        [Fact]
        public void RoofHoldersWithinTwelveCountOnBasementOnly()
        {
            Map basement = Basement(out Map surface);
            foreach (Map m in new[] { basement, surface })
                TestGame.Spawn<Building>(ThingDefOf.Wall, new IntVec3(20, 0, 20), m);
            // (32, 8) is 12 cells off the wall at (20, 20) on both axes, about 17 in straight-line
            // distance, yet it counts in the basement; 13 off on either axis, as at (33, 20) or
            // (20, 7), does not.
            var near = new IntVec3(32, 0, 8);
            Assert.True(RoofCollapseUtility.WithinRangeOfRoofHolder(near, basement));
            Assert.False(RoofCollapseUtility.WithinRangeOfRoofHolder(new IntVec3(33, 0, 20), basement));
            Assert.False(RoofCollapseUtility.WithinRangeOfRoofHolder(new IntVec3(20, 0, 7), basement));
            // The same cell does not count on the surface, where a wall 5 cells away does.
            Assert.False(RoofCollapseUtility.WithinRangeOfRoofHolder(near, surface));
            Assert.True(RoofCollapseUtility.WithinRangeOfRoofHolder(new IntVec3(25, 0, 20), surface));
        }

        [Fact]
        public void PlaceWorkersRefuseSecondHatchAndTheWrongLevelWithReasons()
        {
            Map basement = Basement(out Map surface);
            Building_BasementHatch hatch = TestGame.Hatch(surface);
            // When a thing to ignore is given, placement is tried on its own cell so the existing
            // hatch can be checked against itself; otherwise the cell is (20, 20).
            AcceptanceReport At(ThingDef def, Map m, Thing ignore = null) =>
                GenConstruct.CanPlaceBlueprintAt(def, ignore?.Position ?? new IntVec3(20, 0, 20), Rot4.North, m, false, ignore);
            ThingDef exit = PrivateBasementDefOf.PB_BasementHatchExit, sky = PrivateBasementDefOf.PB_Skylight;

            // A second hatch on the surface is refused, while placing one over the existing hatch
            // is accepted.
            Assert.Equal("PrivateBasement_Hatch_OnlyOnePerMap".Translate(), At(PrivateBasementDefOf.PB_BasementHatch, surface).Reason);
            Assert.True(At(PrivateBasementDefOf.PB_BasementHatch, surface, hatch).Accepted);
            // Surface-only buildings are refused in the basement, and basement-only ones such as
            // the exit hatch and tiered hydroponics are refused on the surface, each with its own
            // reason text.
            Assert.Equal("PrivateBasement_ShuttleElevator_SurfaceOnly".Translate(), At(PrivateBasementDefOf.PB_BasementHatch, basement).Reason);
            Assert.Equal("PrivateBasement_ShuttleElevator_SurfaceOnly".Translate(), At(sky, basement).Reason);
            Assert.True(At(sky, surface).Accepted);
            Assert.Equal("PrivateBasement_BasementOnly".Translate(), At(exit, surface).Reason);
            Assert.True(At(exit, basement).Accepted);
            Assert.Equal("PrivateBasement_BasementOnly".Translate(), At(PrivateBasementDefOf.PB_TieredHydroponics, surface).Reason);
        }
    }
}
