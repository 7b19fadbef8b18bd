/*
 * Gives each schedule location a solid-color swatch texture and a translated label, and holds the
 * location currently picked for painting, which starts as Free. Any value other than Surface or
 * Basement gets the Free texture and label.
 */
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using Verse.Sound;

namespace PrivateBasement
{
    /// <summary>
    /// The swatch textures are static fields, so this attribute makes them get built during startup
    /// on the main thread.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class BasementLocationSelector
    {
        /// <summary>
        /// Static, so the choice lasts for the session; this class never writes it to a save.
        /// </summary>
        public static BasementLocation selected = BasementLocation.Free;

        public static Texture2D Tex(BasementLocation loc)
        {
            switch (loc)
            {
                case BasementLocation.Surface:  return SurfaceTex;
                case BasementLocation.Basement: return BasementTex;
                default:                        return FreeTex;
            }
        }

        public static string Label(BasementLocation loc)
        {
            switch (loc)
            {
                case BasementLocation.Surface:  return "PrivateBasement_Side_Surface".Translate();
                case BasementLocation.Basement: return "PrivateBasement_Side_Basement".Translate();
                default:                        return "PrivateBasement_Loc_Free".Translate();
            }
        }

        public static readonly Texture2D FreeTex    = SolidColorMaterials.NewSolidColorTexture(new Color(0.45f, 0.45f, 0.45f));
        public static readonly Texture2D SurfaceTex = SolidColorMaterials.NewSolidColorTexture(new Color(1.00f, 0.83f, 0.31f));
        public static readonly Texture2D BasementTex = SolidColorMaterials.NewSolidColorTexture(new Color(0.55f, 0.43f, 0.31f));
    }
}
