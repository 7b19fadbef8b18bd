/*
 * Tests the tiered hydroponics rack and the utility bridge. A rack plant's growth rate is a light
 * factor times a water factor read through the Dubs Bad Hygiene adapter, its yield is scaled by
 * the rack, and the rack draws four distinct tier graphics. The bridge moves pipe-net resources
 * from a surface storage into a basement storage, limited per transfer and by the destination's
 * free space.
 */
using System.Linq;
using PipeSystem;
using PrivateBasement.PipeSystemIntegration;
using RimWorld;
using Verse;
using Xunit;

namespace PrivateBasement.Tests
{
    public class HydroponicsTests
    {
        /// <summary>
        /// The plant yields 10 at full growth, so multiples from the rack are easy to read.
        /// </summary>
        private static readonly ThingDef PlantDef = new ThingDef { defName = "PB_TestPlant", thingClass = typeof(Plant), category = ThingCategory.Plant, plant = new PlantProperties { harvestYield = 10f } };

        /// <summary>
        /// Builds a plain building def carrying only the given comp.
        /// </summary>
        private static ThingDef Holder(string name, CompProperties comp) =>
            new ThingDef { defName = name, thingClass = typeof(ThingWithComps), category = ThingCategory.Building, comps = { comp } };

        [Fact]
        public void RackScalesGrowthByLightAndWaterAndYieldAndDrawsFourTiers()
        {
            Map map = TestGame.NewGame();
            Assert.Contains(PrivateBasementDefOf.PB_TieredHydroponics.comps, c => c is DubsBadHygiene.CompProperties_Pipe);
            var rack = TestGame.Spawn<Building_TieredHydroponics>(PrivateBasementDefOf.PB_TieredHydroponics, new IntVec3(30, 0, 10), map);
            var plant = TestGame.Spawn<Plant>(PlantDef, rack.Position, map);
            // Only empty towers on the net: water penalty 0.75.
            map.skyManager.CurSkyGlow = 1f;
            // The light factor is 1.25 at full glow, 1 at half and 0.75 at 0.2, each multiplied by
            // the 0.75 water factor.
            Assert.Equal(1.25f * 0.75f, plant.GrowthRate, 4);
            map.skyManager.CurSkyGlow = 0.5f;
            Assert.Equal(0.75f, plant.GrowthRate, 4);
            map.skyManager.CurSkyGlow = 0.2f;
            Assert.Equal(0.75f * 0.75f, plant.GrowthRate, 4);

            // A tower with no water leaves the water factor at 0.75.
            var tower = TestGame.Spawn<ThingWithComps>(Holder("PB_TestTower", new DubsBadHygiene.CompProperties_WaterStorage()), new IntVec3(35, 0, 10), map);
            Assert.Equal(0.75f * 0.75f, plant.GrowthRate, 4);
            // With water stored the water factor rises to 1.25, and a glow of 0.7 already gives
            // the full light factor.
            tower.GetComp<DubsBadHygiene.CompWaterStorage>().WaterStorage = 10f;
            map.skyManager.CurSkyGlow = 0.7f;
            Assert.Equal(1.25f * 1.25f, plant.GrowthRate, 4);
            var hook = DubsHygieneAdapter.WaterStatusHook;
            // Without the hook the water factor is 1, leaving light alone; the hook is put back at
            // once because it is static.
            DubsHygieneAdapter.WaterStatusHook = null;
            Assert.Equal(1.25f, plant.GrowthRate, 4);
            DubsHygieneAdapter.WaterStatusHook = hook;
            map.skyManager.CurSkyGlow = 1f;

            var bare = TestGame.Spawn<Plant>(PlantDef, new IntVec3(40, 0, 10), map);
            Assert.Equal(1f, bare.GrowthRate);
            plant.Growth = bare.Growth = 1f;
            // On the rack a full-grown plant yields 40, four times the 10 of the same plant
            // growing elsewhere.
            Assert.Equal((40, 10), (plant.YieldNow(), bare.YieldNow()));
            plant.Growth = 0.4f;
            Assert.Equal(0, plant.YieldNow());
            ((CompTieredHydroponics)rack.comps.First(c => c is CompTieredHydroponics)).props = new CompProperties_TieredHydroponics { yieldMultiplier = 0.01f };
            plant.Growth = 1f;
            Assert.Equal(1, plant.YieldNow());

            Graphic.drawLog.Clear();
            rack.DrawNowAt(new UnityEngine.Vector3(30f, 0f, 10f));
            // One draw logs four graphics, all different, all under the rack's texture folder.
            Assert.Equal(4, Graphic.drawLog.Count);
            Assert.All(Graphic.drawLog, l => Assert.StartsWith("Things/Building/PrivateBasement/TieredHydroponics", l));
            Assert.Equal(4, Graphic.drawLog.Distinct().Count());
        }

        [Fact]
        public void PipeBridgeMovesUpToFiveUnitsPerNetAndReturnsOverflow()
        {
            TestGame.Start();
            PipeNetDef net = DefDatabase<PipeNetDef>.GetNamed("HostResourceNet");
            // The bridge carries one resource comp for each pipe net def in the database.
            Assert.Equal(DefDatabase<PipeNetDef>.DefCount, PrivateBasementDefOf.PB_UtilityBridge.comps.Count(c => c is CompProperties_Resource));
            Assert.Contains(net, PipeBridgeIntegration.AllPipeNetDefs);

            Map map = TestGame.NewGame();
            Map basement = TestGame.EnterBasement(TestGame.Colonist(map));
            var sb = (Building_UtilityBridge)map.listerThings.ThingsOfDef(PrivateBasementDefOf.PB_UtilityBridge).First();
            var src = TestGame.Spawn<ThingWithComps>(Holder("PB_TestTank", new CompProperties_ResourceStorage { pipeNet = net }), new IntVec3(35, 0, 10), map).GetComp<CompResourceStorage>();
            // The basement storage holds only 2, so the first transfer runs into a full
            // destination.
            var dst = TestGame.Spawn<ThingWithComps>(Holder("PB_TestSmallTank", new CompProperties_ResourceStorage { pipeNet = net, storageCapacity = 2f }), new IntVec3(5, 0, 5), basement).GetComp<CompResourceStorage>();
            src.AmountStored = 12f;
            TestGame.Tick(60);
            TestGame.Click(TestGame.Gizmo(sb, "PrivateBasement_UtilityBridge_CycleState"));
            TestGame.Click(TestGame.Gizmo(sb, "PrivateBasement_UtilityBridge_CycleState"));
            TestGame.Tick(60);
            // Only 2 of the 12 arrived and the source kept 10, so the amount that did not fit went
            // back.
            Assert.Equal((10f, 2f), (src.AmountStored, dst.AmountStored));
            TestGame.Tick(60);
            // A full destination takes nothing more on the next interval.
            Assert.Equal((10f, 2f), (src.AmountStored, dst.AmountStored));
            dst.AmountStored = 0f;
            ((CompProperties_ResourceStorage)dst.props).storageCapacity = 100f;
            TestGame.Tick(60);
            // With room to spare, one 60-tick interval moves 5, the per-net limit.
            Assert.Equal((5f, 5f), (src.AmountStored, dst.AmountStored));
        }
    }
}
