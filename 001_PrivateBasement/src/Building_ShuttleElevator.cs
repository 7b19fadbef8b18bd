/*
 * Runs a two-pad lift: one pad stands on the surface map and its partner stands on a pocket map
 * built by the private basement generator. Each pad keeps a two-way partner link and a flag saying
 * whether the lift is on its side. A new surface pad creates and links its basement twin, and
 * unpaired pads retry linking every 60 ticks. A transfer, started from a colonist's job or
 * PerformTransfer, moves eligible things from the pad holding the lift to the other pad and then
 * flips both flags. Only the basement pad's power decides whether transfers work, because the
 * surface pad's power draw is set to zero at spawn.
 */
using RimWorld;
using RimWorld.Planet;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.Sound;

namespace PrivateBasement
{
    /// <summary>
    /// Placing the static graphic, texture and reflection fields on a class marked for startup
    /// construction makes them load once on the main thread while the game starts.
    /// </summary>
    [StaticConstructorOnStartup]
    public class Building_ShuttleElevator : Building
    {
        /// <summary>
        /// Two-way link to the pad on the other map. Every method that sets or clears it updates
        /// both sides, and it is saved as a reference, so the partner must also be saved.
        /// </summary>
        public Building_ShuttleElevator partner;

        /// <summary>
        /// True on the pad that currently holds the lift. PerformTransfer clears it on the source
        /// pad and sets it on the destination pad, and it picks which graphic is drawn.
        /// </summary>
        public bool liftIsHere;

        private static readonly Graphic GraphicWithLift =
            GraphicDatabase.Get<Graphic_Single>("Things/Building/PrivateBasement/IntakeElevator_WithLift",
                                                ShaderDatabase.DefaultShader, new Vector2(6f, 6f), Color.white);

        /// <summary>
        /// Same 6x6 size as the lift graphic, so swapping graphics after a transfer does not change
        /// the drawn footprint.
        /// </summary>
        private static readonly Graphic GraphicWithoutLift =
            GraphicDatabase.Get<Graphic_Single>("Things/Building/PrivateBasement/IntakeElevator_WithoutLift",
                                                ShaderDatabase.DefaultShader, new Vector2(6f, 6f), Color.white);

        /// <summary>
        /// Missing textures fall back to the game's bad-texture placeholder, so the gizmo still has
        /// an icon.
        /// </summary>
        private static readonly Texture2D TransferTex =
            ContentFinder<Texture2D>.Get("UI/Commands/EnterCave", false) ?? BaseContent.BadTex;

        private CompPowerTrader powerComp;

