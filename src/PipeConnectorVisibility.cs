/*
 * Draws buried pipe connectors so they stay visible through the terrain, and lets their placement
 * preview move up and down freely. While a pipe connector preview intersects the terrain, a
 * PipeConnectorPreviewXrayState on the preview object keeps cyan clones of its renderers, and
 * removes them once it no longer intersects. For built connectors, PipeConnectorVisibility keeps
 * one stripped, mesh-only model per entity that intersects the terrain, in a dictionary that each
 * refresh reconciles. That part does nothing until CaptureResolver has supplied a resolver, and
 * Dispose resets it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Mafi;
using Mafi.Core;
using Mafi.Core.Terrain;
using Mafi.Unity.InputControl.Factory;
using UnityEngine;
using UnityEngine.Rendering;

namespace PipeTerrainIgnoreMod
{
    [HarmonyPatch(typeof(LayoutEntityPreview), "RenderUpdate")]
    internal static class PipeConnectorPreviewVisibilityPatch
    {
        [HarmonyPostfix]
        private static void ShowBuriedConnectorPreview(
            LayoutEntityPreview __instance,
            TerrainManager ___m_terrainManager)
        {
            // Destroyed previews and every non-pipe prototype are ignored.
            if (__instance.IsDestroyed || !PipeConnectorRules.IsPipeConnector(__instance.LayoutEntityProto))
            {
                return;
            }

            // Called on every render update of a pipe connector preview, even before the preview
            // object is checked for null.
            PipeBlueprintVisibilityPatch.RefreshBuriedPipesForConnectorBuild();

            GameObject preview = __instance.EntityPreviewGameObject;
            if (preview == null)
            {
                return;
            }

            // The state component stays on the preview object between frames, so the clones are
            // built once and reused.
            PipeConnectorPreviewXrayState state = preview.GetComponent<PipeConnectorPreviewXrayState>();
            if (!PipeConnectorRules.IntersectsTerrain(__instance.LayoutEntityProto, __instance.Transform, ___m_terrainManager))
            {
                // When the preview no longer reaches into the terrain, the clones are removed but
                // the component is kept for reuse.
                if (state != null)
                {
                    state.ClearOverlay();
                }

                return;
            }

            if (state == null)
            {
                state = preview.AddComponent<PipeConnectorPreviewXrayState>();
            }

            // Does nothing if clones already exist, so calling it every frame is cheap.
            state.EnsureOverlay(preview);
        }
    }

    [HarmonyPatch(typeof(Mafi.Unity.Ui.Controllers.LayoutEntityPlacing.StaticEntityMassPlacer), nameof(Mafi.Unity.Ui.Controllers.LayoutEntityPlacing.StaticEntityMassPlacer.Deactivate))]
    internal static class PipeConnectorBuildVisibilityPatch
    {
        [HarmonyPostfix]
        private static void ClearAfterConnectorBuild()
        {
            // After the mass placer deactivates, the same non-forced overlay cleanup as after a
            // visualizer clear runs.
            PipeBlueprintVisibilityPatch.ClearExistingPipeOverlays(force: false);
        }
    }

    [HarmonyPatch(typeof(LayoutEntityPreview), nameof(LayoutEntityPreview.CanMoveUpDownIfValid))]
    internal static class PipeConnectorValidHeightControlPatch
    {
        [HarmonyPostfix]
        private static void AllowUndergroundPipeConnectorHeight(LayoutEntityPreview __instance, ref bool __result)
        {
            // Only turns false into true, and only for pipe connectors; together with the next
            // patch, a pipe connector preview can always be moved up or down whether or not its
            // placement is valid.
            if (!__result && PipeConnectorRules.IsPipeConnector(__instance.LayoutEntityProto))
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(LayoutEntityPreview), nameof(LayoutEntityPreview.CanMoveUpDownIfInvalid))]
    internal static class PipeConnectorInvalidHeightControlPatch
    {
        [HarmonyPostfix]
        private static void AllowUndergroundPipeConnectorHeight(LayoutEntityPreview __instance, ref bool __result)
        {
            if (!__result && PipeConnectorRules.IsPipeConnector(__instance.LayoutEntityProto))
            {
                __result = true;
            }
        }
    }

    /// <summary>
    /// Marker component placed on every clone, so renderer scans of the preview can tell clones
    /// apart and skip them.
    /// </summary>
    internal sealed class PipeXrayRendererClone : MonoBehaviour
    {
    }

    internal sealed class PipeConnectorPreviewXrayState : MonoBehaviour
    {
        /// <summary>
        /// Clones owned by this component; a non-empty list means the overlay is already shown.
        /// </summary>
        private readonly List<GameObject> m_clones = new List<GameObject>();

        internal void EnsureOverlay(GameObject preview)
        {
            if (m_clones.Count > 0)
            {
                return;
            }

            Renderer[] renderers = preview.GetComponentsInChildren<Renderer>(true);
            Material material = null;
            // The material is taken once, from the first renderer that is not a clone. If none can
            // be made, the method returns with no clones, so a later frame tries again.
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer.GetComponent<PipeXrayRendererClone>() != null)
                {
                    continue;
                }

                if (material == null)
                {
                    material = PipeBlueprintVisibilityPatch.GetOrCreateXrayMaterial(
                        Mafi.ColorRgba.Cyan, renderer.sharedMaterial);
                    if (material == null)
                    {
                        return;
                    }
                }

                GameObject clone = CloneRenderer(renderer, material);
                // Renderers that cannot be cloned are skipped; the rest of the overlay is still
                // built.
                if (clone != null)
                {
                    m_clones.Add(clone);
                }
            }
        }

        /// <summary>
        /// Destroyed clones compare equal to null in Unity, so clones already removed with their
        /// parent are skipped before the list is emptied.
        /// </summary>
        internal void ClearOverlay()
        {
            for (int i = 0; i < m_clones.Count; i++)
            {
                if (m_clones[i] != null)
                {
                    Destroy(m_clones[i]);
                }
            }

            m_clones.Clear();
        }

        /// <summary>
        /// The clone is a child of the source renderer with local values kept, so it sits where the
        /// source does and follows it. Mesh renderers need a MeshFilter with a mesh and skinned
        /// renderers need a shared mesh; any other renderer type, or a missing mesh, destroys the
        /// clone and returns null.
        /// </summary>
        private static GameObject CloneRenderer(Renderer source, Material material)
        {
            GameObject clone = new GameObject("PipeTerrainIgnore_ConnectorPreviewXray");
            clone.transform.SetParent(source.transform, false);
            clone.AddComponent<PipeXrayRendererClone>();

            Renderer target = null;
            if (source is MeshRenderer)
            {
                MeshFilter sourceFilter = source.GetComponent<MeshFilter>();
                if (sourceFilter == null || sourceFilter.sharedMesh == null)
                {
                    Destroy(clone);
                    return null;
                }

                MeshFilter targetFilter = clone.AddComponent<MeshFilter>();
                targetFilter.sharedMesh = sourceFilter.sharedMesh;
                target = clone.AddComponent<MeshRenderer>();
            }
            else if (source is SkinnedMeshRenderer skinnedSource && skinnedSource.sharedMesh != null)
            {
                SkinnedMeshRenderer skinnedTarget = clone.AddComponent<SkinnedMeshRenderer>();
                skinnedTarget.sharedMesh = skinnedSource.sharedMesh;
                // The clone reuses the source bones and bounds, so it deforms together with the
                // original.
                skinnedTarget.bones = skinnedSource.bones;
                skinnedTarget.rootBone = skinnedSource.rootBone;
                skinnedTarget.localBounds = skinnedSource.localBounds;
                skinnedTarget.updateWhenOffscreen = true;
                target = skinnedTarget;
            }

            if (target == null)
            {
                Destroy(clone);
                return null;
            }

            // Gives the clone as many material slots as the source, all filled with the overlay
            // material, and turns shadows off.
            AssignMaterial(target, source.sharedMaterials.Length, material);
            target.shadowCastingMode = ShadowCastingMode.Off;
            target.receiveShadows = false;
            target.sortingOrder = 32765;
            return clone;
        }

        internal static void AssignMaterial(Renderer renderer, int materialCount, Material material)
        {
            // Always at least one slot. Example: materialCount 0 gives a one-element array, 3
            // gives three references to the same material.
            int count = Math.Max(1, materialCount);
            Material[] materials = new Material[count];
            for (int i = 0; i < count; i++)
            {
                materials[i] = material;
            }
            renderer.sharedMaterials = materials;
        }
    }

    internal static class PipeConnectorVisibility
    {
        /// <summary>
        /// Transform is stored to detect moved or rotated entities; Material can change so a new
        /// material is applied without rebuilding the model.
        /// </summary>
        private sealed class OverlayRecord
        {
            internal readonly GameObject Model;
            internal readonly TileTransform Transform;
            internal Material Material;

            internal OverlayRecord(GameObject model, TileTransform transform, Material material)
            {
                Model = model;
                Transform = transform;
                Material = material;
            }
        }

        /// <summary>
        /// Set by CaptureResolver; the entities manager is resolved lazily from it on the first
        /// refresh and dropped whenever a new resolver arrives.
        /// </summary>
        private static DependencyResolver s_resolver;
        private static Mafi.Core.Entities.IEntitiesManager s_entities;
        private static readonly Dictionary<Mafi.Core.Entities.Static.ILayoutEntity, OverlayRecord> s_overlays =
            new Dictionary<Mafi.Core.Entities.Static.ILayoutEntity, OverlayRecord>();
        /// <summary>
        /// Limits the failure warning to once until Dispose resets it.
        /// </summary>
        private static bool s_warningLogged;

        internal static void CaptureResolver(DependencyResolver resolver)
        {
            s_resolver = resolver;
            s_entities = null;
        }

        /// <summary>
        /// Each pipe connector that intersects the terrain is added to the current set by
        /// RefreshEntity. Afterwards, overlays of entities not in the set are destroyed. Their keys
        /// are gathered in a separate list first, because the dictionary cannot be changed while it
        /// is enumerated.
        /// </summary>
        internal static void RefreshBuiltConnectors(TerrainManager terrain, Material material, Transform parent)
        {
            try
            {
                if (s_resolver is null)
                {
                    return;
                }

                if (s_entities is null)
                {
                    s_entities = s_resolver.Resolve<Mafi.Core.Entities.IEntitiesManager>();
                }

                HashSet<Mafi.Core.Entities.Static.ILayoutEntity> current =
                    new HashSet<Mafi.Core.Entities.Static.ILayoutEntity>();
                foreach (Mafi.Core.Factory.Zippers.MiniZipper entity in
                    s_entities.GetAllEntitiesOfType<Mafi.Core.Factory.Zippers.MiniZipper>())
                {
                    RefreshEntity(entity, terrain, material, parent, current);
                }

                foreach (Mafi.Core.Factory.Zippers.Zipper entity in
                    s_entities.GetAllEntitiesOfType<Mafi.Core.Factory.Zippers.Zipper>())
                {
                    RefreshEntity(entity, terrain, material, parent, current);
                }

                List<Mafi.Core.Entities.Static.ILayoutEntity> stale =
                    new List<Mafi.Core.Entities.Static.ILayoutEntity>();
                foreach (KeyValuePair<Mafi.Core.Entities.Static.ILayoutEntity, OverlayRecord> pair in s_overlays)
                {
                    if (current.Contains(pair.Key))
                    {
                        continue;
                    }

                    DestroyRecord(pair.Value);
                    stale.Add(pair.Key);
                }

                for (int i = 0; i < stale.Count; i++)
                {
                    s_overlays.Remove(stale[i]);
                }
            }
            catch (Exception exception)
            {
                // Any exception removes all built overlays and logs one warning; the resolver is
                // kept, so the next call tries again.
                ClearBuiltOverlays();
                if (!s_warningLogged)
                {
                    Mafi.Log.Warning($"[PipeTerrainIgnore] Verteiler-Untergrundanzeige wurde nach einem Fehler deaktiviert: {exception.Message}");
                    s_warningLogged = true;
                }
            }
        }

        internal static void ClearBuiltOverlays()
        {
            foreach (OverlayRecord record in s_overlays.Values)
            {
                DestroyRecord(record);
            }

            s_overlays.Clear();
        }

        /// <summary>
        /// Clears the overlays and forgets the resolver, so refreshes do nothing until
        /// CaptureResolver is called again.
        /// </summary>
        internal static void Dispose()
        {
            ClearBuiltOverlays();
            s_entities = null;
            s_resolver = null;
            s_warningLogged = false;
        }

        private static void RefreshEntity(
            Mafi.Core.Entities.Static.ILayoutEntity entity,
            TerrainManager terrain,
            Material material,
            Transform parent,
            HashSet<Mafi.Core.Entities.Static.ILayoutEntity> current)
        {
            Mafi.Core.Entities.Static.Layout.ILayoutEntityProto proto = entity.Prototype;
            // A non-pipe connector, or one that does not reach into the terrain, is not added to
            // the current set, so its existing overlay is removed as stale.
            if (!PipeConnectorRules.IsPipeConnector(proto) ||
                !PipeConnectorRules.IntersectsTerrain(proto, entity.Transform, terrain))
            {
                return;
            }

            current.Add(entity);
            OverlayRecord record;
            // Same transform: only the material is swapped if it changed. A different transform
            // means the entity moved, so the old model is destroyed and rebuilt.
            if (s_overlays.TryGetValue(entity, out record))
            {
                if (record.Transform == entity.Transform)
                {
                    if (record.Material != material)
                    {
                        ApplyMaterial(record.Model, material);
                        record.Material = material;
                    }

                    return;
                }

                DestroyRecord(record);
                s_overlays.Remove(entity);
            }

            GameObject model = CreateMeshOnlyModel(entity, proto, material, parent);
            // If no model could be built, the entity stays without a record and is tried again on
            // the next refresh.
            if (model != null)
            {
                s_overlays.Add(entity, new OverlayRecord(model, entity.Transform, material));
            }
        }

        private static GameObject CreateMeshOnlyModel(
            Mafi.Core.Entities.Static.ILayoutEntity entity,
            Mafi.Core.Entities.Static.Layout.ILayoutEntityProto proto,
            Material material,
            Transform parent)
        {
            if (s_resolver is null)
            {
                return null;
            }

            // Builds the entity's visual model through the resolver's factory for this prototype.
            // It stays inactive while it is stripped and placed, and is hidden from the hierarchy
            // and from saving.
            GameObject model = s_resolver.InvokeFactoryHierarchy<GameObject>(proto);
            if (model == null)
            {
                return null;
            }

            model.SetActive(false);
            model.name = "PipeTerrainIgnore_BuriedConnector";
            model.hideFlags = HideFlags.HideAndDontSave;

            // Removes every component except transforms, mesh filters and mesh or skinned
            // renderers, immediately, so the renderer pass below only sees what remains.
            Component[] components = model.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < components.Length; i++)
            {
                Component component = components[i];
                if (component is Transform ||
                    component is MeshFilter ||
                    component is MeshRenderer ||
                    component is SkinnedMeshRenderer)
                {
                    continue;
                }

                UnityEngine.Object.DestroyImmediate(component);
            }

            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))
                {
                    UnityEngine.Object.DestroyImmediate(renderer);
                    continue;
                }

                // Each renderer gets the overlay material in all of its slots, with shadows off
                // and the same sorting order as the preview clones.
                PipeConnectorPreviewXrayState.AssignMaterial(renderer, renderer.sharedMaterials.Length, material);
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.sortingOrder = 32765;
            }

            // Places the model under the given parent at the entity's world position and rotation;
            // the scale is applied as local scale under that parent.
            Mafi.Unity.Entities.Static.StaticEntityTransform transformData =
                Mafi.Unity.Entities.Static.StaticEntityMb.GetTransformData(entity);
            model.transform.SetParent(parent, false);
            model.transform.position = transformData.Position;
            model.transform.rotation = transformData.Rotation;
            model.transform.localScale = transformData.LocalScale;
            model.SetActive(true);
            return model;
        }

        /// <summary>
        /// Replaces the material on every renderer of an existing model and keeps each renderer's
        /// slot count.
        /// </summary>
        private static void ApplyMaterial(GameObject model, Material material)
        {
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                PipeConnectorPreviewXrayState.AssignMaterial(renderers[i], renderers[i].sharedMaterials.Length, material);
            }
        }

        private static void DestroyRecord(OverlayRecord record)
        {
            // The model may already have been destroyed together with its parent; Unity then
            // reports it as null and it is skipped.
            if (record.Model != null)
            {
                GameObject.Destroy(record.Model);
            }
        }
    }
}
