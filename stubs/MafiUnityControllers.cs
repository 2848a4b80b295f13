// Plain stand-in for the tools and previews of the game's Mafi.Unity assembly: transport building,
// previews and their models, deleting, copying, terrain designations and area editing. Each one
// does its own small job, driven by the host through the ShortcutsManager and the methods below.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Commands;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Input;
using Mafi.Core.Terrain;
using Mafi.Core.Terrain.Trees;
using Mafi.Numerics;
using Mafi.Unity.InputControl;
using UnityEngine;

namespace Mafi.Unity.Factory.Transports
{
    /// <summary>Makes a transport model: one mesh renderer per segment between pivots.</summary>
    public sealed class TransportModelFactory
    {
        private Material m_defaultMaterial;

        public GameObject CreateModel(TransportTrajectory trajectory, bool isPreview, bool withoutPorts, bool withoutPillars, Material material)
        {
            if (m_defaultMaterial == null)
                m_defaultMaterial = new Material(new Shader("Standard", "_Color"));
            var model = new GameObject("TransportModel");
            for (int i = 0; i + 1 < trajectory.Pivots.Length; i++)
            {
                var segment = new GameObject("Segment" + i);
                segment.transform.SetParent(model.transform, false);
                segment.transform.position = trajectory.Pivots[i].ToGroundCenterVector3();
                var mesh = new Mesh { vertices = new[] { trajectory.Pivots[i].ToGroundCenterVector3(), trajectory.Pivots[i + 1].ToGroundCenterVector3() } };
                segment.AddComponent<MeshFilter>().sharedMesh = mesh;
                segment.AddComponent<MeshRenderer>().sharedMaterial = material ?? m_defaultMaterial;
            }
            return model;
        }
    }
}

namespace Mafi.Unity.InputControl.Factory
{
    public sealed class TransportPreviewManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TransportPreviewManager(TerrainManager terrainManager, Mafi.Unity.Factory.Transports.TransportModelFactory transportModelFactory, TransportsManager transportsManager)
        {
            TerrainManager = terrainManager;
            TransportModelFactory = transportModelFactory;
            TransportsManager = transportsManager;
        }

