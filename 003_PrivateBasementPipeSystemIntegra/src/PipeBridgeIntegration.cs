/*
 * Gives the utility bridge def one resource connector per pipe-net def and installs a transfer
 * routine on the bridge class. The static constructor runs at startup, fills AllPipeNetDefs and
 * sets DoPipeTransfer as the bridge's PipeTransferHook. Each hook call moves a capped amount from
 * every non-empty source network into the destination network of the same def, and returns
 * overflow to the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PipeSystem;
using RimWorld;
using UnityEngine;
using Verse;

namespace PrivateBasement.PipeSystemIntegration
{
    /// <summary>
    /// One-way bridge from any PipeSystem pipe network to PrivateBasement's BridgeNet.
    ///
    /// A resource comp for every PipeSystem pipe-net def is attached to the bridge,
    /// and resources are only moved between comps of the same pipe-net def on the
    /// source and destination bridges.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class PipeBridgeIntegration
    {
        public static readonly List<PipeNetDef> AllPipeNetDefs;

        /// <summary>
        /// Cap per network per call: with 3 stored, 3 move; with 12 stored, 5 move.
        /// </summary>
        private const float TransferUnitsPerTick = 5f;

        static PipeBridgeIntegration()
        {
            AllPipeNetDefs = new List<PipeNetDef>();
            try
            {
                var bridgeDef = DefDatabase<ThingDef>.GetNamedSilentFail("PB_UtilityBridge");
                // Without the def, the hook is never set and AllPipeNetDefs stays empty.
                if (bridgeDef == null)
                {
                    Log.Warning("[PrivateBasement] PB_UtilityBridge def missing; pipe integration aborted.");
                    return;
                }

                if (bridgeDef.comps == null)
                    bridgeDef.comps = new List<CompProperties>();

                // Attach an independent CompResource per pipe-net def so the bridge
                // can connect to any of PipeSystem's networks.
                foreach (var def in DefDatabase<PipeNetDef>.AllDefs)
                {
                    AllPipeNetDefs.Add(def);
                    bridgeDef.comps.Add(new CompProperties_Resource { pipeNet = def });
                }

                // Set only after every comp is added, so an exception in the loop leaves the hook
                // unset.
                Building_UtilityBridge.PipeTransferHook = DoPipeTransfer;
                Log.Message($"[PrivateBasement] PipeBridge integration loaded — {AllPipeNetDefs.Count} pipe net(s) attached: " + string.Join(", ", AllPipeNetDefs.Select(d => d.defName)));
            }
            catch (Exception e)
            {
                Log.Warning($"[PrivateBasement] PipeBridge integration failed: {e}");
            }
        }

        private static void DoPipeTransfer(Building_UtilityBridge src, Building_UtilityBridge dst)
        {
            if (src == null || dst == null) return;
            var comps = src.GetComps<CompResource>();
            foreach (var comp in comps)
            {
                var props = comp?.Props;
                if (props == null) continue;
                if (comp.PipeNet == null || comp.PipeNet.Stored <= 0f) continue;

                // Find the destination's network of the same pipe-net def.
                PipeNet dstNet = null;
                // Matches by def identity; the first destination comp with the same def wins.
                foreach (var other in dst.GetComps<CompResource>())
                {
                    var otherProps = other?.Props;
                    if (otherProps != null && otherProps.pipeNet == props.pipeNet)
                    {
                        dstNet = other.PipeNet;
                        break;
                    }
                }
                if (dstNet == null) continue;

                // Min of stored and the cap, so the draw never exceeds what the source network
                // holds.
                var amount = Mathf.Min(comp.PipeNet.Stored, TransferUnitsPerTick);
                if (amount <= 0f) continue;
                // Drawn before distributing, so the amount leaves the source first; if the
                // destination takes 2 of 5, the 3 overflow go back into the source.
                comp.PipeNet.DrawAmongStorage(amount, comp.PipeNet.storages);
                dstNet.DistributeAmongStorage(amount, out var overflow);
                if (overflow > 0f)
                    comp.PipeNet.DistributeAmongStorage(overflow, out _);
            }
        }
    }
}
