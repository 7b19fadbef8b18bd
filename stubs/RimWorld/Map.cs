// Stand-in for the game (Verse, RimWorld, RimWorld.Planet): maps with their grids and listers, rooms
// by flood fill, reachability, map generation, world objects, pocket maps and map portals.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public class Map : IExposable, ILoadReferenceable
    {
        public int uniqueID = -1;
        public IntVec3 size;
        public MapParent parent;
        public MapGeneratorDef generatorDef;
        public int meshDirtyCount;
        public readonly List<Thing> spawnedThings = new List<Thing>();
        public ThingGrid thingGrid;
        public TerrainGrid terrainGrid;
        public RoofGrid roofGrid;
        public GlowGrid glowGrid;
        public ListerThings listerThings = new ListerThings();
        public MapPawns mapPawns = new MapPawns();
        public SkyManager skyManager = new SkyManager();
        public MapTemperature mapTemperature;
        public float[] cellTemperatures;
        private readonly Dictionary<IntVec3, Room> roomCache = new Dictionary<IntVec3, Room>();

        public Map() { }

        public Map(IntVec3 size)
        {
            this.size = size;
            thingGrid = new ThingGrid(this);
            terrainGrid = new TerrainGrid(this);
            roofGrid = new RoofGrid(this);
            glowGrid = new GlowGrid(this);
            mapTemperature = new MapTemperature(this);
            // Each cell starts at 21 degrees; the game keeps temperature per room group instead.
            cellTemperatures = Enumerable.Repeat(21f, size.x * size.z).ToArray();
        }

        public IntVec3 Size => size;
        public IntVec3 Center => new IntVec3(size.x / 2, 0, size.z / 2);
        public MapParent Parent => parent;
        public int Tile => parent?.Tile ?? -1;
        public int Index => Find.Maps.IndexOf(this);
        public bool IsPlayerHome => parent != null && parent.isPlayerHome;
        public int cellIndex(IntVec3 c) => c.z * size.x + c.x;
        public List<Thing> GetThingList(IntVec3 c) => thingGrid.ThingsListAt(c);

        /// <summary>The market value of every item, plant and player building on the map.</summary>
        public float PlayerWealthForStoryteller
        {
            // Summed here from spawned things only, leaving pawns out, while the game takes this
            // from its wealth watcher, which counts pawn wealth as well.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => spawnedThings.Where(t => t.def.category == ThingCategory.Item || t.Faction == Faction.OfPlayer && !(t is Pawn))
                                .Sum(t => t.def.GetStatValueAbstract("MarketValue", 1f) * t.stackCount);
        }

        public void RegisterThing(Thing t)
        {
            spawnedThings.Add(t);
            listerThings.Add(t);
            foreach (IntVec3 c in t.OccupiedRect())
                if (c.InBounds(this)) thingGrid.ThingsListAt(c).Add(t);
            if (t is Pawn p) mapPawns.AllPawnsSpawned.Add(p);
            if (t.def.IsEdifice) roomCache.Clear();
        }

        public void DeregisterThing(Thing t)
        {
            spawnedThings.Remove(t);
            listerThings.Remove(t);
            foreach (IntVec3 c in t.OccupiedRect())
                if (c.InBounds(this)) thingGrid.ThingsListAt(c).Remove(t);
            if (t is Pawn p) mapPawns.AllPawnsSpawned.Remove(p);
            if (t.def.IsEdifice) roomCache.Clear();
        }

        public void MapTick()
        {
            foreach (Thing t in spawnedThings.ToList())
                if (t.Map == this) t.DoTick();
        }

        /// <summary>A wall or other impassable edifice, or a door, bounds a room.</summary>
        public bool IsRoomBorder(IntVec3 c) => thingGrid.ThingsAt(c).Any(t => t.def.IsEdifice && (t.def.passability == Traversability.Impassable || t is Building_Door));

        public Room RoomAt(IntVec3 c)
        {
            if (!c.InBounds(this)) return null;
            if (roomCache.TryGetValue(c, out Room room)) return room;
            if (thingGrid.ThingsAt(c).Any(t => t.def.IsEdifice && t.def.passability == Traversability.Impassable)) return null;
            room = new Room { map = this };
            if (IsRoomBorder(c)) room.cells.Add(c);
            else
            {
                var open = new Queue<IntVec3>();
                open.Enqueue(c);
                roomCache[c] = room;
                while (open.Count > 0)
                {
                    IntVec3 cur = open.Dequeue();
                    room.cells.Add(cur);
                    foreach (IntVec3 n in GenAdj.CardinalNeighbours(cur))
                    {
                        if (!n.InBounds(this)) { room.touchesMapEdge = true; continue; }
                        if (roomCache.ContainsKey(n) || IsRoomBorder(n)) continue;
                        roomCache[n] = room;
                        open.Enqueue(n);
                    }
                }
            }
            foreach (IntVec3 cell in room.cells) roomCache[cell] = room;
            return room;
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref uniqueID, "uniqueID", -1);
            Scribe_Values.Look(ref size, "size");
            Scribe_Defs.Look(ref generatorDef, "generatorDef");
            Scribe_Deep.Look(ref parent, "parent");
            Scribe_Values.Look(ref skyManager.curSkyGlow, "skyGlow", 1f);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var fresh = new Map(size);
                thingGrid = fresh.thingGrid; thingGrid.map = this;
                terrainGrid = fresh.terrainGrid; terrainGrid.map = this;
                roofGrid = fresh.roofGrid; roofGrid.map = this;
                glowGrid = new GlowGrid(this);
                mapTemperature = new MapTemperature(this);
                cellTemperatures = fresh.cellTemperatures;
                parent.map = this;
            }
            List<Thing> things = spawnedThings.ToList();
            Scribe_Collections.Look(ref things, "things", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars) loadedThings = things;
        }

        public List<Thing> loadedThings;

        /// <summary>After references resolve, loaded things spawn again where they were.</summary>
        public void FinalizeLoading()
        {
            foreach (Thing t in loadedThings) GenSpawn.Spawn(t, t.Position, this, t.Rotation, WipeMode.Vanish, true);
            loadedThings = null;
        }

        public string GetUniqueLoadID() => "Map_" + uniqueID;
        public override string ToString() => "Map-" + uniqueID;
    }

    public class ThingGrid
    {
        public Map map;
        private readonly Dictionary<int, List<Thing>> cells = new Dictionary<int, List<Thing>>();
        public ThingGrid(Map map) { this.map = map; }
        public List<Thing> ThingsListAt(IntVec3 c)
        {
            int i = map.cellIndex(c);
            if (!cells.TryGetValue(i, out List<Thing> list)) cells[i] = list = new List<Thing>();
            return list;
        }
        public IEnumerable<Thing> ThingsAt(IntVec3 c) => c.InBounds(map) ? ThingsListAt(c) : Enumerable.Empty<Thing>();
    }

    public class TerrainGrid
    {
        public Map map;
        private readonly Dictionary<int, TerrainDef> terrain = new Dictionary<int, TerrainDef>();
        public TerrainGrid(Map map) { this.map = map; }
        public void SetTerrain(IntVec3 c, TerrainDef def) { terrain[map.cellIndex(c)] = def; }
        /// <summary>
        /// A cell never set falls back to the Soil def, or null if no such def is loaded; the game
        /// stores terrain for every cell during map generation.
        /// </summary>
        public TerrainDef TerrainAt(IntVec3 c) => terrain.TryGetValue(map.cellIndex(c), out TerrainDef def) ? def : DefDatabase<TerrainDef>.GetNamedSilentFail("Soil");
    }

    public class RoofGrid
    {
        public Map map;
        private readonly HashSet<int> roofed = new HashSet<int>();
        public RoofGrid(Map map) { this.map = map; }
        public void SetRoof(IntVec3 c, bool roof) { if (roof) roofed.Add(map.cellIndex(c)); else roofed.Remove(map.cellIndex(c)); }
        public bool Roofed(IntVec3 c) => roofed.Contains(map.cellIndex(c));
    }

    /// <summary>Sky glow on unroofed cells, full light within a glower's radius.</summary>
    public class GlowGrid
    {
        public Map map;
        public GlowGrid(Map map) { this.map = map; }
        public float GroundGlowAt(IntVec3 c, bool ignoreCavePlants = false, bool ignoreSky = false)
        {
            // ignoreCavePlants is ignored, and light is 0, the sky glow or a flat 1 with no
            // falloff, where the game's glow fades with distance from a glower.
            float glow = ignoreSky || map.roofGrid.Roofed(c) ? 0f : map.skyManager.CurSkyGlow;
            foreach (Thing t in map.spawnedThings)
                if (t is ThingWithComps twc && twc.GetComp<CompGlower>() is CompGlower g && t.Position.DistanceToSquared(c) <= g.Props.glowRadius * g.Props.glowRadius)
                    glow = 1f;
            return glow;
        }
    }

    public class SkyManager
    {
        public float curSkyGlow = 1f;
        public float CurSkyGlow { get => curSkyGlow; set => curSkyGlow = value; }
    }

    public class ListerThings
    {
        private readonly Dictionary<ThingDef, List<Thing>> byDef = new Dictionary<ThingDef, List<Thing>>();
        public readonly List<Thing> AllThings = new List<Thing>();
        public List<Thing> ThingsOfDef(ThingDef def)
        {
            if (def == null) return new List<Thing>();
            if (!byDef.TryGetValue(def, out List<Thing> list)) byDef[def] = list = new List<Thing>();
            return list;
        }
        public void Add(Thing t) { AllThings.Add(t); ThingsOfDef(t.def).Add(t); }
        public void Remove(Thing t) { AllThings.Remove(t); ThingsOfDef(t.def).Remove(t); }
    }

    public class MapPawns
    {
        public readonly List<Pawn> AllPawnsSpawned = new List<Pawn>();
        public List<Pawn> FreeColonistsSpawned => AllPawnsSpawned.Where(p => p.IsColonist && !p.Dead).ToList();
    }

    public class MapTemperature
    {
        private Map map;
        public MapTemperature(Map map) { this.map = map; }

        /// <summary>The world tile's temperature, 21 where the map has no tile.</summary>
        public float OutdoorTemp
        {
            // The tile's fixed temperature is returned as it is, with no seasonal or daily change,
            // unlike the game.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Find.WorldGrid != null && map.Tile >= 0 ? Find.WorldGrid[map.Tile].temperature : 21f;
        }
    }

    public enum RegionType { Normal = 1, Portal = 4, Set_Passable = 5, Set_All = 7 }

    /// <summary>Cells joined by flood fill between walls and doors; temperature is kept per cell.</summary>
    public class Room
    {
        public Map map;
        public List<IntVec3> cells = new List<IntVec3>();
        public bool touchesMapEdge;
        public int CellCount => cells.Count;
        public bool TouchesMapEdge => touchesMapEdge;
        /// <summary>
        /// Only the map edge decides here; the game also weighs how much of the room is unroofed.
        /// </summary>
        public bool PsychologicallyOutdoors => touchesMapEdge;
        public float Temperature
        {
            get => cells.Average(c => map.cellTemperatures[map.cellIndex(c)]);
            set { foreach (IntVec3 c in cells) map.cellTemperatures[map.cellIndex(c)] = value; }
        }
        public void PushHeat(float energy) { Temperature += energy / CellCount; }
    }

    public static class GridsUtility
    {
        public static List<Thing> GetThingList(this IntVec3 c, Map map) => map.thingGrid.ThingsListAt(c);
        public static bool Impassable(this IntVec3 c, Map map) => !c.InBounds(map) || c.GetThingList(map).Any(t => t.def.passability == Traversability.Impassable);
        public static bool Standable(this IntVec3 c, Map map) => c.InBounds(map) && c.GetThingList(map).All(t => t.def.passability == Traversability.Standable);
        public static bool Roofed(this IntVec3 c, Map map) => map.roofGrid.Roofed(c);
        public static Building GetEdifice(this IntVec3 c, Map map) => c.GetThingList(map).OfType<Building>().FirstOrDefault(b => b.def.IsEdifice);
        public static Room GetRoom(this IntVec3 c, Map map) => map.RoomAt(c);
        public static Room GetRoom(this Thing t, RegionType allowedRegionTypes = RegionType.Set_All) => t.Spawned ? t.Map.RoomAt(t.Position) : null;
    }

    public struct GenStepParams { }

    public struct GenStepWithParams
    {
        public GenStepDef def;
        public GenStepParams parms;
        public GenStepWithParams(GenStepDef def, GenStepParams parms) { this.def = def; this.parms = parms; }
    }

    public abstract class GenStep
    {
        public GenStepDef def;
        public abstract int SeedPart { get; }
        public abstract void Generate(Map map, GenStepParams parms);
    }

    public static class MapGenerator
    {
        public static IntVec3 PlayerStartSpot = IntVec3.Invalid;

        /// <summary>Makes the map, runs the generator's and the extra gen steps in order, then the scenario's post-generation.</summary>
        public static Map GenerateMap(IntVec3 size, MapParent parent, MapGeneratorDef mapGenerator, IEnumerable<GenStepWithParams> extraGenStepDefs = null)
        {
            var map = new Map(size) { parent = parent, generatorDef = mapGenerator, uniqueID = Current.Game.nextMapID++ };
            parent.map = map;
            Current.Game.AddMap(map);
            PlayerStartSpot = IntVec3.Invalid;
            var steps = mapGenerator.genSteps.Select(d => new GenStepWithParams(d, default)).ToList();
            if (extraGenStepDefs != null) steps.AddRange(extraGenStepDefs);
            foreach (GenStepWithParams step in steps.OrderBy(s => s.def.order))
            {
                // Each step is seeded from its seed part and the map id alone; the game also mixes
                // in the world seed and the tile.
                Rand.Seed = step.def.genStep.SeedPart ^ map.uniqueID;
                step.def.genStep.Generate(map, step.parms);
            }
            Find.Scenario?.PostMapGenerate(map);
            return map;
        }
    }

    public static class PocketMapUtility
    {
        public static Map GeneratePocketMap(IntVec3 size, MapGeneratorDef generatorDef, IEnumerable<GenStepWithParams> extraGenSteps, Map sourceMap)
        {
            var parent = new PocketMapParent { sourceMap = sourceMap, mapGenerator = generatorDef };
            Map map = MapGenerator.GenerateMap(size, parent, generatorDef, extraGenSteps);
            map.skyManager.CurSkyGlow = 0f;
            return map;
        }
    }

    /// <summary>
    /// CanReach ignores maxDanger, unlike the game, where it limits which cells the path may cross.
    /// </summary>
    public static class ReachabilityUtility
    {
        /// <summary>Breadth-first search over passable cells to the thing's interaction cell, or to a cell touching it.</summary>
        public static bool CanReach(this Pawn pawn, LocalTargetInfo dest, PathEndMode peMode, Danger maxDanger) =>
            pawn.Spawned && dest.Thing?.Map == pawn.Map && PathFinder.FindPath(pawn.Map, pawn.Position, dest, peMode) != null;
    }

    public static class PathFinder
    {
        public static List<IntVec3> FindPath(Map map, IntVec3 start, LocalTargetInfo dest, PathEndMode peMode)
        {
            Thing thing = dest.Thing;
            IntVec3 goalCell = thing != null && peMode == PathEndMode.InteractionCell ? thing.InteractionCell : dest.Cell;
            bool touch = thing != null && peMode == PathEndMode.Touch;
            CellRect rect = thing != null ? thing.OccupiedRect() : new CellRect(goalCell.x, goalCell.z, 1, 1);
            var cameFrom = new Dictionary<IntVec3, IntVec3> { [start] = start };
            var open = new Queue<IntVec3>();
            open.Enqueue(start);
            while (open.Count > 0)
            {
                IntVec3 cur = open.Dequeue();
                if (cur == goalCell || touch && GenAdj.CardinalNeighbours(cur).Any(rect.Contains))
                {
                    var path = new List<IntVec3>();
                    for (IntVec3 c = cur; c != start; c = cameFrom[c]) path.Add(c);
                    path.Reverse();
                    return path;
                }
                foreach (IntVec3 n in GenAdj.CardinalNeighbours(cur))
                    if (!cameFrom.ContainsKey(n) && !n.Impassable(map))
                    {
                        cameFrom[n] = cur;
                        open.Enqueue(n);
                    }
            }
            return null;
        }
    }
}

