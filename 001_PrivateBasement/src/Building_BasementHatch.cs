/*
 * A lockable map portal that leads to a generated basement pocket map. While locked, IsEnterable
 * refuses with a translated reason before the base checks run. The basement is generated at the
 * size from the mod settings, with an added prefab gen step. Its world tile is copied from the
 * surface map. One gizmo toggles the lock. Another unlocks the hatch and orders every free
 * colonist who can reach it to enter.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace PrivateBasement
{
    // ── Building_BasementHatch ───────────────────────────────────────────────
    // MapPortal subclass for the basement entrance/exit.
    // The hatch can be locked, which keeps it from being entered.
    // ────────────────────────────────────────────────────────────────────────
    [StaticConstructorOnStartup]
    public class Building_BasementHatch : MapPortal
    {
        /// <summary>
        /// New hatches start locked.
        /// </summary>
        public bool locked = true;

        public override void ExposeData()
        {
            base.ExposeData();
            // Saves that lack the field also load as locked.
            Scribe_Values.Look(ref this.locked, "locked", true);
        }

        public override bool IsEnterable(out string reason)
        {
            if (this.locked)
            {
                reason = "PrivateBasement_HatchLocked".Translate();
                return false;
            }
            // Unlocked hatches can still be refused by the base portal checks.
            return base.IsEnterable(out reason);
        }

        protected override IEnumerable<GenStepWithParams> GetExtraGenSteps()
        {
            yield return new GenStepWithParams(PrivateBasementDefOf.PB_PlacePrefabBasement, new GenStepParams());
        }

        // Generates the basement at the configured size, falling back to the
        // def's pocket map size.
        protected override Map GeneratePocketMapInt()
        {
            // With no settings, the def's pocket map size is used instead. The map is square and
            // one level high. Example: a size of 100 gives 100x1x100.
            int size = PrivateBasementMod.Settings?.basementMapSize ?? def.portal.pocketMapSize;
            Map map = PocketMapUtility.GeneratePocketMap(
                new IntVec3(size, 1, size),
                def.portal.pocketMapGenerator,
                GetExtraGenSteps(),
                base.Map);

            // Copy the parent map's tile to the basement's WorldObject.
            if (map?.Parent != null && base.Map?.Parent != null)
                map.Parent.Tile = base.Map.Parent.Tile;

            return map;
        }

        protected override void Tick()
        {
            base.Tick();
            // Hit points are restored every tick, so no damage outlasts a single tick.
            if (def.useHitPoints && this.HitPoints < this.MaxHitPoints)
                this.HitPoints = this.MaxHitPoints;
        }

        public override string GetInspectString()
        {
            StringBuilder stringBuilder = new StringBuilder(base.GetInspectString());
            stringBuilder.AppendLineIfNotEmpty();
            stringBuilder.Append(this.locked
                ? "PrivateBasement_HatchLocked".Translate()
                : "PrivateBasement_HatchUnlocked".Translate());
            return stringBuilder.ToString();
        }


        // _________________________________________________________________
        //  HATCH GIZMOS
        // _________________________________________________________________

        private static readonly Texture2D LockTex =
            ContentFinder<Texture2D>.Get("UI/Commands/PrivateBasement_LockToggle", false)
            ?? ContentFinder<Texture2D>.Get("UI/Commands/ForbidOff", false)
            ?? BaseContent.BadTex;

        /// <summary>
        /// Both lookups pass false, so a missing texture logs nothing; the chain falls back to the
        /// ForbidOff icon, then to BadTex.
        /// </summary>
        private static readonly Texture2D SendAllDownTex =
            ContentFinder<Texture2D>.Get("UI/Commands/PrivateBasement_SendAllDown", false)
            ?? ContentFinder<Texture2D>.Get("UI/Commands/ForbidOff", false)
            ?? BaseContent.BadTex;

        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (Gizmo g in base.GetGizmos())
                yield return g;

            // The label is fixed when the gizmos are gathered, while isActive reads the lock live.
            // Example: a locked hatch shows the "CommandUnlockBasement" label.
            yield return new Command_Toggle
            {
                icon         = LockTex,
                defaultLabel = (this.locked ? "CommandUnlockBasement" : "CommandLockBasement").Translate(),
                isActive     = () => this.locked,
                toggleAction = () => this.locked = !this.locked,
            };

            yield return new Command_Action
            {
                icon         = SendAllDownTex,
                defaultLabel = "PrivateBasement_SendAllDown".Translate(),
                defaultDesc  = "PrivateBasement_SendAllDown_Desc".Translate(),
                action       = SendAllColonistsDown,
            };
        }

        // Mass-send every free colonist. Unlocks first so the lock cannot gate the
        // entry jobs, then gives each free colonist that can reach the hatch an
        // ordered "EnterPortal" job and reports how many were sent.
        private void SendAllColonistsDown()
        {
            // The hatch is unlocked before any check, so it stays unlocked even when the method
            // returns without ordering anyone.
            this.locked = false;

            var map = this.Map;
            if (map == null) return;

            // Looked up silently; if no EnterPortal def exists, nobody is sent and no message is
            // shown.
            var enterJobDef = DefDatabase<JobDef>.GetNamedSilentFail("EnterPortal");
            if (enterJobDef == null) return;

            int sent = 0;
            foreach (var pawn in map.mapPawns.FreeColonistsSpawned)
            {
                // Colonists who cannot reach the interaction cell at Danger.Some are skipped.
                if (pawn == null || !pawn.CanReach(this, PathEndMode.InteractionCell, Danger.Some))
                    continue;

                var job = JobMaker.MakeJob(enterJobDef, this);
                // The result is not checked, so "sent" counts orders that were issued, not jobs
                // that were accepted.
                pawn.jobs.TryTakeOrderedJob(job, JobTag.Misc);
                sent++;
            }

            // The message is not kept in the message history.
            Messages.Message(
                "PrivateBasement_SendAllDown_Result".Translate(sent),
                new TargetInfo(this.Position, map),
                MessageTypeDefOf.NeutralEvent,
                historical: false);
        }
    }
}
