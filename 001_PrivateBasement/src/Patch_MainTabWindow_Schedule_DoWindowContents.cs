/*
 * Draws three extra buttons (Free, Surface, Basement) to the right of the schedule window's
 * assignment buttons. A click stores the chosen location in the static
 * BasementLocationSelector.selected, and the timetable's location row reads that value when the
 * player drags. The selected button is outlined so the current choice stays visible.
 */
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;
using HarmonyLib;

namespace PrivateBasement
{
    /// <summary>
    /// Adds the three-way location selector (Surface / Basement / Free) to the
    /// main schedule window.
    /// </summary>
    [HarmonyPatch(typeof(MainTabWindow_Schedule), "DoWindowContents")]
    public static class Patch_MainTabWindow_Schedule_DoWindowContents
    {
        private const float QuadW = 95.5f;
        private const float QuadH = 31.5f;

        public static void Postfix()
        {
            // Room is reserved for the assignment buttons drawn before this postfix runs: four, or
            // five when Royalty is active. Without Royalty, startX = 4 × 95.5 + 12 = 394.
            int areaCount = 4 + (ModsConfig.RoyaltyActive ? 1 : 0);
            float startX  = areaCount * QuadW + 12f;

            var rect = new Rect(startX, 0f, QuadW, QuadH);

            DrawLocationSelector(rect, BasementLocation.Free);
            rect.x += QuadW;
            DrawLocationSelector(rect, BasementLocation.Surface);
            rect.x += QuadW;
            DrawLocationSelector(rect, BasementLocation.Basement);
        }

        private static void DrawLocationSelector(Rect rect, BasementLocation loc)
        {
            rect = rect.ContractedBy(2f);
            GUI.DrawTexture(rect, BasementLocationSelector.Tex(loc));

            if (Widgets.ButtonInvisible(rect))
            {
                // This static field is shared with the timetable's location row, which paints the
                // stored value into hour cells.
                BasementLocationSelector.selected = loc;
                SoundDefOf.Tick_High.PlayOneShotOnCamera();
            }
            if (Mouse.IsOver(rect))
                Widgets.DrawHighlight(rect);

            using (new TextBlock(TextAnchor.MiddleCenter))
            {
                Widgets.Label(rect, BasementLocationSelector.Label(loc));
            }

            // The outline is drawn last so it sits on top of the texture, the highlight and the
            // label.
            if (BasementLocationSelector.selected == loc)
                Widgets.DrawBox(rect, 2);
        }
    }
}
