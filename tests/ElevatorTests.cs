/*
 * Tests the paired shuttle elevator pads that join the home map and its basement pocket map. They
 * cover the twin built when a surface pad is placed, pads relinking after losing their partner,
 * the operate job moving a pad's contents, refusals with their reasons, and the jump, god-mode
 * pair/unpair and healing gizmos. Most tests begin with Start(), which makes a new game and
 * generates the basement. Results are read from map state, from Messages.liveMessages and from
 * float menu labels. Selection, current map and DebugSettings.godMode are static game state, so
 * tests that change them set them back before returning.
 */
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Verse.AI;
using Xunit;

namespace PrivateBasement.Tests
{
    public class ElevatorTests
    {
        /// <summary>
        /// Takes the first pad of the elevator def on the map; right after Start each map holds
        /// exactly one, so this is the start pad.
        /// </summary>
        private static Building_ShuttleElevator Pad(Map map) => map.listerThings.ThingsOfDef(PrivateBasementDefOf.PB_IntakeElevator).OfType<Building_ShuttleElevator>().First();
        /// <summary>
        /// Translates the prefixed key, so assertions compare against whatever text that key gives
        /// rather than a fixed string.
        /// </summary>
        private static string Key(string k) => ("PrivateBasement_ShuttleElevator_" + k).Translate();
        private static ThingDef Door => DefDatabase<ThingDef>.GetNamed("Door");
        private static string LastMessage => Messages.liveMessages.Last().text;

        /// <summary>
        /// DeSpawn comes first so the thing leaves its current cell and map before it is spawned at
        /// the new cell.
        /// </summary>
        private static void Move(Thing t, IntVec3 cell, Map map)
        {
            if (t.Spawned) t.DeSpawn();
            GenSpawn.Spawn(t, cell, map);
        }

        /// <summary>The home map with the basement generated, its two start pads and two idle colonists left on the surface.</summary>
        private static (Map surface, Map basement, Building_ShuttleElevator up, Building_ShuttleElevator down) Start()
        {
            Map surface = TestGame.NewGame();
            Map basement = TestGame.EnterBasement(TestGame.Colonist(surface, 0));
            return (surface, basement, Pad(surface), Pad(basement));
        }

        /// <summary>
        /// Joins every option label with "|" and marks disabled ones with a trailing "!", so a
        /// whole menu compares as one string; an empty string means the pawn gets no options at
        /// all.
        /// </summary>
        private static string Operate(Building_ShuttleElevator pad, Pawn pawn) =>
            string.Join("|", pad.GetFloatMenuOptions(pawn).Select(o => o.Label + (o.Disabled ? "!" : "")));

        [Fact]
        public void NewSurfacePadBuildsItsTwinAtTheMirroredOrNearestFreeCellAndUnpairedPadsLinkAgain()
        {
            var (surface, basement, up, down) = Start();
            Assert.Same(down, up.partner);
            Assert.Same(up, down.partner);
            Assert.True(up.liftIsHere && !down.liftIsHere);

            // The twin is expected at the same position relative to its map's center, so the
            // surface cell plus the difference of the centers gives the basement cell.
            IntVec3 offset = basement.Center - surface.Center;
            var a = TestGame.Spawn<Building_ShuttleElevator>(PrivateBasementDefOf.PB_IntakeElevator, new IntVec3(8, 0, 8), surface, Faction.OfPlayer);
            Assert.Equal(basement, a.partner.Map);
            Assert.Equal(a.Position + offset, a.partner.Position);
            Assert.Same(a, a.partner.partner);
            Assert.Equal(Faction.OfPlayer, a.partner.Faction);

            // A wall on the mirrored cell makes the twin go elsewhere; a squared distance of 16 to
            // 25 puts it 4 to 5 cells from the mirror.
            IntVec3 mirror = new IntVec3(8, 0, 20) + offset;
            TestGame.Spawn<Thing>(ThingDefOf.Wall, mirror, basement);
            var b = TestGame.Spawn<Building_ShuttleElevator>(PrivateBasementDefOf.PB_IntakeElevator, new IntVec3(8, 0, 20), surface, Faction.OfPlayer);
            Assert.Equal(basement, b.partner.Map);
            Assert.NotEqual(mirror, b.partner.Position);
            Assert.InRange(b.partner.Position.DistanceToSquared(mirror), 16, 25);

            // Only surface pads have their draw zeroed, each on its own comp.
            Assert.Equal(0f, a.PowerComp.Props.PowerConsumption);
            Assert.True(a.PowerComp.PowerOn);
            Assert.Equal(400f, a.partner.PowerComp.Props.PowerConsumption);
            // The def's own comp properties still read 400.
            Assert.Equal(400f, ((CompProperties_Power)PrivateBasementDefOf.PB_IntakeElevator.comps[0]).PowerConsumption);

            Building_ShuttleElevator twin = b.partner;
            // Both links are cleared by hand; 60 ticks are enough for the two unpaired pads to
            // find each other again.
            b.partner = twin.partner = null;
            TestGame.Tick(60);
            Assert.Same(twin, b.partner);
            Assert.Same(b, twin.partner);
        }

