// Stand-in for the game (Verse, RimWorld): things, comps, buildings, plants, spawning and graphics.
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
    public enum DestroyMode { Vanish, WillReplace, KillFinalize, Deconstruct }
    public enum WipeMode { Vanish, VanishOrMoveAside, FullRefund }

    public interface IExposable { void ExposeData(); }
    public interface ILoadReferenceable { string GetUniqueLoadID(); }

    public class Thing : IExposable, ILoadReferenceable
    {
        public static int nextID = 1;
        public ThingDef def;
        public int thingIDNumber = -1;
        public int stackCount = 1;
        public int HitPoints;
        private IntVec3 positionInt = IntVec3.Invalid;
        private Rot4 rotationInt;
        private Map mapInt;
        private Faction factionInt;
        private ThingDef stuffInt;
        private bool destroyed;

        public IntVec3 Position { get => positionInt; set => positionInt = value; }
        public Rot4 Rotation { get => rotationInt; set => rotationInt = value; }
        public Map Map => mapInt;
        /// <summary>
        /// Only the thing's own map is returned. In the game, MapHeld also finds the map of the
        /// holder when the thing sits inside a container.
        /// </summary>
        public Map MapHeld => mapInt;
        public bool Spawned => mapInt != null;
        public bool Destroyed => destroyed;
        public Faction Faction => factionInt;
        public ThingDef Stuff => stuffInt;
        public int MaxHitPoints => (int)def.GetStatValueAbstract("MaxHitPoints", 100f);
        public virtual string Label => def.label ?? def.defName;
        public string LabelCap => Label.CapitalizeFirst();
        public virtual string LabelShort => Label;
        public string LabelShortCap => LabelShort.CapitalizeFirst();
        public virtual Graphic Graphic => def.graphicData?.Graphic ?? BaseContent.BlankGraphic;
        public Vector3 DrawPos => Position.ToVector3Shifted();
        public IntVec3 InteractionCell => def.hasInteractionCell ? Position + Rotation.Rotate(def.interactionCellOffset) : Position;

        public virtual void SetFaction(Faction newFaction, Pawn recruiter = null) { factionInt = newFaction; }
        public void SetStuffDirect(ThingDef stuff) { stuffInt = stuff; }
        public virtual void PostMake() { HitPoints = MaxHitPoints; }
        public CellRect OccupiedRect() => GenAdj.OccupiedRect(Position, Rotation, def.size);

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            mapInt = map;
            map.RegisterThing(this);
        }

        public virtual void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            mapInt.DeregisterThing(this);
            mapInt = null;
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            // A second destroy returns quietly here, while the game logs an error for an already
            // destroyed thing.
            if (destroyed) return;
            if (Spawned) DeSpawn(mode);
            destroyed = true;
        }

        /// <summary>The game's tick entry point; it calls the protected Tick.</summary>
        public void DoTick() => Tick();
        protected virtual void Tick() { }

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id", -1);
            Scribe_Values.Look(ref positionInt, "pos", IntVec3.Invalid);
            Scribe_Values.Look(ref rotationInt, "rot");
            Scribe_Values.Look(ref stackCount, "stackCount", 1);
            Scribe_Values.Look(ref HitPoints, "health", 0);
            Scribe_Defs.Look(ref stuffInt, "stuff");
            Scribe_References.Look(ref factionInt, "faction");
        }

        public virtual string GetInspectString() => "";
        public virtual IEnumerable<Gizmo> GetGizmos() { yield break; }
        public virtual IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn selPawn) { yield break; }
        public void DirtyMapMesh(Map map) { map.meshDirtyCount++; }
        public void DrawNowAt(Vector3 drawLoc, bool flip = false) => DrawAt(drawLoc, flip);
        protected virtual void DrawAt(Vector3 drawLoc, bool flip = false) { Graphic.Draw(drawLoc, flip ? Rotation.Opposite : Rotation, this); }
        public string GetUniqueLoadID() => "Thing_" + def.defName + thingIDNumber;
        public override string ToString() => def.defName + thingIDNumber;
    }

    public static class Gen
    {
        /// <summary>True once every interval ticks, spread across things by their id.</summary>
        public static bool IsHashIntervalTick(this Thing t, int interval) =>
            (Find.TickManager.TicksGame + t.thingIDNumber * 7) % interval == 0;
    }

    public class ThingWithComps : Thing
    {
        public List<ThingComp> comps = new List<ThingComp>();

        public override void PostMake()
        {
            base.PostMake();
            InitializeComps();
        }

        public void InitializeComps()
        {
            comps.Clear();
            foreach (CompProperties props in def.comps)
            {
                var comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comps.Add(comp);
                comp.Initialize(props);
            }
        }

        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();
        public IEnumerable<T> GetComps<T>() where T : ThingComp => comps.OfType<T>();

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            foreach (ThingComp c in comps) c.PostSpawnSetup(respawningAfterLoad);
        }

        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            Map map = Map;
            base.DeSpawn(mode);
            foreach (ThingComp c in comps) c.PostDeSpawn(map);
        }

        protected override void Tick()
        {
            foreach (ThingComp c in comps) c.CompTick();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars) InitializeComps();
            foreach (ThingComp c in comps) c.PostExposeData();
        }
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;
        public virtual void Initialize(CompProperties props) { this.props = props; }
        public virtual void PostSpawnSetup(bool respawningAfterLoad) { }
        public virtual void PostDeSpawn(Map map) { }
        public virtual void CompTick() { }
        public virtual void PostExposeData() { }
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.SetStuffDirect(stuff);
            thing.thingIDNumber = Thing.nextID++;
            thing.PostMake();
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, WipeMode wipeMode = WipeMode.Vanish) =>
            Spawn(newThing, loc, map, newThing.Rotation, wipeMode);

        /// <summary>An edifice wipes the edifices under its footprint; anything else shares the cells.</summary>
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, Rot4 rot, WipeMode wipeMode = WipeMode.Vanish, bool respawningAfterLoad = false)
        {
            // wipeMode is never read here, so every spawn follows the edifice rule below. The game
            // uses that mode to decide how to clear or move aside things already in the cells.
            newThing.Position = loc;
            newThing.Rotation = rot;
            if (newThing.def.IsEdifice && !respawningAfterLoad)
                foreach (IntVec3 c in newThing.OccupiedRect())
                    if (c.InBounds(map))
                        foreach (Thing t in map.thingGrid.ThingsAt(c).ToList())
                            if (t != newThing && t.def.IsEdifice && t.def.destroyable) t.Destroy(DestroyMode.Vanish);
            newThing.SpawnSetup(map, respawningAfterLoad);
            return newThing;
        }
    }

    public class Graphic
    {
        public string path;
        public Vector2 drawSize;
        /// <summary>Every draw call, so a caller can see what was drawn where.</summary>
        public static readonly List<string> drawLog = new List<string>();
        public virtual void Draw(Vector3 loc, Rot4 rot, Thing thing, float extraRotation = 0f) { drawLog.Add(path + " " + loc + " " + rot); }
    }

    public class Graphic_Single : Graphic { }

    public static class GraphicDatabase
    {
        public static Graphic Get<T>(string path, Shader shader, Vector2 drawSize, Color color) where T : Graphic, new() =>
            new T { path = path, drawSize = drawSize };
    }

    public static class ShaderDatabase
    {
        public static readonly Shader DefaultShader = new Shader { name = "Default" };
    }

    /// <summary>No art ships here, so every texture lookup misses.</summary>
    public static class ContentFinder<T> where T : class
    {
        public static T Get(string itemPath, bool reportFailure = true) => null;
    }

    [StaticConstructorOnStartup]
    public static class BaseContent
    {
        public static readonly Texture2D BadTex = new Texture2D { name = "BadTex" };
        public static readonly Graphic BlankGraphic = new Graphic_Single { path = "Blank" };
    }

    public static class SolidColorMaterials
    {
        public static Texture2D NewSolidColorTexture(Color color) => new Texture2D { name = $"solid({color.r:F2},{color.g:F2},{color.b:F2})", color = color };
    }

    public static class GenStuff
    {
        public static ThingDef DefaultStuffFor(ThingDef def) => def.MadeFromStuff ? ThingDefOf.Steel : null;
    }
}

