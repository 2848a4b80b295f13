/*
 * Tests the placement rules for pipe connectors and balancers buried in terrain, and compares them
 * with belt connectors and balancers placed the same way. Each test gets a fresh ModHost world.
 * The constructor builds three checkers from that world's terrain: the mini-zipper adjacency
 * helper, the terrain-interaction manager's CanAdd, and the layout terrain validator. The tests
 * first build connectors or transports, then query these checkers and the build preview. Dispose
 * tears the host down after each test.
 */
using System;
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Entities.Validators;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Factory.Zippers;
using Mafi.Unity.InputControl.Factory;
using Xunit;

namespace PipeTerrainIgnoreMod.Tests
{
    /// <summary>Job 5: pipe connectors and balancers buried in the hill at x 8..14 (height 8).</summary>
    public sealed class ConnectorTests : IDisposable
    {
        /// <summary>
        /// xUnit constructs the class once per Fact, so each test gets its own host and no world
        /// state carries from one test to the next.
        /// </summary>
        private readonly ModHost m_host = new ModHost();
        private readonly TransportsConstructionHelper m_helper;
        private readonly StaticEntitiesTerrainInteractionManager m_terrainInteraction;
        private readonly LayoutEntityTerrainValidator m_validator;

        public ConnectorTests()
        {
            var world = m_host.World;
            m_helper = new TransportsConstructionHelper(world.Terrain, world.Entities);
            m_terrainInteraction = new StaticEntitiesTerrainInteractionManager(world.Terrain);
            m_validator = new LayoutEntityTerrainValidator(world.Terrain);
        }

        public void Dispose() => m_host.Dispose();

        /// <summary>
        /// Wraps a proto and a position into the add request that all three checkers take, so every
        /// check below sees the same request for a given proto and tile.
        /// </summary>
        private static LayoutEntityAddRequest Request(ILayoutEntityProto proto, Tile3i at) => new LayoutEntityAddRequest(proto, new TileTransform(at));

        [Fact]
        public void BuriedPipeConnectorMayStandBesideSameOnePassesChecksAndMovesUpDownWhereBeltConnectorIsRefused()
        {
            var world = m_host.World;
            // Tile (10, 5) lies in the hill's x range, and height 4 is under its top of 8, so a
            // connector here is buried.
            var at = new Tile3i(10, 5, 4);
            // A pipe connector one tile east puts a same connector beside the spot, which the
            // first assertion still allows for a pipe.
            world.BuildConnector(world.PipeConnectorProto, new Tile3i(11, 5, 4));
            // A belt connector one tile west gives the belt checks at the end a same neighbour as
            // well.
            world.BuildConnector(world.BeltConnectorProto, new Tile3i(9, 5, 4));

            Assert.True(m_helper.CanBuildMiniZipperAt(at, world.PipeConnectorProto));
            Assert.False(m_terrainInteraction.CanAdd(Request(world.PipeConnectorProto, at)).IsError);
            Assert.False(m_terrainInteraction.CanAdd(Request(world.PipeBalancerProto, at)).IsError);
            Assert.True(m_validator.IsValid(Request(world.PipeConnectorProto, at), ignoreOceanCheck: false));
            // The preview is marked invalid, so the second assertion checks that a buried pipe
            // connector can still move up and down while flagged invalid.
            var pipePreview = new LayoutEntityPreview(world.Terrain, world.PipeConnectorProto, null) { IsValid = false };
            Assert.True(pipePreview.CanMoveUpDownIfValid());
            Assert.True(pipePreview.CanMoveUpDownIfInvalid());

            // At the same spot, every belt check is refused: the neighbour rule, CanAdd with the
            // terrain-too-high error, the vertex validator, and moving while invalid.
            Assert.False(m_helper.CanBuildMiniZipperAt(at, world.BeltConnectorProto));
            // Compares the formatted player messages, so the exact error kind is pinned, not just
            // the fact that there is an error.
            Assert.Equal(Tr.AdditionError__TerrainTooHigh.AsFormatted.Value,
                m_terrainInteraction.CanAdd(Request(world.BeltConnectorProto, at)).ErrorMessageForPlayer.Value);
            Assert.False(m_validator.IsValid(Request(world.BeltConnectorProto, at), ignoreOceanCheck: false));
            Assert.False(new LayoutEntityPreview(world.Terrain, world.BeltConnectorProto, null).CanMoveUpDownIfInvalid());
        }