        /// <summary>
        /// Reflection handles used to swap a comp's properties and set its consumption. If either
        /// lookup fails it stays null, and ZeroOutPowerRequirement then does nothing.
        /// </summary>
        private static readonly FieldInfo F_ThingComp_props = typeof(ThingComp).GetField("props", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        private static readonly FieldInfo F_CompProperties_basePowerConsumption = typeof(CompProperties_Power).GetField("basePowerConsumption", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        public override Graphic Graphic
        {
            get
            {
                // An unspawned pad (a blueprint, or one being carried or built) uses the def's
                // graphic, because liftIsHere only means something on a map.
                if (!Spawned)
                {
                    return base.Graphic;
                }

                if (!liftIsHere)
                {
                    return GraphicWithoutLift;
                }

                return GraphicWithLift;
            }
        }

        /// <summary>
        /// The comp is looked up on first use and cached. A pad without CompPowerTrader keeps
        /// looking it up and getting null.
        /// </summary>
        public CompPowerTrader PowerComp => powerComp ?? (powerComp = GetComp<CompPowerTrader>());

        /// <summary>
        /// A pad with no power comp counts as powered.
        /// </summary>
        public bool Powered => PowerComp == null || PowerComp.PowerOn;

        public bool IsBasementSide => IsBasementMap(Map);

        /// <summary>
        /// Returns whichever of the pair sits on a basement map. It is null when this pad is on the
        /// surface and has no basement partner.
        /// </summary>
        private Building_ShuttleElevator BasementSide
        {
            get
            {
                if (IsBasementSide)
                {
                    return this;
                }

                if (partner != null && partner.IsBasementSide)
                {
                    return partner;
                }

                return null;
            }
        }

        /// <summary>
        /// Only the basement pad's power matters for transfers. With no basement pad in the pair
        /// this is false, and a basement pad without a power comp counts as powered.
        /// </summary>
        public bool BasementPowered
        {
            get
            {
                Building_ShuttleElevator basementSide = BasementSide;
                if (basementSide == null)
                {
                    return false;
                }

                return basementSide.PowerComp == null || basementSide.PowerComp.PowerOn;
            }
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            // A fresh pad starts with the lift on the surface side. Loaded pads keep the saved
            // flag, so the lift position survives saving.
            if (!respawningAfterLoad)
            {
                liftIsHere = !IsBasementSide;
            }

            // Only a fresh, unpaired pad builds a twin. Loaded pads rely on the saved reference or
            // on TryAutoReconnect in Tick.
            if (!respawningAfterLoad && partner == null)
            {
                TryAutoPair(map);
            }

            // This runs on every spawn, loading included, because the zero-consumption properties
            // are placed only on this pad's comp instance.
            if (!IsBasementSide)
            {
                ZeroOutPowerRequirement();
            }
        }

        /// <summary>
        /// Gives this pad's power comp a new properties object with zero base consumption and no
        /// rain short-circuit or power transmission. The def's shared properties are left
        /// unchanged. It returns early if the comp or either reflection handle is missing, or if
        /// consumption is already zero, so running it twice does nothing.
        /// </summary>
        private void ZeroOutPowerRequirement()
        {
            CompPowerTrader comp = PowerComp;
            if (comp == null || F_ThingComp_props == null || F_CompProperties_basePowerConsumption == null)
            {
                return;
            }

            CompProperties_Power original = comp.Props;
            // GetValue returns a boxed float. The null fallback to 0f keeps the unboxing cast
            // valid, and an existing zero means the swap was already done.
            if (original != null && (float)(F_CompProperties_basePowerConsumption.GetValue(original) ?? 0f) == 0f)
            {
                return;
            }

            // The comp class is copied from the old properties when they exist, so the comp keeps
            // its type information. Without old properties it falls back to CompPowerTrader.
            CompProperties_Power clone = new CompProperties_Power
            {
                compClass = original?.compClass ?? typeof(CompPowerTrader),
                shortCircuitInRain = false,
                transmitsPower = false
            };
            F_CompProperties_basePowerConsumption.SetValue(clone, 0f);
            F_ThingComp_props.SetValue(comp, clone);
            // The comp is switched on straight away, so the pad reads as powered without waiting
            // for the power net to update.
            comp.PowerOn = true;
        }

        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            // Clearing both ends first leaves the remaining pad unpaired rather than pointing at a
            // despawned building. It can then link to a new pad through TryAutoReconnect.
            if (partner != null)
            {
                partner.partner = null;
                partner = null;
            }

            base.DeSpawn(mode);
        }

        protected override void Tick()
        {
            base.Tick();
            // Hit points are reset to the maximum on every tick for defs that use them, so damage
            // never lasts past a tick.
            if (def.useHitPoints && HitPoints < MaxHitPoints)
            {
                HitPoints = MaxHitPoints;
            }

            // IsHashIntervalTick spreads the 60-tick check across pads by their ID, so not every
            // unpaired pad scans the maps on the same tick.
            if (this.IsHashIntervalTick(60) && partner == null)
            {
                TryAutoReconnect();
            }
        }

        /// <summary>
        /// Finds the map on the other side and links to the first unpaired pad of the same def
        /// found there. A basement pad looks at its pocket map's source map. A surface pad looks
        /// for a basement pocket map whose source is this map. It changes nothing if no such map or
        /// no free pad exists.
        /// </summary>
        private void TryAutoReconnect()
        {
            Map map = Map;
            if (map == null)
            {
                return;
            }

            Map other = null;
            if (IsBasementSide)
            {
                PocketMapParent pocket = map.Parent as PocketMapParent;
                other = pocket?.sourceMap;
            }
            else
            {
                foreach (Map candidate in Find.Maps)
                {
                    if (candidate == map)
                    {
                        continue;
                    }

                    if (candidate.Parent is PocketMapParent p && p.mapGenerator == PrivateBasementDefOf.PB_PrivateBasementMapGen && p.sourceMap == map)
                    {
                        other = candidate;
                        break;
                    }
                }
            }

            if (other == null)
            {
                return;
            }

            foreach (Thing thing in other.listerThings.ThingsOfDef(def))
            {
                if (thing is Building_ShuttleElevator e && e != this && e.partner == null)
                {
                    partner = e;
                    e.partner = this;
                    return;
                }
            }
        }

        /// <summary>
        /// The partner is saved by reference and the lift flag as a value that defaults to false.
        /// After loading, the references resolve once both maps are loaded.
        /// </summary>
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_References.Look(ref partner, "partner");
            Scribe_Values.Look(ref liftIsHere, "liftIsHere", false);
        }

