/*
 * Tests the pipe depth control in the transport build tool: the lower key, the depth label, the
 * sounds and picking. The cursor starts on tile (3, 5), over a pipe built at height 2 across x
 * 0..6. Press adds a key to KeysDown for one InputUpdate and then clears it, once per repeat. With
 * a pipe in hand the cursor can go down to -6 and the CursorFollowPanel shows the depth. With a
 * belt the game's own limit and snapping apply, and the label stays hidden.
 */
using System;
using System.Linq;
using Mafi;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Transports;
using Mafi.Unity.InputControl;
using Mafi.Unity.Ui.Controllers;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine;
using Xunit;

namespace PipeTerrainIgnoreMod.Tests
{
    /// <summary>Job 4: the build cursor's depth for pipes, its label, and picking underground.</summary>
    public sealed class DepthControlTests : IDisposable
    {
        private readonly ModHost m_host = new ModHost();
        private readonly TerrainCursor m_cursor;
        private readonly AudioSource m_downSound;
        private readonly AudioSource m_invalidSound;
        private readonly TransportBuildController m_controller;

        public DepthControlTests()
        {
            var world = m_host.World;
            m_cursor = new TerrainCursor(world.Terrain) { Tile = new Tile2i(3, 5) };
            var sounds = new GameObject("Sounds");
            m_downSound = sounds.AddComponent<AudioSource>();
            m_invalidSound = sounds.AddComponent<AudioSource>();
            m_controller = new TransportBuildController(world.Shortcuts, world.Terrain, world.Transports, m_cursor, m_downSound, m_invalidSound);
            world.BuildTransport(world.PipeProto, new Tile3i(0, 5, 2), new Tile3i(6, 5, 2));
        }

        public void Dispose() => m_host.Dispose();

        /// <summary>
        /// Single also fails if a second panel exists.
        /// </summary>
        private CursorFollowPanel Panel => m_host.World.UiRoot.FindAll<CursorFollowPanel>().Single();

        private void Press(KeyBindings key, int times = 1)
        {
            for (int i = 0; i < times; i++)
            {
                m_host.World.Shortcuts.KeysDown.Add(key);
                m_controller.InputUpdate();
                m_host.World.Shortcuts.KeysDown.Clear();
            }
        }

        [Fact]
        public void DownTakesPipeToMinusSixWithDepthLabelBeltKeepsGameLimitAndPickKeepsDepth()
        {
            var keys = m_host.World.Shortcuts;
            m_controller.Activate(m_host.World.PipeProto);
            Press(keys.LowerTransport, 3);
            Assert.Equal(-3, m_cursor.RelativeHeight.Value);
            Assert.True(Panel.IsVisible);
            Assert.Equal("Depth: -3", Panel.FindAll<Label>().Single().Text);

            // From -3, four more presses stop at -6. Three of them succeed, for six down sounds in
            // all, and the fourth plays the invalid sound.
            Press(keys.LowerTransport, 4);
            Assert.Equal(-6, m_cursor.RelativeHeight.Value);
            Assert.Equal(6, m_downSound.PlayCount);
            Assert.Equal(1, m_invalidSound.PlayCount);

            // Picking the pipe under the cursor keeps the chosen depth.
            Press(keys.PickTransport);
            Assert.Equal(-6, m_cursor.RelativeHeight.Value);

            m_controller.Deactivate();
            Assert.False(Panel.IsVisible);

            m_controller.Activate(m_host.World.BeltProto);
            m_cursor.RelativeHeight = ThicknessTilesI.Zero;
            // From zero, three presses stop at -2 for a belt, and the third press plays a second
            // invalid sound.
            Press(keys.LowerTransport, 3);
            Assert.Equal(-2, m_cursor.RelativeHeight.Value);
            Assert.Equal(2, m_invalidSound.PlayCount);
            Assert.False(Panel.IsVisible);

            // With a belt in hand the game alone snaps the picked pipe to the terrain surface, where
            // the label hides.
            Press(keys.PickTransport);
            Assert.Equal(0, m_cursor.RelativeHeight.Value);
            Assert.False(Panel.IsVisible);
        }

        [Fact]
        public void PickThatThrowsLeavesThePickingContext()
        {
            var world = m_host.World;
            m_controller.Activate(world.PipeProto);
            Press(world.Shortcuts.LowerTransport, 2);
            // A transport with no trajectory makes the game's pick throw while it looks for one
            // under the cursor.
            m_cursor.Tile = new Tile2i(3, 6);
            world.Entities.Add(new Transport(new EntityId(999), null));

            // The exception reaches the test, yet the picking context is left and the lowest
            // non-colliding height at (3, 5) reads the pipe's height 2 again.
            Assert.Throws<NullReferenceException>(() => Press(world.Shortcuts.PickTransport));
            Assert.False(PipeBlueprintCursorContext.IsActive);
            Assert.Equal(2, TransportHelper.GetLowestNonCollidingHeight(world.Terrain[new Tile2i(3, 5)]).Value);
        }

        [Fact]
        public void SecondInitializeLeavesOnePanel()
        {
            // Initializing the client a second time must not add another panel.
            m_host.Mod.Initialize(m_host.World.Resolver, isClient: true);
            Assert.Single(m_host.World.UiRoot.FindAll<CursorFollowPanel>());
        }
    }
}
