// Plain stand-in for the game's Mafi.Core and Mafi.Base assemblies: terrain, protos, entities,
// transports, connectors, commands and the mod interface. Each original does its own small job so
// that what the mod's patches change can be seen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Collections.ReadonlyCollections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Entities.Validators;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Factory.Zippers;
using Mafi.Core.Input;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain;
using Mafi.Core.Terrain.Trees;
using Mafi.Localization;

namespace Mafi.Core
{
    /// <summary>
    /// This stub holds only a position, while the game's TileTransform also carries a rotation and
    /// a reflection. Equality and hashing here compare the position alone.
    /// </summary>
    public readonly struct TileTransform : IEquatable<TileTransform>
    {
        public readonly Tile3i Position;

        public TileTransform(Tile3i position) { Position = position; }

        public static bool operator ==(TileTransform a, TileTransform b) => a.Equals(b);
        public static bool operator !=(TileTransform a, TileTransform b) => !a.Equals(b);
        public bool Equals(TileTransform other) => Position == other.Position;
        public override bool Equals(object obj) => obj is TileTransform other && Equals(other);
        public override int GetHashCode() => Position.GetHashCode();
    }

    public static class IdsCore
    {
        public static class Transports
        {
            public static StaticEntityProto.ID GetZipperIdFor(IoPortShapeProto.ID shape) => new StaticEntityProto.ID("Zipper" + shape.Value);
            public static StaticEntityProto.ID GetMiniZipperIdFor(IoPortShapeProto.ID shape) => new StaticEntityProto.ID("MiniZipper" + shape.Value);
        }
    }

    public static class Tr
    {
        public static readonly LocStr AdditionError__TerrainTooHigh = new LocStr("AdditionError__TerrainTooHigh", "Terrain is too high here.");
        public static readonly LocStr AdditionError__OutsideOfMap = new LocStr("AdditionError__OutsideOfMap", "Outside of the map.");
    }
}

namespace Mafi.Base
{
    public static class Ids
    {
        public static class IoPortShapes
        {
            public static readonly IoPortShapeProto.ID Pipe = new IoPortShapeProto.ID("PipeShape");
            public static readonly IoPortShapeProto.ID FlatConveyor = new IoPortShapeProto.ID("FlatConveyorShape");
        }
    }
}


namespace Mafi.Core.Input
{
    public interface IInputCommand
    {
    }
}

namespace Mafi.Core.Products
{
    public readonly struct ProductSlimId : IEquatable<ProductSlimId>
    {
        public static readonly ProductSlimId PhantomId = new ProductSlimId(0);
        public readonly ushort Value;

        public ProductSlimId(ushort value) { Value = value; }

        public static bool operator ==(ProductSlimId a, ProductSlimId b) => a.Value == b.Value;
        public static bool operator !=(ProductSlimId a, ProductSlimId b) => a.Value != b.Value;
        public bool Equals(ProductSlimId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is ProductSlimId other && Equals(other);
        public override int GetHashCode() => Value;
    }
}

namespace Mafi.Core.Prototypes
{
    public abstract class Proto
    {
    }

    public sealed class ProtosDb
    {
        private readonly List<Proto> m_protos = new List<Proto>();

        public void Add(Proto proto) => m_protos.Add(proto);
        public IEnumerable<T> All<T>() where T : Proto => m_protos.OfType<T>();
    }
}

namespace Mafi.Core.Ports.Io
{
    public sealed class IoPortShapeProto : Proto
    {
        public readonly ID Id;

        public IoPortShapeProto(ID id) { Id = id; }

        public readonly struct ID : IEquatable<ID>
        {
            public readonly string Value;

            public ID(string value) { Value = value; }

            public static bool operator ==(ID a, ID b) => a.Value == b.Value;
            public static bool operator !=(ID a, ID b) => a.Value != b.Value;
            public bool Equals(ID other) => Value == other.Value;
            public override bool Equals(object obj) => obj is ID other && Equals(other);
            public override int GetHashCode() => Value?.GetHashCode() ?? 0;
        }
    }
}

namespace Mafi.Core.Terrain
{
    public readonly struct TerrainTile
    {
        public readonly Tile2i Coord;
        public readonly HeightTilesI Height;

        public TerrainTile(Tile2i coord, HeightTilesI height) { Coord = coord; Height = height; }
    }

