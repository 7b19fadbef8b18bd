// Stand-in for the game (Verse, Verse.AI, RimWorld): pawns, jobs run toil by toil, the think tree,
// traits, timetables, pawn generation and thoughts.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    /// <summary>
    /// Imitates just enough of the game's pawns and AI to tick a pawn through a job. When a spawned
    /// pawn has no job, Pawn_JobTracker asks each think tree, highest insertPriority first, for a
    /// job. StartJob then builds the driver's toils and runs them through ReadyForNextToil, which
    /// chains straight through Instant toils. Each tick, DriverTick checks the fail conditions
    /// before the current toil's tick action. Reservations sit in one static table shared by every
    /// pawn. On load, ExposeData makes the driver's toils again and resumes at the saved toil
    /// index.
    /// </summary>
    public struct DamageInfo { }

    public class Pawn : ThingWithComps
    {
        public string name;
        public PawnKindDef kindDef;
        public Pawn_StoryTracker story = new Pawn_StoryTracker();
        public Pawn_TimetableTracker timetable;
        public Pawn_JobTracker jobs;
        public Pawn_ApparelTracker apparel = new Pawn_ApparelTracker();
        public Pawn_EquipmentTracker equipment = new Pawn_EquipmentTracker();
        public Pawn_InventoryTracker inventory = new Pawn_InventoryTracker();
        private bool dead;
        private Corpse corpse;

        public Pawn() { jobs = new Pawn_JobTracker(this); timetable = new Pawn_TimetableTracker(); }

        public bool Dead => dead;
        public Corpse Corpse => corpse;
        public bool Humanlike => def.race?.Humanlike ?? false;
        public bool IsColonist => Faction == Faction.OfPlayer && Humanlike;
        public bool IsColonistPlayerControlled => Spawned && IsColonist;
        public bool IsSubhuman => false;
        public override string LabelShort => name ?? Label;

        protected override void Tick()
        {
            base.Tick();
            if (jobs.curJob == null) jobs.TryFindAndStartJob();
            jobs.JobTrackerTick();
        }

        public void Kill(DamageInfo? dinfo)
        {
            Map map = Map;
            IntVec3 pos = Position;
            jobs.EndCurrentJob(JobCondition.InterruptForced);
            if (Spawned) DeSpawn(DestroyMode.KillFinalize);
            dead = true;
            corpse = (Corpse)ThingMaker.MakeThing(ThingDefOf.Corpse);
            corpse.InnerPawn = this;
            if (map != null) GenSpawn.Spawn(corpse, pos, map);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref name, "name");
            Scribe_Defs.Look(ref kindDef, "kindDef");
            Scribe_Deep.Look(ref story, "story");
            Scribe_Deep.Look(ref timetable, "timetable");
            Scribe_Deep.Look(ref jobs, "jobs", this);
        }
    }

    /// <summary>
    /// These three trackers destroy nothing in this stub, whereas the game's destroy the pawn's
    /// apparel, equipment and inventory.
    /// </summary>
    public class Pawn_ApparelTracker { public void DestroyAll(DestroyMode mode = DestroyMode.Vanish) { } }
    public class Pawn_EquipmentTracker { public void DestroyAllEquipment(DestroyMode mode = DestroyMode.Vanish) { } }
    public class Pawn_InventoryTracker { public void DestroyAll(DestroyMode mode = DestroyMode.Vanish) { } }

    public struct LocalTargetInfo
    {
        private readonly Thing thingInt;
        private readonly IntVec3 cellInt;
        public LocalTargetInfo(Thing thing) { thingInt = thing; cellInt = IntVec3.Invalid; }
        public LocalTargetInfo(IntVec3 cell) { thingInt = null; cellInt = cell; }
        public Thing Thing => thingInt;
        public bool HasThing => thingInt != null;
        public IntVec3 Cell => thingInt?.Position ?? cellInt;
        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo(t);
        public static implicit operator LocalTargetInfo(IntVec3 c) => new LocalTargetInfo(c);
    }

    public struct TargetInfo
    {
        private readonly Thing thingInt;
        private readonly IntVec3 cellInt;
        private readonly Map mapInt;
        public TargetInfo(Thing thing) { thingInt = thing; cellInt = IntVec3.Invalid; mapInt = null; }
        public TargetInfo(IntVec3 cell, Map map, bool allowNullMap = false) { thingInt = null; cellInt = cell; mapInt = map; }
        public Thing Thing => thingInt;
        public Map Map => thingInt != null ? thingInt.Map : mapInt;
        public IntVec3 Cell => thingInt?.Position ?? cellInt;
        public static implicit operator TargetInfo(Thing t) => new TargetInfo(t);
        public override string ToString() => Cell + (Map != null ? " on " + Map : "");
    }

    public struct GlobalTargetInfo
    {
        public Thing Thing;
        public static implicit operator GlobalTargetInfo(Thing t) => new GlobalTargetInfo { Thing = t };
    }

    public class LookTargets
    {
        public List<TargetInfo> targets = new List<TargetInfo>();
        public LookTargets(IEnumerable<TargetInfo> targets) { this.targets.AddRange(targets); }
        public TargetInfo PrimaryTarget => targets.FirstOrDefault();
        public static implicit operator LookTargets(TargetInfo t) => new LookTargets(new[] { t });
        public static implicit operator LookTargets(Thing t) => new LookTargets(new[] { new TargetInfo(t) });
        public override string ToString() => string.Join(", ", targets);
    }

    public static class GenLocalDate
    {
        /// <summary>
        /// Ignores the thing and counts ticks since the game began at 2500 per hour, so every map
        /// shares one hour (62500 ticks gives hour 1); the game uses the local time at the map's
        /// longitude.
        /// </summary>
        public static int HourOfDay(Thing thing) => Find.TickManager.TicksGame / 2500 % 24;
    }
}