namespace RimWorld
{
    using Verse;

    public class Faction : ILoadReferenceable, IExposable
    {
        public string name;
        public bool isPlayer;
        public static readonly Faction OfPlayer = new Faction { name = "Player", isPlayer = true };
        public static readonly Faction OfAncients = new Faction { name = "Ancients" };
        public static readonly Faction OfAncientsHostile = new Faction { name = "AncientsHostile" };
        public static readonly Faction OfEntities = new Faction { name = "Entities" };
        public static IEnumerable<Faction> All => new[] { OfPlayer, OfAncients, OfAncientsHostile, OfEntities };
        public bool IsPlayer => isPlayer;
        public string GetUniqueLoadID() => "Faction_" + name;
        public void ExposeData() { Scribe_Values.Look(ref name, "name"); }
    }

    public class Building : ThingWithComps { }

    public class Building_Door : Building { }

    public class Building_PlantGrower : Building { }

    public class Building_CryptosleepCasket : Building
    {
        public List<Thing> innerContainer = new List<Thing>();
        public bool TryAcceptThing(Thing thing, bool allowSpecialEffects = true)
        {
            // The thing is only added to the list and stays spawned on its map. The game's casket
            // moves it into its container, which despawns it.
            if (innerContainer.Count > 0) return false;
            innerContainer.Add(thing);
            return true;
        }
    }

