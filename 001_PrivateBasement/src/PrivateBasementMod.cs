/*
 * Loads the mod settings and applies every Harmony patch in the assembly when the game constructs
 * the mod. It also draws a settings page with two map size sliders and the wealth-hiding checkbox.
 * The static Settings field is how the patches and the scenario code read these values.
 */
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace PrivateBasement
{
    public class PrivateBasementMod : Mod
    {
        public static PrivateBasementSettings Settings;

        public PrivateBasementMod(ModContentPack content) : base(content)
        {
            // Settings is static so that patches can read it without a mod instance; until this
            // line runs, it is null.
            Settings = GetSettings<PrivateBasementSettings>();
            // PatchAll applies every class in this assembly that has a HarmonyPatch attribute.
            new Harmony("author.privatebasement").PatchAll();
        }

        public override string SettingsCategory() => "Private Basement";

        public override void DoSettingsWindowContents(Rect inRect)
        {
            var list = new Listing_Standard();
            list.Begin(inRect);

            list.Label("PrivateBasement_Setting_SurfaceSize".Translate(Settings.surfaceMapSize));
            // The cast truncates the slider value: 137.8 becomes 137. The result stays between 51
            // and 275.
            Settings.surfaceMapSize = (int)list.Slider(Settings.surfaceMapSize, 51f, 275f);

            list.Label("PrivateBasement_Setting_BasementSize".Translate(Settings.basementMapSize));
            // The basement size uses its own range, 100 to 400, and is truncated the same way.
            Settings.basementMapSize = (int)list.Slider(Settings.basementMapSize, 100f, 400f);


            list.Gap();
            list.CheckboxLabeled(
                "PrivateBasement_Setting_HideBasementWealth".Translate(),
                ref Settings.hideBasementWealth,
                "PrivateBasement_Setting_HideBasementWealth_Desc".Translate());

            list.End();
            base.DoSettingsWindowContents(inRect);
        }
    }
}
