// Plain stand-in for the game itself: the world and client services that the game creates before
// it loads mods. A host (the example, the tests) makes one, shapes the terrain and builds on it.
using Mafi.Base;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Factory.Zippers;
using Mafi.Core.Ports.Io;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain;
using Mafi.Unity.Camera;
using Mafi.Unity.Entities.Static;
using Mafi.Unity.Factory.Transports;
using Mafi.Unity.InputControl;
using Mafi.Unity.InputControl.Factory;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Hud;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine;

namespace Mafi.Core.Game
{
    public sealed class GameWorld
    {
        private static readonly ThicknessIRange s_placementRange = new ThicknessIRange(ThicknessTilesI.Zero, new ThicknessTilesI(3));
        private int m_lastEntityId;

        public GameWorld(int width, int height, int groundHeight)
        {
            Terrain = new TerrainManager(width, height, groundHeight);
            var pipeShape = new IoPortShapeProto(Ids.IoPortShapes.Pipe);
            var beltShape = new IoPortShapeProto(Ids.IoPortShapes.FlatConveyor);
            PipeProto = new TransportProto(pipeShape, needsPillarsAtGround: true);
            BeltProto = new TransportProto(beltShape, needsPillarsAtGround: false);
            PipeConnectorProto = new MiniZipperProto(IdsCore.Transports.GetMiniZipperIdFor(pipeShape.Id), new EntityLayout(s_placementRange, 1, 1));
            BeltConnectorProto = new MiniZipperProto(IdsCore.Transports.GetMiniZipperIdFor(beltShape.Id), new EntityLayout(s_placementRange, 1, 1));
            PipeBalancerProto = new ZipperProto(IdsCore.Transports.GetZipperIdFor(pipeShape.Id), new EntityLayout(s_placementRange, 2, 1));
            BeltBalancerProto = new ZipperProto(IdsCore.Transports.GetZipperIdFor(beltShape.Id), new EntityLayout(s_placementRange, 2, 1));
            BuildingProto = new LayoutEntityProto(new StaticEntityProto.ID("Building"), new EntityLayout(s_placementRange, 2, 2));
            foreach (Proto proto in new Proto[] { pipeShape, beltShape, PipeProto, BeltProto, PipeConnectorProto, BeltConnectorProto,
                         PipeBalancerProto, BeltBalancerProto, BuildingProto })
                ProtosDb.Add(proto);

            Transports = new TransportsManager(Entities);
            UiContext = new UiContext(UiRoot, Terrain, Camera);
            UiRoot.Add(Toolbar);
            Resolver.Register(UiContext);
            Resolver.Register(Camera);
            Resolver.Register(Toolbar);
            Resolver.Register(GameSpeed);
            Resolver.Register(Shortcuts);
            Resolver.Register<IEntitiesManager>(Entities);
            Resolver.Register(new TransportPreviewManager(Terrain, new TransportModelFactory(), Transports));
            Resolver.RegisterFactory<GameObject>(CreateEntityModel);
        }

        public TerrainManager Terrain { get; }
        public ProtosDb ProtosDb { get; } = new ProtosDb();
        public EntitiesManager Entities { get; } = new EntitiesManager();
        public TransportsManager Transports { get; }
        public TransportProto PipeProto { get; }
        public TransportProto BeltProto { get; }
        public MiniZipperProto PipeConnectorProto { get; }
        public MiniZipperProto BeltConnectorProto { get; }
        public ZipperProto PipeBalancerProto { get; }
        public ZipperProto BeltBalancerProto { get; }
        public LayoutEntityProto BuildingProto { get; }
        public UiRoot UiRoot { get; } = new UiRoot();
        public CameraController Camera { get; } = new CameraController();
        public UiContext UiContext { get; }
        public ToolbarHud Toolbar { get; } = new ToolbarHud();
        public GameSpeedController GameSpeed { get; } = new GameSpeedController();
        public ShortcutsManager Shortcuts { get; } = new ShortcutsManager();
        public DependencyResolver Resolver { get; } = new DependencyResolver();
        public TransportPreviewManager PreviewManager => Resolver.Resolve<TransportPreviewManager>();

        /// <summary>Sets the terrain surface of every tile in the rectangle to the height.</summary>
        public void RaiseHill(int fromX, int fromY, int toX, int toY, int height)
        {
            for (int x = fromX; x <= toX; x++)
            {
                for (int y = fromY; y <= toY; y++)
                    Terrain.SetHeight(new Tile2i(x, y), height);
            }
        }

        public TransportTrajectory MakeTrajectory(TransportProto proto, params Tile3i[] pivots)
        {
            TransportTrajectory.TryCreateFromPivots(proto, Collections.ImmutableCollections.ImmutableArray<Tile3i>.Create(pivots),
                null, null, out TransportTrajectory trajectory, out string error);
            return trajectory ?? throw new System.ArgumentException(error);
        }

        public Transport BuildTransport(TransportProto proto, params Tile3i[] pivots) =>
            Add(new Transport(NextId(), MakeTrajectory(proto, pivots)));

        public MiniZipper BuildConnector(MiniZipperProto proto, Tile3i position) =>
            Add(new MiniZipper(NextId(), proto, new TileTransform(position)));

        public Zipper BuildBalancer(ZipperProto proto, Tile3i position) =>
            Add(new Zipper(NextId(), proto, new TileTransform(position)));

        public LayoutEntity BuildBuilding(Tile3i position) =>
            Add(new LayoutEntity(NextId(), BuildingProto, new TileTransform(position)));

        private T Add<T>(T entity) where T : IEntity
        {
            Entities.Add(entity);
            return entity;
        }

        private EntityId NextId() => new EntityId(++m_lastEntityId);

        /// <summary>An entity's model: a mesh for each occupied tile and its behaviour.</summary>
        private static GameObject CreateEntityModel(object proto)
        {
            var model = new GameObject("EntityModel");
            // Unity's Shader has no public constructor (shaders are looked up with Shader.Find),
            // so this line only builds against the stubbed UnityEngine types, not against Unity
            // itself.
            var material = new Material(new Shader("Standard", "_Color"));
            foreach (OccupiedTileRelative tile in ((ILayoutEntityProto)proto).Layout.OccupiedTiles)
            {
                var part = new GameObject("Part");
                part.transform.SetParent(model.transform, false);
                part.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { new Vector3(tile.RelCoord.X, 0f, tile.RelCoord.Y) } };
                part.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
            model.AddComponent<StaticEntityMb>();
            return model;
        }
    }
}