namespace RimWorld.Planet
{
    using Verse;

    public class Tile
    {
        public float temperature = 12f;
    }

    public class WorldGrid
    {
        public List<Tile> tiles = new List<Tile>();
        public Tile this[int tile] => tiles[tile];
    }

    public class WorldObject : IExposable
    {
        private int tileInt = -1;
        public int Tile { get => tileInt; set => tileInt = value; }
        public virtual void ExposeData() { Scribe_Values.Look(ref tileInt, "tile", -1); }
    }

    public class MapParent : WorldObject
    {
        public Map map;
        public bool isPlayerHome;
        public Map Map => map;
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref isPlayerHome, "isPlayerHome");
        }
    }

    public class Settlement : MapParent { }

    public class PocketMapParent : MapParent
    {
        public Map sourceMap;
        public MapGeneratorDef mapGenerator;
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_References.Look(ref sourceMap, "sourceMap");
            Scribe_Defs.Look(ref mapGenerator, "mapGenerator");
        }
    }
}

namespace RimWorld
{
    using Verse;
    using Verse.AI;

    /// <summary>A building that leads to a pocket map, made the first time someone enters.</summary>
    public class MapPortal : Building
    {
        public Map pocketMap;
        public PocketMapExit exit;

        public virtual bool IsEnterable(out string reason)
        {
            reason = "";
            return true;
        }