        [Fact]
        public void OperateMovesThePadsContentsToTheOtherPadAtTheSameOffsetsBothWays()
        {
            var (surface, basement, up, down) = Start();
            Pawn op = TestGame.Colonist(surface, 0), rider = TestGame.Colonist(surface, 1);
            // Steel, a player door, a door of another faction and a rider are placed at offsets
            // from the pad; the operator itself stands outside it.
            Thing steel = TestGame.Spawn<Thing>(ThingDefOf.Steel, up.Position + new IntVec3(1, 0, 2), surface);
            Thing door = TestGame.Spawn<Thing>(Door, up.Position + new IntVec3(-2, 0, 0), surface, Faction.OfPlayer);
            Thing foreign = TestGame.Spawn<Thing>(Door, up.Position + new IntVec3(2, 0, -2), surface, Faction.OfAncients);
            Move(rider, up.Position + new IntVec3(-1, 0, 1), surface);
            Assert.Equal(Key("Ready"), up.GetInspectString());

            FloatMenuOption option = up.GetFloatMenuOptions(op).Single();
            Assert.Equal(Key("Operate"), option.Label);
            option.Chosen();
            Assert.Equal(PrivateBasementDefOf.PB_OperateShuttleElevator, op.jobs.curJob.def);
            // The operator must reach the interaction cell within 200 ticks; the transfer then
            // happens on the 180th tick after arrival, not the 179th.
            Assert.True(TestGame.TickUntil(() => op.Position == up.InteractionCell, 200));
            TestGame.Tick(179);
            Assert.Equal(surface, steel.Map);
            TestGame.Tick(1);
            Assert.Null(op.jobs.curJob);
            Assert.Equal(JobCondition.Succeeded, op.jobs.lastJobCondition);
            // Each moved thing keeps its offset from the pad, so the layout on the basement pad
            // matches the surface one.
            Assert.Equal(down.Position + new IntVec3(1, 0, 2), steel.Position);
            Assert.Equal(down.Position + new IntVec3(-2, 0, 0), door.Position);
            Assert.Equal(down.Position + new IntVec3(-1, 0, 1), rider.Position);
            Assert.True(new[] { steel, door, rider }.All(t => t.Map == basement));
            // The other faction's door stays behind, and so does the operator, who stands outside
            // the pad.
            Assert.Equal(surface, foreign.Map);
            Assert.Equal(surface, op.Map);
            Assert.True(down.liftIsHere && !up.liftIsHere);
            // The count 3 is the steel, the player door and the rider.
            Assert.Equal(Key("Transferred").Replace("{0}", "3"), LastMessage);

            // Back up through the gizmo, with a colonist in the basement selected; the foreign door blocks until gone.
            Command gizmo = TestGame.Gizmo(down, "PrivateBasement_ShuttleElevator_Operate");
            Find.Selector.Select(down);
            Find.Selector.Select(rider);
            TestGame.Click(gizmo);
            // While blocked, the message names the blocking door and no job is handed out.
            Assert.StartsWith(Key("PartnerBlocked") + " (Door (Door))", LastMessage);
            Assert.Null(rider.jobs.curJob);
            foreign.Destroy();
            TestGame.Click(gizmo);
            Assert.Equal(PrivateBasementDefOf.PB_OperateShuttleElevator, rider.jobs.curJob.def);
            // 400 ticks covers the rider's walk plus the 180-tick operation; the rider operates
            // from outside the pad and so stays in the basement.
            Assert.True(TestGame.TickUntil(() => rider.jobs.curJob == null, 400));
            Assert.Equal(up.Position + new IntVec3(1, 0, 2), steel.Position);
            Assert.Equal(surface, door.Map);
            Assert.Equal(basement, rider.Map);
            Assert.True(up.liftIsHere);
            // Clearing the selection keeps it from carrying over into the next test.
            Find.Selector.ClearSelection();
        }

