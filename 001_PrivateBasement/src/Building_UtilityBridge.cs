/*
 * Pairs a bridge on the surface map with one in the linked private-basement pocket map and moves
 * electricity between them. Every 60 ticks an unpaired bridge links to the first free bridge of
 * the same def on the other level, and then the transfer step runs. In that step the sending side
 * draws transferWatts as consumption, and its partner produces the same amount while the sender is
 * powered. State, rate and pairing are copied to the partner by the setters here, and unpairing
 * clears both sides. A static hook lets other code move pipe resources at the same moment.
 */
using System;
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
    public class Building_UtilityBridge : Building
    {
        /// <summary>
        /// Watt values offered by the transfer-rate menu.
        /// </summary>
        private static readonly int[] RatePresets = { 1000, 2000, 5000, 10000, 25000, 50000, 100000 };
        private static readonly Texture2D ToggleTex = ContentFinder<Texture2D>.Get("UI/Commands/DesirePower", false) ?? BaseContent.BadTex;

        /// <summary>
        /// The link is kept two-way: every method here that sets or clears it also updates the
        /// partner's back-reference.
        /// </summary>
        public Building_UtilityBridge partner;
        public UtilityBridgeState state;
        /// <summary>
        /// Only read by the inspect string; no method here assigns it.
        /// </summary>
        public string resourceDefName;
        public int transferWatts = 1000;

        /// <summary>
        /// Called on each transfer from the sending side with (sender, receiver), after power
        /// outputs are set; when it is null, no pipe transfer happens.
        /// </summary>
        public static Action<Building_UtilityBridge, Building_UtilityBridge> PipeTransferHook;

        private CompPowerTrader powerTraderComp;

        /// <summary>
        /// Cached after the first lookup; when the def has no power trader comp it stays null and
        /// the power steps are skipped.
        /// </summary>
        public CompPowerTrader PowerTraderComp => powerTraderComp ?? (powerTraderComp = GetComp<CompPowerTrader>());

        public bool IsBasementSide
        {
            get
            {
                PocketMapParent pocket = Map?.Parent as PocketMapParent;
                // True only for a pocket map built by this mod's basement generator, so bridges in
                // any other pocket map count as surface side.
                return pocket != null && pocket.mapGenerator == PrivateBasementDefOf.PB_PrivateBasementMapGen;
            }
        }

        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            if (partner != null)
            {
                // Clearing the partner's back-reference lets it auto-link again on its next
                // interval.
                partner.partner = null;
                partner = null;
            }
            base.DeSpawn(mode);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_References.Look(ref partner, "partner");
            Scribe_Values.Look(ref state, "state", UtilityBridgeState.Off);
            Scribe_Values.Look(ref resourceDefName, "resourceDefName");
            Scribe_Values.Look(ref transferWatts, "transferWatts", 1000);
        }

        protected override void Tick()
        {
            base.Tick();
            if (this.IsHashIntervalTick(60))
            {
                if (partner == null)
                {
                    // Linking first means a new pair can transfer on the same interval.
                    TryAutoLink();
                }
                DoTransferTick();
            }
        }

        private void TryAutoLink()
        {
            Map myMap = Map;
            if (myMap == null) return;

            Map targetMap = null;
            if (IsBasementSide)
            {
                // The basement side targets its own source map; the surface side takes the first
                // basement pocket map whose source is this map.
                targetMap = (myMap.Parent as PocketMapParent)?.sourceMap;
            }
            else
            {
                foreach (Map m in Find.Maps)
                {
                    if (m == myMap) continue;
                    if (m.Parent is PocketMapParent pocket && pocket.mapGenerator == PrivateBasementDefOf.PB_PrivateBasementMapGen && pocket.sourceMap == myMap)
                    {
                        targetMap = m;
                        break;
                    }
                }
            }
            if (targetMap == null) return;

            // Takes the first free bridge of the same def, skipping any that are already bound, so
            // auto-linking never takes a bridge away from an existing pair. Linking goes through
            // SetPair, so the new partner takes this bridge's state and rate.
            foreach (Thing t in targetMap.listerThings.ThingsOfDef(def))
            {
                if (t is Building_UtilityBridge other && other != this && other.partner == null)
                {
                    SetPair(other);
                    return;
                }
            }
        }

        private void DoTransferTick()
        {
            // With no transfer the output is zeroed so a stale draw or supply does not remain.
            if (state == UtilityBridgeState.Off || partner == null || !partner.Spawned)
            {
                if (PowerTraderComp != null) PowerTraderComp.PowerOutput = 0f;
                return;
            }

            bool toSurface = state == UtilityBridgeState.ToSurface;
            // For example, with state ToSurface and this bridge underground, this bridge is the
            // sender and the surface partner receives; the other non-Off state reverses the roles.
            Building_UtilityBridge sender = toSurface ? (IsBasementSide ? this : partner) : (IsBasementSide ? partner : this);
            Building_UtilityBridge receiver = sender == this ? partner : this;

            // Only the sender writes both power outputs, so the receiver's own tick returns here
            // and the pair is not set twice per interval.
            if (sender != this) return;

            CompPowerTrader senderPower = sender.PowerTraderComp;
            CompPowerTrader receiverPower = receiver.PowerTraderComp;
            if (senderPower != null && receiverPower != null)
            {
                // A negative output is consumption on the sender's grid; at 5000 W the sender
                // shows -5000 and the receiver +5000, or 0 while the sender has no power.
                senderPower.PowerOutput = -sender.transferWatts;
                receiverPower.PowerOutput = senderPower.PowerOn ? sender.transferWatts : 0f;
            }

            PipeTransferHook?.Invoke(sender, receiver);
        }

        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (Gizmo gizmo in base.GetGizmos())
            {
                yield return gizmo;
            }

            yield return new Command_Action
            {
                icon = ToggleTex,
                defaultLabel = "PrivateBasement_UtilityBridge_CycleState".Translate(),
                defaultDesc = ("PrivateBasement_UtilityBridge_State_" + state.ToString()).Translate(),
                action = CycleState
            };
            yield return new Command_Action
            {
                defaultLabel = "PrivateBasement_UtilityBridge_TransferRate".Translate(),
                defaultDesc = string.Format("{0:N0} W", transferWatts),
                action = OpenTransferRateMenu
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

        private void OpenPairSelector()
        {
            List<FloatMenuOption> options = new List<FloatMenuOption>();
            foreach (Map m in Find.Maps)
            {
                foreach (Thing thing in m.listerThings.ThingsOfDef(def))
                {
                    if (!(thing is Building_UtilityBridge other) || other == this) continue;
                    // Every other bridge of this def on every map is listed, including bound ones
                    // and ones on the same level; the label shows the level, the position and
                    // whether the bridge is bound.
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

        private void SetPair(Building_UtilityBridge other)
        {
            if (other == null) return;
            // Both sides' previous partners are released before linking, so no third bridge keeps
            // a back-reference to either of them.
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
            // The chosen bridge takes this bridge's state and rate.
            other.state = this.state;
            other.transferWatts = this.transferWatts;
        }

        private void OpenTransferRateMenu()
        {
            List<FloatMenuOption> options = new List<FloatMenuOption>();
            foreach (int watts in RatePresets)
            {
                // Shows the watts with thousands grouping, for example 25000 as "25,000 W" under a
                // culture that uses commas.
                options.Add(new FloatMenuOption(string.Format("{0:N0} W", watts), () => SetTransferRate(watts)));
            }
            Find.WindowStack.Add(new FloatMenu(options));
        }

        private void SetTransferRate(int rate)
        {
            transferWatts = rate;
            if (partner != null)
            {
                partner.transferWatts = rate;
            }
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
            // The key is built from the enum name, so each state value needs a matching
            // translation key.
            sb.Append(("PrivateBasement_UtilityBridge_State_" + state.ToString()).Translate());
            if (!resourceDefName.NullOrEmpty())
            {
                sb.AppendLine();
                sb.Append("PrivateBasement_UtilityBridge_Resource".Translate(resourceDefName));
            }
            if (partner == null)
            {
                sb.AppendLine();
                sb.Append("PrivateBasement_UtilityBridge_NoPartner".Translate());
            }
            return sb.ToString();
        }

        private void CycleState()
        {
            // Steps through the first three enum values and wraps from 2 back to 0; the partner
            // gets the same value so both sides agree on which one sends.
            UtilityBridgeState next = (UtilityBridgeState)(((int)state + 1) % 3);
            this.state = next;
            if (partner != null)
            {
                partner.state = next;
            }
        }
    }
}
