/*
 * Tests the basement shift schedule: the location buttons and painting added to the schedule
 * window, and colonists moving between maps when their scheduled location changes. The window test
 * feeds synthetic mouse events through Press and redraws the window after each one. It then reads
 * the static selectors and the shift component. At the end it resets that static input and
 * selector state so other tests start from defaults.
 */
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

namespace PrivateBasement.Tests
{
    public class ShiftTests
    {
        private static void Press(float x, float y, bool held)
        {
            // Each press is a fresh MouseDown at the point; holding button 0 marks a drag, which
            // painting requires.
            Event.current = new Event { type = EventType.MouseDown, mousePosition = new Vector2(x, y) };
            Input.heldButtons.Clear();
            if (held) Input.heldButtons.Add(0);
        }

        [Fact]
        public void ScheduleWindowButtonsSelectALocationAndTheSecondRowPaintsIt()
        {
            Map map = TestGame.NewGame();
            Pawn p = TestGame.Colonist(map);
            var win = new MainTabWindow_Schedule();
            var gc = GameComponent_BasementShifts.Get;
            // Buttons after the four assignments: Free at 394, Surface at 489.5, Basement at 585.
            Widgets.drawn.Clear();
            // x 630 falls inside the Basement button and 440 inside Free, given the offsets noted
            // above.
            Press(630f, 15f, false);
            win.DoWindowContents(new Rect(0f, 0f, 1000f, 600f));
            Assert.Equal(BasementLocation.Basement, BasementLocationSelector.selected);
            Assert.Contains("label " + "PrivateBasement_Side_Surface".Translate().ToString(), Widgets.drawn);
            Press(440f, 15f, false);
            win.DoWindowContents(new Rect(0f, 0f, 1000f, 600f));
            Assert.Equal(BasementLocation.Free, BasementLocationSelector.selected);
            Press(630f, 15f, false);
            win.DoWindowContents(new Rect(0f, 0f, 1000f, 600f));

            // Dragging over hour 5's lower half paints the location; the upper half paints the activity.
            Rect cell = MainTabWindow_Schedule.HourCell(0, 5);
            // Three quarters down the hour-5 cell is its lower half, so only hour 5's location
            // changes, leaving hour 4 and the activity untouched.
            Press(cell.x + 10f, cell.y + cell.height * 0.75f, true);
            win.DoWindowContents(new Rect(0f, 0f, 1000f, 600f));
            Assert.Equal(BasementLocation.Basement, gc.GetLocation(p, 5));
            Assert.Equal(BasementLocation.Free, gc.GetLocation(p, 4));
            Assert.Equal("Anything", p.timetable.GetAssignment(5).defName);
            TimeAssignmentSelector.selectedAssignment = DefDatabase<TimeAssignmentDef>.GetNamed("Sleep");
            // A quarter down hits the upper half, which paints the selected activity and leaves
            // the location as it was.
            Press(cell.x + 10f, cell.y + cell.height * 0.25f, true);
            win.DoWindowContents(new Rect(0f, 0f, 1000f, 600f));
            Assert.Equal("Sleep", p.timetable.GetAssignment(5).defName);
            Assert.Equal(BasementLocation.Basement, gc.GetLocation(p, 5));
            // Without the held button nothing is painted.
            BasementLocationSelector.selected = BasementLocation.Surface;
            Press(cell.x + 10f, cell.y + cell.height * 0.75f, false);
            win.DoWindowContents(new Rect(0f, 0f, 1000f, 600f));
            Assert.Equal(BasementLocation.Basement, gc.GetLocation(p, 5));

            TimeAssignmentSelector.selectedAssignment = null;
            BasementLocationSelector.selected = BasementLocation.Free;
            Input.heldButtons.Clear();
            Event.current = new Event();
        }

        [Fact]
        public void ScheduledColonistGoesDownAtBasementHoursAndUpAtSurfaceHours()
        {
            Map map = TestGame.NewGame();
            Pawn p = TestGame.Colonist(map);
            var gc = GameComponent_BasementShifts.Get;
            gc.SetLocation(p, 1, BasementLocation.Basement);
            gc.SetLocation(p, 2, BasementLocation.Basement);
            gc.SetLocation(p, 3, BasementLocation.Surface);
            // Hour 0 is Free; at hour 1 the hatch is still locked, so nothing happens.
            TestGame.Tick(2500 + 10);
            Assert.Same(map, p.Map);
            Assert.Null(p.jobs.curJob);
            // Unlocking lets the colonist go down during hours 1 and 2, before hour 3.
            TestGame.Hatch(map).locked = false;
            Assert.True(TestGame.TickUntil(() => p.Map != map && p.Map != null, 2400));
            Map basement = p.Map;
            Assert.True(GenLocalDate.HourOfDay(p) < 3);
            // Already on the right side: no job.
            TestGame.Tick(10);
            Assert.Null(p.jobs.curJob);
            // At hour 3, set to Surface, the colonist returns to the surface map.
            Assert.True(TestGame.TickUntil(() => p.Map == map, 5000));
            Assert.Equal(3, GenLocalDate.HourOfDay(p));
            Assert.NotSame(map, basement);
        }
    }
}
