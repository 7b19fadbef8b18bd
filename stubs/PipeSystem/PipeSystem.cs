// Stand-in for the PipeSystem framework: resource comps that join one net per map and pipe-net def,
// and storages that hold, draw and distribute amounts.
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace PipeSystem
{
    public class PipeNetDef : Def { }

    public class CompProperties_Resource : CompProperties
    {
        public PipeNetDef pipeNet;
        public CompProperties_Resource() { compClass = typeof(CompResource); }
    }

    public class CompProperties_ResourceStorage : CompProperties_Resource
    {
        public float storageCapacity = 100f;
        public CompProperties_ResourceStorage() { compClass = typeof(CompResourceStorage); }
    }

    /// <summary>Joins the net of its map and pipe-net def while spawned.</summary>
    public class CompResource : ThingComp
    {
        public PipeNet PipeNet { get; set; }
        public CompProperties_Resource Props => (CompProperties_Resource)props;

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            PipeNet = PipeNet.For(parent.Map, Props.pipeNet);
            PipeNet.connectors.Add(this);
            if (this is CompResourceStorage s) PipeNet.storages.Add(s);
        }

        public override void PostDeSpawn(Map map)
        {
            PipeNet?.connectors.Remove(this);
            if (this is CompResourceStorage s) PipeNet?.storages.Remove(s);
            PipeNet = null;
        }
    }

    public class CompResourceStorage : CompResource
    {
        public float AmountStored;
        public float AmountCanAccept => ((CompProperties_ResourceStorage)props).storageCapacity - AmountStored;
    }

    public class PipeNet
    {
        private static readonly Dictionary<(Map, PipeNetDef), PipeNet> nets = new Dictionary<(Map, PipeNetDef), PipeNet>();
        public readonly List<CompResource> connectors = new List<CompResource>();
        public readonly List<CompResourceStorage> storages = new List<CompResourceStorage>();
        public float Stored => storages.Sum(s => s.AmountStored);

        public static PipeNet For(Map map, PipeNetDef def)
        {
            if (!nets.TryGetValue((map, def), out PipeNet net)) nets[(map, def)] = net = new PipeNet();
            return net;
        }

        /// <summary>Takes the amount from the given storages in order, as far as they hold it.</summary>
        public void DrawAmongStorage(float amount, List<CompResourceStorage> storages)
        {
            foreach (CompResourceStorage s in storages)
            {
                float take = System.Math.Min(amount, s.AmountStored);
                s.AmountStored -= take;
                amount -= take;
            }
        }

        /// <summary>Fills the storages in order; what none can accept comes back as overflow.</summary>
        public void DistributeAmongStorage(float amount, out float overflow)
        {
            foreach (CompResourceStorage s in storages)
            {
                float put = System.Math.Min(amount, s.AmountCanAccept);
                s.AmountStored += put;
                amount -= put;
            }
            overflow = amount;
        }
    }
}