    public class Skyfaller : ThingWithComps { }

    public class Corpse : ThingWithComps
    {
        public Pawn InnerPawn;
    }

    public class CompRottable : ThingComp
    {
        public float RotProgress;
    }

    /// <summary>Grows by its growth rate every tick; a full plant yields the def's harvest yield.</summary>
    public class Plant : ThingWithComps
    {
        public float growthInt;
        public float Growth { get => growthInt; set => growthInt = value; }

        public virtual float GrowthRate
        {
            // A spawned plant grows at full rate whatever its surroundings. The game scales growth
            // by conditions such as temperature, light and soil fertility.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Spawned ? 1f : 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual int YieldNow()
        {
            if (growthInt < 0.5f) return 0;
            return Mathf.RoundToInt((def.plant?.harvestYield ?? 0f) * growthInt);
        }

        protected override void Tick()
        {
            base.Tick();
            growthInt = Mathf.Min(1f, growthInt + GrowthRate / ((def.plant?.growDays ?? 1f) * 60000f));
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref growthInt, "growth");
        }
    }

    public class CompProperties_Power : CompProperties
    {
        private float basePowerConsumption;
        public bool shortCircuitInRain = true;
        public bool transmitsPower;
        public float PowerConsumption => basePowerConsumption;
    }

    /// <summary>Power in or out of a building. It is on from spawn, drawing its consumption; a caller may switch it off.</summary>
    public class CompPowerTrader : ThingComp
    {
        public bool powerOnInt = true;
        public float powerOutputInt;
        public CompProperties_Power Props => (CompProperties_Power)props;
        public bool PowerOn { get => powerOnInt; set => powerOnInt = value; }
        public float PowerOutput { get => powerOutputInt; set => powerOutputInt = value; }

        public override void PostSpawnSetup(bool respawningAfterLoad) { PowerOutput = -Props.PowerConsumption; }

        public override void PostExposeData() { Scribe_Values.Look(ref powerOnInt, "powerOn", true); }
    }

    public class CompProperties_Glower : CompProperties
    {
        public float glowRadius = 6f;
        public CompProperties_Glower() { compClass = typeof(CompGlower); }
    }

    public class CompGlower : ThingComp
    {
        public CompProperties_Glower Props => (CompProperties_Glower)props;
    }

    public static class FilthMaker
    {
        public static bool TryMakeFilth(IntVec3 c, Map map, ThingDef filthDef, int count, FilthSourceFlags flags, bool shouldPropagate)
        {
            // count, flags and shouldPropagate are ignored, and each call spawns one new filth
            // thing even where the same filth already lies. The game thickens existing filth of
            // that def instead.
            Thing filth = ThingMaker.MakeThing(filthDef);
            GenSpawn.Spawn(filth, c, map);
            return true;
        }
    }

    public enum FilthSourceFlags { None }
}