        /// <summary>
        /// Places a twin on a basement map for a new surface pad. It uses the first map in
        /// Find.Maps made by the basement generator, whatever its source map, and gives up silently
        /// if there is none. If no spot is found at any step, the player gets a rejection message
        /// and the pad stays unpaired.
        /// </summary>
        private void TryAutoPair(Map map)
        {
            if (IsBasementMap(map))
            {
                return;
            }

            Map basement = Find.Maps.FirstOrDefault(m => m.Parent is PocketMapParent p && p.mapGenerator == PrivateBasementDefOf.PB_PrivateBasementMapGen);
            if (basement == null)
            {
                return;
            }

            // Maps the pad's position through the offset between map centers. For example, with
            // the basement center at (50,0,50) and the surface center at (125,0,125), the offset
            // is (-75,0,-75), so a pad at (130,0,140) aims for (55,0,65).
            IntVec3 offset = basement.Center - map.Center;
            IntVec3 mirrored = Position + offset;
            IntVec3 spot = TryAcceptSpot(basement, mirrored, def);
            if (spot == IntVec3.Invalid)
            {
                spot = FindFreeSpot(basement, mirrored, def);
            }

            // The last fallback searches around the basement's exit hatch, if one exists.
            if (spot == IntVec3.Invalid)
            {
                Thing exitHatch = basement.listerThings.ThingsOfDef(PrivateBasementDefOf.PB_BasementHatchExit).FirstOrDefault();
                if (exitHatch != null)
                {
                    spot = FindFreeSpot(basement, exitHatch.Position, def);
                }
            }

            if (spot == IntVec3.Invalid)
            {
                Messages.Message("PrivateBasement_ShuttleElevator_NoBasementSpot".Translate(), new TargetInfo(Position, map), MessageTypeDefOf.RejectInput, false);
                return;
            }

            // The twin uses the same def and stuff as this pad. If the made thing is not this
            // class, pairing is dropped without a message.
            if (!(ThingMaker.MakeThing(def, Stuff) is Building_ShuttleElevator partnerElevator))
            {
                return;
            }

            partnerElevator.SetFaction(Faction, null);
            // The twin is always placed facing north, matching the rotation the placement checks
            // used.
            GenSpawn.Spawn(partnerElevator, spot, basement, Rot4.North);
            partner = partnerElevator;
            partnerElevator.partner = this;
        }

        private static bool IsBasementMap(Map map)
        {
            return map?.Parent is PocketMapParent p && p.mapGenerator == PrivateBasementDefOf.PB_PrivateBasementMapGen;
        }