    /// <summary>A rectangular map of per-tile heights, with ocean and off-limits tiles.</summary>
    public sealed class TerrainManager
    {
        private readonly int[] m_heights;
        private readonly bool[] m_ocean;
        private readonly bool[] m_offLimits;

        public TerrainManager(int width, int height, int baseHeight)
        {
            Width = width;
            Height = height;
            m_heights = Enumerable.Repeat(baseHeight, width * height).ToArray();
            m_ocean = new bool[width * height];
            m_offLimits = new bool[width * height];
        }

        public int Width { get; }
        public int Height { get; }

        public TerrainTile this[Tile2i tile] => new TerrainTile(tile, m_heights[GetTileIndex(tile).Value]);

        public bool IsValidCoord(Tile2i tile) => tile.X >= 0 && tile.Y >= 0 && tile.X < Width && tile.Y < Height;

        public Tile2iIndex GetTileIndex(Tile2i tile)
        {
            if (!IsValidCoord(tile))
                throw new ArgumentOutOfRangeException(nameof(tile), tile.ToString());
            return new Tile2iIndex(tile.Y * Width + tile.X);
        }

        public Tile2i GetTile(Tile2iIndex index) => new Tile2i(index.Value % Width, index.Value / Width);
        public bool IsOcean(Tile2iIndex index) => m_ocean[index.Value];
        public bool IsOffLimits(Tile2iIndex index) => m_offLimits[index.Value];
        public void SetHeight(Tile2i tile, int height) => m_heights[GetTileIndex(tile).Value] = height;
        public void SetOcean(Tile2i tile) => m_ocean[GetTileIndex(tile).Value] = true;
        public void SetOffLimits(Tile2i tile) => m_offLimits[GetTileIndex(tile).Value] = true;
    }

    public readonly struct TileSurfaceCopyPasteData
    {
        public readonly Tile2i Tile;

        public TileSurfaceCopyPasteData(Tile2i tile) { Tile = tile; }
    }

    public readonly struct RectangleTerrainArea2i
    {
    }
}

namespace Mafi.Core.Terrain.Trees
{
    public readonly struct TreeId
    {
        public readonly Tile2i Position;

        public TreeId(Tile2i position) { Position = position; }
    }

    public sealed class RemoveTreeCmd : IInputCommand
    {
        public readonly TreeId TreeId;

        public RemoveTreeCmd(TreeId treeId) { TreeId = treeId; }
    }
}

namespace Mafi.Core.Entities
{
    public readonly struct EntityId : IEquatable<EntityId>
    {
        public readonly int Value;

        public EntityId(int value) { Value = value; }

        public static bool operator ==(EntityId a, EntityId b) => a.Value == b.Value;
        public static bool operator !=(EntityId a, EntityId b) => a.Value != b.Value;
        public bool Equals(EntityId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is EntityId other && Equals(other);
        public override int GetHashCode() => Value;
    }

    public interface IEntity
    {
        EntityId Id { get; }
    }

    public interface IEntitiesManager
    {
        bool TryGetEntity<T>(EntityId id, out T entity) where T : class, IEntity;
        IEnumerable<T> GetAllEntitiesOfType<T>() where T : class, IEntity;
    }

    public sealed class EntitiesManager : IEntitiesManager
    {
        private readonly List<IEntity> m_entities = new List<IEntity>();

        public void Add(IEntity entity) => m_entities.Add(entity);

        public bool TryGetEntity<T>(EntityId id, out T entity) where T : class, IEntity
        {
            entity = m_entities.FirstOrDefault(e => e.Id == id) as T;
            return entity != null;
        }

        public IEnumerable<T> GetAllEntitiesOfType<T>() where T : class, IEntity => m_entities.OfType<T>().ToList();
    }

    public sealed class QuickRemoveEntityRefundCmd : IInputCommand
    {
        public readonly EntityId EntityId;

        public QuickRemoveEntityRefundCmd(EntityId entityId) { EntityId = entityId; }
    }
}

namespace Mafi.Core.Entities.Static
{
    public interface IStaticEntity : IEntity
    {
    }

