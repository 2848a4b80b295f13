/*
 * Drives the mining, dumping and area-edit tools over a pipe buried at height 4 under the hill.
 * After each step it reads back which cursor warnings are visible and how many see-through pipe
 * copies exist. The constructor gives each test a fresh ModHost, cursor and shortcuts, and Dispose
 * tears the host down so no copies or messages carry into the next test. MoveTo is the single step
 * that moves the cursor and lets a tool react, and the assertions follow the order a player would
 * press, drag and release.
 */
using System;
using System.Linq;
using Mafi;
using Mafi.Numerics;
using Mafi.Unity.InputControl;
using Mafi.Unity.Ui.Controllers;
using Mafi.Unity.Ui.Controllers.Designations;
using Mafi.Unity.Ui.Library;
using UnityEngine;
using Xunit;

namespace PipeTerrainIgnoreMod.Tests
{
    /// <summary>Job 10: warnings about the buried pipe at x 9..13, y 12 while designating mining
    /// and editing a mine tower's area.</summary>
    public sealed class MiningWarningTests : IDisposable
    {
        /// <summary>
        /// Shown when the cursor tile itself lies over the buried pipe; while a rectangle is being
        /// dragged, AreaWarning is shown instead.
        /// </summary>
        private const string TileWarning = "Warning: Underground liquid pipe!";
        private const string AreaWarning = "Warning: The red selection area crosses underground liquid pipes!";
        private readonly ModHost m_host = new ModHost();
        private readonly TerrainCursor m_cursor;
        private readonly ShortcutsManager m_keys;

        public MiningWarningTests()
        {
            // Height 4 is below the hill surface of 8, so every tile of this pipe counts as
            // buried.
            m_host.World.BuildTransport(m_host.World.PipeProto, new Tile3i(9, 12, 4), new Tile3i(13, 12, 4));
            m_cursor = new TerrainCursor(m_host.World.Terrain);
            m_keys = m_host.World.Shortcuts;
        }

        public void Dispose() => m_host.Dispose();

        /// <summary>
        /// Only visible messages count, so a tool that hides its message instead of removing it
        /// still passes the empty checks.
        /// </summary>
        private string[] Warnings() => m_host.World.UiRoot.FindAll<CursorMessage>().Where(m => m.IsVisible).Select(m => m.Message).ToArray();

        /// <summary>
        /// Counts copies by name across the whole engine, which is why each test relies on the
        /// host's Dispose to clear objects.
        /// </summary>
        private static int PipeCopies() => ModHost.Named("PipeTerrainIgnore_ExistingPipe").Length;

        /// <summary>
        /// The tool reads the cursor tile during InputUpdate, so the tile must be set before the
        /// call.
        /// </summary>
        private void MoveTo(TerrainDesignationController tool, int x, int y)
        {
            m_cursor.Tile = new Tile2i(x, y);
            tool.InputUpdate();
        }

        private static Polygon2fMutable Square(float fromX, float fromY, float toX, float toY)
        {
            // Rounds to tenths and builds an exact fraction, so 10.4f becomes exactly 104/10
            // instead of the float's nearest binary value.
            Fix32 F(float v) => Fix32.FromFraction((long)Math.Round(v * 10), 10);
            return new Polygon2fMutable(new Vector2f(F(fromX), F(fromY)), new Vector2f(F(toX), F(fromY)),
                new Vector2f(F(toX), F(toY)), new Vector2f(F(fromX), F(toY)));
        }