        /// <summary>
        /// Returns the cell itself if it is in bounds and a north-facing blueprint of the def could
        /// be placed there. Otherwise it returns IntVec3.Invalid, which callers use as "not found".
        /// </summary>
        private static IntVec3 TryAcceptSpot(Map map, IntVec3 cell, ThingDef forDef)
        {
            if (!cell.InBounds(map))
            {
                return IntVec3.Invalid;
            }

            AcceptanceReport report = GenConstruct.CanPlaceBlueprintAt(forDef, cell, Rot4.North, map);
            return report.Accepted ? cell : IntVec3.Invalid;
        }

        /// <summary>
        /// Searches with growing radii from 4 up to 30 and returns the first cell that accepts a
        /// north-facing blueprint. Each RadialCellsAround pass covers the whole disc up to r, not
        /// counting the center, so nearer cells are tried before farther ones. It returns Invalid
        /// if no cell within 30 works.
        /// </summary>
        private static IntVec3 FindFreeSpot(Map map, IntVec3 around, ThingDef forDef)
        {
            for (int r = 4; r <= 30; r++)
            {
                foreach (IntVec3 cell in GenRadial.RadialCellsAround(around, r, false))
                {
                    if (!cell.InBounds(map))
                    {
                        continue;
                    }

                    AcceptanceReport report = GenConstruct.CanPlaceBlueprintAt(forDef, cell, Rot4.North, map);
                    if (report.Accepted)
                    {
                        return cell;
                    }
                }
            }

            return IntVec3.Invalid;
        }

        /// <summary>
        /// Looks at this pad first, so if both flags are set this pad counts as the lift side. It
        /// is null when neither pad has the flag.
        /// </summary>
        public Building_ShuttleElevator LiftSide
        {
            get
            {
                if (liftIsHere)
                {
                    return this;
                }

                if (partner != null && partner.liftIsHere)
                {
                    return partner;
                }

                return null;
            }
        }

        /// <summary>
        /// The pad opposite the lift, reached through the lift pad's own partner link. This works
        /// whichever pad it is called on.
        /// </summary>
        public Building_ShuttleElevator EmptySide
        {
            get
            {
                return LiftSide?.partner;
            }
        }