    public interface ILayoutEntity : IStaticEntity
    {
        ILayoutEntityProto Prototype { get; }
        TileTransform Transform { get; }
    }

    /// <summary>A built entity with a layout, for example a building.</summary>
    public class LayoutEntity : ILayoutEntity
    {
        public LayoutEntity(EntityId id, LayoutEntityProto prototype, TileTransform transform)
        {
            Id = id;
            Prototype = prototype;
            Transform = transform;
        }

        public EntityId Id { get; }
        public ILayoutEntityProto Prototype { get; }
        public TileTransform Transform { get; }
    }

    public class StaticEntityProto : Proto
    {
        public readonly ID Id;
        public readonly ThicknessTilesF? CustomBuriedTolerance;

        public StaticEntityProto(ID id) { Id = id; }

        public readonly struct ID : IEquatable<ID>
        {
            public readonly string Value;

            public ID(string value) { Value = value; }

            public static bool operator ==(ID a, ID b) => a.Value == b.Value;
            public static bool operator !=(ID a, ID b) => a.Value != b.Value;
            public bool Equals(ID other) => Value == other.Value;
            public override bool Equals(object obj) => obj is ID other && Equals(other);
            public override int GetHashCode() => Value?.GetHashCode() ?? 0;
        }

        public class Gfx
        {
            public readonly bool CanBePickedUnderground;
        }
    }

    public class LayoutEntityProto : StaticEntityProto, ILayoutEntityProto
    {
        public LayoutEntityProto(ID id, EntityLayout layout) : base(id)
        {
            Layout = layout;
            Graphics = new Gfx();
        }

        public EntityLayout Layout { get; }
        public Gfx Graphics { get; }
    }

    public interface IEntityWithOccupiedTilesAddRequest
    {
        ILayoutEntityProto Proto { get; }
        ReadOnlyArray<OccupiedTileRelative> OccupiedTiles { get; }
        Tile3i Origin { get; }
    }

    /// <summary>Refuses an entity whose tiles lie off the map or below the terrain surface.</summary>
    public sealed class StaticEntitiesTerrainInteractionManager
    {
        private readonly TerrainManager m_terrainManager;

        public StaticEntitiesTerrainInteractionManager(TerrainManager terrainManager) { m_terrainManager = terrainManager; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public EntityValidationResult CanAdd(IEntityWithOccupiedTilesAddRequest addRequest)
        {
            ReadOnlyArray<OccupiedTileRelative> tiles = addRequest.OccupiedTiles;
            for (int i = 0; i < tiles.Length; i++)
            {
                Tile2i tile = addRequest.Origin.Xy + tiles[i].RelCoord;
                if (!m_terrainManager.IsValidCoord(tile))
                    return EntityValidationResult.CreateError(Tr.AdditionError__OutsideOfMap.AsFormatted);
                if (addRequest.Origin.Height + tiles[i].FromHeightRel < m_terrainManager[tile].Height)
                    return EntityValidationResult.CreateError(Tr.AdditionError__TerrainTooHigh.AsFormatted);
            }
            return EntityValidationResult.Success;
        }
    }

    public sealed class QuickRemoveFromEntityCmd : IInputCommand
    {
        public readonly EntityId EntityId;

        public QuickRemoveFromEntityCmd(EntityId entityId) { EntityId = entityId; }
    }
}

namespace Mafi.Core.Entities.Static.Commands
{
    public sealed class StartDeconstructionOfStaticEntityCmd : IInputCommand
    {
        public readonly EntityId EntityId;

