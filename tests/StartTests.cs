/*
 * Tests the mod's start-up through a shared test host. It checks that every public static field of
 * PrivateBasementDefOf holds a Def with that field's name, that the hatch def points at its class
 * and pocket map generator, and that every key passed to Translate under src has a translation. It
 * also checks the default settings, the Harmony patch list, a write-and-reload of the settings
 * file, and that clicks in the settings window change the values. Tests that change the shared
 * static settings put back 51, 200 and true at the end, so later tests see the defaults.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

namespace PrivateBasement.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartUpBindsEveryDefOfFieldToTheModsXmlAndTranslatesEveryKey()
        {
            TestGame.Start();
            // A field named X passes only if it holds a Def whose defName is X. A null field fails
            // the is-pattern, and the field name becomes the failure message.
            foreach (FieldInfo f in typeof(PrivateBasementDefOf).GetFields(BindingFlags.Static | BindingFlags.Public))
                Assert.True(f.GetValue(null) is Def d && d.defName == f.Name, f.Name);
            Assert.Equal(typeof(Building_BasementHatch), PrivateBasementDefOf.PB_BasementHatch.thingClass);
            Assert.Equal(PrivateBasementDefOf.PB_PrivateBasementMapGen, PrivateBasementDefOf.PB_BasementHatch.portal.pocketMapGenerator);
            Assert.NotNull(DefDatabase<TraitDef>.GetNamedSilentFail("PB_BunkerDweller"));
            Assert.DoesNotContain(Log.messages, m => m.StartsWith("Error") || m.Contains("uninitialized DefOf"));

            string root = Host.HostRunner.FindRoot();
            // Only files in a src folder are scanned, and a key counts only when it is a quoted
            // word directly followed by .Translate. The three UtilityBridge state keys are added
            // by hand because a key joined from a prefix and a suffix does not match that pattern.
            var keys = Directory.GetFiles(root, "*.cs", SearchOption.AllDirectories)
                                .Where(f => f.Contains(Path.DirectorySeparatorChar + "src" + Path.DirectorySeparatorChar))
                                .SelectMany(f => System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(f), "\"(\\w+)\"\\.Translate").Cast<System.Text.RegularExpressions.Match>())
                                .Select(m => m.Groups[1].Value)
                                .Concat(new[] { "Off", "ToSurface", "ToBasement" }.Select(s => "PrivateBasement_UtilityBridge_State_" + s))
                                .Distinct().ToList();
            // Without this floor, a scan that found nothing would let Assert.All pass on an empty
            // list.
            Assert.True(keys.Count > 50);
            Assert.All(keys, k => Assert.True(k.CanTranslate(), k));
        }

        [Fact]
        public void ModStartLoadsDefaultSettingsAppliesPatchesAndSavesSettings()
        {
            TestGame.Start();
            Assert.Contains(PlayDataLoader.ModHandles, m => m is PrivateBasementMod);
            PrivateBasementSettings s = PrivateBasementMod.Settings;
            Assert.Equal((51, 200, true), (s.surfaceMapSize, s.basementMapSize, s.hideBasementWealth));

            // Names are built as DeclaringType.Name plus method name, so property getters appear
            // as get_X.
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            foreach (string name in new[] { "Map.get_PlayerWealthForStoryteller", "LetterStack.ReceiveLetter", "MapTemperature.get_OutdoorTemp",
                                            "RoofCollapseUtility.WithinRangeOfRoofHolder", "Game.InitNewGame", "Plant.get_GrowthRate", "Plant.YieldNow",
                                            "MainTabWindow_Schedule.DoWindowContents", "PawnColumnWorker_Timetable.DoCell" })
                Assert.Contains(name, patched);

            // Single throws if the mod handle is missing or registered more than once.
            Mod mod = PlayDataLoader.ModHandles.OfType<PrivateBasementMod>().Single();
            s.basementMapSize = 321;
            mod.WriteSettings();
            var reloaded = new PrivateBasementSettings();
            // Loading into a fresh object proves that 321 reached the settings file and not just
            // memory. The hideBasementWealth check shows that an untouched field survives the
            // round trip.
            Scribe.LoadFromFile(mod.SettingsFile(typeof(PrivateBasementSettings)), "ModSettings", reloaded);
            Assert.Equal(321, reloaded.basementMapSize);
            Assert.True(reloaded.hideBasementWealth);
            // Writes the default back so the settings file matches the defaults for later tests.
            s.basementMapSize = 200;
            mod.WriteSettings();
        }

        [Fact]
        public void SettingsWindowDrawsTwoSlidersAndACheckboxThatClicksChange()
        {
            TestGame.Start();
            Mod mod = PlayDataLoader.ModHandles.OfType<PrivateBasementMod>().Single();
            PrivateBasementSettings s = PrivateBasementMod.Settings;
            var rect = new Rect(0f, 0f, 400f, 300f);
            // Cleared so the slider and checkbox counts reflect only this one draw.
            Widgets.drawn.Clear();
            Event.current = new Event();
            mod.DoSettingsWindowContents(rect);
            Assert.Equal(2, Widgets.drawn.Count(d => d.StartsWith("slider")));
            Assert.Single(Widgets.drawn, d => d.StartsWith("checkbox"));
            Assert.Contains("label Surface map size: 51", Widgets.drawn);

            // Rows: label 0-24, slider 24-48, label 48-72, slider 72-96, gap, checkbox 108-132.
            Event.current = new Event { type = EventType.MouseDown, mousePosition = new Vector2(200f, 30f) };
            mod.DoSettingsWindowContents(rect);
            // The click lands in the second slider row at three quarters of the 400-wide rect.
            Event.current = new Event { type = EventType.MouseDown, mousePosition = new Vector2(400f * 0.75f, 80f) };
            mod.DoSettingsWindowContents(rect);
            // The checkbox starts true, so one click turns it to false.
            Event.current = new Event { type = EventType.MouseDown, mousePosition = new Vector2(10f, 120f) };
            mod.DoSettingsWindowContents(rect);
            Assert.Equal((163, 325, false), (s.surfaceMapSize, s.basementMapSize, s.hideBasementWealth));
            // Restores the defaults and a plain event so later tests are not affected by this one.
            s.surfaceMapSize = 51; s.basementMapSize = 200; s.hideBasementWealth = true;
            Event.current = new Event();
        }
    }
}