        /// <summary>
        /// Checks in order and reports the first failure as a translated reason: a partner that is
        /// missing or unspawned, an unpowered basement, no lift on either pad, then a building on
        /// the destination pad. For a blocked pad the reason gets the blocker's label in
        /// parentheses.
        /// </summary>
        public bool CanTransferNow(out string reason)
        {
            reason = null;
            if (partner == null || !partner.Spawned)
            {
                reason = "PrivateBasement_ShuttleElevator_NoPartner".Translate();
                return false;
            }

            if (!BasementPowered)
            {
                reason = "PrivateBasement_ShuttleElevator_NoPower".Translate();
                return false;
            }

            Building_ShuttleElevator lift = LiftSide;
            Building_ShuttleElevator empty = EmptySide;
            if (lift == null || empty == null)
            {
                reason = "PrivateBasement_ShuttleElevator_NoPartner".Translate();
                return false;
            }

            if (!empty.IsPadClear(out string blocker))
            {
                reason = "PrivateBasement_ShuttleElevator_PartnerBlocked".Translate() + (blocker.NullOrEmpty() ? "" : " (" + blocker + ")");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Hatches, the utility bridge and intake elevators are never carried. Items and plants
        /// always are. Pawns and buildings are carried only if they have no faction or belong to
        /// the player, and any other category stays put.
        /// </summary>
        private static bool IsTransferable(Thing t)
        {
            if (t.def == PrivateBasementDefOf.PB_BasementHatch || t.def == PrivateBasementDefOf.PB_BasementHatchExit || t.def == PrivateBasementDefOf.PB_UtilityBridge ||
                t.def == PrivateBasementDefOf.PB_IntakeElevator)
            {
                return false;
            }

            switch (t.def.category)
            {
                case ThingCategory.Item:
                case ThingCategory.Plant:
                    return true;
                case ThingCategory.Pawn:
                case ThingCategory.Building:
                    return t.Faction == null || t.Faction == Faction.OfPlayer;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Collects every transferable thing standing on any cell of this pad's footprint. A
        /// multi-cell thing shows up on several cells, so the Contains check adds it only once. The
        /// list is in cell order and the count matches its length.
        /// </summary>
        private int CollectPadContents(out List<Thing> things)
        {
            things = new List<Thing>();
            foreach (IntVec3 cell in OccupiedRect())
            {
                foreach (Thing thing in Map.GetThingList(cell))
                {
                    if (thing == this || !IsTransferable(thing) || things.Contains(thing))
                    {
                        continue;
                    }

                    things.Add(thing);
                }
            }

            return things.Count;
        }

        public bool IsPadClear()
        {
            return IsPadClear(out _);
        }

        /// <summary>
        /// Only buildings other than the pad itself block the pad. Pawns, items and plants do not.
        /// The first building found is named by its label and defName for the reason message.
        /// </summary>
        public bool IsPadClear(out string blocker)
        {
            blocker = null;
            foreach (IntVec3 cell in OccupiedRect())
            {
                foreach (Thing thing in Map.GetThingList(cell))
                {
                    if (thing != this && thing.def.category == ThingCategory.Building)
                    {
                        blocker = thing.LabelCap + " (" + thing.def.defName + ")";
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Works from whichever pad holds the lift, not necessarily the one it is called on, so
        /// either pad can start it. It returns false and shows the reason if the checks fail.
        /// Otherwise it returns true even if nothing moved.
        /// </summary>
        public bool PerformTransfer()
        {
            if (!CanTransferNow(out string reason))
            {
                if (!reason.NullOrEmpty())
                {
                    Messages.Message(reason, new TargetInfo(Position, Map), MessageTypeDefOf.RejectInput, false);
                }

                return false;
            }

            Building_ShuttleElevator from = LiftSide;
            Building_ShuttleElevator to = EmptySide;
            from.CollectPadContents(out List<Thing> things);

            Map fromMap = from.Map;
            Map toMap = to.Map;
            // Every thing keeps its place relative to the pad. For example, with the source pad at
            // (100,0,100) and the destination at (40,0,60), the shift is (-60,0,-40), so an item
            // at (101,0,99) lands at (41,0,59).
            IntVec3 shift = to.Position - from.Position;
            int moved = 0;
            foreach (Thing t in things)
            {
                // A thing collected earlier may have been despawned by the time its turn comes, so
                // it is skipped and not counted.
                if (!t.Spawned)
                {
                    continue;
                }

                IntVec3 target = t.Position + shift;
                if (!target.InBounds(toMap))
                {
                    continue;
                }

                // The rotation is read before DeSpawn, so the thing keeps its facing when it is
                // spawned again.
                Rot4 rot = t.Rotation;
                t.DeSpawn(DestroyMode.WillReplace);
                // VanishOrMoveAside lets the spawn deal with whatever already occupies the target
                // cells, so non-building clutter on the destination pad does not stop the move.
                GenSpawn.Spawn(t, target, toMap, rot, WipeMode.VanishOrMoveAside);
                moved++;
            }

            // The flags are flipped and both meshes are marked dirty, so each pad redraws with the
            // matching lift graphic on its own map.
            from.liftIsHere = false;
            to.liftIsHere = true;
            from.DirtyMapMesh(fromMap);
            to.DirtyMapMesh(toMap);
            PlayTransferEffects(from, to);
            Messages.Message("PrivateBasement_ShuttleElevator_Transferred".Translate(moved), new LookTargets(new[]
                                                                                                      {
                                                                                                          new TargetInfo(to.Position, toMap), new TargetInfo(from.Position, fromMap)
                                                                                                      }),
                             MessageTypeDefOf.PositiveEvent, false);
            return true;
        }

        /// <summary>
        /// Throws dust and sparks on every other footprint cell by index parity, which is half the
        /// cells, on both pads. It then adds smoke at each pad's position and plays leaving,
        /// landing and opening sounds.
        /// </summary>
        private static void PlayTransferEffects(Building_ShuttleElevator from, Building_ShuttleElevator to)
        {
            Map fromMap = from.Map;
            Map toMap = to.Map;
            int i = 0;
            foreach (IntVec3 cell in from.OccupiedRect())
            {
                if ((i++ & 1) != 0)
                {
                    continue;
                }

                FleckMaker.ThrowDustPuff(cell.ToVector3Shifted(), fromMap, 1.4f);
                FleckMaker.ThrowMicroSparks(cell.ToVector3Shifted(), fromMap);
            }

            i = 0;
            foreach (IntVec3 cell in to.OccupiedRect())
            {
                if ((i++ & 1) != 0)
                {
                    continue;
                }

                FleckMaker.ThrowDustPuff(cell.ToVector3Shifted(), toMap, 1.4f);
                FleckMaker.ThrowMicroSparks(cell.ToVector3Shifted(), toMap);
            }

            FleckMaker.ThrowSmoke(from.Position.ToVector3Shifted(), fromMap, 2.5f);
            FleckMaker.ThrowSmoke(to.Position.ToVector3Shifted(), toMap, 2.5f);
            PlayOneShotSafe("DropPod_Leaving", from.Position, fromMap);
            PlayOneShotSafe("DropPod_Land", to.Position, toMap);
            PlayOneShotSafe("DropPod_Open", to.Position, toMap);
        }

        /// <summary>
        /// Uses the silent-fail def lookup and skips the sound if the def is missing, so a missing
        /// sound causes no error.
        /// </summary>
        private static void PlayOneShotSafe(string defName, IntVec3 cell, Map map)
        {
            SoundDef soundDef = DefDatabase<SoundDef>.GetNamedSilentFail(defName);
            if (soundDef == null)
            {
                return;
            }

            soundDef.PlayOneShot(new TargetInfo(cell, map));
        }

        /// <summary>
        /// Lists every other pad of this def on every map, bound or free, with its side and
        /// position. Choosing one calls SetPair. If there are no candidates, a message is shown
        /// instead of an empty menu.
        /// </summary>
        private void OpenPairSelector()
        {
            List<FloatMenuOption> options = new List<FloatMenuOption>();
            foreach (Map map in Find.Maps)
            {
                foreach (Thing thing in map.listerThings.ThingsOfDef(def))
                {
                    if (!(thing is Building_ShuttleElevator other) || other == this)
                    {
                        continue;
                    }

                    string binding = other.partner == null ? "PrivateBasement_Pair_Free".Translate() : "PrivateBasement_Pair_Bound".Translate();
                    string label = "PrivateBasement_Pair_Candidate".Translate(other.IsBasementSide ? "PrivateBasement_Side_Basement".Translate() : "PrivateBasement_Side_Surface".Translate(),
                                                                              other.Position.ToString(), binding);
                    options.Add(new FloatMenuOption(label, () => SetPair(other), MenuOptionPriority.Default));
                }
            }

            if (options.Count == 0)
            {
                Messages.Message("PrivateBasement_Pair_NoCandidates".Translate(), new TargetInfo(Position, Map), MessageTypeDefOf.RejectInput, false);
                return;
            }

            Find.WindowStack.Add(new FloatMenu(options));
        }

        /// <summary>
        /// Breaks both existing links before joining the two pads, so no third pad is left pointing
        /// at either one. For example, with A paired to B and C paired to D, pairing A with C
        /// leaves B and D unpaired.
        /// </summary>
        private void SetPair(Building_ShuttleElevator other)
        {
            if (other == null)
            {
                return;
            }

            if (partner != null && partner != other)
            {
                partner.partner = null;
            }

            if (other.partner != null && other.partner != this)
            {
                other.partner.partner = null;
            }

            partner = other;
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

        public override IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn selPawn)
        {
            foreach (FloatMenuOption option in base.GetFloatMenuOptions(selPawn))
            {
                yield return option;
            }

            // Only player-controlled colonists get the operate option.
            if (selPawn == null)
            {
                yield break;
            }

            if (!selPawn.IsColonistPlayerControlled)
            {
                yield break;
            }

            // A failed check shows a greyed-out option with the reason, because its action is
            // null, instead of hiding it.
            if (!CanTransferNow(out string reason))
            {
                yield return new FloatMenuOption("PrivateBasement_ShuttleElevator_Operate".Translate() + ": " + reason, null);
                yield break;
            }

            // Reach is checked against the interaction cell and allows some danger, the same as
            // OrderTransferJob.
            if (!selPawn.CanReach(this, PathEndMode.InteractionCell, Danger.Some))
            {
                yield return new FloatMenuOption("PrivateBasement_ShuttleElevator_Operate".Translate() + ": " + "PrivateBasement_ShuttleElevator_CannotReach".Translate(), null);
                yield break;
            }

            yield return new FloatMenuOption("PrivateBasement_ShuttleElevator_Operate".Translate(), () =>
                                                                                                   {
                                                                                                       Job job = JobMaker.MakeJob(PrivateBasementDefOf.PB_OperateShuttleElevator, this);
                                                                                                       selPawn.jobs.TryTakeOrderedJob(job, JobTag.Misc);
                                                                                                   });
        }

        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (Gizmo gizmo in base.GetGizmos())
            {
                yield return gizmo;
            }

            // The operate gizmo's description names the partner, or a dash when the pad is
            // unpaired. Its action goes through OrderTransferJob, which needs a colonist selected
            // along with the pad.
            yield return new Command_Action
                         {
                             defaultLabel = "PrivateBasement_ShuttleElevator_Operate".Translate(),
                             defaultDesc = "PrivateBasement_ShuttleElevator_InspectPartner".Translate(partner == null ? "—" : partner.LabelCap),
                             icon = TransferTex,
                             action = OrderTransferJob
                         };

            yield return new Command_Action
                         {
                             defaultLabel = "PrivateBasement_ShuttleElevator_JumpPartner".Translate(),
                             action = delegate { CameraJumper.TryJumpAndSelect(partner); }
                         };

            // Manual pair and unpair commands appear only in god mode.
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

        /// <summary>
        /// Shows one status line, with a missing partner first, then basement power, then ready.
        /// Whether the pad is blocked is not shown here, so "ready" can still lead to a blocked
        /// transfer.
        /// </summary>
        public override string GetInspectString()
        {
            StringBuilder sb = new StringBuilder(base.GetInspectString());
            sb.AppendLineIfNotEmpty();
            if (partner == null)
            {
                sb.Append("PrivateBasement_ShuttleElevator_NoPartner".Translate());
            }
            else if (!BasementPowered)
            {
                sb.Append("PrivateBasement_ShuttleElevator_NoPower".Translate());
            }
            else
            {
                sb.Append("PrivateBasement_ShuttleElevator_Ready".Translate());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Uses the first player-controlled colonist in the current selection and runs the same
        /// checks as the float menu. Each failure gets a message. The null fallback keeps Messages
        /// from getting a null reason.
        /// </summary>
        private void OrderTransferJob()
        {
            Pawn pawn = Find.Selector.SelectedObjects.OfType<Pawn>().FirstOrDefault(p => p.IsColonistPlayerControlled);
            if (pawn == null)
            {
                Messages.Message("PrivateBasement_ShuttleElevator_SelectColonist".Translate(), new TargetInfo(Position, Map), MessageTypeDefOf.RejectInput, false);
                return;
            }

            if (!CanTransferNow(out string reason))
            {
                Messages.Message(reason ?? "", new TargetInfo(Position, Map), MessageTypeDefOf.RejectInput, false);
                return;
            }

            if (!pawn.CanReach(this, PathEndMode.InteractionCell, Danger.Some))
            {
                Messages.Message("PrivateBasement_ShuttleElevator_CannotReach".Translate(), new TargetInfo(Position, Map), MessageTypeDefOf.RejectInput, false);
                return;
            }

            Job job = JobMaker.MakeJob(PrivateBasementDefOf.PB_OperateShuttleElevator, this);
            pawn.jobs.TryTakeOrderedJob(job, JobTag.Misc);
        }
    }
}
