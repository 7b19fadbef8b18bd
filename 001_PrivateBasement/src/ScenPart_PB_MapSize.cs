/*
 * A scenario part that chooses one of three starting map sizes: 51, 100 or 200. The
 * Game.InitNewGame prefix reads mapSize from the first such part and copies it into the new game's
 * setup data. The edit interface shows three radio buttons, and the summary shows the chosen size.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace PrivateBasement
{
    public class ScenPart_PB_MapSize : ScenPart
    {
        public int mapSize = 51;

        public override string Summary(Scenario scen) =>
            "PrivateBasement_ScenPart_MapSize_Summary".Translate(mapSize);

        /// <summary>
        /// Randomising the scenario leaves the chosen size as it is.
        /// </summary>
        public override void Randomize() { }

        public override void ExposeData()
        {
            base.ExposeData();
            // The value is saved under the key PB_mapSize, with 51 used when the key is absent.
            Scribe_Values.Look(ref mapSize, "PB_mapSize", 51);
        }

        public override void DoEditInterface(Listing_ScenEdit listing)
        {
            float h = RowHeight;
            // The part's rect holds three radio rows plus 4 pixels of padding.
            float totalH = h * 3f + 4f;
            var rect = listing.GetScenPartRect(this, totalH);

            var r51  = new Rect(rect.x, rect.y + h * 0f, rect.width, h);
            var r100 = new Rect(rect.x, rect.y + h * 1f, rect.width, h);
            var r200 = new Rect(rect.x, rect.y + h * 2f, rect.width, h);

            // A value other than 51, 100 or 200, for example one loaded from a file, shows no
            // button selected until the player clicks one.
            if (Widgets.RadioButtonLabeled(r51,  "PrivateBasement_MapSize_Small".Translate(),  mapSize ==  51)) mapSize =  51;
            if (Widgets.RadioButtonLabeled(r100, "PrivateBasement_MapSize_Medium".Translate(), mapSize == 100)) mapSize = 100;
            if (Widgets.RadioButtonLabeled(r200, "PrivateBasement_MapSize_Large".Translate(),  mapSize == 200)) mapSize = 200;
        }
    }
}
