/*
 * Holds the mod's options. Each default in the field initialisers matches the default given to
 * Scribe, so a settings file missing a key loads the same value as a fresh install.
 */
using Verse;

namespace PrivateBasement
{
    public class PrivateBasementSettings : ModSettings
    {
        public int surfaceMapSize      = 51;
        public int basementMapSize     = 200;
        public bool hideBasementWealth = true;

        public override void ExposeData()
        {
            base.ExposeData();
            // The key names are what the settings file stores; renaming one resets that option to
            // its default on the next load.
            Scribe_Values.Look(ref surfaceMapSize, "surfaceMapSize", 51);
            Scribe_Values.Look(ref basementMapSize, "basementMapSize", 200);
            Scribe_Values.Look(ref hideBasementWealth, "hideBasementWealth", true);
        }
    }
}
