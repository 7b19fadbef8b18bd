// Stand-in for the game (Verse, RimWorld): the game and its components, scenarios, the tick loop,
// letters, messages, windows, selection, mods with their settings, and the start-up that loads them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public abstract class GameComponent : IExposable
    {
        public virtual void GameComponentTick() { }
        public virtual void GameComponentOnGUI() { }
        public virtual void ExposeData() { }
    }

    public class GameInitData
    {
        public int mapSize = 250;
        public int startingTile = 0;
        public int startingPawnCount = 3;
    }

    public class TickManager
    {
        public int ticksGameInt;
        public int TicksGame => ticksGameInt;
    }

    public class Game : IExposable
    {
        public List<GameComponent> components = new List<GameComponent>();
        public List<Map> maps = new List<Map>();
        public Scenario scenario;
        public GameInitData InitData = new GameInitData();
        public TickManager tickManager = new TickManager();
        public LetterStack letterStack = new LetterStack();
        public WorldGrid worldGrid = new WorldGrid { tiles = { new Tile() } };
        public int nextMapID;
        private Map currentMap;

        /// <summary>One instance of every GameComponent class, as the game fills them.</summary>
        public Game()
        {
            foreach (Type t in PlayDataLoader.AllTypes().Where(t => typeof(GameComponent).IsAssignableFrom(t) && !t.IsAbstract))
                components.Add((GameComponent)Activator.CreateInstance(t, this));
        }

        public Map CurrentMap { get => currentMap; set => currentMap = value; }
        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();
        public void AddMap(Map map) { maps.Add(map); }

        /// <summary>Makes the home map at the init data's size, spawns the starting colonists at the start spot.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitNewGame()
        {
            // Unlike the game, no world is generated and the colonists are not taken from the
            // scenario or the starting-pawn list: they are made fresh from the Colonist kind, and
            // the generator is always Base_Player.
            var home = new Settlement { isPlayerHome = true, Tile = InitData.startingTile };
            MapGeneratorDef gen = DefDatabase<MapGeneratorDef>.GetNamed("Base_Player");
            Map map = MapGenerator.GenerateMap(new IntVec3(InitData.mapSize, 1, InitData.mapSize), home, gen);
            IntVec3 spot = MapGenerator.PlayerStartSpot.IsValid ? MapGenerator.PlayerStartSpot : map.Center;
            for (int i = 0; i < InitData.startingPawnCount; i++)
            {
                Pawn pawn = PawnGenerator.GeneratePawn(new PawnGenerationRequest(PawnKindDefOf.Colonist, Faction.OfPlayer, PawnGenerationContext.PlayerStarter));
                IntVec3 cell = GenRadial.RadialCellsAround(spot, 8f, true).First(c => c.Standable(map) && !c.GetThingList(map).Any(t => t is Pawn));
                GenSpawn.Spawn(pawn, cell, map);
            }
            CurrentMap = map;
        }

        public void DoSingleTick()
        {
            tickManager.ticksGameInt++;
            foreach (Map map in maps.ToList()) map.MapTick();
            foreach (GameComponent c in components) c.GameComponentTick();
        }

        public void OnGUI()
        {
            foreach (GameComponent c in components) c.GameComponentOnGUI();
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref tickManager.ticksGameInt, "ticksGame");
            Scribe_Values.Look(ref nextMapID, "nextMapID");
            Scribe_Deep.Look(ref scenario, "scenario");
            Scribe_Collections.Look(ref maps, "maps", LookMode.Deep);
            Scribe_References.Look(ref currentMap, "currentMap");
            foreach (GameComponent c in components)
            {
                if (Scribe.EnterNode(c.GetType().FullName))
                {
                    try { c.ExposeData(); } finally { Scribe.ExitNode(); }
                }
            }
        }
    }

    public static class Current
    {
        public static Game Game;
    }

    public static class Find
    {
        public static List<Map> Maps => Current.Game.maps;
        public static Map CurrentMap => Current.Game?.CurrentMap;
        public static Scenario Scenario => Current.Game?.scenario;
        public static GameInitData GameInitData => Current.Game?.InitData;
        public static TickManager TickManager => Current.Game.tickManager;
        public static LetterStack LetterStack => Current.Game.letterStack;
        public static WorldGrid WorldGrid => Current.Game?.worldGrid;
        public static readonly WindowStack WindowStack = new WindowStack();
        public static readonly Selector Selector = new Selector();
        public static readonly CameraDriver CameraDriver = new CameraDriver();
    }

    public class Window
    {
        public virtual void DoWindowContents(Rect inRect) { }
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();
        /// <summary>
        /// Add only stores the window; unlike the game's stack, it calls none of the window's open
        /// hooks and nothing ever draws it.
        /// </summary>
        public void Add(Window window) { Windows.Add(window); }
        public T WindowOfType<T>() where T : Window => Windows.OfType<T>().LastOrDefault();
    }

    public enum MenuOptionPriority { Default }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;
        /// <summary>
        /// The priority argument is ignored and not kept, whereas the game stores it on the option.
        /// </summary>
        public FloatMenuOption(string label, Action action, MenuOptionPriority priority = MenuOptionPriority.Default) { Label = label; this.action = action; }
        public bool Disabled => action == null;
        public void Chosen() { action?.Invoke(); }
    }

    public class FloatMenu : Window
    {
        public List<FloatMenuOption> options;
        public FloatMenu(List<FloatMenuOption> options) { this.options = options; }
    }

    public class Selector
    {
        public readonly List<object> selected = new List<object>();
        public List<object> SelectedObjects => selected;
        public void Select(object obj) { if (!selected.Contains(obj)) selected.Add(obj); }
        public void ClearSelection() { selected.Clear(); }
    }

    public class CameraDriver
    {
        public IntVec3 position;
        public void JumpToCurrentMapLoc(IntVec3 cell) { position = cell; }
    }

    public static class CameraJumper
    {
        public static void TryJumpAndSelect(GlobalTargetInfo target)
        {
            Thing t = target.Thing;
            if (t == null || !t.Spawned) return;
            Current.Game.CurrentMap = t.Map;
            Find.CameraDriver.JumpToCurrentMapLoc(t.Position);
            Find.Selector.ClearSelection();
            Find.Selector.Select(t);
        }
    }

    public static class DebugSettings
    {
        public static bool godMode;
    }

    public static class ModsConfig
    {
        public static bool RoyaltyActive;
        public static bool AnomalyActive;
    }

    public class Letter
    {
        public LetterDef def;
        public LookTargets lookTargets;
        public TaggedString Label;
        public TaggedString Text;
    }

    public class LetterStack
    {
        public readonly List<Letter> letters = new List<Letter>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveLetter(Letter let, string debugInfo = null, int delayTicks = 0, bool playSound = true)
        {
            // debugInfo, delayTicks and playSound are ignored: the letter is listed at once and no
            // sound plays, whereas the game holds a delayed letter back until its tick comes.
            letters.Add(let);
        }

        public void ReceiveLetter(TaggedString label, TaggedString text, LetterDef textLetterDef, LookTargets lookTargets, Faction relatedFaction = null, string debugInfo = null)
        {
            ReceiveLetter(new Letter { Label = label, Text = text, def = textLetterDef, lookTargets = lookTargets }, debugInfo);
        }
    }

    public class LetterDef : Def { }

    public class Message
    {
        public string text;
        public LookTargets lookTargets;
        public MessageTypeDef def;
    }

    public static class Messages
    {
        public static readonly List<Message> liveMessages = new List<Message>();
        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true)
        {
            // historical is ignored: no copy goes to a message archive and no sound plays, unlike
            // the game.
            liveMessages.Add(new Message { text = text, lookTargets = lookTargets, def = def });
        }
    }

    public class MessageTypeDef : Def { }

    public class ModContentPack
    {
        public string RootDir;
        public string PackageId;
        public string Name;
        public List<string> dependencies = new List<string>();
        public List<Assembly> assemblies = new List<Assembly>();

        /// <summary>Reads About/About.xml of a part's folder.</summary>
        public static ModContentPack FromFolder(string dir)
        {
            var doc = new XmlDocument();
            doc.Load(Path.Combine(dir, "About", "About.xml"));
            XmlElement root = doc.DocumentElement;
            var pack = new ModContentPack { RootDir = dir, PackageId = root["packageId"].InnerText, Name = root["name"]?.InnerText };
            foreach (XmlNode li in root["modDependencies"]?.ChildNodes.OfType<XmlElement>() ?? Enumerable.Empty<XmlElement>())
                pack.dependencies.Add(li["packageId"].InnerText);
            return pack;
        }
    }

    public abstract class ModSettings : IExposable
    {
        public Mod Mod;
        public virtual void ExposeData() { }
        public void Write() { Mod.WriteSettings(); }
    }

    public abstract class Mod
    {
        private readonly ModContentPack intContent;
        private ModSettings modSettings;
        protected Mod(ModContentPack content) { intContent = content; }
        public ModContentPack Content => intContent;
        /// <summary>
        /// The file is named by the package id and the settings class, whereas the game names it by
        /// the mod's folder and its Mod class.
        /// </summary>
        public string SettingsFile(Type t) => Path.Combine(GenFilePaths.ConfigFolderPath, "Mod_" + intContent.PackageId + "_" + t.Name + ".xml");

        /// <summary>Loads the settings from the config folder, or makes fresh ones.</summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings != null) return (T)modSettings;
            string file = SettingsFile(typeof(T));
            var settings = new T();
            if (File.Exists(file)) Scribe.LoadFromFile(file, "ModSettings", settings);
            settings.Mod = this;
            modSettings = settings;
            return settings;
        }

        public void WriteSettings()
        {
            if (modSettings == null) return;
            Directory.CreateDirectory(GenFilePaths.ConfigFolderPath);
            Scribe.SaveToFile(SettingsFile(modSettings.GetType()), "ModSettings", modSettings);
        }

        public virtual string SettingsCategory() => "";
        public virtual void DoSettingsWindowContents(Rect inRect) { }
    }

    public static class GenFilePaths
    {
        /// <summary>
        /// A folder under the system temp path, not the game's own config folder in its save-data
        /// location.
        /// </summary>
        public static string ConfigFolderPath = Path.Combine(Path.GetTempPath(), "PrivateBasementHost", "Config");
    }

    /// <summary>What the game does at start-up: loads each active part's assemblies, constructs its Mod
    /// classes, loads defs and Keyed strings, resolves references, binds [DefOf] classes and runs the
    /// [StaticConstructorOnStartup] classes.</summary>
    public static class PlayDataLoader
    {
        public static readonly List<ModContentPack> RunningMods = new List<ModContentPack>();
        public static readonly List<Mod> ModHandles = new List<Mod>();
        private static readonly List<Assembly> gameAssemblies = new List<Assembly> { typeof(Thing).Assembly };

        public static IEnumerable<Type> AllTypes() => gameAssemblies.Concat(RunningMods.SelectMany(m => m.assemblies)).Distinct().SelectMany(a => a.GetTypes());

        /// <summary>Loads the parts whose dependencies are active; hostMods are the package ids the host provides.</summary>
        public static void LoadAllPlayData(string gameDataDir, IEnumerable<string> partDirs, IEnumerable<string> hostMods)
        {
            var active = new HashSet<string>(hostMods, StringComparer.OrdinalIgnoreCase);
            List<ModContentPack> pending = partDirs.Select(ModContentPack.FromFolder).ToList();
            bool added = true;
            while (added)
            {
                added = false;
                foreach (ModContentPack pack in pending.ToList().Where(p => p.dependencies.All(active.Contains)))
                {
                    active.Add(pack.PackageId);
                    RunningMods.Add(pack);
                    pending.Remove(pack);
                    added = true;
                }
            }
            foreach (ModContentPack pack in pending) Log.Warning(pack.PackageId + " is not loaded: a dependency is missing");

            foreach (ModContentPack pack in RunningMods) pack.assemblies.AddRange(LoadAssemblies(Path.Combine(pack.RootDir, "Assemblies")));
            DirectXmlToObject.ForgetTypes();
            foreach (ModContentPack pack in RunningMods)
                foreach (Type t in pack.assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(Mod).IsAssignableFrom(t) && !t.IsAbstract))
                    ModHandles.Add((Mod)Activator.CreateInstance(t, pack));

            DirectXmlToObject.LoadDefsFrom(Path.Combine(gameDataDir, "Defs"));
            foreach (ModContentPack pack in RunningMods)
            {
                DirectXmlToObject.LoadDefsFrom(Path.Combine(pack.RootDir, "Defs"));
                LanguageDatabase.LoadKeyed(Path.Combine(pack.RootDir, "Languages", "English", "Keyed"));
            }
            DirectXmlToObject.ResolveAllReferences();
            foreach (Def def in DefDatabase<Def>.AllDefs) def.ResolveReferences();
            DefOfHelper.RebindAllDefOfs(gameAssemblies.Concat(RunningMods.SelectMany(m => m.assemblies)));
            foreach (Type t in AllTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
        }

        /// <summary>An assembly already loaded by name is reused, so a type is never loaded twice.</summary>
        private static IEnumerable<Assembly> LoadAssemblies(string dir)
        {
            if (!Directory.Exists(dir)) yield break;
            foreach (string file in Directory.GetFiles(dir, "*.dll"))
            {
                AssemblyName name = AssemblyName.GetAssemblyName(file);
                if (name.Name == "0Harmony") continue;
                Assembly asm;
                try { asm = Assembly.Load(name); }
                catch (FileNotFoundException) { asm = Assembly.LoadFrom(file); }
                yield return asm;
            }
        }
    }
}