        public StartDeconstructionOfStaticEntityCmd(EntityId entityId) { EntityId = entityId; }
    }

    public sealed class FinishBuildOfStaticEntityCmd : IInputCommand
    {
        public readonly EntityId EntityId;

        public FinishBuildOfStaticEntityCmd(EntityId entityId) { EntityId = entityId; }
    }

    public sealed class StartDeconstructionOfTransportSubSectionsCmd : IInputCommand
    {
        public readonly EntityId TransportId;
        public readonly ImmutableArray<Pair<Tile3i, Tile3i>> Sections;

        public StartDeconstructionOfTransportSubSectionsCmd(EntityId transportId, ImmutableArray<Pair<Tile3i, Tile3i>> sections)
        {
            TransportId = transportId;
            Sections = sections;
        }
    }
}

namespace Mafi.Core.Entities.Static.Layout
{
    public interface ILayoutEntityProto
    {
        EntityLayout Layout { get; }
        StaticEntityProto.Gfx Graphics { get; }
    }

    public readonly struct OccupiedTileRelative
    {
        public readonly RelTile2i RelCoord;
        public readonly int FromHeightRel;

        public OccupiedTileRelative(RelTile2i relCoord, int fromHeightRel) { RelCoord = relCoord; FromHeightRel = fromHeightRel; }
    }

    public readonly struct OccupiedVertexRelative
    {
        public readonly RelTile2i RelCoord;
        public readonly int FromHeightRel;

        public OccupiedVertexRelative(RelTile2i relCoord, int fromHeightRel) { RelCoord = relCoord; FromHeightRel = fromHeightRel; }
    }

    /// <summary>A footprint of sizeX by sizeY tiles, from the origin's height up, with a vertex
    /// at each tile corner.</summary>
    public sealed class EntityLayout
    {
        public readonly ThicknessIRange PlacementHeightRange;
        public readonly ImmutableArray<OccupiedTileRelative> OccupiedTiles;
        public readonly ImmutableArray<OccupiedVertexRelative> OccupiedVertices;

        public EntityLayout(ThicknessIRange placementHeightRange, int sizeX, int sizeY)
        {
            PlacementHeightRange = placementHeightRange;
            var tiles = new List<OccupiedTileRelative>();
            var vertices = new List<OccupiedVertexRelative>();
            for (int x = 0; x <= sizeX; x++)
            {
                for (int y = 0; y <= sizeY; y++)
                {
                    if (x < sizeX && y < sizeY)
                        tiles.Add(new OccupiedTileRelative(new RelTile2i(x, y), 0));
                    vertices.Add(new OccupiedVertexRelative(new RelTile2i(x, y), 0));
                }
            }
            OccupiedTiles = ImmutableArray<OccupiedTileRelative>.From(tiles);
            OccupiedVertices = ImmutableArray<OccupiedVertexRelative>.From(vertices);
        }

        /// <summary>
        /// The transform argument is ignored in this stub, so the tiles always come back unrotated
        /// and unreflected, exactly as the layout stores them. The game's version places the tiles
        /// according to the transform.
        /// </summary>
        public ImmutableArray<OccupiedTileRelative> GetOccupiedTilesRelative(TileTransform transform) => OccupiedTiles;
    }

    public interface ILayoutEntityAddRequest
    {
        EntityLayout Layout { get; }
        Tile3i Origin { get; }
    }

    public sealed class LayoutEntityAddRequest : ILayoutEntityAddRequest, IEntityWithOccupiedTilesAddRequest
    {
        public LayoutEntityAddRequest(ILayoutEntityProto proto, TileTransform transform)
        {
            Proto = proto;
            Origin = transform.Position;
            OccupiedTiles = new ReadOnlyArray<OccupiedTileRelative>(proto.Layout.GetOccupiedTilesRelative(transform).ToArray());
        }

