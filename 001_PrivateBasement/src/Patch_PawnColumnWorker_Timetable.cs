/*
 * Replaces each pawn's timetable cell with two rows of 24 hour cells: the vanilla activity on top
 * and a basement location below. Both rows are painted by holding the left mouse button and moving
 * over cells. Activity changes go to the pawn's own timetable. Location changes go through
 * GameComponent_BasementShifts, using the value chosen in the schedule window's location buttons.
 */
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;
using HarmonyLib;

namespace PrivateBasement
{
    /// <summary>
    /// Replaces the single-row timetable cell with a two-row cell:
    /// top row = activity (vanilla), bottom row = location (Surface/Basement/Free).
    /// </summary>
    [HarmonyPatch(typeof(PawnColumnWorker_Timetable), nameof(PawnColumnWorker_Timetable.DoCell))]
    public static class Patch_PawnColumnWorker_Timetable
    {
        public static bool Prefix(Rect rect, Pawn pawn, PawnTable table)
        {
            // Returning false here also skips the vanilla method, so a pawn with no timetable, or
            // a subhuman pawn, gets an empty cell.
            if (pawn.timetable == null || pawn.IsSubhuman)
                return false;

            // Each hour gets an equal slice of the width, and each row gets half the height. A 480
            // × 30 cell gives hour cells of 20 × 15.
            float hourW = rect.width  / 24f;
            float rowH  = rect.height / 2f;
            float x     = rect.x;

            for (int hour = 0; hour < 24; hour++)
            {
                DoActivityCell(new Rect(x, rect.y,        hourW, rowH), pawn, hour);
                DoLocationCell(new Rect(x, rect.y + rowH, hourW, rowH), pawn, hour);
                x += hourW;
            }

            GUI.color = Color.white;
            if (TimeAssignmentSelector.selectedAssignment != null)
                UIHighlighter.HighlightOpportunity(
                    rect,
                    "TimeAssignmentTableRow-If" + TimeAssignmentSelector.selectedAssignment.defName + "Selected");

            // Returning false stops the vanilla DoCell from running, so only the two-row cell is
            // drawn.
            return false; // skip original
        }

        // ---- Activity row --------------------------------------------------

        private static void DoActivityCell(Rect rect, Pawn p, int hour)
        {
            rect = rect.ContractedBy(1f);
            // Painting works by hover rather than click. While the left button is held, each cell
            // the cursor passes over takes the selected value.
            bool dragging = Input.GetMouseButton(0);
            TimeAssignmentDef assignment = p.timetable.GetAssignment(hour);

            GUI.DrawTexture(rect, assignment.ColorTexture);
            if (!dragging)
                MouseoverSounds.DoRegion(rect);

            if (!Mouse.IsOver(rect))
                return;

            Widgets.DrawBox(rect, 2);

            // A value is written only when it differs, so the sound and the tutorial credit come
            // once per real change, not on every frame the cursor stays on the cell.
            if (dragging
                && TimeAssignmentSelector.selectedAssignment != null
                && assignment != TimeAssignmentSelector.selectedAssignment)
            {
                SoundDefOf.Designate_DragStandard_Changed_NoCam.PlayOneShotOnCamera();
                p.timetable.SetAssignment(hour, TimeAssignmentSelector.selectedAssignment);
                PlayerKnowledgeDatabase.KnowledgeDemonstrated(
                    ConceptDefOf.TimeAssignments,
                    KnowledgeAmount.SmallInteraction);
            }
        }

        // ---- Location row --------------------------------------------------

        private static void DoLocationCell(Rect rect, Pawn p, int hour)
        {
            rect = rect.ContractedBy(1f);
            bool dragging = Input.GetMouseButton(0);

            var gc  = GameComponent_BasementShifts.Get;
            // With no shift component, cells show Free and the gc check below turns painting off.
            BasementLocation loc = gc?.GetLocation(p, hour) ?? BasementLocation.Free;

            GUI.DrawTexture(rect, BasementLocationSelector.Tex(loc));
            if (!dragging)
                MouseoverSounds.DoRegion(rect);

            if (!Mouse.IsOver(rect))
                return;

            Widgets.DrawBox(rect, 2);

            // Cells already holding the selected location are skipped, so the drag sound plays
            // only when a value actually changes.
            if (dragging
                && loc != BasementLocationSelector.selected
                && gc != null)
            {
                SoundDefOf.Designate_DragStandard_Changed_NoCam.PlayOneShotOnCamera();
                gc.SetLocation(p, hour, BasementLocationSelector.selected);
            }
        }
    }
}