        protected virtual IEnumerable<GenStepWithParams> GetExtraGenSteps() { yield break; }

        protected virtual Map GeneratePocketMapInt() =>
            PocketMapUtility.GeneratePocketMap(new IntVec3(def.portal.pocketMapSize, 1, def.portal.pocketMapSize), def.portal.pocketMapGenerator, GetExtraGenSteps(), Map);

        public virtual Map GetOtherMap()
        {
            if (pocketMap == null)
            {
                pocketMap = GeneratePocketMapInt();
                exit = pocketMap.listerThings.ThingsOfDef(def.portal.exitDef).OfType<PocketMapExit>().FirstOrDefault();
                if (exit != null) exit.entrance = this;
            }
            return pocketMap;
        }

        public virtual IntVec3 GetDestinationLocation() => exit?.Position ?? pocketMap.Center;

        /// <summary>Moves the pawn to the destination, or the nearest standable cell to it.</summary>
        public virtual void OnEntered(Pawn pawn)
        {
            Map other = GetOtherMap();
            IntVec3 dest = GetDestinationLocation();
            IntVec3 cell = GenRadial.RadialCellsAround(dest, 10f, true).FirstOrDefault(c => c.Standable(other));
            pawn.DeSpawn(DestroyMode.Vanish);
            GenSpawn.Spawn(pawn, cell, other);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_References.Look(ref pocketMap, "pocketMap");
            Scribe_References.Look(ref exit, "exit");
        }
    }

