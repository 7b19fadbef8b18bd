/*
 * Tests the scenario parts and basement generation. They check where a new game places the hatch,
 * elevator, bridge and starting colonists; how the map size part's radio buttons, the settings and
 * a given size decide the map size; and that the parts do nothing on a map with a Settlement
 * parent. They also cover the hatch lock, healing and send-all-down gizmos, the pocket map they
 * create, and the prefab basement's rooms. The room contents are checked in room-local columns and
 * rows through Placed. PrivateBasementMod.Settings is static, so the one test that changes
 * basementMapSize restores it in a finally block.
 */
using System.Linq;
using Host;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI;
using Xunit;

namespace PrivateBasement.Tests
{
    public class HatchTests
    {
        private static int Count(Map map, ThingDef def) => map.listerThings.ThingsOfDef(def).Count;
        /// <summary>
        /// Gives the def of the first thing on the cell, or null when the cell is empty.
        /// </summary>
        private static ThingDef At(Map map, int x, int z) => new IntVec3(x, 0, z).GetThingList(map).FirstOrDefault()?.def;

        [Fact]
        public void NewGamePlacesHatchElevatorBridgeAndSouthStartOnHomeMapOnlyAndMarksGameActive()
        {
            Map map = TestGame.NewGame();
            Assert.Equal(PrivateBasementMod.Settings.surfaceMapSize, map.Size.x);
            IntVec3 c = map.Center;
            // The hatch sits on the map center, the elevator 12 cells north of it and the bridge
            // at 3 east, 1 south.
            Assert.Equal(c, TestGame.Hatch(map).Position);
            Assert.Equal(c + new IntVec3(0, 0, 12), map.listerThings.ThingsOfDef(PrivateBasementDefOf.PB_IntakeElevator).Single().Position);
            Assert.Equal(c + new IntVec3(3, 0, -1), map.listerThings.ThingsOfDef(PrivateBasementDefOf.PB_UtilityBridge).Single().Position);
            // Every starting colonist stands south of z 10, away from these buildings.
            Assert.All(map.mapPawns.FreeColonistsSpawned, p => Assert.True(p.Position.z < 10, p.Position.ToString()));
            Assert.True(PrivateBasementGameComponent.IsActive);
            Map basement = TestGame.EnterBasement(TestGame.Colonist(map));
            // The basement holds no hatch but does hold one elevator, the twin of the surface pad.
            Assert.Equal(0, Count(basement, PrivateBasementDefOf.PB_BasementHatch));
            Assert.Equal(1, Count(basement, PrivateBasementDefOf.PB_IntakeElevator));
        }