        [Fact]
        public void RefusalsGiveTheirReasonsAndTheJobFailsWhenTheTransferStopsBeingPossible()
        {
            var (surface, basement, up, down) = Start();
            Pawn op = TestGame.Colonist(surface, 0), other = TestGame.Colonist(surface, 1), below = TestGame.Colonist(basement, 0);
            Command gizmo = TestGame.Gizmo(up, "PrivateBasement_ShuttleElevator_Operate");
            // With no colonist selected, the gizmo only posts a message.
            TestGame.Click(gizmo);
            Assert.Equal(Key("SelectColonist"), LastMessage);
            // A colonist on the other map still sees the option, but disabled with the CannotReach
            // reason.
            Assert.Equal(Key("Operate") + ": " + Key("CannotReach") + "!", Operate(up, below));
            // A Human pawn spawned without a faction gets no options at all.
            Assert.Equal("", Operate(up, TestGame.Spawn<Pawn>(ThingDefOf.Human, new IntVec3(5, 0, 5), surface)));
            Find.Selector.Select(below);
            TestGame.Click(gizmo);
            Assert.Equal(Key("CannotReach"), LastMessage);
            Find.Selector.ClearSelection();

            // Power is cut on the destination pad only, yet the surface pad refuses in its menu,
            // its inspect string and PerformTransfer alike.
            down.PowerComp.PowerOn = false;
            Assert.Equal(Key("Operate") + ": " + Key("NoPower") + "!", Operate(up, op));
            Assert.Equal(Key("NoPower"), up.GetInspectString());
            Assert.False(up.PerformTransfer());
            Assert.Equal(Key("NoPower"), LastMessage);
            down.PowerComp.PowerOn = true;

            Thing wall = TestGame.Spawn<Thing>(ThingDefOf.Wall, down.Position, basement);
            // StartsWith is used because the blocked reason is followed by the name of the
            // blocking thing.
            Assert.StartsWith(Key("Operate") + ": " + Key("PartnerBlocked"), Operate(up, op));
            wall.Destroy();

            // A second pawn cannot take the reserved pad; a building landing on the destination pad midway fails the job.
            Thing steel = TestGame.Spawn<Thing>(ThingDefOf.Steel, up.Position, surface);
            up.GetFloatMenuOptions(op).Single().Chosen();
            // The first job reserves the pad, so a second pawn's ordered job is refused.
            Assert.False(other.jobs.TryTakeOrderedJob(JobMaker.MakeJob(PrivateBasementDefOf.PB_OperateShuttleElevator, up)));
            // After 100 ticks a wall lands on the destination pad; one more tick ends the job as
            // Incompletable, with the steel and the lift left where they were.
            TestGame.Tick(100);
            TestGame.Spawn<Thing>(ThingDefOf.Wall, down.Position, basement);
            TestGame.Tick(1);
            Assert.Null(op.jobs.curJob);
            Assert.Equal(JobCondition.Incompletable, op.jobs.lastJobCondition);
            Assert.Equal(surface, steel.Map);
            Assert.True(up.liftIsHere);

            // No tick follows, so the relinking seen in the first test has no chance to restore
            // the pair.
            up.partner = down.partner = null;
            Assert.Equal(Key("Operate") + ": " + Key("NoPartner") + "!", Operate(up, op));
            Assert.Equal(Key("NoPartner"), up.GetInspectString());
        }

        [Fact]
        public void JumpGodModePairAndUnpairAndHitPointsHeal()
        {
            var (surface, basement, up, down) = Start();
            // Jumping switches the current map to the basement and leaves only the partner pad
            // selected.
            TestGame.Click(TestGame.Gizmo(up, "PrivateBasement_ShuttleElevator_JumpPartner"));
            Assert.Equal(basement, Find.CurrentMap);
            Assert.Equal(new object[] { down }, Find.Selector.SelectedObjects);
            // God-mode gizmos are hidden while DebugSettings.godMode is off.
            Assert.DoesNotContain(up.GetGizmos().OfType<Command>(), c => c.Label.StartsWith("GodMode"));

            // The extra surface pad brings its own basement twin d, so there are pads for the pair
            // menu to offer.
            var c = TestGame.Spawn<Building_ShuttleElevator>(PrivateBasementDefOf.PB_IntakeElevator, new IntVec3(8, 0, 8), surface, Faction.OfPlayer);
            Building_ShuttleElevator d = c.partner;
            DebugSettings.godMode = true;
            Command Cmd(Thing t, string label) => t.GetGizmos().OfType<Command>().Single(g => g.Label == label);
            TestGame.Click(Cmd(up, "GodMode: Pair"));
            // The pair command opens a float menu as the top window; choosing the entry that names
            // c's position links up and c and unlinks both of their former partners.
            var menu = (FloatMenu)Find.WindowStack.Windows.Last();
            Assert.Equal(3, menu.options.Count);
            Assert.Contains(menu.options, o => o.Label.Contains(c.Position.ToString()));
            menu.options.First(o => o.Label.Contains(c.Position.ToString())).Chosen();
            Assert.Same(c, up.partner);
            Assert.Same(up, c.partner);
            Assert.Null(down.partner);
            Assert.Null(d.partner);
            TestGame.Click(Cmd(c, "GodMode: Unpair"));
            Assert.Null(up.partner);
            Assert.Null(c.partner);
            // godMode is static, so it is switched off again before the rest of the test and any
            // later test.
            DebugSettings.godMode = false;

            // One tick restores the pad from 1 to its full 800 hit points.
            up.HitPoints = 1;
            TestGame.Tick(1);
            Assert.Equal(800, up.HitPoints);
            Find.Selector.ClearSelection();
            Current.Game.CurrentMap = surface;
        }
    }
}