        public ILayoutEntityProto Proto { get; }
        public EntityLayout Layout => Proto.Layout;
        public Tile3i Origin { get; }
        public ReadOnlyArray<OccupiedTileRelative> OccupiedTiles { get; }
    }
}

namespace Mafi.Core.Entities.Validators
{
    public readonly struct EntityValidationResult
    {
        public static readonly EntityValidationResult Success = default;

        private EntityValidationResult(LocStrFormatted error)
        {
            IsError = true;
            ErrorMessageForPlayer = error;
        }

        public bool IsError { get; }
        public LocStrFormatted ErrorMessageForPlayer { get; }

        public static EntityValidationResult CreateError(LocStrFormatted error) => new EntityValidationResult(error);
    }

    /// <summary>A layout vertex must lie on the map, not on ocean (unless skipped), not off limits
    /// and not below the terrain surface.</summary>
    public sealed class LayoutEntityTerrainValidator
    {
        private readonly TerrainManager m_terrain;

        public LayoutEntityTerrainValidator(TerrainManager terrain) { m_terrain = terrain; }

        public bool IsValid(ILayoutEntityAddRequest addRequest, bool ignoreOceanCheck)
        {
            foreach (OccupiedVertexRelative vertex in addRequest.Layout.OccupiedVertices)
            {
                if (!isValidVertex(vertex, addRequest.Origin, ignoreOceanCheck, addRequest))
                    return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool isValidVertex(OccupiedVertexRelative occupiedVertex, Tile3i origin, bool ignoreOceanCheck, ILayoutEntityAddRequest addRequest)
        {
            Tile2i tile = origin.Xy + occupiedVertex.RelCoord;
            if (!m_terrain.IsValidCoord(tile))
                return false;
            Tile2iIndex index = m_terrain.GetTileIndex(tile);
            if ((!ignoreOceanCheck && m_terrain.IsOcean(index)) || m_terrain.IsOffLimits(index))
                return false;
            return origin.Height + occupiedVertex.FromHeightRel >= m_terrain[tile].Height;
        }
    }
}

namespace Mafi.Core.Factory.Zippers
{
    public sealed class MiniZipperProto : LayoutEntityProto
    {
        public MiniZipperProto(ID id, EntityLayout layout) : base(id, layout) { }
    }

    public sealed class ZipperProto : LayoutEntityProto
    {
        public ZipperProto(ID id, EntityLayout layout) : base(id, layout) { }
    }

    public sealed class MiniZipper : LayoutEntity
    {
        public MiniZipper(EntityId id, MiniZipperProto prototype, TileTransform transform) : base(id, prototype, transform) { }
    }

    public sealed class Zipper : LayoutEntity
    {
        public Zipper(EntityId id, ZipperProto prototype, TileTransform transform) : base(id, prototype, transform) { }
    }
}

namespace Mafi.Core.Factory.Transports
{
    public sealed class TransportProto : Proto
    {
        public readonly IoPortShapeProto PortsShape;
        public readonly bool NeedsPillarsAtGround;

        public TransportProto(IoPortShapeProto portsShape, bool needsPillarsAtGround)
        {
            PortsShape = portsShape;
            NeedsPillarsAtGround = needsPillarsAtGround;
        }
    }

    public readonly struct OccupiedTileRange
    {
        public readonly Tile2i Position;
        public readonly HeightTilesI From;
        public readonly HeightTilesI To;

        public OccupiedTileRange(Tile2i position, HeightTilesI from, HeightTilesI to) { Position = position; From = from; To = to; }
    }

    public static class TransportHelper
    {
        /// <summary>A transport at a height below the terrain surface collides with it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static HeightTilesI GetLowestNonCollidingHeight(TerrainTile tile) => tile.Height;

        /// <summary>Only a transport lying right on the ground needs no pillar below.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsAtGroundWithNoNeedForPillarBelow(TerrainTile tile, HeightTilesI height) =>
            height == GetLowestNonCollidingHeight(tile);

        public static OccupiedTileRange GetOccupiedRangeForPivot(Tile3i pivot) =>
            new OccupiedTileRange(pivot.Xy, pivot.Height, pivot.Height + 1);
    }

