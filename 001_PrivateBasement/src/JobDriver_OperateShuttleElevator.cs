/*
 * Sends a pawn to the elevator's interaction cell, where the pawn works for 180 ticks under a
 * progress bar, then calls the elevator's transfer. The job fails if the elevator despawns,
 * becomes null or forbidden, or reports that it cannot transfer. This check runs throughout the
 * job, so a transfer blocked midway ends the job before PerformTransfer runs.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;

namespace PrivateBasement
{
    /// <summary>
    /// Pawn walks to a ShuttleElevator building and works it for OperateTicks
    /// ticks, then the transfer executes.
    /// </summary>
    public class JobDriver_OperateShuttleElevator : JobDriver
    {
        private const TargetIndex ElevatorInd = TargetIndex.A;
        private const int OperateTicks = 180;

        /// <summary>
        /// Saved with the job, so a countdown in progress survives a save and reload.
        /// </summary>
        private int ticksLeft;

        public Building_ShuttleElevator Elevator =>
            (Building_ShuttleElevator)job.GetTarget(ElevatorInd).Thing;

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            // The reservation allows one pawn, so a second pawn cannot start the same job on the
            // same elevator at the same time.
            return pawn.Reserve(job.GetTarget(ElevatorInd), job, 1, -1, null, errorOnFailed);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref ticksLeft, "ticksLeft", 0);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDespawnedNullOrForbidden(ElevatorInd);
            // FailOn conditions are checked throughout the job, not only at the start, so the pawn
            // stops as soon as CanTransferNow returns false.
            this.FailOn(() =>
            {
                var e = Elevator;
                return e == null || !e.CanTransferNow(out _);
            });

            yield return Toils_Goto.GotoThing(ElevatorInd, PathEndMode.InteractionCell)
                                   .FailOnDespawnedNullOrForbidden(ElevatorInd);

            var operate = new Toil
            {
                initAction = () =>
                {
                    // The counter is reset each time the toil starts, so a restarted job always
                    // takes the full 180 ticks.
                    ticksLeft = OperateTicks;
                },
                tickAction = () =>
                {
                    ticksLeft--;
                    // With ToilCompleteMode.Never, this is the only way the toil ends.
                    if (ticksLeft <= 0)
                        ReadyForNextToil();
                },
                defaultCompleteMode = ToilCompleteMode.Never
            };
            // Progress rises from 0 to 1. With 45 ticks left, the bar shows 1 − 45 / 180 = 0.75.
            operate.WithProgressBar(ElevatorInd, () => 1f - ticksLeft / (float)OperateTicks);
            yield return operate;

            yield return new Toil
            {
                initAction = () =>
                {
                    // The transfer runs once, in an instant toil that follows the work toil.
                    Elevator?.PerformTransfer();
                },
                defaultCompleteMode = ToilCompleteMode.Instant
            };
        }
    }
}