        [Fact]
        public void MapSizeComesFromFirstSizePartRadioButtonsOrSettingsOrStaysAsGiven()
        {
            var first = new ScenPart_PB_MapSize();
            var listing = new Listing_ScenEdit();
            // Each pass clicks at x 50 and the given y inside a 400 by 300 rect: y 70 picks 200, y
            // 40 picks 100 and y 10 picks 51, and a repeat click on 100 leaves 100.
            foreach (var (y, size) in new[] { (70f, 200), (40f, 100), (10f, 51), (40f, 100) })
            {
                listing.Begin(new Rect(0f, 0f, 400f, 300f));
                // The edit interface reads Event.current, so the click is set up before the part
                // is drawn.
                Event.current = new Event { type = EventType.MouseDown, mousePosition = new Vector2(50f, y) };
                first.DoEditInterface(listing);
                Assert.Equal(size, first.mapSize);
            }
            // A fresh Event puts the frame back to Repaint, so later drawing sees no click.
            Event.current = new Event();
            // With two size parts, the first one's 100 wins over the second one's 200; with no
            // basement part the mod stays inactive and places no hatch.
            Map map = TestGame.NewGame(first, new ScenPart_PB_MapSize { mapSize = 200 });
            Assert.Equal(100, map.Size.x);
            Assert.False(PrivateBasementGameComponent.IsActive);
            Assert.Equal(0, Count(map, PrivateBasementDefOf.PB_BasementHatch));

            // A scenario with only the bridge part has no size part and comes out at 51 cells; it
            // places one bridge but no hatch or elevator, and the mod counts as active.
            map = TestGame.NewGame(new ScenPart_PB_UtilityBridge());
            Assert.Equal(51, map.Size.x);
            Assert.Equal(1, Count(map, PrivateBasementDefOf.PB_UtilityBridge));
            Assert.Equal(0, Count(map, PrivateBasementDefOf.PB_BasementHatch) + Count(map, PrivateBasementDefOf.PB_IntakeElevator));
            Assert.True(PrivateBasementGameComponent.IsActive);

            // A scenario with no parts keeps the size passed to NewGame.
            HostRunner.NewGame(new Scenario(), 60);
            Assert.Equal(60, Find.Maps[0].Size.x);

            // Each part's PostMapGenerate is run on a fresh map whose parent is a Settlement; none
            // spawns anything or activates the mod.
            var other = new Map(new IntVec3(51, 1, 51)) { parent = new Settlement() };
            foreach (ScenPart p in new ScenPart[] { new ScenPart_PrivateBasement(), new ScenPart_PB_BasementHatch(), new ScenPart_PB_IntakeElevator(), new ScenPart_PB_UtilityBridge() })
                p.PostMapGenerate(other);
            Assert.Empty(other.spawnedThings);
            Assert.False(PrivateBasementGameComponent.IsActive);

            Assert.Equal("PrivateBasement_ScenPart_Summary".Translate(), new ScenPart_PrivateBasement().Summary(null));
            Assert.Equal("PrivateBasement_ScenPart_Hatch_Summary".Translate(), new ScenPart_PB_BasementHatch().Summary(null));
            Assert.Equal("PrivateBasement_ScenPart_IntakeElevator_Summary".Translate(), new ScenPart_PB_IntakeElevator().Summary(null));
            Assert.Equal("PrivateBasement_ScenPart_UtilityBridge_Summary".Translate(), new ScenPart_PB_UtilityBridge().Summary(null));
            // Only the size part's summary carries a value, its chosen size of 100.
            Assert.Contains("100", first.Summary(null));
        }

        [Fact]
        public void HatchLocksRefusesTogglesHealsAndSendAllDownMakesBasementThatExitLeadsBack()
        {
            Map map = TestGame.NewGame();
            var hatch = TestGame.Hatch(map);
            // A new hatch starts locked; the reason is the same text the inspect string ends with.
            Assert.False(hatch.IsEnterable(out string reason));
            Assert.Equal("PrivateBasement_HatchLocked".Translate(), reason);
            Assert.EndsWith("PrivateBasement_HatchLocked".Translate(), hatch.GetInspectString());
            TestGame.Click(TestGame.Gizmo(hatch, "CommandUnlockBasement"));
            Assert.True(hatch.IsEnterable(out _));
            Assert.EndsWith("PrivateBasement_HatchUnlocked".Translate(), hatch.GetInspectString());
            TestGame.Click(TestGame.Gizmo(hatch, "CommandLockBasement"));
            Assert.True(hatch.locked);
            // One tick heals the hatch from 1 hit point to its maximum.
            hatch.HitPoints = 1;
            TestGame.Tick(1);
            Assert.Equal(hatch.MaxHitPoints, hatch.HitPoints);

            // Sending everyone down also unlocks the hatch; the result message, the only live one,
            // reports 3 colonists.
            TestGame.Click(TestGame.Gizmo(hatch, "PrivateBasement_SendAllDown"));
            Assert.False(hatch.locked);
            Assert.Equal("PrivateBasement_SendAllDown_Result".Translate(3), Messages.liveMessages.Single().text);
            Assert.True(TestGame.TickUntil(() => map.mapPawns.FreeColonistsSpawned.Count == 0));
            // The pocket map exists once the colonists have entered, with a size from the settings
            // and on the same world tile as its source map.
            Map basement = hatch.pocketMap;
            Assert.Equal(3, basement.mapPawns.FreeColonistsSpawned.Count);
            Assert.Equal(PrivateBasementMod.Settings.basementMapSize, basement.Size.x);
            Assert.Same(map, ((PocketMapParent)basement.Parent).sourceMap);
            Assert.Equal(map.Tile, basement.Tile);

            Pawn pawn = TestGame.Colonist(basement);
            // A basement colonist ordered to enter the hatch's exit portal ends up back on the
            // surface map.
            pawn.jobs.TryTakeOrderedJob(JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("EnterPortal"), hatch.exit));
            Assert.True(TestGame.TickUntil(() => pawn.Map == map));
        }

