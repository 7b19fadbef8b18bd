// Stand-in for the game's start: loads the three parts as the game would, starts a new game with the
// mod's scenario, runs the ticks asked for and prints a report of the maps, the mod's things and the
// messages and letters.
using System;
using System.IO;
using System.Linq;
using System.Text;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace Host
{
    public static class HostRunner
    {
        public static readonly string[] HostMods = { "Ludeon.RimWorld", "brrainz.harmony", "Dubwise.DubsBadHygiene", "OskarPotocki.VanillaFactionsExpanded.Core" };
        /// <summary>The two host mods' stand-ins, loaded before any def is read, as the game loads every active mod's assemblies first.</summary>
        private static readonly System.Reflection.Assembly[] HostModAssemblies = { typeof(DubsBadHygiene.PlumbingNet).Assembly, typeof(PipeSystem.PipeNetDef).Assembly };
        private static bool started;

        public static string FindRoot()
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, "001_PrivateBasement"))) return dir.FullName;
            throw new DirectoryNotFoundException("001_PrivateBasement not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>The game's start-up, once per process.</summary>
        public static void Start(string configFolder = null)
        {
            if (started) return;
            started = true;
            if (configFolder != null) GenFilePaths.ConfigFolderPath = configFolder;
            string root = FindRoot();
            string gameData = Path.GetDirectoryName(new Uri(typeof(Thing).Assembly.CodeBase).LocalPath);
            PlayDataLoader.LoadAllPlayData(gameData, Directory.GetDirectories(root, "00*_*").OrderBy(d => d), HostMods);
        }

        /// <summary>A new game with the scenario's parts, its home map made by Game.InitNewGame.</summary>
        public static Game NewGame(Scenario scenario, int? mapSize = null)
        {
            var game = new Game { scenario = scenario };
            if (mapSize.HasValue) game.InitData.mapSize = mapSize.Value;
            Current.Game = game;
            Messages.liveMessages.Clear();
            Find.Selector.ClearSelection();
            Find.WindowStack.Windows.Clear();
            game.InitNewGame();
            return game;
        }

        public static Scenario ModScenario() => DefDatabase<ScenarioDef>.GetNamed("PB_PrivateBasementScenario").scenario;

        public static void Tick(int ticks)
        {
            for (int i = 0; i < ticks; i++) Current.Game.DoSingleTick();
        }

        public static string Report()
        {
            var sb = new StringBuilder();
            foreach (Map map in Find.Maps)
            {
                string parent = map.Parent is PocketMapParent p ? "PocketMapParent of " + p.sourceMap : map.Parent?.GetType().Name;
                sb.AppendLine($"{map}: size {map.Size.x}x{map.Size.z}, parent {parent}, generator {map.generatorDef?.defName}, tile {map.Tile}");
                foreach (Thing t in map.spawnedThings.Where(t => t.def.defName.StartsWith("PB_")))
                {
                    sb.AppendLine($"  {t} at {t.Position}");
                    foreach (string line in t.GetInspectString().Split('\n').Where(l => l.Trim().Length > 0))
                        sb.AppendLine("    " + line.Trim());
                    string gizmos = string.Join(", ", t.GetGizmos().OfType<Command>().Select(c => c.Label));
                    if (gizmos.Length > 0) sb.AppendLine("    gizmos: " + gizmos);
                }
                foreach (Pawn pawn in map.mapPawns.AllPawnsSpawned) sb.AppendLine($"  pawn {pawn.LabelShort} at {pawn.Position}");
                int walls = map.listerThings.ThingsOfDef(ThingDefOf.Wall).Count;
                if (walls > 0) sb.AppendLine($"  walls: {walls}");
            }
            foreach (Message m in Messages.liveMessages) sb.AppendLine("message: " + m.text);
            foreach (Letter l in Find.LetterStack.letters) sb.AppendLine("letter: " + l.Label);
            return sb.ToString();
        }
    }

    public static class Program
    {
        /// <summary>Usage: Host.exe [ticks]</summary>
        public static int Main(string[] args)
        {
            int ticks = args.Length > 0 ? int.Parse(args[0]) : 600;
            HostRunner.Start();
            foreach (Mod mod in PlayDataLoader.ModHandles) Console.WriteLine("mod: " + mod.Content.PackageId + " (" + mod.GetType().FullName + ")");
            foreach (string line in Log.messages) Console.WriteLine("log: " + line);
            HostRunner.NewGame(HostRunner.ModScenario());
            HostRunner.Tick(ticks);
            Console.WriteLine($"after {ticks} ticks:");
            Console.Write(HostRunner.Report());
            return 0;
        }
    }
}