namespace RimWorld
{
    using Verse;

    public class ScenPartDef : Def
    {
        public Type scenPartClass;
    }

    public class ScenarioDef : Def
    {
        public Scenario scenario;
    }

    public class ScenPart : IExposable
    {
        public const float RowHeight = 28f;
        public ScenPartDef def;
        public virtual void PostMapGenerate(Map map) { }
        public virtual string Summary(Scenario scen) => "";
        public virtual void Randomize() { }
        public virtual void DoEditInterface(Listing_ScenEdit listing) { }
        public virtual void ExposeData() { Scribe_Defs.Look(ref def, "def"); }
    }

    public class Scenario : IExposable
    {
        public string name;
        public string summary;
        public string description;
        public List<ScenPart> parts = new List<ScenPart>();
        public IEnumerable<ScenPart> AllParts => parts;
        public void PostMapGenerate(Map map) { foreach (ScenPart p in parts) p.PostMapGenerate(map); }
        public string GetSummary() => string.Join("\n", parts.Select(p => p.Summary(this)));

        public void ExposeData()
        {
            // Only the name and parts are saved; unlike the game, summary, description and the
            // player faction are not, so they are null after a load.
            Scribe_Values.Look(ref name, "name");
            Scribe_Collections.Look(ref parts, "parts", LookMode.Deep);
        }
    }

