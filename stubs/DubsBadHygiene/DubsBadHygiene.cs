// Stand-in for the Dubs Bad Hygiene mod: pipe comps that join one plumbing net per map and pipe type,
// and water towers on the net holding water.
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace DubsBadHygiene
{
    public enum PipeType { Water, Sewage }

    public class CompProperties_Pipe : CompProperties
    {
        public PipeType mode;
        public CompProperties_Pipe() { compClass = typeof(CompPipe); }
    }

    public class CompProperties_WaterStorage : CompProperties_Pipe
    {
        public CompProperties_WaterStorage() { compClass = typeof(CompWaterStorage); }
    }

    /// <summary>Joins the net of its map and pipe type while spawned.</summary>
    public class CompPipe : ThingComp
    {
        public PlumbingNet pipeNet;
        public CompProperties_Pipe Props => (CompProperties_Pipe)props;

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            pipeNet = PlumbingNet.For(parent.Map, Props.mode);
            pipeNet.pipes.Add(this);
        }

        public override void PostDeSpawn(Map map)
        {
            pipeNet?.pipes.Remove(this);
            pipeNet = null;
        }
    }

    public class CompWaterStorage : CompPipe
    {
        public float WaterStorage;
    }

    public class PlumbingNet
    {
        private static readonly Dictionary<(Map, PipeType), PlumbingNet> nets = new Dictionary<(Map, PipeType), PlumbingNet>();
        public readonly List<CompPipe> pipes = new List<CompPipe>();
        public IEnumerable<CompWaterStorage> WaterTowers => pipes.OfType<CompWaterStorage>();

        public static PlumbingNet For(Map map, PipeType mode)
        {
            if (!nets.TryGetValue((map, mode), out PlumbingNet net)) nets[(map, mode)] = net = new PlumbingNet();
            return net;
        }
    }
}
