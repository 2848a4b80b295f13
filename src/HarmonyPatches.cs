/*
 * Harmony patches that let pipe zippers and pipe mini zippers be placed partly or fully below the
 * terrain surface. PipeConnectorRules recognises these connectors by prototype ID. Its
 * ConfigurePipeConnectors rewrites their layout height range, buried tolerance and underground
 * picking flag through field refs, and records each configured layout. The placement patches then
 * relax three game checks for buried pipe connectors: the same-mini-zipper adjacency test, the
 * TerrainTooHigh error from CanAdd and per-vertex terrain validation. The vertex patch only
 * recognises layouts recorded by ConfigurePipeConnectors, so that method must run before placement
 * validation matters. Two further patches forward preview-manager construction and visualizer
 * clearing to PipeBlueprintVisibilityPatch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Base;
using Mafi.Collections.ImmutableCollections;
using Mafi.Collections.ReadonlyCollections;
using Mafi.Core;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Entities.Validators;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Factory.Zippers;
using Mafi.Core.Ports.Io;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain;
using Mafi.Unity;
using Mafi.Unity.InputControl.Factory;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;

namespace PipeTerrainIgnoreMod
{
    [HarmonyPatch]
    internal static class PipePreviewManagerCapturePatch
    {
        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Returns every instance constructor, public or not, so the postfix runs for each
            // TransportPreviewManager whichever overload creates it.
            return typeof(TransportPreviewManager).GetConstructors(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        [HarmonyPostfix]
        private static void RememberManager(TransportPreviewManager __instance)
        {
            // Passes each newly constructed manager to PipeBlueprintVisibilityPatch so it can keep
            // it for later overlay work.
            PipeBlueprintVisibilityPatch.CaptureManager(__instance);
        }
    }

    [HarmonyPatch(typeof(TransportPreviewVisualizer), nameof(TransportPreviewVisualizer.Clear))]
    internal static class PipeBlueprintVisibilityClearPatch
    {
        [HarmonyPostfix]
        private static void RemoveExistingPipeOverlays()
        {
            // Runs after every TransportPreviewVisualizer.Clear and removes pipe overlays with
            // force set to false.
            PipeBlueprintVisibilityPatch.ClearExistingPipeOverlays(force: false);
        }
    }

    internal static class PipeConnectorRules
    {
        /// <summary>
        /// Both IDs are derived once from the pipe port shape, and IsPipeConnector compares
        /// prototypes against them.
        /// </summary>
        private static readonly StaticEntityProto.ID s_pipeZipperId =
            IdsCore.Transports.GetZipperIdFor(Ids.IoPortShapes.Pipe);

        private static readonly StaticEntityProto.ID s_pipeMiniZipperId =
            IdsCore.Transports.GetMiniZipperIdFor(Ids.IoPortShapes.Pipe);

        /// <summary>
        /// Holds the layouts changed by Configure; the vertex validation patch checks membership
        /// here instead of the prototype, because it only receives the layout.
        /// </summary>
        private static readonly HashSet<EntityLayout> s_pipeLayouts = new HashSet<EntityLayout>();

        /// <summary>
        /// The field refs read and write these named fields of the game types directly; the ref
        /// returned for a layout is assigned through in Configure.
        /// </summary>
        private static readonly AccessTools.FieldRef<EntityLayout, ThicknessIRange> s_placementHeightRange =
            AccessTools.FieldRefAccess<EntityLayout, ThicknessIRange>("PlacementHeightRange");

        private static readonly AccessTools.FieldRef<StaticEntityProto, ThicknessTilesF?> s_customBuriedTolerance =
            AccessTools.FieldRefAccess<StaticEntityProto, ThicknessTilesF?>("CustomBuriedTolerance");

        private static readonly AccessTools.FieldRef<StaticEntityProto.Gfx, bool> s_canBePickedUnderground =
            AccessTools.FieldRefAccess<StaticEntityProto.Gfx, bool>("CanBePickedUnderground");

        /// <summary>
        /// Scans mini zippers first, then zippers, configures only the pipe variants and logs how
        /// many it changed. Running it again has the same effect, because the set ignores duplicate
        /// layouts and the written values do not depend on the earlier ones.
        /// </summary>
        internal static void ConfigurePipeConnectors(ProtosDb protosDb)
        {
            int configured = 0;
            foreach (MiniZipperProto proto in protosDb.All<MiniZipperProto>())
            {
                if (IsPipeConnector(proto))
                {
                    Configure(proto);
                    configured++;
                }
            }

            foreach (ZipperProto proto in protosDb.All<ZipperProto>())
            {
                if (IsPipeConnector(proto))
                {
                    Configure(proto);
                    configured++;
                }
            }

            Log.Info($"[PipeTerrainIgnore] {configured} Rohrverbinder/-Ausgleicher fuer Tiefe -6 vorbereitet.");
        }

        /// <summary>
        /// A ZipperProto is decided by the zipper ID alone; every other type matches only when it
        /// is a MiniZipperProto carrying the pipe mini zipper ID.
        /// </summary>
        internal static bool IsPipeConnector(ILayoutEntityProto proto)
        {
            if (proto is ZipperProto zipper)
            {
                return ((StaticEntityProto)zipper).Id == s_pipeZipperId;
            }

            return proto is MiniZipperProto miniZipper && ((StaticEntityProto)miniZipper).Id == s_pipeMiniZipperId;
        }

        /// <summary>
        /// Returns true as soon as one occupied tile starts below the lowest non-colliding height
        /// of its terrain tile. Example: transform height 3, FromHeightRel 0, lowest non-colliding
        /// height 5 gives 3 &lt; 5, so true.
        /// </summary>
        internal static bool IntersectsTerrain(ILayoutEntityProto proto, TileTransform transform, TerrainManager terrain)
        {
            ImmutableArray<OccupiedTileRelative> occupiedTiles = proto.Layout.GetOccupiedTilesRelative(transform);
            for (int i = 0; i < occupiedTiles.Length; i++)
            {
                OccupiedTileRelative occupiedTile = occupiedTiles[i];
                Tile2i tile = transform.Position.Xy + occupiedTile.RelCoord;
                int occupiedHeight = transform.Position.Height + occupiedTile.FromHeightRel;
                if (occupiedHeight < TransportHelper.GetLowestNonCollidingHeight(terrain[tile]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The reverse test: every occupied tile must lie below the terrain. A non-pipe prototype,
        /// an empty tile list, an off-map tile or any tile at or above the lowest non-colliding
        /// height gives false.
        /// </summary>
        internal static bool IsFullyBelowTerrain(IEntityWithOccupiedTilesAddRequest addRequest, TerrainManager terrain)
        {
            if (!IsPipeConnector(addRequest.Proto))
            {
                return false;
            }

            ReadOnlyArray<OccupiedTileRelative> occupiedTiles = addRequest.OccupiedTiles;
            Tile3i origin = addRequest.Origin;
            if (occupiedTiles.Length == 0)
            {
                return false;
            }

            for (int i = 0; i < occupiedTiles.Length; i++)
            {
                OccupiedTileRelative occupiedTile = occupiedTiles[i];
                Tile2i tile = origin.Xy + occupiedTile.RelCoord;
                if (!terrain.IsValidCoord(tile))
                {
                    return false;
                }

                int occupiedHeight = origin.Height + occupiedTile.FromHeightRel;
                if (occupiedHeight >= TransportHelper.GetLowestNonCollidingHeight(terrain[tile]))
                {
                    return false;
                }
            }

            return true;
        }

        internal static bool IsPipeLayout(EntityLayout layout)
        {
            return s_pipeLayouts.Contains(layout);
        }

        private static void Configure(ILayoutEntityProto proto)
        {
            s_pipeLayouts.Add(proto.Layout);

            // Assigning through the ref writes into the layout itself: the lower bound becomes
            // MinimumPipeRelativeHeight and the upper bound keeps its old value.
            ref ThicknessIRange placementRange = ref s_placementHeightRange(proto.Layout);
            placementRange = new ThicknessIRange(PipeDepthControlPatch.MinimumPipeRelativeHeight, placementRange.To);

            StaticEntityProto staticProto = (StaticEntityProto)proto;
            // Sets the buried tolerance to 7 tiles and lets the graphics be picked while
            // underground.
            s_customBuriedTolerance(staticProto) = new ThicknessTilesF(7);
            s_canBePickedUnderground((StaticEntityProto.Gfx)proto.Graphics) = true;
        }
    }

    [HarmonyPatch(typeof(TransportsConstructionHelper), "areAnySameMiniZippersAround")]
    internal static class BuriedPipeConnectorAdjacencyPatch
    {
        /// <summary>
        /// Returning true runs the original adjacency check. For a pipe connector on a valid tile
        /// whose height lies below the terrain, the original is skipped and no neighbour is
        /// reported (null and false), so buried connectors may sit next to each other.
        /// </summary>
        [HarmonyPrefix]
        private static bool AllowAdjacentBuriedPipeConnectors(
            Tile3i position,
            MiniZipperProto proto,
            TerrainManager ___m_terrainManager,
            ref MiniZipper miniZipper,
            ref bool __result)
        {
            if (!PipeConnectorRules.IsPipeConnector(proto) ||
                !___m_terrainManager.IsValidCoord(position.Xy) ||
                position.Height >= TransportHelper.GetLowestNonCollidingHeight(___m_terrainManager[position.Xy]))
            {
                return true;
            }

            miniZipper = null;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(StaticEntitiesTerrainInteractionManager), nameof(StaticEntitiesTerrainInteractionManager.CanAdd))]
    internal static class PipeConnectorGroundConstraintPatch
    {
        [HarmonyPostfix]
        private static void AllowFullyBuriedPipeConnector(
            IEntityWithOccupiedTilesAddRequest addRequest,
            TerrainManager ___m_terrainManager,
            ref EntityValidationResult __result)
        {
            // Changes only one failure: the original must have failed with exactly the
            // TerrainTooHigh message, compared as formatted text, and the connector must be fully
            // buried. Every other error, and every success, passes through unchanged.
            if (!__result.IsError ||
                __result.ErrorMessageForPlayer.Value != Tr.AdditionError__TerrainTooHigh.AsFormatted.Value ||
                !PipeConnectorRules.IsFullyBelowTerrain(addRequest, ___m_terrainManager))
            {
                return;
            }

            __result = EntityValidationResult.Success;
        }
    }

    [HarmonyPatch(typeof(LayoutEntityTerrainValidator), "isValidVertex")]
    internal static class PipeConnectorTerrainValidationPatch
    {
        [HarmonyPostfix]
        private static void AllowBuriedPipeConnectorVertex(
            OccupiedVertexRelative occupiedVertex,
            Tile3i origin,
            bool ignoreOceanCheck,
            ILayoutEntityAddRequest addRequest,
            TerrainManager ___m_terrain,
            ref bool __result)
        {
            // Only rejected vertices of recorded pipe layouts are reconsidered; accepted results
            // and other layouts are left alone.
            if (__result || !PipeConnectorRules.IsPipeLayout(addRequest.Layout))
            {
                return;
            }

            Tile2i tile = origin.Xy + occupiedVertex.RelCoord;
            if (!___m_terrain.IsValidCoord(tile))
            {
                return;
            }

            Tile2iIndex tileIndex = ___m_terrain.GetTileIndex(tile);
            // Off-map, off-limits and ocean vertices stay rejected; the ocean check is skipped
            // when the caller asked for that.
            if ((!ignoreOceanCheck && ___m_terrain.IsOcean(tileIndex)) || ___m_terrain.IsOffLimits(tileIndex))
            {
                return;
            }

            // A vertex that starts below the terrain surface is accepted. A rejected vertex at or
            // above the surface stays rejected.
            if (origin.Height + occupiedVertex.FromHeightRel < TransportHelper.GetLowestNonCollidingHeight(___m_terrain[tile]))
            {
                __result = true;
            }
        }
    }
}
