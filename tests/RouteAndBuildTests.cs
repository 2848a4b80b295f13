/*
 * Checks that the mod lets pipes pass through terrain but not belts, covering path finding through
 * the hill, construction checks, pillar placement, and the rules that decide when a point or
 * trajectory lies inside the ground. Each test builds its own ModHost with using, so the mod is
 * disposed and the engine's objects are cleared when the test ends. The last test makes the pillar
 * search throw, then checks that the state changed during a pipe's search is back as it was.
 */
using System;
using System.Linq;
using Mafi;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Factory.Transports;
using Xunit;

namespace PipeTerrainIgnoreMod.Tests
{
    /// <summary>Jobs 2 and 3: routing and building pipes through the hill at x 8..14 (height 8,
    /// ground 2).</summary>
    public class RouteAndBuildTests
    {
        [Fact]
        public void PathFinderLetsPipeNodesPassInsideHillButNotBeltNodes()
        {
            using var host = new ModHost();
            var world = host.World;
            var pipeFinder = new TransportPathFinder(world.PipeProto, world.Terrain);
            var beltFinder = new TransportPathFinder(world.BeltProto, world.Terrain);
            // Nodes at x 9..13, y 5 and height 4 lie inside the hill, whose surface is at height
            // 8.
            int[] nodes = Enumerable.Range(9, 5).Select(x => pipeFinder.GetNodeIndex(new Tile2i(x, 5), 4)).ToArray();

            Assert.True(pipeFinder.TryRoute(nodes));
            Assert.False(beltFinder.TryRoute(nodes));
        }

        [Fact]
        public void ConstructionPassesForPipeThroughHillAndItsBuriedPartNeedsNoPillar()
        {
            using var host = new ModHost();
            var world = host.World;
            var helper = new TransportsConstructionHelper(world.Terrain, world.Entities);
            var pipe = world.MakeTrajectory(world.PipeProto, new Tile3i(4, 5, 4), new Tile3i(18, 5, 4));
            var belt = world.MakeTrajectory(world.BeltProto, new Tile3i(4, 5, 4), new Tile3i(18, 5, 4));

            // The same straight run from x 4 to 18 at height 4 passes for the pipe and fails for
            // the belt.
            Assert.True(helper.CheckTerrainCollision(pipe));
            Assert.False(helper.CheckTerrainCollision(belt));
            Assert.True(helper.TryFindPillarsForTrajectory(pipe, out ImmutableArray<Tile3i> pillars));
            // Pillars stand only at x 4..7 and 15..18, outside the hill; the buried tiles x 8..14
            // get none.
            Assert.Equal(new[] { 4, 5, 6, 7, 15, 16, 17, 18 }, pillars.Select(p => p.X));
            Assert.False(helper.TryFindPillarsForTrajectory(belt, out _));
            // The prototype's pillar flag is unchanged after the search.
            Assert.True(world.PipeProto.NeedsPillarsAtGround);
        }

        [Fact]
        public void IsInsideTerrainReadsIndexBitsFetchesMissingHeightsAndNeedsMoreThanOneStepBelow()
        {
            using var host = new ModHost();
            var world = host.World;
            world.Terrain.SetHeight(new Tile2i(3, 0), 5);
            var finder = new TransportPathFinder(world.PipeProto, world.Terrain);
            var lookup = new byte[4096];
            // Tile slot 3 is tile (3, 0); bits above the low 16 are ignored.
            Assert.True(PipeTerrainRules.IsInsideTerrain(finder, 3 << 12 | 3 | 1 << 20, lookup));
            // Height 4 is only one step below the terrain's 5 and does not count, while height 3
            // above was two steps below and did.
            Assert.False(PipeTerrainRules.IsInsideTerrain(finder, 4 << 12 | 3, lookup));
            // A filled lookup wins over the terrain.
            lookup[3] = 9;
            // Height 7 is two steps below the lookup's 9, even though it lies above the terrain's
            // 5.
            Assert.True(PipeTerrainRules.IsInsideTerrain(finder, 7 << 12 | 3, lookup));
        }

        [Fact]
        public void TrajectoryIntersectsTerrainOnlyWhereARangeStartsBelowTheSurface()
        {
            using var host = new ModHost();
            var world = host.World;
            // A run at ground height 2 over x 0..7 stays on the surface and does not intersect.
            Assert.False(PipeTerrainRules.TrajectoryIntersectsTerrain(
                world.MakeTrajectory(world.PipeProto, new Tile3i(0, 5, 2), new Tile3i(7, 5, 2)), world.Terrain));
            // At height 7 the run reaches x 8, where the hill's surface of 8 lies above it.
            Assert.True(PipeTerrainRules.TrajectoryIntersectsTerrain(
                world.MakeTrajectory(world.PipeProto, new Tile3i(0, 5, 7), new Tile3i(8, 5, 7)), world.Terrain));
        }

        [Fact]
        public void PillarSearchThatThrowsRestoresPrototypeAndSupportContext()
        {
            using var host = new ModHost();
            var world = host.World;
            var helper = new TransportsConstructionHelper(world.Terrain, world.Entities);
            // Buried from x 10 to 8, then off the map at x -1, where the terrain lookup throws.
            var offMap = world.MakeTrajectory(world.PipeProto, new Tile3i(10, 5, 4), new Tile3i(-2, 5, 4));

            // The exception escapes, yet the prototype flag and the support context must already
            // be restored.
            Assert.Throws<ArgumentOutOfRangeException>(() => helper.TryFindPillarsForTrajectory(offMap, out _));
            Assert.True(world.PipeProto.NeedsPillarsAtGround);
            Assert.False(PipeSupportContext.IsActive);
            // Outside a pipe's search, terrain is no ground support.
            Assert.False(TransportHelper.IsAtGroundWithNoNeedForPillarBelow(world.Terrain[new Tile2i(10, 5)], 4));
        }
    }
}