    /// <summary>A path through straight segments between pivots (each segment along x or y, or
    /// straight up), with every tile it occupies.</summary>
    public sealed class TransportTrajectory
    {
        public readonly TransportProto TransportProto;
        public readonly ImmutableArray<Tile3i> Pivots;
        public readonly ImmutableArray<OccupiedTileRange> OccupiedTiles;

        private TransportTrajectory(TransportProto proto, ImmutableArray<Tile3i> pivots)
        {
            TransportProto = proto;
            Pivots = pivots;
            var tiles = new List<OccupiedTileRange>();
            for (int i = 0; i + 1 < pivots.Length; i++)
            {
                Tile3i a = pivots[i];
                Tile3i b = pivots[i + 1];
                int length = Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
                if (length == 0)
                {
                    tiles.Add(new OccupiedTileRange(a.Xy, Math.Min(a.Height, b.Height), Math.Max(a.Height, b.Height) + 1));
                    continue;
                }
                for (int step = i == 0 ? 0 : 1; step <= length; step++)
                {
                    int height = a.Height + (int)Math.Round((b.Height - a.Height) * (double)step / length);
                    var tile = new Tile2i(a.X + Math.Sign(b.X - a.X) * step, a.Y + Math.Sign(b.Y - a.Y) * step);
                    tiles.Add(new OccupiedTileRange(tile, height, height + 1));
                }
            }
            OccupiedTiles = ImmutableArray<OccupiedTileRange>.From(tiles);
        }

        /// <summary>
        /// startDirection, endDirection, allowTerrainCollision and skipPillarCheck are not used by
        /// this stub. It only rejects fewer than two pivots, two equal neighbouring pivots and
        /// segments that change both x and y, so creating a trajectory never checks terrain or
        /// pillars.
        /// </summary>
        public static bool TryCreateFromPivots(
            TransportProto proto, ImmutableArray<Tile3i> pivots, RelTile3i? startDirection, RelTile3i? endDirection,
            out TransportTrajectory trajectory, out string error, bool allowTerrainCollision = false, bool skipPillarCheck = false)
        {
            trajectory = null;
            error = pivots.Length < 2 ? "A trajectory needs at least two pivots." : null;
            for (int i = 0; error == null && i + 1 < pivots.Length; i++)
            {
                if (pivots[i] == pivots[i + 1])
                    error = "Two pivots at the same place.";
                else if (pivots[i].X != pivots[i + 1].X && pivots[i].Y != pivots[i + 1].Y)
                    error = "A segment must run along x or y.";
            }
            if (error != null)
                return false;
            trajectory = new TransportTrajectory(proto, pivots);
            return true;
        }

        public RelTile3i StartDirectionOf(int pivotIndex) => Direction(pivotIndex, pivotIndex + 1 < Pivots.Length ? pivotIndex + 1 : pivotIndex - 1);
        public RelTile3i EndDirectionOf(int pivotIndex) => Direction(pivotIndex > 0 ? pivotIndex - 1 : pivotIndex + 1, pivotIndex);

        private RelTile3i Direction(int from, int to) => new RelTile3i(
            Math.Sign(Pivots[to].X - Pivots[from].X), Math.Sign(Pivots[to].Y - Pivots[from].Y), Math.Sign(Pivots[to].Height - Pivots[from].Height));
    }

    public sealed class Transport : IStaticEntity
    {
        public Transport(EntityId id, TransportTrajectory trajectory)
        {
            Id = id;
            Trajectory = trajectory;
        }

        public EntityId Id { get; }
        public TransportTrajectory Trajectory { get; }
        public TransportProto Prototype => Trajectory.TransportProto;
        public ColorRgba TransportColor { get; set; }
        public ProductSlimId LastInsertedProduct { get; set; } = ProductSlimId.PhantomId;
    }

