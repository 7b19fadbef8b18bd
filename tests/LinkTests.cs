/*
 * Exercises the cross-map link buildings of the basement mod inside a headless game from TestGame:
 * the utility bridge, the vent duct and the skylight. Each test builds a surface map and enters
 * the basement with a colonist so the second map exists. It then drives the buildings through
 * gizmo clicks, float-menu choices and fixed tick counts. After each step it checks partners,
 * power output, room temperatures and inspect strings. Pairing is tested both through automatic
 * linking after ticks and through the god-mode Pair and Unpair gizmos, so DebugSettings.godMode is
 * switched on around those steps and off again at the end.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace PrivateBasement.Tests
{
    public class LinkTests
    {
        /// <summary>
        /// Casts the first spawned thing of the def to T; LINQ First throws if the map holds none,
        /// so callers rely on that def already being spawned there.
        /// </summary>
        private static T First<T>(Map map, ThingDef def) where T : Thing => (T)map.listerThings.ThingsOfDef(def).First();

        /// <summary>
        /// Picks option i of the open float menu and runs it as if clicked; a FloatMenu must
        /// already be on the window stack, as opened by the preceding gizmo click.
        /// </summary>
        private static void Choose(int i) => Find.WindowStack.WindowOfType<FloatMenu>().options[i].Chosen();

        /// <summary>A 3x3 room walled in around the centre cell.</summary>
        private static Room Box(Map map, IntVec3 c)
        {
            // Only the ring where x or z is ±2 gets walls, so 16 walls enclose a 3x3 interior of 9
            // cells, the cell count the vent expectations divide by.
            for (int x = -2; x <= 2; x++)
                for (int z = -2; z <= 2; z++)
                    if (System.Math.Abs(x) == 2 || System.Math.Abs(z) == 2) TestGame.Spawn<Thing>(ThingDefOf.Wall, c + new IntVec3(x, 0, z), map);
            return c.GetRoom(map);
        }

        [Fact]
        public void UtilityBridgeLinksCyclesStateSetsRateMovesPowerCallsHookAndPairs()
        {
            Map map = TestGame.NewGame();
            // The surface bridge already exists before the basement is entered, while the basement
            // bridge can only be looked up on the new map afterwards.
            var sb = First<Building_UtilityBridge>(map, PrivateBasementDefOf.PB_UtilityBridge);
            Map basement = TestGame.EnterBasement(TestGame.Colonist(map));
            var bb = First<Building_UtilityBridge>(basement, PrivateBasementDefOf.PB_UtilityBridge);
            // Linking is not immediate; 60 ticks let the bridges find each other, and the two Same
            // checks prove the link is mutual.
            TestGame.Tick(60);
            Assert.Same(bb, sb.partner);
            Assert.Same(sb, bb.partner);

            // One click on either side changes both states, so the pair always holds the same
            // mode.
            TestGame.Click(TestGame.Gizmo(sb, "PrivateBasement_UtilityBridge_CycleState"));
            Assert.Equal((UtilityBridgeState.ToSurface, UtilityBridgeState.ToSurface), (sb.state, bb.state));
            // Option 2 of the rate menu gives 5000 W, mirrored to the partner like the state.
            TestGame.Click(TestGame.Gizmo(bb, "PrivateBasement_UtilityBridge_TransferRate"));
            Choose(2);
            Assert.Equal((5000, 5000), (sb.transferWatts, bb.transferWatts));

            var calls = new List<(Building_UtilityBridge, Building_UtilityBridge)>();
            // The static hook is swapped for a recorder and the original is put back further down,
            // so later steps see the normal transfer behaviour.
            var old = Building_UtilityBridge.PipeTransferHook;
            Building_UtilityBridge.PipeTransferHook = (s, r) => calls.Add((s, r));
            TestGame.Tick(60);
            // With ToSurface the basement bridge draws 5000 W and the surface bridge supplies the
            // same, and the hook receives (sender, receiver) as (basement, surface).
            Assert.Equal((-5000f, 5000f), (bb.PowerTraderComp.PowerOutput, sb.PowerTraderComp.PowerOutput));
            Assert.Equal(new[] { (bb, sb) }, calls);
            // Switching off the sending side stops the supply on the surface even though the state
            // stays ToSurface.
            bb.PowerTraderComp.PowerOn = false;
            TestGame.Tick(60);
            Assert.Equal(0f, sb.PowerTraderComp.PowerOutput);
            bb.PowerTraderComp.PowerOn = true;

            // Cycling again from the basement side flips the direction, so sender and receiver
            // swap in both the power outputs and the hook call.
            TestGame.Click(TestGame.Gizmo(bb, "PrivateBasement_UtilityBridge_CycleState"));
            Assert.Equal(UtilityBridgeState.ToBasement, sb.state);
            calls.Clear();
            TestGame.Tick(60);
            Assert.Equal((-5000f, 5000f), (sb.PowerTraderComp.PowerOutput, bb.PowerTraderComp.PowerOutput));
            Assert.Equal(new[] { (sb, bb) }, calls);
            Building_UtilityBridge.PipeTransferHook = old;
            // A third cycle reaches Off, after which neither side draws or supplies power and the
            // inspect string reports Off.
            TestGame.Click(TestGame.Gizmo(sb, "PrivateBasement_UtilityBridge_CycleState"));
            TestGame.Tick(60);
            Assert.Equal(UtilityBridgeState.Off, bb.state);
            Assert.Equal((0f, 0f), (sb.PowerTraderComp.PowerOutput, bb.PowerTraderComp.PowerOutput));
            Assert.Contains("PrivateBasement_UtilityBridge_State_Off".Translate().ToString(), sb.GetInspectString());

            // The Pair and Unpair gizmos are looked up only while god mode is on.
            DebugSettings.godMode = true;
            TestGame.Click(TestGame.Gizmo(sb, "GodMode: Unpair"));
            Assert.Null(bb.partner);
            Assert.Contains("PrivateBasement_UtilityBridge_NoPartner".Translate().ToString(), bb.GetInspectString());
            // A bridge set alone links or pairs again, and both sides then hold one state.
            TestGame.Click(TestGame.Gizmo(bb, "PrivateBasement_UtilityBridge_CycleState"));
            TestGame.Tick(60);
            Assert.Same(sb, bb.partner);
            Assert.Equal(sb.state, bb.state);
            // Unpairing and then cycling only the basement side leaves the two states different,
            // so the manual Pair through option 0 has to bring them back into line.
            TestGame.Click(TestGame.Gizmo(sb, "GodMode: Unpair"));
            TestGame.Click(TestGame.Gizmo(bb, "PrivateBasement_UtilityBridge_CycleState"));
            TestGame.Click(TestGame.Gizmo(bb, "GodMode: Pair"));
            Choose(0);
            Assert.Same(sb, bb.partner);
            Assert.Same(bb, sb.partner);
            Assert.Equal(bb.state, sb.state);
            DebugSettings.godMode = false;
        }

        [Fact]
        public void VentDuctLinksDrawsPowerWhileOpenMovesClampedOrPassiveHeatAndPairs()
        {
            Map map = TestGame.NewGame();
            Map basement = TestGame.EnterBasement(TestGame.Colonist(map));
            // Both rooms are 3x3, giving 18 cells together for the duct expectations below.
            Room a = Box(map, new IntVec3(5, 0, 44)), b = Box(basement, new IntVec3(5, 0, 5));
            var sv = TestGame.Spawn<Building_VentDuct>(PrivateBasementDefOf.PB_VentDuct, new IntVec3(5, 0, 44), map);
            var bv = TestGame.Spawn<Building_VentDuct>(PrivateBasementDefOf.PB_VentDuct, new IntVec3(5, 0, 5), basement);
            // Linking must happen within 61 ticks and be mutual.
            Assert.True(TestGame.TickUntil(() => sv.partner == bv && bv.partner == sv, 61));
            // An unspawned duct built with only a def has no partner, which exercises the
            // NoPartner line without disturbing the spawned pair.
            Assert.Contains("PrivateBasement_VentDuct_NoPartner".Translate().ToString(), new Building_VentDuct { def = sv.def }.GetInspectString());

            a.Temperature = 30f; b.Temperature = 10f;
            TestGame.Tick(60);
            // An open, powered duct draws 100 W.
            Assert.Equal(-100f, sv.PowerTraderComp.PowerOutput);
            // 20 * 14 / 18 cells is clamped to 4, spread over 9 cells each.
            Assert.Equal(30f - 4f / 9f, a.Temperature, 3);
            Assert.Equal(10f + 4f / 9f, b.Temperature, 3);
            Assert.Contains("PrivateBasement_VentDuct_Boosted".Translate().ToString(), sv.GetInspectString());

            // Temperatures are reset at each stage so every expected value starts from the same
            // 20-degree difference.
            a.Temperature = 30f; b.Temperature = 10f;
            bv.PowerTraderComp.PowerOn = false;
            TestGame.Tick(60);
            // With the partner unpowered the move is 20 * 2 / 18 ≈ 2.22 degrees, spread over 9
            // cells to about 0.247, below the clamp, and the inspect string switches to Passive.
            Assert.Equal(30f - 20f * 2f / 18f / 9f, a.Temperature, 3);
            Assert.Contains("PrivateBasement_VentDuct_Passive".Translate().ToString(), sv.GetInspectString());

            // Closing stops both the power draw and any heat exchange, so the surface room keeps
            // exactly 30 degrees over a full 60 ticks.
            TestGame.Click(TestGame.Gizmo(sv, "PrivateBasement_VentDuct_Toggle"));
            Assert.False(sv.open);
            Assert.Equal(0f, sv.PowerTraderComp.PowerOutput);
            a.Temperature = 30f;
            TestGame.Tick(60);
            Assert.Equal(30f, a.Temperature, 3);
            Assert.Contains("PrivateBasement_VentDuct_StateClosed".Translate().ToString(), sv.GetInspectString());

            DebugSettings.godMode = true;
            // Unpairing from one side clears the partner on the other side as well.
            TestGame.Click(TestGame.Gizmo(bv, "GodMode: Unpair"));
            Assert.Null(sv.partner);
            TestGame.Click(TestGame.Gizmo(sv, "GodMode: Pair"));
            Choose(0);
            Assert.Same(bv, sv.partner);
            DebugSettings.godMode = false;
        }

        [Fact]
        public void SkylightProjectsDaylightAtMirroredCellOnlyWhileOpenAndBright()
        {
            Map map = TestGame.NewGame();
            // Opened while only another pocket map exists, the skylight still finds its basement later.
            Map other = PocketMapUtility.GeneratePocketMap(new IntVec3(60, 1, 60), DefDatabase<MapGeneratorDef>.GetNamed("Base_Player"), null, null);
            // The skylight is placed and opened on the surface before the basement map exists.
            var sky = TestGame.Spawn<Building_Skylight>(PrivateBasementDefOf.PB_Skylight, new IntVec3(30, 0, 30), map);
            TestGame.Click(TestGame.Gizmo(sky, "PrivateBasement_Skylight_Toggle"));
            Assert.True(sky.IsOpen);
            Map basement = TestGame.EnterBasement(TestGame.Colonist(map));
            // The list from listerThings is kept and re-checked below, so the later assertions see
            // the projector being spawned and despawned.
            List<Thing> beams = basement.listerThings.ThingsOfDef(PrivateBasementDefOf.PB_SkylightProjector);
            TestGame.Tick(120);
            Assert.Empty(other.listerThings.ThingsOfDef(PrivateBasementDefOf.PB_SkylightProjector));
            // The projector sits at the skylight cell shifted by the difference between the two
            // map centres, so on equal-sized maps it lands on the same coordinates.
            Assert.Equal(new IntVec3(30, 0, 30) + basement.Center - map.Center, beams.Single().Position);
            Assert.Contains("100%", sky.GetInspectString());
            // Further ticks must not add a second projector.
            TestGame.Tick(240);
            Assert.Single(beams);

            // At half sky glow the projector is removed, and it comes back once glow returns to
            // full.
            map.skyManager.CurSkyGlow = 0.5f;
            TestGame.Tick(120);
            Assert.Empty(beams);
            map.skyManager.CurSkyGlow = 1f;
            TestGame.Tick(120);
            Assert.Single(beams);

            // Closing removes the projector at once, with no tick in between.
            TestGame.Click(TestGame.Gizmo(sky, "PrivateBasement_Skylight_Toggle"));
            Assert.Empty(beams);
            Assert.Contains("PrivateBasement_SkylightStateClosed".Translate().ToString(), sky.GetInspectString());
        }
    }
}
