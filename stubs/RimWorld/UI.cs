// Stand-in for the game's interface (Verse, RimWorld): IMGUI widgets that answer the caller-set
// Event.current, listings, gizmos, the schedule window and its timetable column.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public static class Text
    {
        public static TextAnchor Anchor = TextAnchor.UpperLeft;
    }

    public struct TextBlock : IDisposable
    {
        private readonly TextAnchor oldAnchor;
        public TextBlock(TextAnchor anchor) { oldAnchor = Text.Anchor; Text.Anchor = anchor; }
        public void Dispose() { Text.Anchor = oldAnchor; }
    }

    public static class GenUI
    {
        public static Rect ContractedBy(this Rect rect, float margin) => new Rect(rect.x + margin, rect.y + margin, rect.width - 2f * margin, rect.height - 2f * margin);
    }

    public static class Mouse
    {
        public static bool IsOver(Rect rect) => rect.Contains(Event.current.mousePosition);
    }

    public static class MouseoverSounds
    {
        /// <summary>
        /// Plays nothing here. The game plays a sound when the mouse enters the region.
        /// </summary>
        public static void DoRegion(Rect rect) { }
    }

    public static class Widgets
    {
        /// <summary>Every labelled widget drawn, in order, so a caller can see what a window showed.</summary>
        public static readonly List<string> drawn = new List<string>();

        /// <summary>True when this frame's event is a mouse press inside rect; the press is used up.</summary>
        public static bool Clicked(Rect rect)
        {
            if (Event.current.type != EventType.MouseDown || !rect.Contains(Event.current.mousePosition)) return false;
            Event.current.Use();
            return true;
        }

        public static bool ButtonInvisible(Rect rect, bool doMouseoverSound = true) => Clicked(rect);
        /// <summary>
        /// Only records the text and draws nothing, unlike the game, which renders the label in
        /// rect.
        /// </summary>
        public static void Label(Rect rect, string label) { drawn.Add("label " + label); }
        public static void DrawHighlight(Rect rect) { }
        public static void DrawBox(Rect rect, int thickness = 1) { }

        public static bool RadioButtonLabeled(Rect rect, string labelText, bool chosen)
        {
            drawn.Add("radio " + labelText + (chosen ? " (chosen)" : ""));
            return Clicked(rect);
        }
    }

    /// <summary>Lays widgets out top to bottom, each row as tall as it asks.</summary>
    public class Listing_Standard
    {
        protected Rect listingRect;
        protected float curY;
        public const float RowHeight = 24f;

        public void Begin(Rect rect) { listingRect = rect; curY = rect.y; }
        public void End() { }
        public void Gap(float gapHeight = 12f) { curY += gapHeight; }

        public Rect GetRect(float height)
        {
            var r = new Rect(listingRect.x, curY, listingRect.width, height);
            curY += height;
            return r;
        }

        public void Label(string label) { GetRect(RowHeight); Widgets.drawn.Add("label " + label); }

        /// <summary>A click on the slider sets the value at the clicked fraction of its width.</summary>
        public float Slider(float val, float min, float max)
        {
            Rect r = GetRect(RowHeight);
            Widgets.drawn.Add($"slider {val} [{min}..{max}]");
            if (Widgets.Clicked(r)) val = min + (Event.current.mousePosition.x - r.x) / r.width * (max - min);
            return val;
        }

        /// <summary>
        /// tooltip and labelPct are ignored here. The game shows the tooltip and splits the row
        /// between label and box by labelPct.
        /// </summary>
        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null, float height = 0f, float labelPct = 1f)
        {
            Rect r = GetRect(height > 0f ? height : RowHeight);
            Widgets.drawn.Add("checkbox " + label + " " + checkOn);
            if (Widgets.Clicked(r)) checkOn = !checkOn;
        }
    }

    public class Listing_ScenEdit : Listing_Standard
    {
        public Rect GetScenPartRect(ScenPart part, float height) => GetRect(height);
    }

    public abstract class Gizmo
    {
        public virtual void ProcessInput(Event ev) { }
    }

    public abstract class Command : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public Texture2D icon;
        public virtual string Label => defaultLabel;
    }

    public class Command_Action : Command
    {
        public Action action;
        public override void ProcessInput(Event ev) { action(); }
    }

    public class Command_Toggle : Command
    {
        public Func<bool> isActive;
        public Action toggleAction;
        public override void ProcessInput(Event ev) { toggleAction(); }
    }

    public static class UIHighlighter
    {
        public static void HighlightOpportunity(Rect rect, string text) { }
    }
}

namespace RimWorld
{
    using Verse;
    using Verse.Sound;

    public static class TimeAssignmentSelector
    {
        public static TimeAssignmentDef selectedAssignment;
    }

    public class PawnTable { }

    public abstract class PawnColumnWorker
    {
        public abstract void DoCell(Rect rect, Pawn pawn, PawnTable table);
    }

    /// <summary>One row of 24 hour cells; dragging with the left button paints the selected assignment.</summary>
    public class PawnColumnWorker_Timetable : PawnColumnWorker
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoCell(Rect rect, Pawn pawn, PawnTable table)
        {
            float hourW = rect.width / 24f;
            for (int hour = 0; hour < 24; hour++)
            {
                var cell = new Rect(rect.x + hour * hourW, rect.y, hourW, rect.height);
                GUI.DrawTexture(cell, pawn.timetable.GetAssignment(hour).ColorTexture);
                if (Mouse.IsOver(cell) && Input.GetMouseButton(0) && TimeAssignmentSelector.selectedAssignment != null)
                    pawn.timetable.SetAssignment(hour, TimeAssignmentSelector.selectedAssignment);
            }
        }
    }

    public class MainTabWindow : Window { }

    /// <summary>The assignment buttons along the top, then one timetable row per colonist of the current map.</summary>
    public class MainTabWindow_Schedule : MainTabWindow
    {
        public const float ButtonWidth = 95.5f, ButtonHeight = 31.5f, TableX = 200f, RowY = 40f, RowHeight = 30f, CellWidth = 20f;
        private readonly PawnColumnWorker_Timetable timetable = new PawnColumnWorker_Timetable();
        private readonly PawnTable table = new PawnTable();

        public static Rect HourCell(int row, int hour) => new Rect(TableX + hour * CellWidth, RowY + row * RowHeight, CellWidth, RowHeight);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoWindowContents(Rect fillRect)
        {
            List<TimeAssignmentDef> assignments = DefDatabase<TimeAssignmentDef>.AllDefsListForReading;
            for (int i = 0; i < assignments.Count; i++)
            {
                var r = new Rect(i * ButtonWidth, 0f, ButtonWidth, ButtonHeight);
                Widgets.Label(r, assignments[i].LabelCap);
                if (Widgets.ButtonInvisible(r))
                {
                    TimeAssignmentSelector.selectedAssignment = assignments[i];
                    SoundDefOf.Tick_High.PlayOneShotOnCamera();
                }
            }
            List<Pawn> pawns = Find.CurrentMap.mapPawns.FreeColonistsSpawned;
            for (int row = 0; row < pawns.Count; row++)
                timetable.DoCell(new Rect(TableX, RowY + row * RowHeight, CellWidth * 24f, RowHeight), pawns[row], table);
        }
    }
}