    public sealed class SubTransport
    {
        public SubTransport(Transport originalTransport, TransportTrajectory subTrajectory)
        {
            OriginalTransport = originalTransport;
            SubTrajectory = subTrajectory;
        }

        public Transport OriginalTransport { get; }
        public TransportTrajectory SubTrajectory { get; }
    }

    public sealed class TransportsManager
    {
        private readonly IEntitiesManager m_entities;

        public TransportsManager(IEntitiesManager entities) { m_entities = entities; }

        public IEnumerable<Transport> Transports => m_entities.GetAllEntitiesOfType<Transport>();
    }

    /// <summary>Routes a transport over path nodes. A node index holds the tile slot (y * width +
    /// x) in its low 12 bits and the node height in the next 4 bits.</summary>
    public sealed class TransportPathFinder
    {
        private readonly TransportProto m_proto;
        private readonly TerrainManager m_terrain;
        private readonly byte[] m_terrainHeightLookup = new byte[4096];

        public TransportPathFinder(TransportProto proto, TerrainManager terrain)
        {
            m_proto = proto;
            m_terrain = terrain;
        }

        public int GetNodeIndex(Tile2i tile, int height) => height << 12 | m_terrain.GetTileIndex(tile).Value;

        /// <summary>Fails where a node collides with terrain or no pillar can hold it.</summary>
        public bool TryRoute(params int[] nodeIndices)
        {
            foreach (int node in nodeIndices)
            {
                if (isCollidingWithTerrain(node) || !canBeSupportedByPillar(node))
                    return false;
            }
            return true;
        }

        private int terrainHeightAt(int nodeIndex)
        {
            int slot = nodeIndex & 0xfff;
            if (m_terrainHeightLookup[slot] == 0)
                m_terrainHeightLookup[slot] = computeHeightData(nodeIndex);
            return m_terrainHeightLookup[slot];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private byte computeHeightData(int nodeIndex) =>
            (byte)Math.Max(0, Math.Min(255, m_terrain[m_terrain.GetTile(new Tile2iIndex(nodeIndex & 0xfff))].Height.Value));

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool isCollidingWithTerrain(int nodeIndex) => (nodeIndex >> 12 & 0xf) < terrainHeightAt(nodeIndex);

        /// <summary>A pillar stands on the ground, so it can't hold a node inside terrain.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool canBeSupportedByPillar(int nodeIndex) => (nodeIndex >> 12 & 0xf) >= terrainHeightAt(nodeIndex);
    }

    public sealed class TransportsConstructionHelper
    {
        private readonly TerrainManager m_terrainManager;
        private readonly IEntitiesManager m_entitiesManager;

        public TransportsConstructionHelper(TerrainManager terrainManager, IEntitiesManager entitiesManager)
        {
            m_terrainManager = terrainManager;
            m_entitiesManager = entitiesManager;
        }

        /// <summary>False when an occupied tile lies below the lowest non-colliding height.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckTerrainCollision(TransportTrajectory trajectory)
        {
            foreach (OccupiedTileRange range in trajectory.OccupiedTiles)
            {
                if (range.From < TransportHelper.GetLowestNonCollidingHeight(m_terrainManager[range.Position]))
                    return false;
            }
            return true;
        }

        /// <summary>Lists a pillar under each tile that needs one; fails when a pillar would have
        /// to stand inside terrain.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryFindPillarsForTrajectory(TransportTrajectory trajectory, out ImmutableArray<Tile3i> pillars)
        {
            var found = new List<Tile3i>();
            bool canStand = true;
            foreach (OccupiedTileRange range in trajectory.OccupiedTiles)
            {
                TerrainTile tile = m_terrainManager[range.Position];
                if (!trajectory.TransportProto.NeedsPillarsAtGround && TransportHelper.IsAtGroundWithNoNeedForPillarBelow(tile, range.From))
                    continue;
                found.Add(new Tile3i(range.Position.X, range.Position.Y, range.From.Value));
                canStand &= range.From >= tile.Height;
            }
            pillars = ImmutableArray<Tile3i>.From(found);
            return canStand;
        }

