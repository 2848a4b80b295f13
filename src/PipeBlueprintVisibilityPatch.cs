/*
 * Adds X-ray overlays to pipe placement previews so that pipe sections under terrain stay visible,
 * and shows existing buried pipes and connectors in the same way. A Harmony postfix on the
 * transport preview builder cuts a pipe trajectory into runs with at least one buried end, then
 * redraws each run with an always-on-top material and animated direction arrows. The class keeps
 * shared static state: materials cached by colour, one overlay record per existing buried pipe
 * under a single root object, and a set of buried tiles that the placement queries read. Refreshes
 * of existing overlays and of the tile set each run at most once every 20 frames. CaptureResolver
 * or CaptureManager must run before the refresh and query methods can find a manager, and
 * DisposeMaterials tears down all of this state.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Factory.Zippers;
using Mafi.Core.Terrain;
using Mafi.Numerics;
using Mafi.Unity;
using Mafi.Unity.Factory.Transports;
using Mafi.Unity.InputControl.Factory;
using UnityEngine;
using UnityEngine.Rendering;

namespace PipeTerrainIgnoreMod {
    /// <summary>
    /// No target is named here, so Harmony calls TargetMethod to find the method to patch.
    /// </summary>
    [HarmonyPatch]
    internal static class PipeBlueprintVisibilityPatch {
        /// <summary>
        /// Exact reflected name of the nested per-transport builder inside ShowPreview.
        /// TargetMethod throws if the name does not match, so patching fails loudly instead of
        /// silently doing nothing.
        /// </summary>
        private const string PreviewFactoryMethod = "<ShowPreview>g__tryShowTransport|18_1";
        /// <summary>
        /// Manifest resource name of the embedded asset bundle. GetXrayShader loads the overlay
        /// shader from it.
        /// </summary>
        private const string XrayShaderResource = "PipeTerrainIgnoreMod.pipe_xray";

        /// <summary>
        /// Materials cached by packed RGBA value, so every overlay of one colour shares one
        /// material. Entries are destroyed only in DisposeMaterials.
        /// </summary>
        private static readonly Dictionary<uint, Material> s_materials = new Dictionary<uint, Material>();
        /// <summary>
        /// Keeps one record per existing buried pipe, so a later refresh can recolour the overlay
        /// instead of rebuilding it. Pipes that no longer qualify are removed on each refresh.
        /// </summary>
        private static readonly Dictionary<Transport, ExistingPipeOverlayRecord> s_existingPipeOverlays = new Dictionary<Transport, ExistingPipeOverlayRecord>();
        /// <summary>
        /// Tiles where a pipe or pipe connector sits below the lowest non-colliding terrain height.
        /// RefreshBuriedPipeTiles rebuilds the set and the HasBuriedLiquidPipe queries read it.
        /// </summary>
        private static readonly HashSet<Tile2i> s_buriedPipeTiles = new HashSet<Tile2i>();
        private static AssetBundle s_shaderBundle;
        private static Shader s_xrayShader;
        private static GameObject s_existingPipeOverlayRoot;
        private static Mesh s_directionArrowMesh;
        private static TransportPreviewManager s_previewManager;
        private static DependencyResolver s_resolver;
        private static IEntitiesManager s_entitiesManager;
        /// <summary>
        /// A value of -1 means no refresh has happened yet, which forces the next call to rebuild.
        /// ClearExistingPipeOverlays resets both frame stamps to -1.
        /// </summary>
        private static int s_lastExistingPipeRefreshFrame = -1;
        private static int s_lastBuriedTileRefreshFrame = -1;
        /// <summary>
        /// Set before the load is tried, so a failed load is not repeated on every material request
        /// until DisposeMaterials clears it.
        /// </summary>
        private static bool s_shaderLoadWasAttempted;
        /// <summary>
        /// These flags limit each kind of warning to one log entry until DisposeMaterials resets
        /// them.
        /// </summary>
        private static bool s_shaderWarningWasLogged;
        private static bool s_managerWarningWasLogged;
        private static bool s_refreshWarningWasLogged;

        /// <summary>
        /// Model is the container holding every buried-section overlay of one transport. Material
        /// is the last one applied, compared by reference to skip needless reassignments.
        /// </summary>
        private sealed class ExistingPipeOverlayRecord {
            internal readonly GameObject Model;
            internal Material Material;

            internal ExistingPipeOverlayRecord(GameObject model, Material material) {
                this.Model = model;
                this.Material = material;
            }
        }

        [HarmonyTargetMethod]
        private static MethodBase TargetMethod() {
            // Returns the method that builds one transport preview, or throws
            // MissingMethodException if it cannot be found.
            return AccessTools.Method(typeof(TransportPreviewVisualizer), PreviewFactoryMethod) ?? throw new MissingMethodException(typeof(TransportPreviewVisualizer).FullName, PreviewFactoryMethod);
        }

        /// <summary>
        /// ___m_manager is the visualizer's private manager field, which Harmony injects. __result
        /// is the preview the original method built, and overlays are added to it only when it
        /// exists.
        /// </summary>
        [HarmonyPostfix]
        private static void ShowBuriedPipePreviewThroughTerrain(Option<TransportTrajectory> trajMaybe, ColorRgba? highlightColor, bool highlightOnly, TransportPreviewManager ___m_manager, ref Option<GameObject> __result) {
            CaptureManager(___m_manager);

            // Highlight-only previews, and calls without a trajectory or a built preview, are left
            // untouched.
            if (highlightOnly || trajMaybe.IsNone || __result.IsNone) {
                return;
            }

            TransportTrajectory trajectory = trajMaybe.Value;
            if (!PipeTerrainRules.IsPipe(trajectory.TransportProto)) {
                // A non-pipe preview removes the existing-pipe overlays. Because this clear is not
                // forced, it turns into a refresh when the persistent underground view is on.
                ClearExistingPipeOverlays();
                return;
            }

            GameObject preview = __result.Value;
            Renderer[] renderers = preview.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) {
                return;
            }

            // The first renderer's material is only a template, used when the X-ray shader is
            // missing. The cache is keyed by colour alone, so the template passed with the first
            // request for a colour decides that material.
            Material combinedMaterial = GetOrCreateXrayMaterial(highlightColor ?? ColorRgba.Cyan, renderers[0].sharedMaterial);
            if (combinedMaterial == null) {
                return;
            }
            // The sections are parented to the preview object, so they go away whenever the game
            // destroys the preview.
            CreateBuriedSectionOverlays(trajectory, ___m_manager, combinedMaterial, preview.transform);

            // Existing pipes get a separate cyan material, and RefreshExistingPipeOverlays may
            // still swap it per pipe for that pipe's own colour.
            Material connectorMaterial = GetOrCreateXrayMaterial(ColorRgba.Cyan, renderers[0].sharedMaterial);
            if (connectorMaterial != null) {
                RefreshExistingPipeOverlays(___m_manager, connectorMaterial, true);
            }
        }

        /// <summary>
        /// Splits a full-pipe preview into straight sections which have at
        /// least one buried endpoint. The visible combined preview remains in
        /// place; these X-Ray copies are the portions actually hidden by terrain.
        /// </summary>
        private static int CreateBuriedSectionOverlays(TransportTrajectory trajectory, TransportPreviewManager manager, Material material, Transform parent) {
            // Segment i joins pivot i and pivot i+1. A segment counts as buried when either of its
            // endpoints is buried.
            ImmutableArray<Tile3i> pivots = trajectory.Pivots;
            // With fewer than two pivots there is no segment to draw.
            if (pivots.Length < 2) {
                return 0;
            }

            // Returns how many runs produced an overlay. RefreshExistingPipeOverlays keeps a
            // pipe's container only when this count is above zero.
            int created = 0;
            int runStart = -1;
            for (int segmentIndex = 0; segmentIndex < pivots.Length - 1; segmentIndex++) {
                bool buried = IsPivotBuried(pivots[segmentIndex], manager.TerrainManager) || IsPivotBuried(pivots[segmentIndex + 1], manager.TerrainManager);
                if (buried && runStart < 0) {
                    runStart = segmentIndex;
                }

                // A run closes at the first segment that is not buried or at the last segment. For
                // example, 5 pivots with buried flags F,T,T,F for segments 0 to 3 open a run at 1,
                // close it at 3, and draw segments 1 to 2.
                if (runStart >= 0 && (!buried || segmentIndex == pivots.Length - 2)) {
                    // If the run closes because the current segment is clear, it ends one segment
                    // earlier. If it closes at the final segment while still buried, that segment
                    // is included.
                    int runEnd = buried ? segmentIndex : segmentIndex - 1;
                    if (TryCreateOverlayForSegmentRun(trajectory, runStart, runEnd, manager.TransportModelFactory, material, parent)) {
                        created++;
                    }

                    runStart = -1;
                }
            }

            return created;
        }

        private static bool IsPivotBuried(Tile3i pivot, TerrainManager terrainManager) {
            // A pivot is buried when the bottom of the height range it occupies lies below the
            // lowest height on its tile that does not collide with terrain.
            OccupiedTileRange occupiedRange = TransportHelper.GetOccupiedRangeForPivot(pivot);
            TerrainTile tile = terrainManager[pivot.Xy];
            return occupiedRange.From < TransportHelper.GetLowestNonCollidingHeight(tile);
        }

        private static bool TryCreateOverlayForSegmentRun(TransportTrajectory source, int firstSegment, int lastSegment, TransportModelFactory modelFactory, Material material, Transform parent) {
            int firstPivot = firstSegment;
            // A run of segments first..last spans pivots first..last+1. For example, segments 1 to
            // 2 give GetRange(1, 3), which is pivots 1, 2 and 3.
            int lastPivot = lastSegment + 1;
            var pivots = source.Pivots.GetRange(firstPivot, lastPivot - firstPivot + 1);
            // Both end directions come from the full source trajectory, so the sub-trajectory
            // keeps the directions the pipe actually has at the cut points.
            var startDirection = new RelTile3i?(source.StartDirectionOf(firstPivot));
            var endDirection = new RelTile3i?(source.EndDirectionOf(lastPivot));

            TransportTrajectory overlayTrajectory;
            string error;
            // If the sub-trajectory cannot be built, the run is skipped and is not counted as
            // created.
            if (!TransportTrajectory.TryCreateFromPivots(source.TransportProto, pivots, startDirection, endDirection, out overlayTrajectory, out error, true, true)) {
                return false;
            }

            GameObject overlay = modelFactory.CreateModel(overlayTrajectory, true, true, true, material);
            if (overlay == null) {
                return false;
            }

            overlay.name = "PipeTerrainIgnore_BuriedSection";
            // Passing true keeps the model at its world position while it moves under the new
            // parent.
            overlay.transform.SetParent(parent, true);
            // Arrows are added before SetOverlayRenderOrder runs, so that call finds them among
            // the children and gives them the higher sorting order.
            CreateAnimatedDirectionArrows(source, firstSegment, lastSegment, overlay.transform);
            SetOverlayRenderOrder(overlay);
            return true;
        }

        private static void CreateAnimatedDirectionArrows(TransportTrajectory trajectory, int firstSegment, int lastSegment, Transform parent) {
            // The arrow material has no template, so without the X-ray shader this returns null
            // and no arrows are drawn.
            Material arrowMaterial = GetOrCreateXrayMaterial(new ColorRgba(255, 255, 255, 245), null);
            if (arrowMaterial == null) {
                return;
            }

            for (int segmentIndex = firstSegment; segmentIndex <= lastSegment; segmentIndex++) {
                Vector3 start = trajectory.Pivots[segmentIndex].ToGroundCenterVector3();
                Vector3 end = trajectory.Pivots[segmentIndex + 1].ToGroundCenterVector3();
                float length = Vector3.Distance(start, end);
                // Segments shorter than 0.1 units get no arrow.
                if (length < 0.1f) {
                    continue;
                }

                // One arrow for each full 4 units of length, with at least one. A 10-unit segment
                // gives floor(2.5) = 2 arrows, and a 3-unit segment gives 1.
                int count = Math.Max(1, Mathf.FloorToInt(length / 4.0f));
                for (int arrowIndex = 0; arrowIndex < count; arrowIndex++) {
                    GameObject arrow = new GameObject("PipeTerrainIgnore_DirectionArrow");
                    arrow.transform.SetParent(parent, true);

                    MeshFilter meshFilter = arrow.AddComponent<MeshFilter>();
                    meshFilter.sharedMesh = GetOrCreateDirectionArrowMesh();

                    MeshRenderer renderer = arrow.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = arrowMaterial;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    renderer.sortingOrder = 32767;

                    PipeDirectionArrowAnimator animator = arrow.AddComponent<PipeDirectionArrowAnimator>();
                    // The phase spaces the arrows evenly along the segment. With two arrows the
                    // phases are 0.25 and 0.75, and a single arrow starts at 0.5.
                    animator.Initialize(start, end, (arrowIndex + 0.5f) / count);
                }
            }
        }

        private static Mesh GetOrCreateDirectionArrowMesh() {
            // The mesh is created on first use and shared by every arrow. DisposeMaterials
            // destroys it.
            if (s_directionArrowMesh != null) {
                return s_directionArrowMesh;
            }

            Mesh mesh = new Mesh();
            mesh.name = "PipeTerrainIgnore_DirectionArrowMesh";
            // HideAndDontSave keeps the mesh out of scene saves and out of scene unloads, so it
            // must be destroyed explicitly.
            mesh.hideFlags = HideFlags.HideAndDontSave;
            s_directionArrowMesh = mesh;
            // A flat arrow in the XZ plane pointing toward +Z. Vertices 0, 1 and 6 form the head,
            // and vertices 2 to 5 form the shaft.
            s_directionArrowMesh.vertices = new Vector3[] {
                new Vector3(0.0f, 0.0f, 0.62f),
                new Vector3(-0.36f, 0.0f, 0.08f),
                new Vector3(-0.14f, 0.0f, 0.08f),
                new Vector3(-0.14f, 0.0f, -0.52f),
                new Vector3(0.14f, 0.0f, -0.52f),
                new Vector3(0.14f, 0.0f, 0.08f),
                new Vector3(0.36f, 0.0f, 0.08f)
            };
            // The second three triangles repeat the first three with reversed winding, so the
            // arrow shows from above and below whatever the shader's culling.
            s_directionArrowMesh.triangles = new int[] {
                0, 1, 6,
                2, 3, 4,
                2, 4, 5,
                6, 1, 0,
                4, 3, 2,
                5, 4, 2
            };
            s_directionArrowMesh.RecalculateBounds();
            return s_directionArrowMesh;
        }

        private static void RefreshExistingPipeOverlays(TransportPreviewManager manager, Material fallbackMaterial, bool useTransportColors) {
            int frame = Time.frameCount;
            // Throttled to one pass every 20 frames. After a pass at frame 100, calls up to frame
            // 119 return at once. A missing root, as after a clear, always forces a pass.
            if (s_existingPipeOverlayRoot != null && s_lastExistingPipeRefreshFrame >= 0 && frame - s_lastExistingPipeRefreshFrame < 20) {
                return;
            }
            s_lastExistingPipeRefreshFrame = frame;

            if (s_existingPipeOverlayRoot == null) {
                s_existingPipeOverlayRoot = new GameObject("PipeTerrainIgnore_ExistingPipes");
            }

            // Collects the pipes that qualify in this pass. Any cached record whose transport is
            // not in this set is treated as stale below.
            HashSet<Transport> validPipes = new HashSet<Transport>();
            foreach (Transport transport in manager.TransportsManager.Transports) {
                // Only pipes whose trajectory meets terrain get an overlay. The buried-section
                // split then decides which parts of them are drawn.
                if (!PipeTerrainRules.IsPipe(transport.Prototype) || !PipeTerrainRules.TrajectoryIntersectsTerrain(transport.Trajectory, manager.TerrainManager)) {
                    continue;
                }

                validPipes.Add(transport);
                Material material = ResolveExistingPipeMaterial(transport, fallbackMaterial, useTransportColors);
                ExistingPipeOverlayRecord record;
                // Known pipes keep their geometry and only have their material swapped when the
                // resolved material changes.
                if (s_existingPipeOverlays.TryGetValue(transport, out record)) {
                    if (record.Material != material) {
                        ApplyPipeMaterial(record.Model, material);
                        record.Material = material;
                    }
                    continue;
                }

                GameObject overlay = new GameObject("PipeTerrainIgnore_ExistingPipe");
                overlay.transform.SetParent(s_existingPipeOverlayRoot.transform, false);
                // A new pipe gets its own container. The container is kept only if at least one
                // buried run was drawn, and is destroyed otherwise.
                if (CreateBuriedSectionOverlays(transport.Trajectory, manager, material, overlay.transform) > 0) {
                    s_existingPipeOverlays.Add(transport, new ExistingPipeOverlayRecord(overlay, material));
                } else {
                    UnityEngine.Object.Destroy(overlay);
                }
            }

            // Stale keys are removed after the loop, because removing entries from the dictionary
            // while it is being enumerated would throw.
            List<Transport> staleTransports = new List<Transport>();
            foreach (KeyValuePair<Transport, ExistingPipeOverlayRecord> pair in s_existingPipeOverlays) {
                if (validPipes.Contains(pair.Key)) {
                    continue;
                }

                // The model may already be destroyed, which Unity's overloaded null check detects,
                // so Destroy is only called on a live object.
                if (pair.Value.Model != null) {
                    UnityEngine.Object.Destroy(pair.Value.Model);
                }
                staleTransports.Add(pair.Key);
            }
            for (int index = 0; index < staleTransports.Count; index++) {
                s_existingPipeOverlays.Remove(staleTransports[index]);
            }

            // Built connectors are refreshed on every pass that is not throttled and share the
            // same root, so destroying the root removes them as well.
            PipeConnectorVisibility.RefreshBuiltConnectors(manager.TerrainManager, fallbackMaterial, s_existingPipeOverlayRoot.transform);
        }

        private static Material ResolveExistingPipeMaterial(Transport transport, Material fallbackMaterial, bool useTransportColors) {
            // Uses the shared fallback when per-transport colours are off or when the last
            // inserted product is the phantom id. Otherwise the transport's own colour is used
            // unless it is empty.
            if (!useTransportColors || transport.LastInsertedProduct == Mafi.Core.Products.ProductSlimId.PhantomId) {
                return fallbackMaterial;
            }

            ColorRgba color = transport.TransportColor;
            if (color.IsEmpty) {
                return fallbackMaterial;
            }

            // Quantise the object colour so nearby pipes share one material and
            // one batch instead of allocating a new material per transport.
            ColorRgba visibleColor = new ColorRgba(QuantizeColorChannel(color.R), QuantizeColorChannel(color.G), QuantizeColorChannel(color.B), 245);
            Material material = GetOrCreateXrayMaterial(visibleColor, fallbackMaterial);
            return material ?? fallbackMaterial;
        }

        private static byte QuantizeColorChannel(byte value) {
            // Rounds to the nearest multiple of 8. For example 13 becomes (17 / 8) * 8 = 16, and
            // 252 becomes 256, which is clamped to 255.
            int quantized = ((value + 4) / 8) * 8;
            return (byte)Math.Min(255, quantized);
        }

        private static void ApplyPipeMaterial(GameObject model, Material material) {
            // Arrow renderers are skipped so they keep their own material. The slot count is
            // passed so the helper can cover every material slot of each renderer.
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            for (int index = 0; index < renderers.Length; index++) {
                if (renderers[index].GetComponent<PipeDirectionArrowAnimator>() != null) {
                    continue;
                }
                PipeConnectorPreviewXrayState.AssignMaterial(renderers[index], renderers[index].sharedMaterials.Length, material);
            }
        }

        internal static void CaptureResolver(DependencyResolver resolver) {
            // A new resolver invalidates the cached entities manager, which RefreshBuriedPipeTiles
            // then resolves again on demand.
            s_resolver = resolver;
            s_entitiesManager = null;
        }

        /// <summary>
        /// Captures the manager used for transport and demolition previews.
        /// </summary>
        internal static void CaptureManager(TransportPreviewManager manager) {
            // Runs on every preview build, so the most recent manager always replaces the stored
            // one.
            s_previewManager = manager;
        }

        /// <summary>
        /// Adds X-Ray overlays for existing buried pipes while the
        /// delete preview is active.
        /// </summary>
        internal static void RefreshBuriedPipesForDemolition() {
            // Each refresh entry point catches all exceptions, clears the overlays and logs once.
            // The logging flag is shared by all four entry points, so only the first failure of
            // any of them is reported.
            try {
                TransportPreviewManager manager = ResolvePreviewManager();
                if (manager == null) {
                    return;
                }

                // Demolition uses one fixed colour for every pipe, with per-transport colours off.
                Material fallback = GetOrCreateXrayMaterial(new ColorRgba(255, 190, 35, 220), null);
                if (fallback != null) {
                    RefreshExistingPipeOverlays(manager, fallback, false);
                }
            } catch (Exception error) {
                ClearExistingPipeOverlays();
                if (!s_refreshWarningWasLogged) {
                    Log.Warning("[PipeTerrainIgnore] Abriss-Untergrundanzeige wurde nach einem Fehler deaktiviert: " + error.Message);
                    s_refreshWarningWasLogged = true;
                }
            }
        }

        internal static void RefreshBuriedPipesForConnectorBuild() {
            try {
                TransportPreviewManager manager = ResolvePreviewManager();
                if (manager == null) {
                    return;
                }

                Material material = GetOrCreateXrayMaterial(ColorRgba.Cyan, null);
                if (material != null) {
                    // Connector building starts from cyan but lets each pipe show its own colour.
                    RefreshExistingPipeOverlays(manager, material, true);
                }
            } catch (Exception error) {
                ClearExistingPipeOverlays();
                if (!s_refreshWarningWasLogged) {
                    Log.Warning("[PipeTerrainIgnore] Untergrundanzeige beim Bau eines Rohrverbinders wurde nach einem Fehler deaktiviert: " + error.Message);
                    s_refreshWarningWasLogged = true;
                }
            }
        }

        internal static void RefreshBuriedPipesForPersistentView() {
            try {
                TransportPreviewManager manager = ResolvePreviewManager();
                if (manager == null) {
                    return;
                }

                Material material = GetOrCreateXrayMaterial(new ColorRgba(0, 255, 255, 245), null);
                if (material != null) {
                    RefreshExistingPipeOverlays(manager, material, true);
                }
            } catch (Exception error) {
                // The clear must be forced here. An unforced clear calls this method again while
                // the persistent view is on, which would repeat the failing refresh from inside
                // its own handler.
                ClearExistingPipeOverlays(true);
                if (!s_refreshWarningWasLogged) {
                    Log.Warning("[PipeTerrainIgnore] Dauerhafte Untergrundansicht wurde nach einem Fehler deaktiviert: " + error.Message);
                    s_refreshWarningWasLogged = true;
                }
            }
        }

        internal static void RefreshBuriedPipesForMining() {
            try {
                TransportPreviewManager manager = ResolvePreviewManager();
                if (manager == null) {
                    return;
                }

                Material warningMaterial = GetOrCreateXrayMaterial(new ColorRgba(255, 120, 20, 230), null);
                if (warningMaterial != null) {
                    // Mining shows every buried pipe in one fixed warning colour, with
                    // per-transport colours off.
                    RefreshExistingPipeOverlays(manager, warningMaterial, false);
                }
            } catch (Exception error) {
                ClearExistingPipeOverlays();
                if (!s_refreshWarningWasLogged) {
                    Log.Warning("[PipeTerrainIgnore] Abbau-Untergrundwarnung wurde nach einem Fehler deaktiviert: " + error.Message);
                    s_refreshWarningWasLogged = true;
                }
            }
        }

        /// <summary>
        /// Without a manager the answer is always false. The buried-tile set has its own 20-frame
        /// throttle, separate from the overlay refresh.
        /// </summary>
        internal static bool HasBuriedLiquidPipeAt(Tile2i tile) {
            TransportPreviewManager manager = ResolvePreviewManager();
            if (manager == null) {
                return false;
            }

            int frame = Time.frameCount;
            if (s_lastBuriedTileRefreshFrame < 0 || frame - s_lastBuriedTileRefreshFrame >= 20) {
                RefreshBuriedPipeTiles(manager);
                s_lastBuriedTileRefreshFrame = frame;
            }
            return s_buriedPipeTiles.Contains(tile);
        }

        internal static bool HasBuriedLiquidPipeInRectangle(Tile2i first, Tile2i second) {
            TransportPreviewManager manager = ResolvePreviewManager();
            if (manager == null) {
                return false;
            }

            int frame = Time.frameCount;
            if (s_lastBuriedTileRefreshFrame < 0 || frame - s_lastBuriedTileRefreshFrame >= 20) {
                RefreshBuriedPipeTiles(manager);
                s_lastBuriedTileRefreshFrame = frame;
            }

            // The rectangle bounds are inclusive, and the two corners may come in any order. For
            // example, (5,2) and (1,7) cover x from 1 to 5 and y from 2 to 7.
            int minimumX = Math.Min(first.X, second.X);
            int maximumX = Math.Max(first.X, second.X);
            int minimumY = Math.Min(first.Y, second.Y);
            int maximumY = Math.Max(first.Y, second.Y);
            // This is a linear scan over every buried tile, which stops at the first hit.
            foreach (Tile2i tile in s_buriedPipeTiles) {
                if (tile.X >= minimumX && tile.X <= maximumX && tile.Y >= minimumY && tile.Y <= maximumY) {
                    return true;
                }
            }
            return false;
        }

        internal static bool HasBuriedLiquidPipeInside(Polygon2fMutable polygon) {
            TransportPreviewManager manager = ResolvePreviewManager();
            if (manager == null) {
                return false;
            }

            int frame = Time.frameCount;
            if (s_lastBuriedTileRefreshFrame < 0 || frame - s_lastBuriedTileRefreshFrame >= 20) {
                RefreshBuriedPipeTiles(manager);
                s_lastBuriedTileRefreshFrame = frame;
            }

            // Each tile is tested at its centre, so tile (3,4) is checked at (3.5,4.5).
            Fix32 centerOffset = Fix32.FromFraction(1L, 2L);
            Vector2f tileCenterOffset = new Vector2f(centerOffset, centerOffset);
            foreach (Tile2i tile in s_buriedPipeTiles) {
                if (polygon.Contains(tile.Vector2f + tileCenterOffset)) {
                    return true;
                }
            }
            return false;
        }

        private static void RefreshBuriedPipeTiles(TransportPreviewManager manager) {
            // The set is rebuilt from scratch on each call, so tiles that are no longer buried
            // drop out.
            s_buriedPipeTiles.Clear();
            TerrainManager terrain = manager.TerrainManager;
            foreach (Transport transport in manager.TransportsManager.Transports) {
                if (!PipeTerrainRules.IsPipe(transport.Prototype)) {
                    continue;
                }

                ImmutableArray<OccupiedTileRange> occupiedRanges = transport.Trajectory.OccupiedTiles;
                for (int index = 0; index < occupiedRanges.Length; index++) {
                    OccupiedTileRange range = occupiedRanges[index];
                    // A tile is added when the bottom of the pipe's occupied range lies below the
                    // terrain's lowest non-colliding height there.
                    Tile2i tile = (Tile2i)range.Position;
                    if (range.From < TransportHelper.GetLowestNonCollidingHeight(terrain[tile])) {
                        s_buriedPipeTiles.Add(tile);
                    }
                }
            }

            // Without a captured resolver, only pipe tiles are recorded and connectors are left
            // out.
            if (s_resolver == null) {
                return;
            }
            if (s_entitiesManager == null) {
                // Resolved once and cached until CaptureResolver or DisposeMaterials resets it.
                s_entitiesManager = s_resolver.Resolve<IEntitiesManager>();
            }
            // MiniZipper and Zipper entities are both scanned. AddBuriedConnectorTiles ignores any
            // whose prototype is not a pipe connector.
            foreach (MiniZipper zipper in s_entitiesManager.GetAllEntitiesOfType<MiniZipper>()) {
                AddBuriedConnectorTiles(zipper, terrain);
            }
            foreach (Zipper zipper in s_entitiesManager.GetAllEntitiesOfType<Zipper>()) {
                AddBuriedConnectorTiles(zipper, terrain);
            }
        }

        private static void AddBuriedConnectorTiles(Mafi.Core.Entities.Static.ILayoutEntity entity, TerrainManager terrain) {
            ILayoutEntityProto prototype = entity.Prototype;
            if (!PipeConnectorRules.IsPipeConnector(prototype)) {
                return;
            }

            ImmutableArray<OccupiedTileRelative> occupiedTiles = prototype.Layout.GetOccupiedTilesRelative(entity.Transform);
            for (int index = 0; index < occupiedTiles.Length; index++) {
                OccupiedTileRelative tile = occupiedTiles[index];
                Tile2i position = entity.Transform.Position.Xy + tile.RelCoord;
                // The absolute bottom of a tile is the entity's height plus that tile's relative
                // start height. The tile is buried when this bottom is below the terrain's lowest
                // non-colliding height.
                if (entity.Transform.Position.Height + tile.FromHeightRel < TransportHelper.GetLowestNonCollidingHeight(terrain[position])) {
                    s_buriedPipeTiles.Add(position);
                }
            }
        }

        private static TransportPreviewManager ResolvePreviewManager() {
            // A captured manager is used directly. Without a resolver there is nothing to fall
            // back on, so this returns null.
            if (s_previewManager != null || s_resolver == null) {
                return s_previewManager;
            }

            try {
                s_previewManager = s_resolver.Resolve<TransportPreviewManager>();
            } catch (Exception error) {
                if (!s_managerWarningWasLogged) {
                    Log.Warning("[PipeTerrainIgnore] Untergrundanzeige fuer das Abrisswerkzeug ist noch nicht verfuegbar: " + error.Message);
                    s_managerWarningWasLogged = true;
                }
            }
            return s_previewManager;
        }

        private static void SetOverlayRenderOrder(GameObject overlay) {
            Renderer[] renderers = overlay.GetComponentsInChildren<Renderer>(true);
            for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++) {
                // Arrows get 32767 and pipe sections 32766, so the arrows sort above the section
                // they run along.
                renderers[rendererIndex].sortingOrder = renderers[rendererIndex].GetComponent<PipeDirectionArrowAnimator>() != null ? 32767 : 32766;
            }
        }

        internal static void ClearExistingPipeOverlays(bool force = false) {
            // Without force, an enabled persistent view turns this clear into a refresh, so its
            // overlays stay on screen.
            if (!force && PipeUndergroundViewController.IsEnabled) {
                RefreshBuriedPipesForPersistentView();
                return;
            }

            if (s_existingPipeOverlayRoot != null) {
                UnityEngine.Object.Destroy(s_existingPipeOverlayRoot);
            }
            s_existingPipeOverlayRoot = null;
            s_existingPipeOverlays.Clear();
            s_buriedPipeTiles.Clear();
            PipeConnectorVisibility.ClearBuiltOverlays();
            // Resetting both stamps makes the next refresh or query rebuild at once instead of
            // waiting out the 20-frame window.
            s_lastExistingPipeRefreshFrame = -1;
            s_lastBuriedTileRefreshFrame = -1;
        }

        internal static Material GetOrCreateXrayMaterial(ColorRgba color, Material fallbackTemplate) {
            Material material;
            // A cached material that Unity has destroyed compares equal to null and is replaced.
            if (s_materials.TryGetValue(color.Rgba, out material) && material != null) {
                return material;
            }

            Shader shader = GetXrayShader();
            if (shader != null) {
                // The X-ray shader is preferred. A copy of the template is used only when the
                // shader is unavailable, and null is returned when neither exists.
                material = new Material(shader);
            } else if (fallbackTemplate != null) {
                material = new Material(fallbackTemplate);
                if (!s_shaderWarningWasLogged) {
                    Log.Warning("[PipeTerrainIgnore] X-Ray-Shader nicht gefunden; Vorschau-Material wird als Ersatz verwendet.");
                    s_shaderWarningWasLogged = true;
                }
            } else {
                return null;
            }

            material.name = "PipeTerrainIgnore_XrayPreview";
            material.hideFlags = HideFlags.HideAndDontSave;
            // 5000 is the highest render queue value Unity accepts, so these materials are queued
            // after every other render queue.
            material.renderQueue = 5000;
            Color emissive = color.ToColor();
            // Alpha is raised to at least 0.9. For example, an alpha of 220 (about 0.86) becomes
            // 0.9, while 245 is kept.
            emissive.a = Math.Max(0.9f, emissive.a);
            // Each property is set only if present, because a template copy may use a shader
            // without these properties.
            SetColorIfPresent(material, "_Color", emissive);
            SetColorIfPresent(material, "_TintColor", emissive);
            // Standard alpha blending.
            SetIntIfPresent(material, "_SrcBlend", (int)BlendMode.SrcAlpha);
            SetIntIfPresent(material, "_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            SetIntIfPresent(material, "_Cull", (int)CullMode.Off);
            SetIntIfPresent(material, "_CullMode", (int)CullMode.Off);
            SetIntIfPresent(material, "_ZWrite", 0);
            // ZTest Always draws the overlay through terrain; depth writes are off so it does not
            // hide other objects.
            SetIntIfPresent(material, "_ZTest", (int)CompareFunction.Always);
            SetIntIfPresent(material, "unity_GUIZTestMode", (int)CompareFunction.Always);
            material.EnableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHATEST_ON");
            // Stored under the colour key only, so later requests for the same colour get this
            // material whatever template they pass.
            s_materials[color.Rgba] = material;
            return material;
        }

        private static void SetColorIfPresent(Material material, string property, Color value) {
            if (material.HasProperty(property)) {
                material.SetColor(property, value);
            }
        }

        private static void SetIntIfPresent(Material material, string property, int value) {
            if (material.HasProperty(property)) {
                material.SetInt(property, value);
            }
        }

        private static Shader GetXrayShader() {
            // Only one load is tried. After a failure this keeps returning null until
            // DisposeMaterials clears the attempt flag.
            if (s_xrayShader != null || s_shaderLoadWasAttempted) {
                return s_xrayShader;
            }

            s_shaderLoadWasAttempted = true;
            using (Stream bundleStream = typeof(PipeBlueprintVisibilityPatch).Assembly.GetManifestResourceStream(XrayShaderResource)) {
                if (bundleStream == null) {
                    Log.Error("[PipeTerrainIgnore] Eingebetteter X-Ray-Shader fehlt.");
                    return null;
                }

                // The resource stream is copied into a byte array because
                // AssetBundle.LoadFromMemory takes bytes, not a stream.
                using (MemoryStream buffer = new MemoryStream()) {
                    bundleStream.CopyTo(buffer);
                    s_shaderBundle = AssetBundle.LoadFromMemory(buffer.ToArray());
                }
            }

            if (s_shaderBundle == null) {
                Log.Error("[PipeTerrainIgnore] X-Ray-Shader-Bundle konnte nicht geladen werden.");
                return null;
            }

            Shader[] shaders = s_shaderBundle.LoadAllAssets<Shader>();
            if (shaders.Length == 0) {
                Log.Error("[PipeTerrainIgnore] X-Ray-Shader wurde im Bundle nicht gefunden.");
                return null;
            }

            // The first shader in the bundle is used.
            s_xrayShader = shaders[0];
            return s_xrayShader;
        }

        internal static void DisposeMaterials() {
            // Overlays are cleared before their materials are destroyed so no live renderer keeps
            // a destroyed material; force clears them even while the persistent view is on.
            ClearExistingPipeOverlays(true);
            // Connector overlays and their resources are disposed before the shared materials are
            // destroyed.
            PipeConnectorVisibility.Dispose();
            foreach (Material material in s_materials.Values) {
                if (material != null) {
                    UnityEngine.Object.Destroy(material);
                }
            }
            s_materials.Clear();
            if (s_directionArrowMesh != null) {
                UnityEngine.Object.Destroy(s_directionArrowMesh);
            }
            s_directionArrowMesh = null;
            if (s_shaderBundle != null) {
                s_shaderBundle.Unload(false);
            }
            s_shaderBundle = null;
            s_xrayShader = null;
            // Resetting the load and warning flags lets the next session load the shader again and
            // log afresh.
            s_shaderLoadWasAttempted = false;
            s_shaderWarningWasLogged = false;
            s_managerWarningWasLogged = false;
            s_refreshWarningWasLogged = false;
            // Clearing the manager, entities manager and resolver makes every query return false
            // until CaptureResolver or CaptureManager runs again.
            s_previewManager = null;
            s_entitiesManager = null;
            s_resolver = null;
        }
    }
}