namespace Verse.AI
{
    public enum PathEndMode { None, OnCell, Touch, ClosestTouch, InteractionCell }
    public enum Danger { None, Some, Deadly }
    public enum TargetIndex { None, A, B, C }
    public enum JobTag { Misc }
    public enum JobCondition { None, Ongoing, Succeeded, Incompletable, InterruptForced }
    public enum ToilCompleteMode { Undefined, Instant, PatherArrival, Delay, Never }

    public class Job : IExposable
    {
        public JobDef def;
        public LocalTargetInfo targetA, targetB, targetC;
        public bool playerForced;
        public LocalTargetInfo GetTarget(TargetIndex ind) => ind == TargetIndex.A ? targetA : ind == TargetIndex.B ? targetB : targetC;
        public override string ToString() => def.defName + " " + targetA.Thing;

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_TargetInfo.Look(ref targetA, "targetA");
            Scribe_TargetInfo.Look(ref targetB, "targetB");
            Scribe_TargetInfo.Look(ref targetC, "targetC");
        }
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };
    }

    public interface IJobEndable
    {
        Pawn GetActor();
        void AddFailCondition(Func<bool> condition);
    }

    public class Toil : IJobEndable
    {
        public Pawn actor;
        public Action initAction;
        public Action tickAction;
        public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
        public List<Func<bool>> failConditions = new List<Func<bool>>();
        public Func<float> progress;
        public Pawn GetActor() => actor;
        public void AddFailCondition(Func<bool> condition) => failConditions.Add(condition);
    }

    public static class ToilEffects
    {
        /// <summary>
        /// Only the getter is stored; the other arguments are ignored and no bar is drawn, unlike
        /// the game.
        /// </summary>
        public static Toil WithProgressBar(this Toil toil, TargetIndex ind, Func<float> progressGetter, bool interpolateBetweenActorAndTarget = false, float offsetZ = -0.5f)
        {
            toil.progress = progressGetter;
            return toil;
        }
    }

    public static class ToilFailConditions
    {
        public static T FailOn<T>(this T f, Func<bool> condition) where T : IJobEndable
        {
            f.AddFailCondition(condition);
            return f;
        }

        /// <summary>
        /// Forbiddance is never checked here, unlike the game, which also fails the job when a
        /// player pawn's target is forbidden.
        /// </summary>
        public static T FailOnDespawnedNullOrForbidden<T>(this T f, TargetIndex ind) where T : IJobEndable
        {
            f.AddFailCondition(() =>
            {
                Thing t = f.GetActor()?.jobs.curJob?.GetTarget(ind).Thing;
                return t == null || !t.Spawned || t.Map != f.GetActor().Map;
            });
            return f;
        }
    }

    public static class Toils_Goto
    {
        /// <summary>Walks one cell a tick along a path to the target; an unreachable target ends the job.</summary>
        public static Toil GotoThing(TargetIndex ind, PathEndMode peMode)
        {
            var toil = new Toil { defaultCompleteMode = ToilCompleteMode.PatherArrival };
            List<IntVec3> path = null;
            toil.initAction = () =>
            {
                Pawn pawn = toil.actor;
                path = PathFinder.FindPath(pawn.Map, pawn.Position, pawn.jobs.curJob.GetTarget(ind), peMode);
                if (path == null) pawn.jobs.curDriver.EndJobWith(JobCondition.Incompletable);
                else if (path.Count == 0) pawn.jobs.curDriver.ReadyForNextToil();
            };
            toil.tickAction = () =>
            {
                Pawn pawn = toil.actor;
                pawn.Map.DeregisterThing(pawn);
                pawn.Position = path[0];
                pawn.Map.RegisterThing(pawn);
                path.RemoveAt(0);
                if (path.Count == 0) pawn.jobs.curDriver.ReadyForNextToil();
            };
            return toil;
        }
    }

    public abstract class JobDriver : IJobEndable, IExposable
    {
        public Pawn pawn;
        public Job job;
        public bool ended;
        public int curToilIndex = -1;
        private List<Toil> toils;
        private readonly List<Func<bool>> globalFailConditions = new List<Func<bool>>();

        public Toil CurToil => toils != null && curToilIndex >= 0 && curToilIndex < toils.Count ? toils[curToilIndex] : null;
        public Thing TargetThingA => job.targetA.Thing;
        public Pawn GetActor() => pawn;
        public void AddFailCondition(Func<bool> condition) => globalFailConditions.Add(condition);

        public virtual bool TryMakePreToilReservations(bool errorOnFailed) => true;
        protected abstract IEnumerable<Toil> MakeNewToils();
        public virtual void ExposeData() { Scribe_Values.Look(ref curToilIndex, "curToilIndex", -1); }

        public void SetupToils()
        {
            toils = MakeNewToils().ToList();
            foreach (Toil t in toils) t.actor = pawn;
        }

        public void ReadyForNextToil()
        {
            if (ended) return;
            curToilIndex++;
            if (curToilIndex >= toils.Count)
            {
                EndJobWith(JobCondition.Succeeded);
                return;
            }
            int index = curToilIndex;
            Toil toil = toils[index];
            toil.initAction?.Invoke();
            if (!ended && curToilIndex == index && toil.defaultCompleteMode == ToilCompleteMode.Instant) ReadyForNextToil();
        }

        public void EndJobWith(JobCondition condition)
        {
            if (ended) return;
            ended = true;
            pawn.jobs.EndCurrentJob(condition);
        }

        /// <summary>Checks the fail conditions, then runs the current toil's tick action.</summary>
        public void DriverTick()
        {
            Toil toil = CurToil;
            if (ended || toil == null) return;
            if (globalFailConditions.Any(f => f()) || toil.failConditions.Any(f => f()))
            {
                EndJobWith(JobCondition.Incompletable);
                return;
            }
            toil.tickAction?.Invoke();
        }
    }

    /// <summary>The game's portal job: walk to the portal, then go through it.</summary>
    public class JobDriver_EnterPortal : JobDriver
    {
        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.InteractionCell).FailOnDespawnedNullOrForbidden(TargetIndex.A);
            var enter = new Toil();
            enter.initAction = () =>
            {
                var portal = (MapPortal)TargetThingA;
                if (portal.IsEnterable(out string reason)) portal.OnEntered(pawn);
                else EndJobWith(JobCondition.Incompletable);
            };
            yield return enter;
        }
    }

    public class Pawn_JobTracker : IExposable
    {
        public Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;
        public JobCondition lastJobCondition;
        public Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }

        /// <summary>
        /// Ignores tag and requestQueueing, so an ordered job always replaces the current one at
        /// once; the game can queue it instead.
        /// </summary>
        public bool TryTakeOrderedJob(Job job, JobTag? tag = JobTag.Misc, bool requestQueueing = false)
        {
            job.playerForced = true;
            return StartJob(job);
        }

        public bool StartJob(Job job)
        {
            EndCurrentJob(JobCondition.InterruptForced);
            var driver = (JobDriver)Activator.CreateInstance(job.def.driverClass);
            driver.pawn = pawn;
            driver.job = job;
            curJob = job;
            curDriver = driver;
            if (!driver.TryMakePreToilReservations(true))
            {
                EndCurrentJob(JobCondition.Incompletable);
                return false;
            }
            driver.SetupToils();
            driver.ReadyForNextToil();
            return true;
        }

        public void EndCurrentJob(JobCondition condition)
        {
            if (curJob == null) return;
            ReservationManager.ReleaseAllBy(pawn);
            if (curDriver != null) curDriver.ended = true;
            curJob = null;
            curDriver = null;
            lastJobCondition = condition;
        }

        public void JobTrackerTick() => curDriver?.DriverTick();

        /// <summary>The current job and its driver; once loaded, the driver's toils are made again and it goes on at its saved toil.</summary>
        public void ExposeData()
        {
            Scribe_Deep.Look(ref curJob, "curJob");
            Scribe_Deep.Look(ref curDriver, "curDriver");
            if (Scribe.mode != LoadSaveMode.PostLoadInit || curDriver == null) return;
            curDriver.pawn = pawn;
            curDriver.job = curJob;
            curDriver.SetupToils();
        }

        /// <summary>Asks every think tree in priority order for a job, as the game does for an idle pawn.</summary>
        public void TryFindAndStartJob()
        {
            if (!pawn.Spawned) return;
            foreach (ThinkTreeDef tree in DefDatabase<ThinkTreeDef>.AllDefs.OrderByDescending(t => t.insertPriority))
            {
                ThinkResult r = tree.thinkRoot.TryIssueJobPackage(pawn, default);
                if (r.IsValid)
                {
                    StartJob(r.Job);
                    return;
                }
            }
        }
    }

    public static class ReservationManager
    {
        private static readonly Dictionary<Thing, Pawn> reservations = new Dictionary<Thing, Pawn>();
        public static void ReleaseAllBy(Pawn pawn)
        {
            foreach (Thing t in reservations.Where(kv => kv.Value == pawn).Select(kv => kv.Key).ToList()) reservations.Remove(t);
        }

        /// <summary>One pawn at a time per thing.</summary>
        public static bool Reserve(this Pawn p, LocalTargetInfo target, Job job, int maxPawns = 1, int stackCount = -1, object layer = null, bool errorOnFailed = true)
        {
            if (target.Thing == null) return true;
            if (reservations.TryGetValue(target.Thing, out Pawn other) && other != p && other.jobs.curJob != null) return false;
            reservations[target.Thing] = p;
            return true;
        }
    }

    public struct JobIssueParams { }

    public struct ThinkResult
    {
        public Job Job;
        public ThinkResult(Job job) { Job = job; }
        public bool IsValid => Job != null;
    }

    public abstract class ThinkNode
    {
        public List<ThinkNode> subNodes = new List<ThinkNode>();
        public abstract ThinkResult TryIssueJobPackage(Pawn pawn, JobIssueParams jobParams);
    }

    public class ThinkNode_Priority : ThinkNode
    {
        public override ThinkResult TryIssueJobPackage(Pawn pawn, JobIssueParams jobParams)
        {
            foreach (ThinkNode n in subNodes)
            {
                ThinkResult r = n.TryIssueJobPackage(pawn, jobParams);
                if (r.IsValid) return r;
            }
            return default;
        }
    }

    public abstract class ThinkNode_JobGiver : ThinkNode
    {
        protected abstract Job TryGiveJob(Pawn pawn);
        public override ThinkResult TryIssueJobPackage(Pawn pawn, JobIssueParams jobParams) => new ThinkResult(TryGiveJob(pawn));
    }
}