        /// <summary>Two same connectors may not stand side by side.</summary>
        public bool CanBuildMiniZipperAt(Tile3i position, MiniZipperProto proto) => !areAnySameMiniZippersAround(position, proto, out _);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool areAnySameMiniZippersAround(Tile3i position, MiniZipperProto proto, out MiniZipper miniZipper)
        {
            foreach (MiniZipper other in m_entitiesManager.GetAllEntitiesOfType<MiniZipper>())
            {
                Tile3i at = other.Transform.Position;
                if (other.Prototype == proto && at.Height == position.Height &&
                    Math.Abs(at.X - position.X) + Math.Abs(at.Y - position.Y) == 1)
                {
                    miniZipper = other;
                    return true;
                }
            }
            miniZipper = null;
            return false;
        }
    }

    public sealed class DeconstructTransportSegmentCmd : IInputCommand
    {
        public readonly EntityId TransportId;

        public DeconstructTransportSegmentCmd(EntityId transportId) { TransportId = transportId; }
    }

    public sealed class ClearTransportCmd : IInputCommand
    {
        public readonly EntityId TransportId;

        public ClearTransportCmd(EntityId transportId) { TransportId = transportId; }
    }
}

namespace Mafi.Core.Mods
{
    public interface IConfig
    {
    }

    /// <summary>
    /// The mod passed in is ignored, and this stub's config holds no data.
    /// </summary>
    public sealed class ModJsonConfig
    {
        public ModJsonConfig(IMod mod) { }
    }

    /// <summary>
    /// Empty in this stub, unlike the game's registrator, so a mod's RegisterPrototypes gets an
    /// object with nothing to register through.
    /// </summary>
    public sealed class ProtoRegistrator
    {
    }

    public sealed class ModManifest
    {
        public ModManifest(string id, string version, string displayName, string[] primaryDlls)
        {
            Id = id;
            Version = version;
            DisplayName = displayName;
            PrimaryDlls = primaryDlls;
        }

        public string Id { get; }
        public string Version { get; }
        public string DisplayName { get; }
        public string[] PrimaryDlls { get; }
    }

    public interface IMod
    {
        ModManifest Manifest { get; }
        bool IsUiOnly { get; }
        Option<IConfig> ModConfig { get; }
        ModJsonConfig JsonConfig { get; }
        void RegisterPrototypes(ProtoRegistrator registrator);
        void RegisterDependencies(DependencyResolverBuilder builder, ProtosDb protosDb, bool gameWasLoaded);
        void EarlyInit(DependencyResolver resolver);
        void Initialize(DependencyResolver resolver, bool isClient);
        void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> rawConfigData);
    }

    /// <summary>The game's mod loader: reads a mod folder's manifest.json, loads the DLLs that
    /// primary_dlls names and creates the IMod class with its manifest.</summary>
    public static class ModLoader
    {
        public static IMod Load(string modFolder)
        {
            using JsonDocument json = JsonDocument.Parse(File.ReadAllText(Path.Combine(modFolder, "manifest.json")));
            JsonElement root = json.RootElement;
            var manifest = new ModManifest(
                root.GetProperty("id").GetString(),
                root.GetProperty("version").GetString(),
                root.TryGetProperty("display_name", out JsonElement name) ? name.GetString() : null,
                root.GetProperty("primary_dlls").EnumerateArray().Select(e => e.GetString()).ToArray());
            foreach (string dll in manifest.PrimaryDlls)
            {
                Assembly assembly = Assembly.LoadFrom(Path.Combine(modFolder, dll));
                Type modType = assembly.GetTypes().FirstOrDefault(t => typeof(IMod).IsAssignableFrom(t) && !t.IsAbstract);
                if (modType != null)
                    return (IMod)Activator.CreateInstance(modType, manifest);
            }
            throw new InvalidOperationException("No IMod class in " + string.Join(", ", manifest.PrimaryDlls));
        }
    }
}