        [Fact]
        public void MiningToolWarnsOverPipeAndForCrossingRectangleAndTowerAreaWarnsButZoneDoesNot()
        {
            var mining = new MiningDesignationController(m_cursor, m_keys);
            mining.Activate();
            // Activating the mining tool alone already shows the one buried pipe's see-through
            // copy.
            Assert.Equal(1, PipeCopies());
            MoveTo(mining, 10, 12);
            Assert.Equal(new[] { TileWarning }, Warnings());

            // Pressing at (3, 3) starts the rectangle, and IsPrimaryActionOn keeps it held; the
            // rectangle (3, 3) to (12, 13) covers the pipe row y 12 at x 9..12.
            m_keys.IsPrimaryActionDown = true;
            MoveTo(mining, 3, 3);
            m_keys.IsPrimaryActionDown = false;
            m_keys.IsPrimaryActionOn = true;
            MoveTo(mining, 12, 13);
            Assert.Equal(new[] { AreaWarning }, Warnings());
            m_keys.IsPrimaryActionOn = false;

            // Losing the cursor must clear the warning, and deactivating the tool must remove both
            // the warning and the copy, even straight after hovering the pipe.
            m_cursor.Deactivate();
            mining.InputUpdate();
            Assert.Empty(Warnings());
            mining.Activate();
            MoveTo(mining, 10, 12);
            mining.Deactivate();
            Assert.Empty(Warnings());
            Assert.Equal(0, PipeCopies());

            // The dumping tool shows neither a warning nor a copy, even over the pipe.
            var dumping = new DumpingDesignationController(m_cursor, m_keys);
            dumping.Activate();
            MoveTo(dumping, 10, 12);
            Assert.Empty(Warnings());
            Assert.Equal(0, PipeCopies());
            dumping.Deactivate();

            var areaEditor = new MultiAreaEditController();
            // Square(9, 11, 12, 14) covers tile centres such as (10.5, 12.5) on the pipe row, so
            // the tower area warns with its own mining-area text while a zone with the same
            // polygon does not.
            areaEditor.ActivateForTower(Square(9, 11, 12, 14));
            areaEditor.InputUpdate();
            Assert.Equal(new[] { "Warning: The mining area crosses underground liquid pipes!" }, Warnings());
            // Setting IsActive to false is enough to drop the warning.
            areaEditor.IsActive = false;
            Assert.Empty(Warnings());
            areaEditor.ActivateForZone(Square(9, 11, 12, 14));
            areaEditor.InputUpdate();
            Assert.Empty(Warnings());
        }

        [Fact]
        public void ClearingRectangleRunsFromUndesignationStartToCursorAndAreaWarningComesFirst()
        {
            var mining = new MiningDesignationController(m_cursor, m_keys);
            mining.Activate();
            m_keys.KeysDown.Add(m_keys.ClearDesignation);
            // The clear key pressed at (3, 11) starts the undesignation rectangle, and holding it
            // through KeysOn stretches the rectangle to the cursor.
            MoveTo(mining, 3, 11);
            m_keys.KeysDown.Clear();
            m_keys.KeysOn.Add(m_keys.ClearDesignation);
            MoveTo(mining, 8, 12);
            // At (8, 12) the rectangle spans x 3..8, one tile short of the pipe's first tile at x
            // 9.
            Assert.Empty(Warnings());
            MoveTo(mining, 9, 13);
            // At (9, 13) the span x 3..9, y 11..13 includes the pipe tile (9, 12).
            Assert.Equal(new[] { AreaWarning }, Warnings());
            MoveTo(mining, 10, 12);
            // The cursor now sits on the pipe too, yet only the area warning shows, so it takes
            // precedence over the tile warning.
            Assert.Equal(new[] { AreaWarning }, Warnings());
        }

        [Fact]
        public void RectangleBoundsAreInclusiveInAnyCornerOrderAndPolygonMustCoverATileCentre()
        {
            // Bounds are inclusive and corners may come in any order: x 13 alone with y 12..20
            // still reaches the pipe's last tile (13, 12), while x 14..20 misses it.
            Assert.True(PipeBlueprintVisibilityPatch.HasBuriedLiquidPipeInRectangle(new Tile2i(13, 20), new Tile2i(13, 12)));
            Assert.True(PipeBlueprintVisibilityPatch.HasBuriedLiquidPipeInRectangle(new Tile2i(20, 12), new Tile2i(13, 0)));
            Assert.False(PipeBlueprintVisibilityPatch.HasBuriedLiquidPipeInRectangle(new Tile2i(14, 20), new Tile2i(20, 0)));

            // A square from x 10 to 10.4 stops short of the tile centre at 10.5 and finds no pipe;
            // widening it to 10.6 covers that centre.
            Assert.False(PipeBlueprintVisibilityPatch.HasBuriedLiquidPipeInside(Square(10f, 12f, 10.4f, 13f)));
            Assert.True(PipeBlueprintVisibilityPatch.HasBuriedLiquidPipeInside(Square(10f, 12f, 10.6f, 13f)));
        }
    }
}