    /// <summary>The way back from a pocket map to the portal that made it.</summary>
    public class PocketMapExit : MapPortal
    {
        public MapPortal entrance;
        public override Map GetOtherMap() => entrance.Map;
        public override IntVec3 GetDestinationLocation() => entrance.Position;
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_References.Look(ref entrance, "entrance");
        }
    }

    public static class RoofCollapseUtility
    {
        /// <summary>True when a roof-holding edifice stands within 6 cells.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool WithinRangeOfRoofHolder(IntVec3 c, Map map, bool assumeNonNoRoofCellsAreRoofed = false)
        {
            // Radius 6 here, where the game uses 6.9; assumeNonNoRoofCellsAreRoofed is ignored.
            foreach (IntVec3 cell in GenRadial.RadialCellsAround(c, 6f, true))
                if (cell.InBounds(map) && cell.GetEdifice(map) is Building b && b.def.holdsRoof) return true;
            return false;
        }
    }

    public struct AcceptanceReport
    {
        private readonly string reasonText;
        private readonly bool accepted;
        public AcceptanceReport(string reason) { reasonText = reason; accepted = false; }
        private AcceptanceReport(bool accepted) { this.accepted = accepted; reasonText = null; }
        public bool Accepted => accepted;
        public string Reason => reasonText;
        public static implicit operator AcceptanceReport(bool value) => new AcceptanceReport(value);
    }

    public class PlaceWorker
    {
        public virtual AcceptanceReport AllowsPlacing(BuildableDef checkingDef, IntVec3 loc, Rot4 rot, Map map, Thing thingToIgnore = null, Thing thing = null) => true;
    }

    public static class GenConstruct
    {
        /// <summary>In bounds, free of buildings and impassable things, and allowed by the def's place workers.</summary>
        public static AcceptanceReport CanPlaceBlueprintAt(BuildableDef entDef, IntVec3 center, Rot4 rot, Map map, bool godMode = false, Thing thingToIgnore = null)
        {
            // godMode is ignored in this stub.
            IntVec2 size = entDef is ThingDef td ? td.size : new IntVec2(1, 1);
            foreach (IntVec3 c in GenAdj.OccupiedRect(center, rot, size))
            {
                if (!c.InBounds(map)) return new AcceptanceReport("OutOfBounds");
                if (c.GetThingList(map).Any(t => t != thingToIgnore && (t.def.category == ThingCategory.Building || t.def.passability == Traversability.Impassable)))
                    return new AcceptanceReport("SpaceAlreadyOccupied");
            }
            foreach (PlaceWorker pw in entDef.PlaceWorkers)
            {
                AcceptanceReport r = pw.AllowsPlacing(entDef, center, rot, map, thingToIgnore);
                if (!r.Accepted) return r;
            }
            return true;
        }
    }
}
