/*
 * A save-wide component with three jobs. Every 250 ticks it adds time for free colonists spawned
 * on basement maps and grants the bunker-dweller trait at a threshold. It also lets a key binding
 * switch the view between the surface and its basement. Per-pawn counts live in basementTicks,
 * which is saved with the game. A static IsActive check reports the isPrivateBasementGame flag.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace PrivateBasement
{
    public class PrivateBasementGameComponent : GameComponent
    {
        public bool isPrivateBasementGame = false;

        /// <summary>
        /// At 250 ticks per check, the threshold takes 900000 / 250 = 3600 checks spent on a
        /// basement map.
        /// </summary>
        private const int BunkerDwellerThresholdTicks = 900000;
        private const int CheckInterval = 250;

        /// <summary>
        /// The count does not need to be continuous. Leaving the basement pauses it without
        /// resetting it, and an entry is removed only when the trait is granted.
        /// </summary>
        public Dictionary<Pawn, int> basementTicks = new Dictionary<Pawn, int>();
        /// <summary>
        /// These are scratch lists that Scribe_Collections uses to save and load the dictionary as
        /// a list of pawns and a list of counts.
        /// </summary>
        private List<Pawn> _tmpPawns;
        private List<int> _tmpTicks;

        public PrivateBasementGameComponent(Game game) { }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref isPrivateBasementGame, "isPrivateBasementGame", false);
            // Pawns are saved as references, so each key resolves to the live pawn after loading.
            Scribe_Collections.Look(ref basementTicks, "basementTicks",
                LookMode.Reference, LookMode.Value, ref _tmpPawns, ref _tmpTicks);
            // An older save with no basementTicks entry loads as null, so an empty dictionary is
            // created.
            if (Scribe.mode == LoadSaveMode.PostLoadInit && basementTicks == null)
                basementTicks = new Dictionary<Pawn, int>();
        }

        public override void GameComponentOnGUI()
        {
            base.GameComponentOnGUI();
            // An unbound key def skips the shortcut and avoids a null reference on every GUI call.
            if (PrivateBasementDefOf.PB_QuickSwapMap == null) return;
            if (PrivateBasementDefOf.PB_QuickSwapMap.KeyDownEvent)
            {
                QuickSwapMap();
                // Using the event stops other GUI code from handling the same key press again.
                Event.current.Use();
            }
        }

        private static void QuickSwapMap()
        {
            var current = Find.CurrentMap;
            if (current == null) return;

            Map target = null;

            var currentParent = current.Parent as PocketMapParent;
            // From a basement, the target is the surface map it was built from. From anywhere
            // else, it is the first basement whose source is the current map.
            if (currentParent != null && currentParent.mapGenerator == PrivateBasementDefOf.PB_PrivateBasementMapGen)
            {
                target = currentParent.sourceMap;
            }
            else
            {
                var maps = Find.Maps;
                for (int i = 0; i < maps.Count; i++)
                {
                    var m = maps[i];
                    var parent = m.Parent as PocketMapParent;
                    if (parent != null &&
                        parent.mapGenerator == PrivateBasementDefOf.PB_PrivateBasementMapGen &&
                        parent.sourceMap == current)
                    {
                        target = m;
                        break;
                    }
                }
            }

            if (target == null) return;

            // The view switches even when no hatch is found; only the camera jump depends on
            // finding one.
            Current.Game.CurrentMap = target;
            // The entry hatch is looked for first, then the exit hatch, so the camera centres on
            // whichever of the two exists on the target map.
            var hatch = target.listerThings.ThingsOfDef(PrivateBasementDefOf.PB_BasementHatch).FirstOrDefault()
                     ?? target.listerThings.ThingsOfDef(PrivateBasementDefOf.PB_BasementHatchExit).FirstOrDefault();
            if (hatch != null)
                Find.CameraDriver.JumpToCurrentMapLoc(hatch.Position);
        }

        public override void GameComponentTick()
        {
            base.GameComponentTick();
            // Work happens only on ticks divisible by 250, which keeps the loop over maps and
            // pawns infrequent.
            if (Find.TickManager.TicksGame % CheckInterval != 0) return;

            // If the trait def is missing, no time is tracked at all.
            var traitDef = DefDatabase<TraitDef>.GetNamedSilentFail("PB_BunkerDweller");
            if (traitDef == null) return;

            var maps = Find.Maps;
            for (int mi = 0; mi < maps.Count; mi++)
            {
                Map map = maps[mi];
                if (!IsBasementMap(map)) continue;

                var colonists = map.mapPawns?.FreeColonistsSpawned;
                if (colonists == null) continue;

                for (int pi = 0; pi < colonists.Count; pi++)
                {
                    Pawn pawn = colonists[pi];
                    if (pawn?.story?.traits == null) continue;
                    // Pawns who already have the trait are skipped, so the count does not grow
                    // after they earn it.
                    if (pawn.story.traits.HasTrait(traitDef)) continue;

                    int elapsed;
                    if (!basementTicks.TryGetValue(pawn, out elapsed))
                        elapsed = 0;
                    // Each check adds a full interval, so a pawn who arrived partway through the
                    // interval still gets 250 ticks.
                    elapsed += CheckInterval;

                    // For example, a stored 899750 plus 250 reaches 900000, and the trait is
                    // granted on that check.
                    if (elapsed >= BunkerDwellerThresholdTicks)
                    {
                        GrantBunkerDweller(pawn, traitDef);
                        // The entry is removed after the grant, and the HasTrait check above keeps
                        // it from coming back.
                        basementTicks.Remove(pawn);
                    }
                    else
                    {
                        basementTicks[pawn] = elapsed;
                    }
                }
            }
        }

        private static bool IsBasementMap(Map map)
        {
            var parent = map?.Parent as PocketMapParent;
            return parent != null && parent.mapGenerator == PrivateBasementDefOf.PB_PrivateBasementMapGen;
        }

        private static void GrantBunkerDweller(Pawn pawn, TraitDef traitDef)
        {
            pawn.story.traits.GainTrait(new Trait(traitDef));
            // The letter is tied to the pawn's position on its current map, so clicking it jumps
            // there.
            Find.LetterStack.ReceiveLetter(
                "PrivateBasement_BunkerDweller_Letter_Label".Translate(pawn.LabelShortCap),
                "PrivateBasement_BunkerDweller_Letter_Text".Translate(pawn.LabelShortCap),
                LetterDefOf.PositiveEvent,
                new TargetInfo(pawn.Position, pawn.Map),
                null);
        }

        public static bool IsActive
        {
            get
            {
                // This is false when there is no game or the component is missing, as well as when
                // the flag is off.
                var gc = Current.Game?.GetComponent<PrivateBasementGameComponent>();
                return gc != null && gc.isPrivateBasementGame;
            }
        }
    }
}