    public static class FleckMaker
    {
        /// <summary>
        /// Empty bodies: no fleck is made, unlike the game.
        /// </summary>
        public static void ThrowDustPuff(Vector3 loc, Map map, float scale) { }
        public static void ThrowMicroSparks(Vector3 loc, Map map) { }
        public static void ThrowSmoke(Vector3 loc, Map map, float size) { }
    }

    public class ConceptDef : Def { }
    public enum KnowledgeAmount { SmallInteraction }

    public static class PlayerKnowledgeDatabase
    {
        public static readonly List<ConceptDef> demonstrated = new List<ConceptDef>();
        public static void KnowledgeDemonstrated(ConceptDef conc, KnowledgeAmount know) { demonstrated.Add(conc); }
    }

    [DefOf] public static class ThingDefOf { public static ThingDef Wall; public static ThingDef Steel; public static ThingDef Human; public static ThingDef Corpse; }
    [DefOf] public static class TerrainDefOf { public static TerrainDef Concrete; }
    [DefOf] public static class PawnKindDefOf { public static PawnKindDef Villager; public static PawnKindDef Colonist; }
    [DefOf] public static class LetterDefOf { public static LetterDef PositiveEvent; public static LetterDef NeutralEvent; }
    [DefOf] public static class MessageTypeDefOf { public static MessageTypeDef RejectInput; public static MessageTypeDef PositiveEvent; public static MessageTypeDef NeutralEvent; }
    [DefOf] public static class SoundDefOf { public static SoundDef Tick_High; public static SoundDef Designate_DragStandard_Changed_NoCam; }
    [DefOf] public static class ConceptDefOf { public static ConceptDef TimeAssignments; }
}

namespace Verse.Sound
{
    public struct SoundInfo
    {
        public TargetInfo Target;
        public static implicit operator SoundInfo(TargetInfo t) => new SoundInfo { Target = t };
    }

    /// <summary>No audio here: each sound played is recorded by name.</summary>
    public static class SoundStarter
    {
        public static readonly List<string> played = new List<string>();
        public static void PlayOneShot(this SoundDef soundDef, SoundInfo info) { played.Add(soundDef.defName); }
        public static void PlayOneShotOnCamera(this SoundDef soundDef, Map onlyThisMap = null) { played.Add(soundDef.defName); }
    }
}