        /// <summary>The thing of the named def whose footprint starts at the room's local column and row, as the gen step counts them.</summary>
        private static Thing Placed(Map map, string defName, IntVec3 room, int col, int row) =>
            map.listerThings.ThingsOfDef(DefDatabase<ThingDef>.GetNamed(defName)).FirstOrDefault(t =>
                t.OccupiedRect().minX == room.x + col - 7 && t.OccupiedRect().minZ == room.z + 7 - row);

        [Fact]
        public void PrefabBasementFurnishesLivingHydroponicsCryoAndRitualRoomsWithUtilitiesAndWater()
        {
            Map b = TestGame.EnterBasement(TestGame.Colonist(TestGame.NewGame()));
            // Room centers lie 12 cells from the hatch center: living west, cryo east, ritual
            // north-east, and hydroponics north-west as used further down.
            IntVec3 c = b.Center, living = c + new IntVec3(-12, 0, 0), cryo = c + new IntVec3(12, 0, 0), ritual = c + new IntVec3(12, 0, 12);
            Assert.Equal(200, b.Size.x);
            foreach (var (def, col, row) in new[] { ("Bed", 2, 2), ("Bed", 2, 4), ("Bed", 2, 6), ("Table2x2c", 9, 5), ("DiningChair", 9, 3),
                ("DiningChair", 10, 3), ("DiningChair", 9, 6), ("DiningChair", 10, 6), ("ElectricStove", 2, 8), ("TableButcher", 2, 10),
                ("Shelf", 7, 10), ("Shelf", 9, 10), ("Shelf", 11, 10), ("Shelf", 2, 12), ("Shelf", 4, 12), ("Shelf", 7, 12), ("Shelf", 9, 12), ("Shelf", 11, 12) })
                Assert.True(Placed(b, def, living, col, row) != null, def + " at " + col + "," + row);
            // Eight basins in the whole basement, one of them at column 3, row 10 of the
            // hydroponics room.
            Assert.Equal(8, b.listerThings.ThingsOfDef(DefDatabase<ThingDef>.GetNamed("HydroponicsBasin")).Count);
            Assert.NotNull(Placed(b, "HydroponicsBasin", c + new IntVec3(-12, 0, 12), 3, 10));

            // The caskets at columns 3, 7 and 11 of row 3 each hold exactly one pawn.
            foreach (int col in new[] { 3, 7, 11 })
                Assert.IsType<Pawn>(((Building_CryptosleepCasket)Placed(b, "CryptosleepCasket", cryo, col, 3)).innerContainer.Single());
            Assert.NotNull(Placed(b, "ChemfuelPoweredGenerator", cryo, 4, 6));
            Assert.NotNull(Placed(b, "ChemfuelPoweredGenerator", cryo, 9, 6));
            ThingDef chemfuel = DefDatabase<ThingDef>.GetNamed("Chemfuel");
            // Each chemfuel stack holds 150 or the def's stack limit, whichever is lower.
            Assert.All(new[] { 3, 11 }, col => Assert.Equal(System.Math.Min(150, chemfuel.stackLimit), Placed(b, "Chemfuel", cryo, col, 10).stackCount));
            Thing tower = Placed(b, "WaterTowerS", cryo, 4, 12);
            // The tower's storage comp must be registered in the basement's water net, not merely
            // spawned.
            Assert.Contains(((ThingWithComps)tower).GetComp<DubsBadHygiene.CompWaterStorage>(), DubsBadHygiene.PlumbingNet.For(b, DubsBadHygiene.PipeType.Water).WaterTowers);
            Assert.NotNull(Placed(b, "WaterWellInlet", cryo, 7, 12));
            Assert.NotNull(Placed(b, "ElectricPump", cryo, 8, 12));

            // The campfires stand 4 cells diagonally from the ritual center in each direction.
            foreach (var (x, z) in new[] { (-4, -4), (4, -4), (-4, 4), (4, 4) })
                Assert.Equal("Campfire", At(b, ritual.x + x, ritual.z + z)?.defName);
            // The marble tile reaches 5 cells from the ritual center and stops there; the next
            // cell is concrete.
            Assert.Equal("TileMarble", b.terrainGrid.TerrainAt(ritual + new IntVec3(5, 0, -5)).defName);
            Assert.Equal(TerrainDefOf.Concrete, b.terrainGrid.TerrainAt(ritual + new IntVec3(6, 0, -5)));
            Assert.NotEmpty(b.listerThings.ThingsOfDef(DefDatabase<ThingDef>.GetNamed("Filth_Blood")));
            // The south wall cell of the hatch room also carries a hidden conduit and a hidden
            // sewage pipe, in this order.
            Assert.Equal(new[] { "Wall", "HiddenConduit", "sewagePipeHidden" }, new IntVec3(c.x, 0, c.z - 6).GetThingList(b).Select(t => t.def.defName));
        }