namespace RimWorld
{
    using Verse;
    using Verse.AI;

    public class Pawn_StoryTracker : IExposable
    {
        public TraitSet traits = new TraitSet();
        public void ExposeData() { Scribe_Deep.Look(ref traits, "traits"); }
    }

    public class TraitSet : IExposable
    {
        public List<Trait> allTraits = new List<Trait>();
        public bool HasTrait(TraitDef def) => allTraits.Any(t => t.def == def);
        public void GainTrait(Trait trait) { if (!HasTrait(trait.def)) allTraits.Add(trait); }
        public void ExposeData() { Scribe_Collections.Look(ref allTraits, "allTraits", LookMode.Deep); }
    }

    public class Trait : IExposable
    {
        public TraitDef def;
        public int degree;
        public Trait() { }
        public Trait(TraitDef def, int degree = 0, bool forced = false) { this.def = def; this.degree = degree; }
        public void ExposeData() { Scribe_Defs.Look(ref def, "def"); Scribe_Values.Look(ref degree, "degree"); }
    }

    public class TraitDegreeData
    {
        public string label;
        public string description;
        public int degree;
    }

    public class TraitDef : Def
    {
        public List<TraitDegreeData> degreeDatas = new List<TraitDegreeData>();
    }

    public class TimeAssignmentDef : Def
    {
        public Color color;
        private Texture2D colorTex;
        public Texture2D ColorTexture => colorTex ??= SolidColorMaterials.NewSolidColorTexture(color);
    }

