/*
 * Helpers that wrap the host runner for tests. Start makes a temp config folder and starts the
 * host. NewGame clears god mode, the current event and held buttons, then builds a game from the
 * given scenario parts or the mod's scenario. Other helpers find the hatch and colonists, advance
 * ticks, walk a colonist through the hatch, spawn things, and find and click gizmos by translated
 * label. The assembly attribute turns off parallel test runs, since every test shares the one
 * host, Find.Maps and the static mod settings.
 */
using System.IO;
using System.Linq;
using Host;
using PrivateBasement;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrivateBasement.Tests
{
    /// <summary>Starts the parts once through the host runner and makes fresh games for the tests.</summary>
    public static class TestGame
    {
        public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "pb-tests-config");

        public static void Start()
        {
            if (!Directory.Exists(ConfigFolder)) Directory.CreateDirectory(ConfigFolder);
            HostRunner.Start(ConfigFolder);
        }

        /// <summary>A new game with the given parts (the mod's scenario when none) and its home map.</summary>
        public static Map NewGame(params ScenPart[] parts)
        {
            Start();
            // Resets global input and debug state that an earlier test may have left behind.
            DebugSettings.godMode = false;
            Event.current = new Event();
            Input.heldButtons.Clear();
            Scenario scen = parts.Length == 0 ? HostRunner.ModScenario() : new Scenario { parts = parts.ToList() };
            HostRunner.NewGame(scen);
            return Find.Maps[0];
        }

        public static Map Surface => Find.Maps[0];
        /// <summary>
        /// First throws if the map has no hatch.
        /// </summary>
        public static Building_BasementHatch Hatch(Map map) => (Building_BasementHatch)map.listerThings.ThingsOfDef(PrivateBasementDefOf.PB_BasementHatch).First();
        public static Pawn Colonist(Map map, int i = 0) => map.mapPawns.FreeColonistsSpawned[i];

        public static void Tick(int ticks) => HostRunner.Tick(ticks);

        /// <summary>Ticks until the condition holds, at most max ticks.</summary>
        public static bool TickUntil(System.Func<bool> condition, int max = 2000)
        {
            // The condition is checked before each tick, so a condition already true costs zero
            // ticks. The last check after the loop gives the result even when max ticks are used
            // up.
            for (int i = 0; i < max && !condition(); i++) HostRunner.Tick(1);
            return condition();
        }

        /// <summary>Orders the colonist through the unlocked hatch and returns the basement map.</summary>
        public static Map EnterBasement(Pawn pawn)
        {
            Building_BasementHatch hatch = Hatch(pawn.Map);
            hatch.locked = false;
            Map surface = pawn.Map;
            pawn.jobs.TryTakeOrderedJob(JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("EnterPortal"), hatch));
            // Success needs a map that differs from the surface and is not null.
            Assert.True(TickUntil(() => pawn.Map != surface && pawn.Map != null));
            return pawn.Map;
        }

        public static T Spawn<T>(ThingDef def, IntVec3 cell, Map map, Faction faction = null) where T : Thing
        {
            // Stuffed defs get steel; other defs get no stuff.
            Thing t = ThingMaker.MakeThing(def, def.MadeFromStuff ? ThingDefOf.Steel : null);
            if (faction != null) t.SetFaction(faction);
            return (T)GenSpawn.Spawn(t, cell, map);
        }

        /// <summary>
        /// The label is compared with label.Translate(), so callers pass the translation key, not
        /// the shown text.
        /// </summary>
        public static Command Gizmo(Thing t, string label) => t.GetGizmos().OfType<Command>().First(c => c.Label == label.Translate());

        public static void Click(Command c) => c.ProcessInput(Event.current);
    }
}
