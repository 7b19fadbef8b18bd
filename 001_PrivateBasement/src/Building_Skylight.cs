/*
 * Keeps a light-projector thing in the linked underground pocket map at the cell matching this
 * skylight, present only while the skylight is open and the surface sky glow is above one half.
 * SyncBasementState runs every 120 ticks and on each open or close: it finds the underground map,
 * then spawns or destroys the projector. The underground map is found by reading the pocket map's
 * source map through reflection, and that match is cached. The projector reference is saved with
 * the game, and despawning the skylight removes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace PrivateBasement
{
    [StaticConstructorOnStartup]
    public class Building_Skylight : Building
    {
        /// <summary>
        /// Saved open flag; both SyncBasementState and the inspect string read it.
        /// </summary>
        private bool open;
        /// <summary>
        /// Projector currently spawned in the underground map, or null when there is none; saved as
        /// a reference so it is not orphaned on load.
        /// </summary>
        private Thing projectorThing;
        /// <summary>
        /// Not saved, so FindBasementMap rebuilds it after load; it is checked against Find.Maps
        /// before reuse so a removed map is never returned.
        /// </summary>
        private Map basementCache;

        private static readonly Texture2D OpenTex = ContentFinder<Texture2D>.Get("UI/Commands/DesirePower", false) ?? BaseContent.BadTex;

        /// <summary>
        /// If the field lookup fails this is null, and FindBasementMap skips the source-map match
        /// and uses only its fallback.
        /// </summary>
        private static readonly FieldInfo F_PocketMap_sourceMap = typeof(PocketMapParent).GetField("sourceMap", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        public bool IsOpen => open;

        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            // The projector is removed before the base despawn so no projector is left underground
            // once the skylight is gone.
            DestroyProjector();
            base.DeSpawn(mode);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref open, "open", false);
            Scribe_References.Look(ref projectorThing, "projectorThing");
        }

        protected override void Tick()
        {
            base.Tick();
            // The hashed interval spreads skylights across ticks by thing ID, so each one syncs
            // once per 120 ticks rather than all on the same tick.
            if (this.IsHashIntervalTick(120))
            {
                SyncBasementState();
            }
        }

        public override string GetInspectString()
        {
            StringBuilder sb = new StringBuilder(base.GetInspectString());
            sb.AppendLineIfNotEmpty();
            sb.Append((open ? "PrivateBasement_SkylightStateOpen" : "PrivateBasement_SkylightStateClosed").Translate());
            if (open)
            {
                Map basement = FindBasementMap();
                if (basement == null)
                {
                    sb.AppendLine();
                    sb.Append("PrivateBasement_SkylightNoBasement".Translate());
                }
                else
                {
                    sb.AppendLine();
                    // This is the surface map's glow, not the underground one's; for example a
                    // glow of 0.73 is shown as 73%.
                    sb.Append("PrivateBasement_SkylightSurfaceGlow".Translate(Map.skyManager.CurSkyGlow.ToStringPercent()));
                }
            }
            return sb.ToString();
        }

        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (Gizmo gizmo in base.GetGizmos())
            {
                yield return gizmo;
            }

            yield return new Command_Toggle
            {
                icon = OpenTex,
                defaultLabel = "PrivateBasement_Skylight_Toggle".Translate(),
                isActive = IsCommandActive,
                toggleAction = ToggleSkylight
            };
        }

        private bool IsCommandActive() => open;

        private void ToggleSkylight()
        {
            if (open)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        private void Open()
        {
            // Repeated opens return early without a second sync.
            if (open) return;
            open = true;
            SyncBasementState();
        }

        private void Close()
        {
            if (!open) return;
            open = false;
            SyncBasementState();
        }

        private void SyncBasementState()
        {
            Map basement = FindBasementMap();
            if (basement == null) return;
            if (open)
            {
                // Strictly above 0.5: a glow of 0.6 keeps or spawns the projector, while exactly
                // 0.5 removes it.
                bool sunlight = this.Map.skyManager.CurSkyGlow > 0.5f;
                if (sunlight)
                {
                    // Spawns only when the reference is null, despawned or on another map, and
                    // removes one left on another map first, so repeated syncs in daylight keep a
                    // single projector per skylight.
                    if (projectorThing == null || !projectorThing.Spawned || projectorThing.Map != basement)
                    {
                        DestroyProjector();
                        SpawnProjector(basement);
                    }
                }
                else
                {
                    DestroyProjector();
                }
            }
            else
            {
                DestroyProjector();
            }
        }

        private IntVec3 SurfaceToBasement(IntVec3 surfaceCell, Map basement)
        {
            // Offsets by the difference of map centers; with a surface center of (125,0,125) and
            // an underground center of (50,0,50), surface cell (130,0,140) maps to (55,0,65),
            // which can fall outside a smaller map.
            return surfaceCell + (basement.Center - this.Map.Center);
        }

        private void SpawnProjector(Map basement)
        {
            IntVec3 cell = SurfaceToBasement(this.Position, basement);
            // An out-of-bounds cell spawns nothing, and the next sync tries again.
            if (!cell.InBounds(basement)) return;
            ThingDef def = PrivateBasementDefOf.PB_SkylightProjector;
            if (def == null) return;
            Thing projector = ThingMaker.MakeThing(def);
            GenSpawn.Spawn(projector, cell, basement, Rot4.North);
            projectorThing = projector;
        }

        private void DestroyProjector()
        {
            if (projectorThing != null && projectorThing.Spawned)
            {
                projectorThing.Destroy(DestroyMode.Vanish);
            }
            // Cleared even when the projector was not spawned, so a stale reference is dropped.
            projectorThing = null;
        }

        private Map FindBasementMap()
        {
            if (basementCache != null && Find.Maps.Contains(basementCache)) return basementCache;
            foreach (Map map in Find.Maps)
            {
                if (map == this.Map) continue;
                // Preferred match: the pocket map whose sourceMap is this skylight's own map.
                if (map.Parent is PocketMapParent pmp && F_PocketMap_sourceMap != null)
                {
                    if (F_PocketMap_sourceMap.GetValue(pmp) as Map == this.Map)
                    {
                        basementCache = map;
                        return map;
                    }
                }
            }
            // Fallback is the first other pocket map of any kind, whatever its source; it is not
            // cached, so the next call scans again and finds the matching map once it exists.
            return Find.Maps.FirstOrDefault(m => m != this.Map && m.Parent is PocketMapParent);
        }
    }
}