        [Fact]
        public void AdjacencyStaysRefusedAboveGroundAndOffTheMap()
        {
            var world = m_host.World;
            world.BuildConnector(world.PipeConnectorProto, new Tile3i(3, 5, 2));
            world.BuildConnector(world.PipeConnectorProto, new Tile3i(0, 9, -3));

            // Tile (4, 5) is west of the hill, so a connector at height 2 stands above ground and
            // the same-neighbour refusal still holds.
            Assert.False(m_helper.CanBuildMiniZipperAt(new Tile3i(4, 5, 2), world.PipeConnectorProto));
            // x -1 is off the map, so the spot is refused even though the neighbour at (0, 9) sits
            // at height -3.
            Assert.False(m_helper.CanBuildMiniZipperAt(new Tile3i(-1, 9, -3), world.PipeConnectorProto));
        }

        [Fact]
        public void CanAddKeepsOtherErrorsAndTheErrorOfAPartlyBuriedConnector()
        {
            var world = m_host.World;
            // Being off the map wins over being buried: CanAdd still reports outside-of-map for a
            // pipe connector there.
            EntityValidationResult offMap = m_terrainInteraction.CanAdd(Request(world.PipeConnectorProto, new Tile3i(-1, 5, -3)));
            Assert.Equal(Tr.AdditionError__OutsideOfMap.AsFormatted.Value, offMap.ErrorMessageForPlayer.Value);
            // A balancer at x 7..8: x 7 above the ground, x 8 inside the hill.
            EntityValidationResult partly = m_terrainInteraction.CanAdd(Request(world.PipeBalancerProto, new Tile3i(7, 5, 4)));
            Assert.Equal(Tr.AdditionError__TerrainTooHigh.AsFormatted.Value, partly.ErrorMessageForPlayer.Value);
        }

        [Fact]
        public void IsFullyBelowTerrainIsFalseForNoTilesAndForATileOffTheMap()
        {
            var world = m_host.World;
            // A layout with both sizes 0 gives a proto with no tiles, so there is nothing to prove
            // buried and the answer must be false.
            var noTiles = new MiniZipperProto(world.PipeConnectorProto.Id, new EntityLayout(world.PipeConnectorProto.Layout.PlacementHeightRange, 0, 0));
            Assert.False(PipeConnectorRules.IsFullyBelowTerrain(Request(noTiles, new Tile3i(10, 5, 4)), world.Terrain));
            // A balancer reaching off the map at x -1 counts as not buried.
            Assert.False(PipeConnectorRules.IsFullyBelowTerrain(Request(world.PipeBalancerProto, new Tile3i(-1, 5, -3)), world.Terrain));
            // The same balancer inside the hill counts as buried, so the two false results come
            // from the tiles and not from the proto.
            Assert.True(PipeConnectorRules.IsFullyBelowTerrain(Request(world.PipeBalancerProto, new Tile3i(10, 5, 4)), world.Terrain));
        }

        [Fact]
        public void BuriedVertexStaysInvalidOnOceanUnlessSkippedAndOnOffLimitsTiles()
        {
            var world = m_host.World;
            // Ocean and off-limits flags are set on single tiles in the hill's x range, so buried
            // connectors there meet only these tile flags.
            world.Terrain.SetOcean(new Tile2i(10, 20));
            world.Terrain.SetOffLimits(new Tile2i(10, 22));

            Assert.False(m_validator.IsValid(Request(world.PipeConnectorProto, new Tile3i(10, 20, 4)), ignoreOceanCheck: false));
            // Ocean is refused unless ignoreOceanCheck is passed, and the off-limits tile below is
            // refused even then.
            Assert.True(m_validator.IsValid(Request(world.PipeConnectorProto, new Tile3i(10, 20, 4)), ignoreOceanCheck: true));
            Assert.False(m_validator.IsValid(Request(world.PipeConnectorProto, new Tile3i(10, 22, 4)), ignoreOceanCheck: true));
        }

        [Fact]
        public void IsPipeConnectorOnlyForPipeShapedConnectorsAndBalancers()
        {
            var world = m_host.World;
            Assert.True(PipeConnectorRules.IsPipeConnector(world.PipeConnectorProto));
            Assert.True(PipeConnectorRules.IsPipeConnector(world.PipeBalancerProto));
            // Belt-shaped connectors and balancers and a plain building all give false, so these
            // rules reach only pipe ones.
            Assert.False(PipeConnectorRules.IsPipeConnector(world.BeltConnectorProto));
            Assert.False(PipeConnectorRules.IsPipeConnector(world.BeltBalancerProto));
            Assert.False(PipeConnectorRules.IsPipeConnector(world.BuildingProto));
        }
    }
}
