/*
 * Adds a Basement or Surface tag in front of a letter's label before the letter stack receives it.
 * This happens only when the open maps include at least one basement map and at least one other
 * map. The tag depends on the map of the letter's primary look target.
 */
using RimWorld;
using RimWorld.Planet;
using Verse;
using HarmonyLib;

namespace PrivateBasement
{
    /// <summary>
    /// Prepends a basement or surface tag to letter labels
    /// when both kinds of map are present.
    /// </summary>
    [HarmonyPatch(typeof(LetterStack), nameof(LetterStack.ReceiveLetter),
        new[] { typeof(Letter), typeof(string), typeof(int), typeof(bool) })]
    public static class Patch_LetterStack_ReceiveLetter
    {
        public static void Prefix(Letter let)
        {
            if (let?.lookTargets == null) return;

            // Letters whose primary target has no map, such as world targets, are left untouched.
            var targetMap = let.lookTargets.PrimaryTarget.Map;
            if (targetMap == null) return;

            bool hasBasement = false;
            bool hasSurface  = false;

            // Any map that is not a basement counts as surface, including caravan maps and other
            // pocket maps.
            for (int i = 0; i < Find.Maps.Count; i++)
            {
                if (PatchHelpers.IsPrivateBasementMap(Find.Maps[i]))
                    hasBasement = true;
                else
                    hasSurface = true;
            }

            // With only one kind of map open, a tag would tell the player nothing, so the label is
            // kept as it is.
            if (!hasBasement || !hasSurface) return;

            bool isBasement = PatchHelpers.IsPrivateBasementMap(targetMap);
            string prefix   = isBasement ? "PrivateBasement_Letter_Tag_Basement".Translate()
                                         : "PrivateBasement_Letter_Tag_Surface".Translate();
            // The prefix runs before the game stores the letter, so the stack and its UI show the
            // tagged label.
            let.Label = prefix + " " + let.Label;
        }
    }
}