    public class Pawn_TimetableTracker : IExposable
    {
        public List<TimeAssignmentDef> times;
        public Pawn_TimetableTracker()
        {
            // Every hour gets the def named Anything, or null when no such def is loaded; the
            // game's default timetable includes sleep hours.
            times = Enumerable.Repeat(DefDatabase<TimeAssignmentDef>.GetNamedSilentFail("Anything"), 24).ToList();
        }
        public TimeAssignmentDef GetAssignment(int hour) => times[hour];
        public void SetAssignment(int hour, TimeAssignmentDef ta) { times[hour] = ta; }
        public void ExposeData() { Scribe_Collections.Look(ref times, "times", LookMode.Def); }
    }

    public enum PawnGenerationContext { NonPlayer, PlayerStarter }
    public enum DevelopmentalStage { Baby = 1, Child = 2, Adult = 4 }

    public struct PawnGenerationRequest
    {
        public PawnKindDef KindDef;
        public Faction Faction;
        public PawnGenerationRequest(PawnKindDef kind, Faction faction = null, PawnGenerationContext context = PawnGenerationContext.NonPlayer,
                                     bool forceGenerateNewPawn = false, bool canGeneratePawnRelations = true, bool mustBeCapableOfViolence = false,
                                     float? fixedBiologicalAge = null, float? fixedChronologicalAge = null,
                                     DevelopmentalStage developmentalStages = DevelopmentalStage.Adult)
        {
            KindDef = kind;
            Faction = faction;
        }
    }

