/*
 * Draws the plant grower's graphic four times, each tier shifted a quarter cell up the screen and
 * very slightly higher in altitude so later tiers render over earlier ones; growing behaviour is
 * inherited unchanged.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace PrivateBasement
{
    public class Building_TieredHydroponics : Building_PlantGrower
    {
        private const int TierCount = 4;
        private const float TierZLift = 0.25f;
        private const float TierAltStep = 0.002f;

        protected override void DrawAt(Vector3 drawLoc, bool flip = false)
        {
            Rot4 rot = flip ? this.Rotation.Opposite : this.Rotation;
            for (int i = 0; i < TierCount; i++)
            {
                Vector3 tierPos = drawLoc + new Vector3(0f, i * TierAltStep, i * TierZLift);
                this.Graphic.Draw(tierPos, rot, this);
            }
        }
    }
}
