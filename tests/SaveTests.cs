/*
 * Round-trips games through Scribe save files to check that the basement mod's state survives a
 * reload. This covers the hatch lock, hourly basement shifts, basement time counters, cross-map
 * partners, the map-size scenario part and an elevator job caught mid-countdown. Each test saves
 * the running game to the test config folder and reloads it with Load into a fresh Game. Pawns and
 * buildings are then found again by thing ID or def, because the loaded objects are new instances.
 * One test also edits the saved XML to feed shorter shift data and the older keyed layout through
 * the loader.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using RimWorld;
using Verse;
using Xunit;

namespace PrivateBasement.Tests
{
    public class SaveTests
    {
        private static Game Load(string file)
        {
            // Current.Game is set before loading so components and references resolve against the
            // new game, and each map is finalized before use.
            var g = new Game();
            Current.Game = g;
            Scribe.LoadFromFile(file, "savegame", g);
            foreach (Map m in g.maps) m.FinalizeLoading();
            return g;
        }

        [Fact]
        public void SavedGameKeepsHatchLockScheduleAndBasementTicksAndOldShiftsMigrate()
        {
            Map map = TestGame.NewGame();
            Pawn p = TestGame.Colonist(map);
            TestGame.Hatch(map).locked = false;
            // Only hour 7 is set to Basement; every other hour stays Free, which the hour 6 check
            // confirms after loading.
            GameComponent_BasementShifts.Get.SetLocation(p, 7, BasementLocation.Basement);
            Current.Game.GetComponent<PrivateBasementGameComponent>().basementTicks[p] = 500;
            string file = Path.Combine(TestGame.ConfigFolder, "shift-save.xml");
            Scribe.SaveToFile(file, "savegame", Current.Game);

            Game g = Load(file);
            Map map2 = g.maps[0];
            Pawn p2 = map2.mapPawns.FreeColonistsSpawned.First(x => x.thingIDNumber == p.thingIDNumber);
            Assert.False(TestGame.Hatch(map2).locked);
            Assert.Equal(BasementLocation.Basement, GameComponent_BasementShifts.Get.GetLocation(p2, 7));
            Assert.Equal(BasementLocation.Free, GameComponent_BasementShifts.Get.GetLocation(p2, 6));
            var pbc = g.GetComponent<PrivateBasementGameComponent>();
            Assert.True(pbc.isPrivateBasementGame);
            Assert.Equal(500, pbc.basementTicks[p2]);

            // Short data fills the first hours, empty data none.
            string saved = File.ReadAllText(file), h = "<h>AAAAAAAAAAIAAAAAAAAAAAAAAAAAAAAA</h>";
            // The saved hour data is swapped first for a shorter value and then for an empty one;
            // the shorter one still sets hour 1 to Basement, and in both cases hour 7 comes back
            // Free.
            foreach (var (value, hour1) in new[] { ("AAI=", BasementLocation.Basement), ("", BasementLocation.Free) })
            {
                File.WriteAllText(file, saved.Replace(h, "<h>" + value + "</h>"));
                Pawn ps = Load(file).maps[0].mapPawns.FreeColonistsSpawned.First(x => x.thingIDNumber == p.thingIDNumber);
                Assert.Equal((hour1, BasementLocation.Free), (GameComponent_BasementShifts.Get.GetLocation(ps, 1), GameComponent_BasementShifts.Get.GetLocation(ps, 7)));
            }
            // The unedited save is written back so the migration step starts from the current
            // layout.
            File.WriteAllText(file, saved);

            // The old format: "shifts" keyed by pawn reference strings.
            string xml = File.ReadAllText(file).Replace("shiftsByID", "shifts");
            // Renaming the element and prefixing each key with a thing reference gives the old
            // layout, which the loader must map back to the pawn and report in the log.
            xml = System.Text.RegularExpressions.Regex.Replace(xml, "<shifts><keys><li>(\\d+)</li>", "<shifts><keys><li>Thing_Human$1</li>");
            File.WriteAllText(file, xml);
            Game g3 = Load(file);
            Pawn p3 = g3.maps[0].mapPawns.FreeColonistsSpawned.First(x => x.thingIDNumber == p.thingIDNumber);
            Assert.Equal(BasementLocation.Basement, GameComponent_BasementShifts.Get.GetLocation(p3, 7));
            Assert.Contains(Log.messages, m => m.Contains("Migrated 1 legacy"));

            // The private parser is reached by reflection; it returns the number after an
            // underscore or a bare number, and -1 for no digits, an empty string or a value too
            // large for int.
            MethodInfo extract = typeof(GameComponent_BasementShifts).GetMethod("ExtractLegacyId", BindingFlags.NonPublic | BindingFlags.Static);
            int Id(string s) => (int)extract.Invoke(null, new object[] { s });
            Assert.Equal((12, 7, -1, -1, -1), (Id("Human_12"), Id("7"), Id("Thing_"), Id(""), Id("99999999999")));
        }

        [Fact]
        public void SavedGameKeepsPairingsAcrossMapsAndTheMapSizePart()
        {
            // The scenario part is built directly, with its def found by part class and a size of
            // 75, then appended to the mod's own scenario.
            var size = new ScenPart_PB_MapSize { def = DefDatabase<ScenPartDef>.AllDefs.First(d => d.scenPartClass == typeof(ScenPart_PB_MapSize)), mapSize = 75 };
            Map map = TestGame.NewGame(Host.HostRunner.ModScenario().parts.Concat(new ScenPart[] { size }).ToArray());
            Map basement = TestGame.EnterBasement(TestGame.Colonist(map));
            TestGame.Tick(60);
            var bridge = map.listerThings.AllThings.OfType<Building_UtilityBridge>().Single();
            // One cycle moves the bridge from Off to ToSurface and the toggle closes the vent, so
            // the reload is checked against non-default values.
            TestGame.Click(TestGame.Gizmo(bridge, "PrivateBasement_UtilityBridge_CycleState"));
            var vent = TestGame.Spawn<Building_VentDuct>(PrivateBasementDefOf.PB_VentDuct, new IntVec3(10, 0, 10), map, Faction.OfPlayer);
            TestGame.Spawn<Building_VentDuct>(PrivateBasementDefOf.PB_VentDuct, new IntVec3(10, 0, 10), basement, Faction.OfPlayer);
            TestGame.Tick(60);
            TestGame.Click(TestGame.Gizmo(vent, "PrivateBasement_VentDuct_Toggle"));
            string file = Path.Combine(TestGame.ConfigFolder, "pair-save.xml");
            Scribe.SaveToFile(file, "savegame", Current.Game);
            Game g = Load(file);
            Assert.Equal(75, g.scenario.parts.OfType<ScenPart_PB_MapSize>().Single().mapSize);
            Assert.Equal(2, g.maps.Count);
            // Partners resolve to the second map after loading, so references across maps survive.
            Assert.Same(g.maps[1], g.maps[0].listerThings.AllThings.OfType<Building_ShuttleElevator>().First(e => e.partner != null).partner.Map);
            var bridge2 = g.maps[0].listerThings.AllThings.OfType<Building_UtilityBridge>().Single();
            var vent2 = g.maps[0].listerThings.AllThings.OfType<Building_VentDuct>().Single();
            Assert.Equal((UtilityBridgeState.ToSurface, g.maps[1]), (bridge2.state, bridge2.partner.Map));
            Assert.Equal((false, g.maps[1]), (vent2.open, vent2.partner.Map));
        }

        [Fact]
        public void SavedGameKeepsAColonistsElevatorJobMidCountdownAndItTransfersAfterTheTicksLeft()
        {
            Map map = TestGame.NewGame();
            TestGame.EnterBasement(TestGame.Colonist(map));
            Pawn op = TestGame.Colonist(map);
            var up = (Building_ShuttleElevator)map.listerThings.ThingsOfDef(PrivateBasementDefOf.PB_IntakeElevator).Single();
            op.jobs.TryTakeOrderedJob(Verse.AI.JobMaker.MakeJob(PrivateBasementDefOf.PB_OperateShuttleElevator, up));
            // The operator must reach the elevator's interaction cell within 200 ticks, and the
            // save is taken 60 ticks later, mid-operation.
            Assert.True(TestGame.TickUntil(() => op.Position == up.InteractionCell, 200));
            TestGame.Tick(60);
            string file = Path.Combine(TestGame.ConfigFolder, "job-save.xml");
            Scribe.SaveToFile(file, "savegame", Current.Game);

            Map map2 = Load(file).maps[0];
            Pawn op2 = map2.mapPawns.FreeColonistsSpawned.Single(x => x.thingIDNumber == op.thingIDNumber);
            var up2 = (Building_ShuttleElevator)map2.listerThings.ThingsOfDef(PrivateBasementDefOf.PB_IntakeElevator).Single();
            Assert.Equal((PrivateBasementDefOf.PB_OperateShuttleElevator, (Thing)up2), (op2.jobs.curJob?.def, op2.jobs.curJob?.targetA.Thing));
            // After loading, the lift is still present at 119 ticks and leaves on tick 120, ending
            // the restored job as Succeeded.
            TestGame.Tick(119);
            Assert.True(up2.liftIsHere);
            TestGame.Tick(1);
            Assert.False(up2.liftIsHere);
            Assert.Equal(Verse.AI.JobCondition.Succeeded, op2.jobs.lastJobCondition);
        }
    }
}