        [Fact]
        public void PrefabBasementBuildsHatchRoomBridgeLinkedElevatorAndSideRoomsThatFit()
        {
            Map map = TestGame.NewGame();
            Map b = TestGame.EnterBasement(TestGame.Colonist(map));
            IntVec3 c = b.Center;
            Assert.Equal(c, b.listerThings.ThingsOfDef(PrivateBasementDefOf.PB_BasementHatchExit).Single().Position);
            // The hatch room's south wall is solid across all 13 cells from -6 to 6.
            for (int i = -6; i <= 6; i++)
                Assert.Equal(ThingDefOf.Wall, At(b, c.x + i, c.z - 6));
            Assert.Equal(1, Count(b, PrivateBasementDefOf.PB_UtilityBridge));
            var up = (Building_ShuttleElevator)map.listerThings.ThingsOfDef(PrivateBasementDefOf.PB_IntakeElevator).Single();
            var down = (Building_ShuttleElevator)b.listerThings.ThingsOfDef(PrivateBasementDefOf.PB_IntakeElevator).Single();
            // The basement pad sits 12 north of the center, the same offset the surface pad has.
            Assert.Equal(c + new IntVec3(0, 0, 12), down.Position);
            Assert.Same(up, down.partner);
            Assert.Same(down, up.partner);
            // Doors lead north to the elevator chamber, west to the living room, east to cryo and
            // from (-6, 12) into the hydroponics room.
            Assert.Equal("Door", At(b, c.x, c.z + 6)?.defName);
            foreach (var (x, z) in new[] { (-6, 0), (6, 0), (-6, 12) })
                Assert.Equal("Door", At(b, c.x + x, c.z + z)?.defName);
            // The ritual room's east wall, 6 cells east of its center, is solid.
            Assert.Equal(ThingDefOf.Wall, At(b, c.x + 18, c.z + 12));

            // Hatch alone: no chamber, no elevator, no bridge.
            map = TestGame.NewGame(new ScenPart_PB_BasementHatch());
            b = TestGame.EnterBasement(TestGame.Colonist(map));
            c = b.Center;
            Assert.Equal(0, Count(b, PrivateBasementDefOf.PB_IntakeElevator) + Count(b, PrivateBasementDefOf.PB_UtilityBridge));
            // Without the chamber and side rooms, the hatch room's north and west walls have no
            // doors.
            Assert.Equal(ThingDefOf.Wall, At(b, c.x, c.z + 6));
            Assert.Equal(ThingDefOf.Wall, At(b, c.x - 6, c.z));

            // 36 cells: the living room fits (door in the hatch room's west wall), hydroponics and cryo do not.
            PrivateBasementMod.Settings.basementMapSize = 36;
            try
            {
                map = TestGame.NewGame();
                b = TestGame.EnterBasement(TestGame.Colonist(map));
                Assert.Equal(36, b.Size.x);
                // On 36 cells the center is (18, 18): the hatch room's west wall at x 12 has a
                // door to the living room, which spans x 0 to 12, while the cells that lead to
                // cryo and hydroponics elsewhere are plain wall.
                Assert.Equal("Door", At(b, 12, 18)?.defName);
                Assert.Equal(ThingDefOf.Wall, At(b, 0, 18));
                Assert.Equal(ThingDefOf.Wall, At(b, 24, 18));
                Assert.Equal(ThingDefOf.Wall, At(b, 12, 30));
                // The elevator chamber is still built, so the pad count stays at one.
                Assert.Equal(1, Count(b, PrivateBasementDefOf.PB_IntakeElevator));
            }
            finally { PrivateBasementMod.Settings.basementMapSize = 200; }
        }
    }
}