        public TerrainManager TerrainManager { get; }
        public Mafi.Unity.Factory.Transports.TransportModelFactory TransportModelFactory { get; }
        public TransportsManager TransportsManager { get; }
    }

    /// <summary>Shows one preview model of a planned transport at a time.</summary>
    public sealed class TransportPreviewVisualizer
    {
        private readonly TransportPreviewManager m_manager;
        private GameObject m_preview;
        // The game's compiled name of the local function below holds its method's member ordinal,
        // 18; these fields keep ShowPreview at that ordinal here.
        private readonly int m_pad0, m_pad1, m_pad2, m_pad3, m_pad4, m_pad5, m_pad6, m_pad7,
            m_pad8, m_pad9, m_pad10, m_pad11, m_pad12, m_pad13;

        public TransportPreviewVisualizer(TransportPreviewManager manager) { m_manager = manager; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Clear()
        {
            if (m_preview != null)
                UnityEngine.Object.Destroy(m_preview);
            m_preview = null;
        }

        public Option<GameObject> ShowPreview(Option<TransportTrajectory> trajectory, ColorRgba? highlightColor, bool highlightOnly)
        {
            Clear();
            // In the game, tryShowTransport is the method's second lambda or local function.
            Func<TransportTrajectory, bool> isValid = t => t.Pivots.Length >= 2;
            Option<GameObject> preview = trajectory.HasValue && isValid(trajectory.Value)
                ? tryShowTransport(trajectory, highlightColor, highlightOnly)
                : Option<GameObject>.None;
            m_preview = preview.HasValue ? preview.Value : null;
            return preview;

            Option<GameObject> tryShowTransport(Option<TransportTrajectory> trajMaybe, ColorRgba? highlightColor, bool highlightOnly)
            {
                if (trajMaybe.IsNone)
                    return Option<GameObject>.None;
                return m_manager.TransportModelFactory.CreateModel(trajMaybe.Value, true, false, false, null);
            }
        }
    }

    /// <summary>The preview of a layout entity (for example a connector) being placed.</summary>
    public sealed class LayoutEntityPreview
    {
        private readonly TerrainManager m_terrainManager;

        public LayoutEntityPreview(TerrainManager terrainManager, LayoutEntityProto proto, GameObject previewObject)
        {
            m_terrainManager = terrainManager;
            LayoutEntityProto = proto;
            EntityPreviewGameObject = previewObject;
        }

        public LayoutEntityProto LayoutEntityProto { get; }
        public GameObject EntityPreviewGameObject { get; private set; }
        public TileTransform Transform { get; set; }
        public bool IsValid { get; set; }
        public bool IsDestroyed { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderUpdate()
        {
            if (EntityPreviewGameObject != null)
                EntityPreviewGameObject.transform.position = Transform.Position.ToGroundCenterVector3();
        }

        /// <summary>Only a valid placement can be moved up or down.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanMoveUpDownIfValid() => IsValid;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanMoveUpDownIfInvalid() => false;

        public void Destroy()
        {
            IsDestroyed = true;
            UnityEngine.Object.Destroy(EntityPreviewGameObject);
            EntityPreviewGameObject = null;
        }
    }
}

namespace Mafi.Unity.Ui.Controllers.LayoutEntityPlacing
{
    public sealed class StaticEntityMassPlacer
    {
        private readonly InputControl.Factory.LayoutEntityPreview m_preview;

        public StaticEntityMassPlacer(InputControl.Factory.LayoutEntityPreview preview) { m_preview = preview; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deactivate() => m_preview.Destroy();
    }
}

namespace Mafi.Unity.Entities.Static
{
    public readonly struct StaticEntityTransform
    {
        public readonly Vector3 Position;
        public readonly Quaternion Rotation;
        public readonly Vector3 LocalScale;

        public StaticEntityTransform(Vector3 position, Quaternion rotation, Vector3 localScale)
        {
            Position = position;
            Rotation = rotation;
            LocalScale = localScale;
        }
    }

    /// <summary>The behaviour on a built entity's model.</summary>
    public sealed class StaticEntityMb : MonoBehaviour
    {
        public static StaticEntityTransform GetTransformData(ILayoutEntity entity) =>
            new StaticEntityTransform(entity.Transform.Position.ToGroundCenterVector3(), Quaternion.identity, Vector3.one);
    }
}

namespace Mafi.Unity.Ui.Controllers
{
    /// <summary>Builds transports: the "lower" key moves the cursor down to the game's own limit,
    /// the "pick" key takes the transport under the cursor.</summary>
    public sealed class TransportBuildController
    {
        private static readonly ThicknessTilesI s_minRelativeHeight = new ThicknessTilesI(-2);
        private readonly ShortcutsManager m_shortcutsManager;
        private readonly TerrainManager m_terrainManager;
        private readonly TransportsManager m_transportsManager;
        private readonly TerrainCursor m_terrainCursor;
        private readonly AudioSource m_downSound;
        private readonly AudioSource m_invalidOpSound;
        private Option<TransportProto> m_currTransportProto;
        private Vector3 m_lastMousePos;

        public TransportBuildController(ShortcutsManager shortcutsManager, TerrainManager terrainManager, TransportsManager transportsManager,
            TerrainCursor terrainCursor, AudioSource downSound, AudioSource invalidOpSound)
        {
            m_shortcutsManager = shortcutsManager;
            m_terrainManager = terrainManager;
            m_transportsManager = transportsManager;
            m_terrainCursor = terrainCursor;
            m_downSound = downSound;
            m_invalidOpSound = invalidOpSound;
        }

        public void Activate(TransportProto proto)
        {
            m_currTransportProto = proto;
            m_terrainCursor.Activate();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InputUpdate()
        {
            m_lastMousePos = Input.mousePosition;
            if (m_currTransportProto.IsNone)
                return;
            if (m_shortcutsManager.IsDown(m_shortcutsManager.LowerTransport))
                transportDown();
            if (m_shortcutsManager.IsDown(m_shortcutsManager.PickTransport))
                pickAtCursorPosition();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deactivate()
        {
            m_currTransportProto = Option<TransportProto>.None;
            m_terrainCursor.Deactivate();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void transportDown()
        {
            if (m_terrainCursor.RelativeHeight > s_minRelativeHeight)
            {
                m_terrainCursor.RelativeHeight = m_terrainCursor.RelativeHeight - ThicknessTilesI.One;
                m_downSound.Play();
            }
            else
            {
                m_invalidOpSound.Play();
            }
        }

        /// <summary>Takes the transport under the cursor and puts the cursor at its lowest
        /// non-colliding height.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void pickAtCursorPosition()
        {
            Tile2i tile = m_terrainCursor.Tile2iClampedToLimits;
            Transport picked = m_transportsManager.Transports.FirstOrDefault(t => t.Trajectory.OccupiedTiles.Any(r => r.Position == tile));
            if (picked == null)
                return;
            m_currTransportProto = picked.Prototype;
            TerrainTile terrainTile = m_terrainManager[tile];
            HeightTilesI height = TransportHelper.GetLowestNonCollidingHeight(terrainTile);
            m_terrainCursor.RelativeHeight = new ThicknessTilesI(height.Value - terrainTile.Height.Value);
        }
    }

    /// <summary>Edits the polygon of an area (a mine tower's area or a logistics zone).</summary>
    public sealed class MultiAreaEditController
    {
        private bool m_isActive;
        private PolygonEditState m_editState;

        public bool IsActive
        {
            get => m_isActive;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                m_isActive = value;
                if (!value)
                    m_editState = null;
            }
        }

        public void InputUpdate() => m_editState?.InputUpdate();

        internal void Edit(Polygon2fMutable area)
        {
            m_editState = new PolygonEditState(area);
            IsActive = true;
        }
    }

    public static class MultiAreaEditControllerExtensions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ActivateForTower(this MultiAreaEditController controller, Polygon2fMutable towerArea) => controller.Edit(towerArea);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ActivateForZone(this MultiAreaEditController controller, Polygon2fMutable zoneArea) => controller.Edit(zoneArea);
    }

    internal sealed class PolygonEditState
    {
        public Polygon2fMutable Polygon;

        public PolygonEditState(Polygon2fMutable polygon) { Polygon = polygon; }

        /// <summary>The game drags vertices here; the host edits Polygon directly.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InputUpdate() { }
    }
}

namespace Mafi.Unity.Ui.Controllers.Designations
{
    /// <summary>Marks a rectangle of terrain from where the primary action went down to the
    /// cursor; the clear key starts an undesignation rectangle.</summary>
    public abstract class TerrainDesignationController
    {
        private readonly TerrainCursor m_terrainCursor;
        private readonly ShortcutsManager m_shortcutsManager;
        private Tile2i m_areaStart;
        private Tile2i m_areaEnd;
        private Tile2i m_startUndesignationCursor;
        private bool m_areaChanged;

        protected TerrainDesignationController(TerrainCursor terrainCursor, ShortcutsManager shortcutsManager)
        {
            m_terrainCursor = terrainCursor;
            m_shortcutsManager = shortcutsManager;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Activate() => m_terrainCursor.Activate();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InputUpdate()
        {
            m_areaChanged = false;
            if (!m_terrainCursor.HasValue)
                return;
            Tile2i tile = m_terrainCursor.Tile2iClampedToLimits;
            if (m_shortcutsManager.IsDown(m_shortcutsManager.ClearDesignation))
                m_startUndesignationCursor = tile;
            if (m_shortcutsManager.IsPrimaryActionDown)
                m_areaStart = tile;
            if (m_shortcutsManager.IsPrimaryActionOn && m_areaEnd != tile)
            {
                m_areaEnd = tile;
                m_areaChanged = true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deactivate() => m_terrainCursor.Deactivate();
    }

    public sealed class MiningDesignationController : TerrainDesignationController
    {
        public MiningDesignationController(TerrainCursor terrainCursor, ShortcutsManager shortcutsManager) : base(terrainCursor, shortcutsManager) { }
    }

    public sealed class DumpingDesignationController : TerrainDesignationController
    {
        public DumpingDesignationController(TerrainCursor terrainCursor, ShortcutsManager shortcutsManager) : base(terrainCursor, shortcutsManager) { }
    }
}

namespace Mafi.Unity.Ui.Controllers.Tools
{
    public interface IStaticEntityRemovalHandler
    {
        bool TryHandleMouseUp(Option<IStaticEntity> entityUnderCursor, Action<IInputCommand> scheduleCommand, bool useQuickRemove);
        void Deactivate();
    }

    /// <summary>Removes what an area selection holds: one command per entity, partial transport
    /// and tree.</summary>
    public sealed class AreaRemovalHandler : IStaticEntityRemovalHandler
    {
        private readonly Lyst<IStaticEntity> m_selectedEntities = new Lyst<IStaticEntity>();
        private readonly Lyst<KeyValuePair<Transport, ImmutableArray<Pair<Tile3i, Tile3i>>>> m_selectedPartialTransports =
            new Lyst<KeyValuePair<Transport, ImmutableArray<Pair<Tile3i, Tile3i>>>>();
        private readonly Lyst<TreeId> m_selectedTrees = new Lyst<TreeId>();

        public void Select(IEnumerable<IStaticEntity> entities,
            IEnumerable<KeyValuePair<Transport, ImmutableArray<Pair<Tile3i, Tile3i>>>> partialTransports, IEnumerable<TreeId> trees)
        {
            Deactivate();
            foreach (IStaticEntity entity in entities)
                m_selectedEntities.Add(entity);
            foreach (KeyValuePair<Transport, ImmutableArray<Pair<Tile3i, Tile3i>>> partial in partialTransports)
                m_selectedPartialTransports.Add(partial);
            foreach (TreeId tree in trees)
                m_selectedTrees.Add(tree);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryHandleMouseUp(Option<IStaticEntity> entityUnderCursor, Action<IInputCommand> scheduleCommand, bool useQuickRemove)
        {
            foreach (IStaticEntity entity in m_selectedEntities)
            {
                scheduleCommand(useQuickRemove
                    ? new QuickRemoveEntityRefundCmd(entity.Id)
                    : (IInputCommand)new StartDeconstructionOfStaticEntityCmd(entity.Id));
            }
            foreach (KeyValuePair<Transport, ImmutableArray<Pair<Tile3i, Tile3i>>> partial in m_selectedPartialTransports)
                scheduleCommand(new StartDeconstructionOfTransportSubSectionsCmd(partial.Key.Id, partial.Value));
            foreach (TreeId tree in m_selectedTrees)
                scheduleCommand(new RemoveTreeCmd(tree));
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deactivate()
        {
            m_selectedEntities.Clear();
            m_selectedPartialTransports.Clear();
            m_selectedTrees.Clear();
        }
    }

    /// <summary>The delete tool: the primary action going down starts the area handler, going up
    /// lets it schedule its removal commands.</summary>
    public sealed class DeleteEntityInputController
    {
        private readonly ShortcutsManager m_shortcutsManager;
        private readonly AreaRemovalHandler m_areaRemovalHandler;
        private readonly Action<IInputCommand> m_scheduleCommand;
        private Option<IStaticEntityRemovalHandler> m_activeHandler;

        public DeleteEntityInputController(ShortcutsManager shortcutsManager, AreaRemovalHandler areaRemovalHandler, Action<IInputCommand> scheduleCommand)
        {
            m_shortcutsManager = shortcutsManager;
            m_areaRemovalHandler = areaRemovalHandler;
            m_scheduleCommand = scheduleCommand;
        }

        public bool HasActiveHandler => m_activeHandler.HasValue;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Activate() => m_activeHandler = Option<IStaticEntityRemovalHandler>.None;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InputUpdate()
        {
            if (m_activeHandler.IsNone && m_shortcutsManager.IsPrimaryActionDown)
                m_activeHandler = m_areaRemovalHandler;
            if (m_activeHandler.HasValue && m_shortcutsManager.IsPrimaryActionUp &&
                m_activeHandler.Value.TryHandleMouseUp(Option<IStaticEntity>.None, m_scheduleCommand, useQuickRemove: false))
            {
                m_activeHandler = Option<IStaticEntityRemovalHandler>.None;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deactivate()
        {
            m_activeHandler = Option<IStaticEntityRemovalHandler>.None;
            m_areaRemovalHandler.Deactivate();
        }
    }

    public sealed class Blueprint
    {
        public Blueprint(IEnumerable<IStaticEntity> entities, IEnumerable<SubTransport> partialTransports, int surfaceCount, int decalCount)
        {
            Entities = entities.ToList();
            PartialTransports = partialTransports.ToList();
            SurfaceCount = surfaceCount;
            DecalCount = decalCount;
        }

        public IReadOnlyList<IStaticEntity> Entities { get; }
        public IReadOnlyList<SubTransport> PartialTransports { get; }
        public int SurfaceCount { get; }
        public int DecalCount { get; }
    }

    /// <summary>Makes a blueprint of the selected entities, partial transports, surfaces and
    /// decals.</summary>
    public abstract class CopyEntityInputControllerBase
    {
        public Blueprint Blueprint { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEntitiesSelected(IIndexable<IStaticEntity> selectedEntities, IIndexable<SubTransport> selectedPartialTransports,
            ImmutableArray<TileSurfaceCopyPasteData> selectedSurfaces, ImmutableArray<TileSurfaceCopyPasteData> selectedDecals,
            bool isAreaSelection, bool isLeftClick, RectangleTerrainArea2i? area)
        {
            Blueprint = new Blueprint(
                Enumerable.Range(0, selectedEntities.Count).Select(i => selectedEntities[i]),
                Enumerable.Range(0, selectedPartialTransports.Count).Select(i => selectedPartialTransports[i]),
                selectedSurfaces.Length, selectedDecals.Length);
        }
    }

    public sealed class CopyPasteEntityInputController : CopyEntityInputControllerBase
    {
    }
}