    public static class PawnGenerator
    {
        /// <summary>
        /// Sets only kind, name and faction; the game also generates age, traits, skills, apparel
        /// and whatever else the request asks for.
        /// </summary>
        public static Pawn GeneratePawn(PawnGenerationRequest request)
        {
            var pawn = (Pawn)ThingMaker.MakeThing(request.KindDef.race);
            pawn.kindDef = request.KindDef;
            pawn.name = request.KindDef.label + " " + pawn.thingIDNumber;
            pawn.SetFaction(request.Faction);
            return pawn;
        }
    }

    public struct ThoughtState
    {
        public int StageIndex;
        public bool Active => StageIndex >= 0;
        public static ThoughtState Inactive => new ThoughtState { StageIndex = -1 };
        public static ThoughtState ActiveAtStage(int stage) => new ThoughtState { StageIndex = stage };
    }

    public class ThoughtStage
    {
        public string label;
        public string description;
        public float baseMoodEffect;
    }

    public class ThoughtDef : Def
    {
        public Type workerClass;
        public List<ThoughtStage> stages = new List<ThoughtStage>();
        private ThoughtWorker worker;
        public ThoughtWorker Worker => worker ??= CreateWorker();
        private ThoughtWorker CreateWorker()
        {
            var w = (ThoughtWorker)Activator.CreateInstance(workerClass);
            w.def = this;
            return w;
        }
    }

    public abstract class ThoughtWorker
    {
        public ThoughtDef def;
        public ThoughtState CurrentState(Pawn p) => CurrentStateInternal(p);
        protected abstract ThoughtState CurrentStateInternal(Pawn p);
    }
}

namespace Verse.AI.Group
{
    /// <summary>Named by the mod's using directives; none of its members are called.</summary>
    internal static class LordsNamespace { }
}
