/*
 * Generates the layout of a pocket-map basement as a single generation step. A walled 13×13 hatch
 * room at the map centre is always built and gets the exit hatch. A utility bridge is added only
 * when the source map already has one. When the source map has an intake elevator, a chamber north
 * of the hatch room gets a basement elevator linked both ways to the surface one. Hydroponics and
 * ritual rooms then flank that chamber, and living and cryo rooms flank the hatch room, with
 * centres 12 cells apart so that neighbours share wall lines. Most placement clears its cells to
 * concrete first, and defs looked up by name that are not loaded are skipped.
 */
using System;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace PrivateBasement
{
    /// <summary>
    /// Runs as a map generation step. Every helper is static and acts only on the map passed in, so
    /// the order of calls in Generate decides which walls, doors and things survive on shared
    /// cells.
    /// </summary>
    public class GenStep_PlacePrefabBasement : GenStep
    {
        // Every room (top/hydro/ritual and bottom/living/cryo) is a centered square.
        private const int ChamberRadius = 6;

        // Room anchor relative to the utility-bridge hatch (map center): the top
        // room sits due north, the other three at the same gap along their own axis:
        //   hydroponics = top.x  - 12   (west, same z as the top row)
        //   living      = bottom.x - 12 (west, same z as the bottom row)
        //   ritual      = top.x + 12    (east, same z as the top row)
        //   cryo        = bottom.x + 12 (east, same z as the bottom row)
        private static readonly IntVec3 TopRoomOffset = new IntVec3(0, 0, 12);
        /// <summary>
        /// With ChamberRadius 6 a room spans its centre ±6, so centres 12 apart put one room's east
        /// wall on the same cells as its neighbour's west wall. For example, a hatch room at x=50
        /// has its east wall at x=56, and the cryo room at x=62 has its west wall at 56. Doors on
        /// these shared lines join the rooms.
        /// </summary>
        private static readonly IntVec3 HydroRoomOffsetFromTop = new IntVec3(-12, 0, 0);
        private static readonly IntVec3 LivingRoomOffsetFromBottom = new IntVec3(-12, 0, 0);
        private static readonly IntVec3 RitualRoomOffsetFromTop = new IntVec3(12, 0, 0);
        private static readonly IntVec3 CryoRoomOffsetFromBottom = new IntVec3(12, 0, 0);

        // Hydroponics: two basins per row on four rows.
        private static readonly int[] HydroRackRowOffsets = new int[] { -3, -1, 1, 3 };

        /// <summary>
        /// Fixed seed part for this generation step. The blood scatter does not use it; it uses its
        /// own System.Random seeded from the room centre.
        /// </summary>
        public override int SeedPart => 5977182;

        /// <summary>
        /// Builds the hatch room first, then the optional parts. In the current order every door is
        /// placed after all walls and carves that touch its cell, because a later PlaceWall or
        /// CarveCell on that cell would destroy the door.
        /// </summary>
        public override void Generate(Map map, GenStepParams parms)
        {
            var center = map.Center;

            // Only a pocket map has a source map. For any other parent, parentMap is null, both
            // flags below are false, and only the hatch room with its exit is built.
            var parentMap = (map.Parent as PocketMapParent)?.sourceMap;
            bool surfaceHasIntakeElevator = parentMap != null
                && parentMap.listerThings.ThingsOfDef(PrivateBasementDefOf.PB_IntakeElevator).Any();
            bool surfaceHasBridge = parentMap != null
                && parentMap.listerThings.ThingsOfDef(PrivateBasementDefOf.PB_UtilityBridge).Any();

            // CarveAround clears the 13×13 square including its border. BuildPerimeterWalls then
            // puts walls on the 48 border cells: 13 + 13 on the north and south rows and 11 + 11
            // on the sides.
            CarveAround(map, center, ChamberRadius);
            BuildPerimeterWalls(map, center, ChamberRadius);

            // The exit hatch goes at the exact map centre, and SpawnIfMissing leaves the cell
            // alone if that def is already there.
            SpawnIfMissing(map, PrivateBasementDefOf.PB_BasementHatchExit, center);
            if (surfaceHasBridge)
                PlaceBasementUtilityBridge(map, center);

            if (surfaceHasIntakeElevator)
            {
                // Centre of the elevator room, 12 cells north of the hatch. The hydroponics and
                // ritual rooms are offset from this point, not from the hatch.
                var topCenter = center + TopRoomOffset;

                // This carve also clears the hatch room's north wall row, since it lies on this
                // room's south border; the next call rebuilds it before the door goes in.
                CarveAround(map, topCenter, ChamberRadius);
                BuildPerimeterWalls(map, topCenter, ChamberRadius);
                // The door sits on the shared wall line: the hatch room's north wall and this
                // room's south wall are both at center.z + 6.
                PlaceDoor(map, new IntVec3(center.x, 0, center.z + ChamberRadius));

                PlaceBasementShuttleElevator(map, topCenter, parentMap);
                PlaceBasementHydroRoom(map, topCenter);
                // Living and cryo are offset from the hatch room centre. Each room checks its own
                // bounds and is skipped whole if any part would leave the map.
                PlaceBasementLivingRoom(map, center);
                PlaceBasementRitualRoom(map, topCenter);
                PlaceBasementCryoRoom(map, center);
            }

            MapGenerator.PlayerStartSpot = center;
        }

        private static void PlaceBasementShuttleElevator(
            Map map,
            IntVec3 elevatorPos,
            Map? surfaceMap
        )
        {
            // Nothing is placed when the def is not loaded, or when the basement already has an
            // intake elevator, so running this again adds no second one.
            if (PrivateBasementDefOf.PB_IntakeElevator == null)
                return;

            if (map.listerThings.ThingsOfDef(PrivateBasementDefOf.PB_IntakeElevator).Count > 0)
                return;

            Building_ShuttleElevator? surfacePartner = null;
            if (surfaceMap != null)
            {
                // Takes the first intake elevator on the source map that is a
                // Building_ShuttleElevator. When there are several, the lister's order decides
                // which one is linked.
                surfacePartner = surfaceMap.listerThings
                    .ThingsOfDef(PrivateBasementDefOf.PB_IntakeElevator)
                    .OfType<Building_ShuttleElevator>()
                    .FirstOrDefault();
            }

            // Direct cast: the def must make a Building_ShuttleElevator, otherwise this throws.
            var basementElev = (Building_ShuttleElevator)ThingMaker.MakeThing(PrivateBasementDefOf.PB_IntakeElevator);

            // The link is set both ways, the basement end before spawning and the surface end
            // after, so each partner field points at the other. With no surface elevator, the
            // basement one spawns unlinked.
            if (surfacePartner != null)
                basementElev.partner = surfacePartner;

            if (basementElev.def.CanHaveFaction)
                basementElev.SetFaction(Faction.OfPlayer);

            GenSpawn.Spawn(basementElev, elevatorPos, map, Rot4.North, WipeMode.VanishOrMoveAside);

            if (surfacePartner != null)
                surfacePartner.partner = basementElev;
        }

        /// <summary>
        /// Hydroponics sits west of the elevator room. Its east wall at hydroCenter.x + 6 is the
        /// elevator room's west wall, which is where the door goes.
        /// </summary>
        private static void PlaceBasementHydroRoom(Map map, IntVec3 topCenter)
        {
            var hydroCenter = topCenter + HydroRoomOffsetFromTop;

            int minX = hydroCenter.x - ChamberRadius;
            int minZ = hydroCenter.z - ChamberRadius;
            int maxX = hydroCenter.x + ChamberRadius;
            int maxZ = hydroCenter.z + ChamberRadius;
            // The whole 13×13 square, walls included, must lie on the map; otherwise nothing of
            // this room is built.
            if (minX < 0 || minZ < 0 || maxX >= map.Size.x || maxZ >= map.Size.z)
                return;

            CarveAround(map, hydroCenter, ChamberRadius);
            BuildPerimeterWalls(map, hydroCenter, ChamberRadius);
            PlaceDoor(map, new IntVec3(hydroCenter.x + ChamberRadius, 0, hydroCenter.z));

            PlaceHydroRacks(map, hydroCenter);
        }

        /// <summary>
        /// Places up to eight basins on rows at z offsets −3, −1, 1 and 3. In each row one basin
        /// covers x −4..−1 and one covers x +1..+4, leaving the centre column clear as an aisle
        /// within the interior span −5..+5. Nothing is placed when the basin def is missing.
        /// </summary>
        private static void PlaceHydroRacks(Map map, IntVec3 hydroCenter)
        {
            var basinDef = DefDatabase<ThingDef>.GetNamedSilentFail("HydroponicsBasin");
            if (basinDef == null)
                return;

            foreach (var rowZ in HydroRackRowOffsets)
            {
                var z = hydroCenter.z + rowZ;
                SpawnRackAtLeftEdge(map, basinDef, hydroCenter.x - 4, z);
                SpawnRackAtLeftEdge(map, basinDef, hydroCenter.x + 1, z);
            }
        }

        // Living area: chamber west of the hatch room, with doors on its north and
        // east walls, an interior wall line with three doors, beds, a dining table,
        // a kitchen corner and shelves.
        private static void PlaceBasementLivingRoom(Map map, IntVec3 bottomCenter)
        {
            // The north door is on the wall line shared with the hydroponics room (both at
            // center.z + 6). The east door is on the hatch room's west wall.
            var lc = bottomCenter + LivingRoomOffsetFromBottom;

            if (lc.x - ChamberRadius < 0 || lc.z - ChamberRadius < 0
                || lc.x + ChamberRadius >= map.Size.x || lc.z + ChamberRadius >= map.Size.z)
                return;

            CarveAround(map, lc, ChamberRadius);
            BuildPerimeterWalls(map, lc, ChamberRadius);

            PlaceDoor(map, new IntVec3(lc.x, 0, lc.z + ChamberRadius));
            PlaceDoor(map, new IntVec3(lc.x + ChamberRadius, 0, lc.z));

            // Interior walls go in before the furniture. A wall placed later on a furniture cell
            // would destroy that piece, because PlaceWall clears the cell.
            BuildLivingInteriorWalls(map, lc);
            PlaceLivingFurniture(map, lc);
        }

        // Local grid: column c and row r map to lc + (c-7, 0, 7-r).
        private static IntVec3 ToWorld(IntVec3 lc, int col, int row) =>
            new IntVec3(lc.x + (col - 7), 0, lc.z + (7 - row));

        /// <summary>
        /// Column 6 is x = lc.x − 1, and rows 2..12 run from lc.z + 5 down to lc.z − 5. This wall
        /// therefore spans the interior north to south, leaving four columns to the west and six to
        /// the east. Its doors at rows 4, 8 and 11 sit at lc.z + 3, −1 and −4.
        /// </summary>
        private static void BuildLivingInteriorWalls(Map map, IntVec3 lc)
        {
            for (int r = 2; r <= 12; r++)
            {
                var world = ToWorld(lc, 6, r);
                if (r == 4 || r == 8 || r == 11)
                    PlaceDoor(map, world);
                else
                    PlaceWall(map, world);
            }

            // The west part is split at row 7 (z = lc.z) into beds to the north and a kitchen to
            // the south. The east part is split at row 9 (z = lc.z − 2) into dining to the north
            // and storage to the south. The column-6 doors thus link beds to dining, kitchen to
            // dining, and kitchen to storage.
            for (int c = 2; c <= 5; c++)
                PlaceWall(map, ToWorld(lc, c, 7));
            for (int c = 7; c <= 12; c++)
                PlaceWall(map, ToWorld(lc, c, 9));
        }

        /// <summary>
        /// Each position is a south-west corner given in local grid terms. For example, the table
        /// corner at column 9, row 5 is lc + (2, 0, 2). The chairs at row 3 (lc.z + 4) face south
        /// and those at row 6 (lc.z + 1) face north. A missing def, or a footprint that no nearby
        /// anchor can produce, is skipped silently.
        /// </summary>
        private static void PlaceLivingFurniture(Map map, IntVec3 lc)
        {
            SpawnAtFootprint(map, "Bed",           "Steel", ToWorld(lc,  2, 2), Rot4.East);
            SpawnAtFootprint(map, "Bed",           "Steel", ToWorld(lc,  2, 4), Rot4.East);
            SpawnAtFootprint(map, "Bed",           "Steel", ToWorld(lc,  2, 6), Rot4.East);

            SpawnAtFootprint(map, "Table2x2c",     "Steel", ToWorld(lc,  9, 5), Rot4.North);
            SpawnAtFootprint(map, "DiningChair",   "Steel", ToWorld(lc,  9, 3), Rot4.South);
            SpawnAtFootprint(map, "DiningChair",   "Steel", ToWorld(lc, 10, 3), Rot4.South);
            SpawnAtFootprint(map, "DiningChair",   "Steel", ToWorld(lc,  9, 6), Rot4.North);
            SpawnAtFootprint(map, "DiningChair",   "Steel", ToWorld(lc, 10, 6), Rot4.North);

            // The stove gets no stuff name; SpawnAtFootprint picks a default stuff only for defs
            // made from stuff.
            SpawnAtFootprint(map, "ElectricStove", null,    ToWorld(lc,  2, 8), Rot4.North);
            SpawnAtFootprint(map, "TableButcher",  "Steel", ToWorld(lc,  2,10), Rot4.North);

            SpawnAtFootprint(map, "Shelf",         "Steel", ToWorld(lc,  7,10), Rot4.North);
            SpawnAtFootprint(map, "Shelf",         "Steel", ToWorld(lc,  9,10), Rot4.North);
            SpawnAtFootprint(map, "Shelf",         "Steel", ToWorld(lc, 11,10), Rot4.North);
            SpawnAtFootprint(map, "Shelf",         "Steel", ToWorld(lc,  2,12), Rot4.North);
            SpawnAtFootprint(map, "Shelf",         "Steel", ToWorld(lc,  4,12), Rot4.North);
            SpawnAtFootprint(map, "Shelf",         "Steel", ToWorld(lc,  7,12), Rot4.North);
            SpawnAtFootprint(map, "Shelf",         "Steel", ToWorld(lc,  9,12), Rot4.North);
            SpawnAtFootprint(map, "Shelf",         "Steel", ToWorld(lc, 11,12), Rot4.North);
        }

        // Cryo + water: chamber east of the hatch room, with a door in its west wall.
        // Three cryptosleep caskets each holding a randomized humanlike Ancient, two
        // chemfuel generators, a shelf row with chemfuel stacks and the water setup.
        private static void PlaceBasementCryoRoom(Map map, IntVec3 bottomCenter)
        {
            // The cryo room sits east of the hatch room. Its west wall at rc.x − 6 is the hatch
            // room's east wall, where its only door goes.
            var rc = bottomCenter + CryoRoomOffsetFromBottom;

            if (rc.x - ChamberRadius < 0 || rc.z - ChamberRadius < 0
                || rc.x + ChamberRadius >= map.Size.x || rc.z + ChamberRadius >= map.Size.z)
                return;

            CarveAround(map, rc, ChamberRadius);
            BuildPerimeterWalls(map, rc, ChamberRadius);
            PlaceDoor(map, new IntVec3(rc.x - ChamberRadius, 0, rc.z));

            // Caskets go at columns 3, 7 and 11 of row 3, which is rc + (−4 / 0 / +4, 0, 4). When
            // SpawnAtFootprint returns null, FillCasketWithAncient does nothing.
            FillCasketWithAncient(map, SpawnAtFootprint(map, "CryptosleepCasket", "Steel", ToWorld(rc,  3, 3), Rot4.North));
            FillCasketWithAncient(map, SpawnAtFootprint(map, "CryptosleepCasket", "Steel", ToWorld(rc,  7, 3), Rot4.North));
            FillCasketWithAncient(map, SpawnAtFootprint(map, "CryptosleepCasket", "Steel", ToWorld(rc, 11, 3), Rot4.North));

            SpawnAtFootprint(map, "ChemfuelPoweredGenerator", null, ToWorld(rc, 4, 6), Rot4.North);
            SpawnAtFootprint(map, "ChemfuelPoweredGenerator", null, ToWorld(rc, 9, 6), Rot4.North);

            SpawnAtFootprint(map, "Shelf",         "Steel",  ToWorld(rc,  3, 10), Rot4.North);
            SpawnAtFootprint(map, "Shelf",         "Steel",  ToWorld(rc,  7, 10), Rot4.North);
            SpawnAtFootprint(map, "Shelf",         "Steel",  ToWorld(rc, 11, 10), Rot4.North);
            // The chemfuel stacks land on the corner cells of the first and third shelves, and the
            // middle shelf stays empty. SpawnStack caps each count at the def's stack limit.
            SpawnStack(map, "Chemfuel",            ToWorld(rc,  3, 10), 150);
            SpawnStack(map, "Chemfuel",            ToWorld(rc, 11, 10), 150);

            PlaceDubsWaterSetup(map, rc);
        }

        // Water setup, only when all three defs exist: a water tower, a well inlet
        // and an electric pump on the bottom row of the room.
        private static void PlaceDubsWaterSetup(Map map, IntVec3 rc)
        {
            // A missing def here skips the whole setup rather than part of it. The three pieces go
            // on the south interior row (row 12, rc.z − 5).
            if (DefDatabase<ThingDef>.GetNamedSilentFail("WaterWellInlet") == null
                || DefDatabase<ThingDef>.GetNamedSilentFail("ElectricPump") == null
                || DefDatabase<ThingDef>.GetNamedSilentFail("WaterTowerS") == null)
                return;

            SpawnAtFootprint(map, "WaterTowerS",   "Steel", ToWorld(rc, 4, 12), Rot4.North);
            SpawnAtFootprint(map, "WaterWellInlet", null,   ToWorld(rc, 7, 12), Rot4.North);
            SpawnAtFootprint(map, "ElectricPump",  null,    ToWorld(rc, 8, 12), Rot4.North);
        }

        /// <summary>
        /// Does nothing when the thing is null or not a casket. Any exception during generation or
        /// insertion is swallowed and leaves the casket empty.
        /// </summary>
        private static void FillCasketWithAncient(Map map, Thing casketThing)
        {
            if (casketThing is not Building_CryptosleepCasket casket)
                return;

            try
            {
                // The race can be any humanlike race in the def database, not only the core one.
                // The kind is then chosen for that race, with fallbacks.
                ThingDef race = PickRandomHumanlikeRace();
                PawnKindDef kind = GetHumanlikeKindForRace(race);
                if (kind == null)
                    return;

                // Uses the hostile ancients faction when it exists, otherwise the plain ancients
                // faction.
                Faction ancientFaction = Faction.OfAncientsHostile ?? Faction.OfAncients;

                // Ages come from Rand: 20–60 biological years and 2500–5000 chronological years,
                // always at the adult stage, with relation generation turned off.
                Pawn sleeper = PawnGenerator.GeneratePawn(new PawnGenerationRequest(
                    kind,
                    ancientFaction,
                    PawnGenerationContext.NonPlayer,
                    forceGenerateNewPawn: true,
                    canGeneratePawnRelations: false,
                    mustBeCapableOfViolence: true,
                    fixedBiologicalAge: Rand.Range(20f, 60f),
                    fixedChronologicalAge: Rand.Range(2500f, 5000f),
                    developmentalStages: DevelopmentalStage.Adult));

                if (sleeper == null)
                    return;

                // Apparel, equipment and inventory are destroyed so the sleeper starts with
                // nothing. The null-conditional calls cover pawns without those trackers.
                sleeper.apparel?.DestroyAll();
                sleeper.equipment?.DestroyAllEquipment();
                sleeper.inventory?.DestroyAll();

                casket.TryAcceptThing(sleeper);
            }
            catch
            {
                // casket stays empty on failure
            }
        }

        /// <summary>
        /// Lists every humanlike race def on each call. With none loaded, it falls back to the core
        /// Human def.
        /// </summary>
        private static ThingDef PickRandomHumanlikeRace()
        {
            var candidates = DefDatabase<ThingDef>.AllDefsListForReading
                .Where(d => d.race != null && d.race.Humanlike)
                .ToList();

            if (candidates.Count == 0)
                return ThingDefOf.Human;

            return candidates.RandomElement();
        }

        /// <summary>
        /// First choice is a random kind of that exact race that is humanlike, has combat power
        /// above zero, and is neither a creepjoiner form nor an anomaly entity. Next is the first
        /// kind of the race that passes only the last two checks. After that come AncientSoldier,
        /// then Villager, and these two need not match the chosen race. A null race returns null,
        /// which leaves the casket empty.
        /// </summary>
        private static PawnKindDef GetHumanlikeKindForRace(ThingDef race)
        {
            if (race == null)
                return null;

            var humanlikeKinds = DefDatabase<PawnKindDef>.AllDefsListForReading
                .Where(k => k.race == race
                    && k.RaceProps != null
                    && k.RaceProps.Humanlike
                    && k.combatPower > 0f
                    && k is not CreepJoinerFormKindDef
                    && !(k.RaceProps?.IsAnomalyEntity ?? false))
                .ToList();

            if (humanlikeKinds.Count > 0)
                return humanlikeKinds.RandomElement();

            var anyKind = DefDatabase<PawnKindDef>.AllDefsListForReading
                .FirstOrDefault(k => k.race == race
                    && k is not CreepJoinerFormKindDef
                    && !(k.RaceProps?.IsAnomalyEntity ?? false));

            return anyKind
                ?? DefDatabase<PawnKindDef>.GetNamedSilentFail("AncientSoldier")
                ?? PawnKindDefOf.Villager;
        }

        /// <summary>
        /// Spawns one stack without carving the cell. The count is capped at the def's stack limit,
        /// so 150 with a limit of 75 gives 75. A missing def or an off-map cell places nothing.
        /// </summary>
        private static void SpawnStack(Map map, string defName, IntVec3 pos, int count)
        {
            var def = DefDatabase<ThingDef>.GetNamedSilentFail(defName);
            if (def == null || !pos.InBounds(map))
                return;

            var t = ThingMaker.MakeThing(def);
            t.stackCount = Math.Min(count, def.stackLimit);
            GenSpawn.Spawn(t, pos, map, Rot4.North, WipeMode.VanishOrMoveAside);
        }

        // Ritual room: top chamber east of hydroponics, without a door. Campfires
        // at the inner corners, scattered blood, eight dried corpses around the
        // centre and a marble floor. With Anomaly active: a psychic ritual spot
        // ringed by floor etchings, and three entities near the centre.
        private static void PlaceBasementRitualRoom(Map map, IntVec3 topCenter)
        {
            // The ritual room sits east of the elevator room. It shares its west wall with that
            // room and its south wall with the cryo room, and no door is placed on either.
            var rc = topCenter + RitualRoomOffsetFromTop;

            if (rc.x - ChamberRadius < 0 || rc.z - ChamberRadius < 0
                || rc.x + ChamberRadius >= map.Size.x || rc.z + ChamberRadius >= map.Size.z)
                return;

            CarveAround(map, rc, ChamberRadius);
            BuildPerimeterWalls(map, rc, ChamberRadius);

            // The ritual circle is placed before the common decor, and the entities come after the
            // corpses.
            bool anomalyActive = ModsConfig.AnomalyActive;

            if (anomalyActive)
                PlaceRitualCircle(map, rc);

            PlaceRitualBraziers(map, rc);
            ScatterRitualBlood(map, rc);
            PlaceDriedCorpses(map, rc);

            if (anomalyActive)
                SpawnAnomalyEntities(map, rc);

            // Paving runs last and replaces the concrete from the carves with marble on the 11×11
            // interior (radius 5, 121 cells). The wall ring at radius 6 stays concrete. If the
            // marble def is missing, the floor stays concrete.
            PaveInterior(map, rc, radius: 5, "TileMarble");
        }

        /// <summary>
        /// Sets terrain only, on the (2·radius + 1)² square around center, skipping off-map cells.
        /// Things standing on those cells are left in place.
        /// </summary>
        private static void PaveInterior(Map map, IntVec3 center, int radius, string terrainDefName)
        {
            var terrain = DefDatabase<TerrainDef>.GetNamedSilentFail(terrainDefName);
            if (terrain == null)
                return;

            for (int dx = -radius; dx <= radius; dx++)
            {
                for (int dz = -radius; dz <= radius; dz++)
                {
                    var c = center + new IntVec3(dx, 0, dz);
                    if (!c.InBounds(map))
                        continue;
                    map.terrainGrid.SetTerrain(c, terrain);
                }
            }
        }

        /// <summary>
        /// The psychic ritual spot goes at the room centre after a 3×3 carve around it. Floor
        /// etchings then fill the border of the 5×5 square, meaning the 16 cells where |dx| or |dz|
        /// is 2. Each part is skipped on its own when its def is missing.
        /// </summary>
        private static void PlaceRitualCircle(Map map, IntVec3 rc)
        {
            var spotDef = DefDatabase<ThingDef>.GetNamedSilentFail("PsychicRitualSpot");
            if (spotDef != null)
            {
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                        CarveCell(map, rc + new IntVec3(dx, 0, dz));

                var spot = ThingMaker.MakeThing(spotDef);
                if (spot.def.CanHaveFaction)
                    spot.SetFaction(Faction.OfPlayer);
                GenSpawn.Spawn(spot, rc, map, Rot4.North, WipeMode.VanishOrMoveAside);
            }

            var etchingDef = DefDatabase<ThingDef>.GetNamedSilentFail("FloorEtching");
            if (etchingDef != null)
            {
                for (int dx = -2; dx <= 2; dx++)
                {
                    for (int dz = -2; dz <= 2; dz++)
                    {
                        // Cells inside the ring, where both |dx| and |dz| are below 2, are skipped
                        // so the spot's 3×3 stays clear.
                        if (Math.Abs(dx) != 2 && Math.Abs(dz) != 2)
                            continue;

                        var c = rc + new IntVec3(dx, 0, dz);
                        if (!c.InBounds(map))
                            continue;
                        CarveCell(map, c);
                        var e = ThingMaker.MakeThing(etchingDef);
                        GenSpawn.Spawn(e, c, map, Rot4.North, WipeMode.VanishOrMoveAside);
                    }
                }
            }
        }

        /// <summary>
        /// Places the Campfire def at the four inner corners, (±4, ±4) from the centre. Each corner
        /// is the spawn anchor, and the cells of its occupied rect are carved first.
        /// </summary>
        private static void PlaceRitualBraziers(Map map, IntVec3 rc)
        {
            var braziersDef = DefDatabase<ThingDef>.GetNamedSilentFail("Campfire");
            if (braziersDef == null)
                return;

            var offsets = new[]
            {
                new IntVec3(-4, 0, -4),
                new IntVec3( 4, 0, -4),
                new IntVec3(-4, 0,  4),
                new IntVec3( 4, 0,  4),
            };

            foreach (var o in offsets)
            {
                var sw = rc + o;
                if (!sw.InBounds(map))
                    continue;

                foreach (var c in GenAdj.OccupiedRect(sw, Rot4.North, braziersDef.size))
                    CarveCell(map, c);

                // Uses the def's default stuff when it is made from stuff, otherwise no stuff.
                var stuff = braziersDef.MadeFromStuff
                    ? GenStuff.DefaultStuffFor(braziersDef)
                    : null;

                var brazier = ThingMaker.MakeThing(braziersDef, stuff);
                if (brazier.def.CanHaveFaction)
                    brazier.SetFaction(Faction.OfPlayer);
                GenSpawn.Spawn(brazier, sw, map, Rot4.North, WipeMode.VanishOrMoveAside);
            }
        }

        /// <summary>
        /// Makes 80 tries. Each picks a cell within ±5 of the centre (Next's upper bound of 6 is
        /// exclusive), skips off-map or impassable cells, and makes one filth there. Cells may
        /// repeat, so the visible count is usually lower.
        /// </summary>
        private static void ScatterRitualBlood(Map map, IntVec3 rc)
        {
            var bloodDef = DefDatabase<ThingDef>.GetNamedSilentFail("Filth_Blood");
            var smearDef = DefDatabase<ThingDef>.GetNamedSilentFail("Filth_BloodSmear");

            if (bloodDef == null && smearDef == null)
                return;

            // A System.Random seeded from the room centre's hash code, so the pattern does not
            // draw on the game's Rand. Only the first seed input is derived from the centre.
            var rng = new Random(rc.GetHashCode() ^ 0x511D);
            const int attempts = 80;

            for (int i = 0; i < attempts; i++)
            {
                int dxLocal = rng.Next(-5, 6);
                int dzLocal = rng.Next(-5, 6);
                var c = rc + new IntVec3(dxLocal, 0, dzLocal);

                if (!c.InBounds(map) || c.Impassable(map))
                    continue;

                // A smear is picked one time in three when its def exists; otherwise plain blood
                // is used. The try is dropped when the blood def is missing.
                var chosen = (rng.Next(3) == 0 && smearDef != null) ? smearDef : bloodDef;
                if (chosen == null)
                    continue;

                FilthMaker.TryMakeFilth(c, map, chosen, 1, FilthSourceFlags.None, true);
            }
        }

        private static void PlaceDriedCorpses(Map map, IntVec3 rc)
        {
            // The kind is the first of Villager, Slave or Beggar that is loaded, and the same kind
            // serves all eight corpses.
            var kind = DefDatabase<PawnKindDef>.GetNamedSilentFail("Villager")
                ?? DefDatabase<PawnKindDef>.GetNamedSilentFail("Slave")
                ?? DefDatabase<PawnKindDef>.GetNamedSilentFail("Beggar");

            if (kind == null)
                return;

            // Eight corpses ringing the centre: four diagonals and four cardinals.
            var offsets = new[]
            {
                new IntVec3(-3, 0,  3),
                new IntVec3( 0, 0,  4),
                new IntVec3( 3, 0,  3),
                new IntVec3(-4, 0,  0),
                new IntVec3( 4, 0,  0),
                new IntVec3(-3, 0, -3),
                new IntVec3( 0, 0, -4),
                new IntVec3( 3, 0, -3),
            };

            foreach (var o in offsets)
            {
                var pos = rc + o;
                // Off-map or impassable cells are skipped, so fewer than eight corpses can appear.
                if (!pos.InBounds(map) || pos.Impassable(map))
                    continue;

                SpawnDriedCorpseAt(map, pos, kind);
            }
        }

        /// <summary>
        /// Generates a factionless pawn aged 30, spawns it, then kills it so a corpse stays on the
        /// cell. An exception at any step skips the rest for this corpse.
        /// </summary>
        private static void SpawnDriedCorpseAt(
            Map map,
            IntVec3 pos,
            PawnKindDef kindDef)
        {
            try
            {
                Pawn pawn = PawnGenerator.GeneratePawn(new PawnGenerationRequest(
                    kindDef,
                    null,
                    PawnGenerationContext.NonPlayer,
                    forceGenerateNewPawn: true,
                    canGeneratePawnRelations: false,
                    fixedBiologicalAge: 30f,
                    fixedChronologicalAge: 30f));

                if (pawn == null)
                    return;

                GenSpawn.Spawn(pawn, pos, map, WipeMode.Vanish);
                pawn.Kill(null);

                // Advance rot so the corpse appears dried out.
                var corpse = pawn.Corpse;
                if (corpse != null)
                {
                    // Only done when the corpse has a rottable comp; otherwise the corpse is left
                    // as is.
                    var rottable = corpse.GetComp<CompRottable>();
                    if (rottable != null)
                        rottable.RotProgress = 3000000f;
                }
            }
            catch
            {
                // Skip the corpse on failure.
            }
        }

        // Three anomaly entities near the ritual circle: two fingerspikes on the
        // north diagonals and a trispike to the south.
        private static void SpawnAnomalyEntities(Map map, IntVec3 rc)
        {
            // The two arrays are parallel: entry i spawns at offset i. These are the north-west,
            // north-east and south cells of the etching ring.
            string[] kindDefNames = { "Fingerspike", "Fingerspike", "Trispike" };
            IntVec3[] offsets =
            {
                new IntVec3(-2, 0,  2),
                new IntVec3( 2, 0,  2),
                new IntVec3( 0, 0, -2),
            };

            var entityFaction = Faction.OfEntities;

            for (int i = 0; i < kindDefNames.Length; i++)
            {
                var kindDef = DefDatabase<PawnKindDef>.GetNamedSilentFail(kindDefNames[i]);
                if (kindDef == null)
                    continue;

                var pos = rc + offsets[i];
                // An off-map cell falls back to the room centre.
                if (!pos.InBounds(map))
                    pos = rc;

                try
                {
                    var entityPawn = PawnGenerator.GeneratePawn(new PawnGenerationRequest(
                        kindDef,
                        entityFaction,
                        PawnGenerationContext.NonPlayer,
                        forceGenerateNewPawn: true,
                        canGeneratePawnRelations: false));

                    if (entityPawn == null)
                        continue;

                    GenSpawn.Spawn(entityPawn, pos, map, Rot4.North, WipeMode.Vanish);
                }
                catch
                {
                    // Skip this entity on failure.
                }
            }
        }

        /// <summary>
        /// Places a def so its footprint's south-west corner is exactly swCorner. w and h are the
        /// footprint sizes after rotation. The search tries anchors within ±3 cells (x outer, z
        /// inner) until one's OccupiedRect starts at swCorner with that size; for a one-cell def,
        /// only swCorner itself matches. A missing def or no match returns null before anything is
        /// carved. Otherwise the footprint is carved and a player-owned thing is spawned.
        /// </summary>
        private static Thing? SpawnAtFootprint(Map map, string defName, string? stuffName, IntVec3 swCorner, Rot4 rot)
        {
            var def = DefDatabase<ThingDef>.GetNamedSilentFail(defName);
            if (def == null)
                return null;

            ThingDef? stuff = null;
            // Named stuff is used only for defs made from stuff, falling back to the default when
            // the name is empty or unknown. For other defs, stuff stays null whatever name is
            // passed.
            if (def.MadeFromStuff)
            {
                if (!string.IsNullOrEmpty(stuffName))
                    stuff = DefDatabase<ThingDef>.GetNamedSilentFail(stuffName);
                stuff ??= GenStuff.DefaultStuffFor(def);
            }

            int w = rot.IsHorizontal ? def.size.z : def.size.x;
            int h = rot.IsHorizontal ? def.size.x : def.size.z;
            var found = IntVec3.Invalid;
            for (int dx = -3; dx <= 3 && !found.IsValid; dx++)
            {
                for (int dz = -3; dz <= 3 && !found.IsValid; dz++)
                {
                    var candidate = new IntVec3(swCorner.x + dx, 0, swCorner.z + dz);
                    var rect = GenAdj.OccupiedRect(candidate, rot, def.size);
                    if (rect.minX == swCorner.x && rect.minZ == swCorner.z && rect.Width == w && rect.Height == h)
                        found = candidate;
                }
            }

            if (!found.IsValid)
                return null;

            foreach (var c in GenAdj.OccupiedRect(found, rot, def.size))
                CarveCell(map, c);

            var t = ThingMaker.MakeThing(def, stuff);
            if (t.def.CanHaveFaction)
                t.SetFaction(Faction.OfPlayer);
            GenSpawn.Spawn(t, found, map, rot, WipeMode.VanishOrMoveAside);
            return t;
        }

        // The basin footprint is 4 cells east/west. Find an anchor whose
        // OccupiedRect covers exactly [leftX, leftX+3] × z.
        private static void SpawnRackAtLeftEdge(Map map, ThingDef def, int leftX, int z)
        {
            // Same anchor search as SpawnAtFootprint, but with the 4×1 size fixed in code,
            // rotation East and no stuff. A def whose rotated rect is not 4×1 finds no anchor and
            // places nothing.
            var anchor = IntVec3.Invalid;
            for (int dx = -3; dx <= 3 && !anchor.IsValid; dx++)
            {
                for (int dz = -3; dz <= 3 && !anchor.IsValid; dz++)
                {
                    var candidate = new IntVec3(leftX + dx, 0, z + dz);
                    var r = GenAdj.OccupiedRect(candidate, Rot4.East, def.size);
                    if (r.minX == leftX && r.minZ == z && r.Width == 4 && r.Height == 1)
                        anchor = candidate;
                }
            }

            if (!anchor.IsValid)
                return;

            foreach (var c in GenAdj.OccupiedRect(anchor, Rot4.East, def.size))
                CarveCell(map, c);

            var t = ThingMaker.MakeThing(def);
            if (t.def.CanHaveFaction)
                t.SetFaction(Faction.OfPlayer);
            GenSpawn.Spawn(t, anchor, map, Rot4.East, WipeMode.VanishOrMoveAside);
        }

        /// <summary>
        /// Skipped when the def is not loaded or a bridge already exists. The anchor at hatch + (3,
        /// 0, −1) lies inside the hatch room. Only map bounds are checked for the 2×2 rect, not
        /// what stands there; the carve below clears it.
        /// </summary>
        private static void PlaceBasementUtilityBridge(Map map, IntVec3 hatchCenter)
        {
            if (PrivateBasementDefOf.PB_UtilityBridge == null)
                return;

            if (map.listerThings.ThingsOfDef(PrivateBasementDefOf.PB_UtilityBridge).Count > 0)
                return;

            var bridgeSize = new IntVec2(2, 2);
            // Anchor on the basement side: hatch cell + (+3, 0, -1).
            var sw = hatchCenter + new IntVec3(3, 0, -1);

            if (!FootprintFits(map, sw, bridgeSize))
                return;

            foreach (var c in GenAdj.OccupiedRect(sw, Rot4.North, bridgeSize))
                CarveCell(map, c);

            var bridge = ThingMaker.MakeThing(PrivateBasementDefOf.PB_UtilityBridge);
            if (bridge == null)
                return;

            if (bridge.def.CanHaveFaction)
                bridge.SetFaction(Faction.OfPlayer);

            GenSpawn.Spawn(bridge, sw, map, Rot4.North, WipeMode.Vanish);
        }

        /// <summary>
        /// The floor that every carved, wall and door cell receives.
        /// </summary>
        private static TerrainDef Floor => TerrainDefOf.Concrete;

        /// <summary>
        /// Clears the square of side 2·radius + 1 centred on center, border included, so radius 6
        /// gives 13×13. Carving a room also clears any neighbour's wall cells on its border, and
        /// BuildPerimeterWalls then rebuilds them.
        /// </summary>
        private static void CarveAround(Map map, IntVec3 center, int radius)
        {
            int side = radius * 2 + 1;
            CarveRect(map, CellRect.CenteredOn(center, side, side));
        }

        private static void CarveRect(Map map, CellRect rect)
        {
            foreach (var c in rect.Cells)
                CarveCell(map, c);
        }

        /// <summary>
        /// Off-map cells are ignored. The thing list is copied first because Destroy changes the
        /// cell's live list. Pawns and indestructible things stay; everything else vanishes, and
        /// the terrain becomes concrete.
        /// </summary>
        private static void CarveCell(Map map, IntVec3 c)
        {
            if (!c.InBounds(map))
                return;

            foreach (var thing in c.GetThingList(map).ToList())
            {
                if (thing is Pawn)
                    continue;
                if (!thing.def.destroyable)
                    continue;
                thing.Destroy(DestroyMode.Vanish);
            }

            map.terrainGrid.SetTerrain(c, Floor);
        }

        /// <summary>
        /// The north and south rows include the corners. The side columns run from south + 1 to
        /// north − 1, so no corner is placed twice.
        /// </summary>
        private static void BuildPerimeterWalls(Map map, IntVec3 center, int radius)
        {
            int west = center.x - radius;
            int east = center.x + radius;
            int south = center.z - radius;
            int north = center.z + radius;

            for (int x = west; x <= east; x++)
            {
                PlaceWall(map, new IntVec3(x, 0, south));
                PlaceWall(map, new IntVec3(x, 0, north));
            }

            for (int z = south + 1; z <= north - 1; z++)
            {
                PlaceWall(map, new IntVec3(west, 0, z));
                PlaceWall(map, new IntVec3(east, 0, z));
            }
        }

        /// <summary>
        /// Clears the cell the same way as CarveCell, which also removes any door or embedded
        /// utility already there. It then spawns a player steel wall and re-embeds the hidden
        /// utilities, so a door must be placed after the last wall on its cell.
        /// </summary>
        private static void PlaceWall(Map map, IntVec3 c)
        {
            if (!c.InBounds(map))
                return;

            foreach (var thing in c.GetThingList(map).ToList())
            {
                if (thing is Pawn)
                    continue;
                if (!thing.def.destroyable)
                    continue;
                thing.Destroy(DestroyMode.Vanish);
            }

            map.terrainGrid.SetTerrain(c, Floor);

            var wall = ThingMaker.MakeThing(ThingDefOf.Wall, ThingDefOf.Steel);
            if (wall.def.CanHaveFaction)
                wall.SetFaction(Faction.OfPlayer);
            GenSpawn.Spawn(wall, c, map, Rot4.North, WipeMode.Vanish);

            EmbedUtilities(map, c);
        }

        /// <summary>
        /// Clears the cell, so the door replaces a wall placed earlier. If the Door def is missing,
        /// the cell is left as open concrete, a gap in the wall with no utilities embedded.
        /// </summary>
        private static void PlaceDoor(Map map, IntVec3 c)
        {
            if (!c.InBounds(map))
                return;

            foreach (var thing in c.GetThingList(map).ToList())
            {
                if (thing is Pawn)
                    continue;
                if (!thing.def.destroyable)
                    continue;
                thing.Destroy(DestroyMode.Vanish);
            }

            map.terrainGrid.SetTerrain(c, Floor);

            var doorDef = DefDatabase<ThingDef>.GetNamedSilentFail("Door");
            if (doorDef == null)
                return;

            var door = ThingMaker.MakeThing(doorDef, ThingDefOf.Steel);
            if (door.def.CanHaveFaction)
                door.SetFaction(Faction.OfPlayer);
            GenSpawn.Spawn(door, c, map, Rot4.North, WipeMode.Vanish);

            EmbedUtilities(map, c);
        }

        /// <summary>
        /// Adds a hidden conduit and a hidden sewage pipe under the wall or door. Each is added
        /// only when its def is loaded and the cell does not already hold one. Pipe stuff falls
        /// back to steel when the def is made from stuff but has no default.
        /// </summary>
        private static void EmbedUtilities(Map map, IntVec3 c)
        {
            var conduitDef = DefDatabase<ThingDef>.GetNamedSilentFail("HiddenConduit");
            if (conduitDef != null && !map.thingGrid.ThingsAt(c).Any(t => t.def == conduitDef))
            {
                var conduit = ThingMaker.MakeThing(conduitDef);
                if (conduit.def.CanHaveFaction)
                    conduit.SetFaction(Faction.OfPlayer);
                GenSpawn.Spawn(conduit, c, map, Rot4.North, WipeMode.VanishOrMoveAside);
            }

            var pipeDef = DefDatabase<ThingDef>.GetNamedSilentFail("sewagePipeHidden");
            if (pipeDef != null && !map.thingGrid.ThingsAt(c).Any(t => t.def == pipeDef))
            {
                var stuff = pipeDef.MadeFromStuff
                    ? (GenStuff.DefaultStuffFor(pipeDef) ?? ThingDefOf.Steel)
                    : null;
                var pipe = ThingMaker.MakeThing(pipeDef, stuff);
                if (pipe.def.CanHaveFaction)
                    pipe.SetFaction(Faction.OfPlayer);
                GenSpawn.Spawn(pipe, c, map, Rot4.North, WipeMode.VanishOrMoveAside);
            }
        }

        /// <summary>
        /// Checks only that every cell of the rect anchored at center lies on the map; whether the
        /// cells are occupied is not checked.
        /// </summary>
        private static bool FootprintFits(Map map, IntVec3 center, IntVec2 size)
        {
            foreach (var c in GenAdj.OccupiedRect(center, Rot4.North, size))
            {
                if (!c.InBounds(map))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Spawns nothing when def is null, the cell is off the map, or a thing of that def already
        /// stands there. Otherwise it spawns one player-owned thing with default stuff, wiping the
        /// cell.
        /// </summary>
        private static void SpawnIfMissing(Map map, ThingDef? def, IntVec3 pos)
        {
            if (def == null)
                return;

            if (!pos.InBounds(map))
                return;

            var existing = map.thingGrid.ThingsAt(pos);
            if (existing.Any(t => t.def == def))
                return;

            var thing = ThingMaker.MakeThing(def, def.MadeFromStuff ? GenStuff.DefaultStuffFor(def) : null);

            if (thing.def.CanHaveFaction)
                thing.SetFaction(Faction.OfPlayer);

            GenSpawn.Spawn(thing, pos, map, Rot4.North, WipeMode.Vanish);
        }
    }
}
