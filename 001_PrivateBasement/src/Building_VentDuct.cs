/*
 * Links a duct on the surface with one in the private basement and, every 60 ticks, moves heat
 * between the rooms they stand in. On each interval Tick auto-links an unpaired duct, sets the
 * power draw (full consumption only while open with a spawned partner), and then lets the
 * authority side shift heat. The amount follows the temperature gap times a rate, divided by the
 * two rooms' total cell count and clamped to 4 per interval. It is pushed with opposite signs into
 * the two rooms. Changes to the pairing clear the link on both sides.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace PrivateBasement
{
    [StaticConstructorOnStartup]
    public class Building_VentDuct : Building
    {
        private static readonly Texture2D ToggleTex = ContentFinder<Texture2D>.Get("UI/Commands/DesirePower", false) ?? BaseContent.BadTex;

        /// <summary>
        /// Two-way link; each method here that changes it also updates the partner.
        /// </summary>
        public Building_VentDuct partner;
        public bool open = true;

        /// <summary>
        /// RatePassive is used unless each duct is powered or has no power comp, in which case
        /// RatePowered applies.
        /// </summary>
        private const float RatePassive = 2f;
        private const float RatePowered = 14f;
        private const int TransferInterval = 60;
        /// <summary>
        /// Upper bound on the heat moved in one interval, in either direction.
        /// </summary>
        private const float MaxMovePerTick = 4f;

        private CompPowerTrader powerTraderComp;

        public CompPowerTrader PowerTraderComp => powerTraderComp ?? (powerTraderComp = GetComp<CompPowerTrader>());

        public bool IsBasementSide
        {
            get
            {
                PocketMapParent pocket = Map?.Parent as PocketMapParent;
                return pocket != null && pocket.mapGenerator == PrivateBasementDefOf.PB_PrivateBasementMapGen;
            }
        }

        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            if (partner != null)
            {
                // Frees the partner so it can auto-link to another duct.
                partner.partner = null;
                partner = null;
            }
            if (PowerTraderComp != null)
            {
                // The draw is zeroed so the duct leaves no consumption behind.
                PowerTraderComp.PowerOutput = 0f;
            }
            base.DeSpawn(mode);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_References.Look(ref partner, "partner");
            Scribe_Values.Look(ref open, "open", true);
        }

        protected override void Tick()
        {
            base.Tick();
            // Linking, the power draw and the transfer all run once per 60-tick interval,
            // staggered by thing ID.
            if (!this.IsHashIntervalTick(TransferInterval)) return;

            if (partner == null)
            {
                TryAutoLink();
            }
            UpdatePowerDraw();
            DoTransferTick();
        }

        private void UpdatePowerDraw()
        {
            CompPowerTrader pw = PowerTraderComp;
            if (pw == null) return;

            // No draw by default; consumption only kicks in when a partner exists
            // and the player has opened the duct.
            float wanted = (open && partner != null && partner.Spawned) ? pw.Props.PowerConsumption : 0f;
            // Stored negative as consumption; a PowerConsumption of 200 gives an output of -200.
            pw.PowerOutput = -wanted;
        }

        private void TryAutoLink()
        {
            Map myMap = Map;
            if (myMap == null) return;

            Map targetMap = null;
            if (IsBasementSide)
            {
                targetMap = (myMap.Parent as PocketMapParent)?.sourceMap;
            }
            else
            {
                foreach (Map m in Find.Maps)
                {
                    if (m == myMap) continue;
                    // The surface side takes the first basement pocket map whose source is this
                    // map.
                    if (m.Parent is PocketMapParent pocket && pocket.mapGenerator == PrivateBasementDefOf.PB_PrivateBasementMapGen && pocket.sourceMap == myMap)
                    {
                        targetMap = m;
                        break;
                    }
                }
            }
            if (targetMap == null) return;

            // The first free duct of the same def is taken; ducts that are already paired are
            // skipped.
            foreach (Thing t in targetMap.listerThings.ThingsOfDef(def))
            {
                if (t is Building_VentDuct other && other != this && other.partner == null)
                {
                    partner = other;
                    other.partner = this;
                    return;
                }
            }
        }

        // Only the surface side drives the transfer, so the two halves do not double-apply.
        private bool IsTransferAuthority()
        {
            if (partner == null) return false;
            // When the ducts are on different levels the surface duct is the authority; its
            // basement partner gets false and does nothing.
            if (this.IsBasementSide != partner.IsBasementSide) return !this.IsBasementSide;
            // Both on the same side: fall back to thingID compare.
            return this.thingIDNumber < partner.thingIDNumber;
        }

        private void DoTransferTick()
        {
            if (!open || partner == null || !partner.Spawned) return;
            if (!IsTransferAuthority()) return;

            // Rooms are taken at each duct's own cell; two ducts in the same room give a zero gap
            // and stop at the threshold check below.
            Room a = this.GetRoom();
            Room b = partner.GetRoom();
            if (a == null || b == null) return;

            float diff = a.Temperature - b.Temperature;
            // Gaps under 0.05 degrees are ignored.
            if (Mathf.Abs(diff) < 0.05f) return;

            // True only when each duct is powered or lacks a power comp.
            bool bothPowered = (PowerTraderComp == null || PowerTraderComp.PowerOn)
                            && (partner.PowerTraderComp == null || partner.PowerTraderComp.PowerOn);

            float ratePerTick = bothPowered ? RatePowered : RatePassive;
            // For rooms at 30 and 10 degrees with 40 and 60 cells: powered gives 20*14/100 = 2.8,
            // passive gives 20*2/100 = 0.4; two 5-cell rooms powered give 28, which is clamped to
            // 4. Max(1, ...) keeps the divisor at least 1.
            float move = diff * ratePerTick / Mathf.Max(1, a.CellCount + b.CellCount);
            move = Mathf.Clamp(move, -MaxMovePerTick, MaxMovePerTick);

            // Equal and opposite pushes: the warmer room loses what the cooler one gains, and a
            // negative move reverses the direction.
            a.PushHeat(-move);
            b.PushHeat(move);
        }

        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (Gizmo gizmo in base.GetGizmos())
            {
                yield return gizmo;
            }

            yield return new Command_Toggle
            {
                icon = ToggleTex,
                defaultLabel = "PrivateBasement_VentDuct_Toggle".Translate(),
                isActive = IsToggleActive,
                toggleAction = ToggleOpen
            };

            if (DebugSettings.godMode)
            {
                yield return new Command_Action
                {
                    defaultLabel = "GodMode: Pair",
                    action = OpenPairSelector
                };
                yield return new Command_Action
                {
                    defaultLabel = "GodMode: Unpair",
                    action = Unpair
                };
            }
        }

        private bool IsToggleActive() => open;

        private void ToggleOpen()
        {
            open = !open;
            // The draw is updated at once instead of waiting for the next interval.
            UpdatePowerDraw();
        }

        private void OpenPairSelector()
        {
            List<FloatMenuOption> options = new List<FloatMenuOption>();
            foreach (Map m in Find.Maps)
            {
                foreach (Thing thing in m.listerThings.ThingsOfDef(def))
                {
                    // Offers every other duct of this def on any map, bound or free, on either
                    // level.
                    if (!(thing is Building_VentDuct other) || other == this) continue;
                    string boundInfo = other.partner == null ? "PrivateBasement_Pair_Free".Translate() : "PrivateBasement_Pair_Bound".Translate();
                    string label = "PrivateBasement_Pair_Candidate".Translate(other.IsBasementSide ? "PrivateBasement_Side_Basement".Translate() : "PrivateBasement_Side_Surface".Translate(), other.Position.ToString(), boundInfo);
                    options.Add(new FloatMenuOption(label, () => SetPair(other)));
                }
            }
            if (options.Count == 0)
            {
                Messages.Message("PrivateBasement_Pair_NoCandidates".Translate(), new TargetInfo(Position, Map, false), MessageTypeDefOf.RejectInput, false);
                return;
            }
            Find.WindowStack.Add(new FloatMenu(options));
        }

        private void SetPair(Building_VentDuct other)
        {
            if (other == null) return;
            // Previous partners on both sides are released before the new link so no stale
            // back-reference remains.
            if (this.partner != null && this.partner != other)
            {
                this.partner.partner = null;
            }
            if (other.partner != null && other.partner != this)
            {
                other.partner.partner = null;
            }
            this.partner = other;
            other.partner = this;
        }

        private void Unpair()
        {
            if (partner != null)
            {
                partner.partner = null;
                partner = null;
            }
        }

        public override string GetInspectString()
        {
            StringBuilder sb = new StringBuilder(base.GetInspectString());
            sb.AppendLineIfNotEmpty();
            sb.Append(open ? "PrivateBasement_VentDuct_StateOpen".Translate() : "PrivateBasement_VentDuct_StateClosed".Translate());
            if (partner == null)
            {
                sb.AppendLine();
                sb.Append("PrivateBasement_VentDuct_NoPartner".Translate());
            }
            else if (open)
            {
                Room a = this.GetRoom();
                Room b = partner.GetRoom();
                if (a != null && b != null)
                {
                    // The mode label uses the same both-powered test as the transfer, so Boosted
                    // here matches the rate actually applied.
                    bool bothPowered = (PowerTraderComp == null || PowerTraderComp.PowerOn)
                                    && (partner.PowerTraderComp == null || partner.PowerTraderComp.PowerOn);
                    sb.AppendLine();
                    sb.Append("PrivateBasement_VentDuct_Status".Translate(a.Temperature.ToStringTemperature("F1"), b.Temperature.ToStringTemperature("F1"), (bothPowered ? "PrivateBasement_VentDuct_Boosted" : "PrivateBasement_VentDuct_Passive").Translate()));
                }
            }
            return sb.ToString();
        }
    }
}
