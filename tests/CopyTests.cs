/*
 * Tests the dialog raised when an area copy holds both buried pipes and other targets. The
 * constructor builds a pipe at height 4 across x 9..13 on row 12 and a building at (3, 3). Select
 * feeds them to a copy controller's OnEntitiesSelected. A mixed selection gives no blueprint at
 * first. After one EngineFrame.Step the dialog is shown and the game is paused, and choosing Yes
 * or No makes the blueprint with or without the buried pipes.
 */
using System;
using System.Linq;
using Mafi;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Terrain;
using Mafi.Unity.Ui.Controllers.Tools;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using Xunit;

namespace PipeTerrainIgnoreMod.Tests
{
    /// <summary>Job 9: an area copy that holds buried pipes and other targets asks first.</summary>
    public sealed class CopyTests : IDisposable
    {
        private readonly ModHost m_host = new ModHost();
        private readonly CopyPasteEntityInputController m_controller = new CopyPasteEntityInputController();
        private readonly Transport m_buriedPipe;
        private readonly IStaticEntity m_building;

        public CopyTests()
        {
            m_buriedPipe = m_host.World.BuildTransport(m_host.World.PipeProto, new Tile3i(9, 12, 4), new Tile3i(13, 12, 4));
            m_building = m_host.World.BuildBuilding(new Tile3i(3, 3, 2));
        }

        public void Dispose() => m_host.Dispose();

        /// <summary>
        /// Partials default to empty. surfaces repeats one surface entry at tile (1, 1) that many
        /// times, so surfaces: 1 adds one non-entity target. The second surface list stays empty
        /// and the click counts as a left click.
        /// </summary>
        private static void Select(CopyEntityInputControllerBase controller, IStaticEntity[] entities, SubTransport[] partials = null,
            int surfaces = 0, bool isAreaSelection = true) =>
            controller.OnEntitiesSelected(new Lyst<IStaticEntity>(entities), new Lyst<SubTransport>(partials ?? new SubTransport[0]),
                ImmutableArray<TileSurfaceCopyPasteData>.From(Enumerable.Repeat(new TileSurfaceCopyPasteData(new Tile2i(1, 1)), surfaces)),
                ImmutableArray<TileSurfaceCopyPasteData>.Empty, isAreaSelection, isLeftClick: true, area: null);

        [Fact]
        public void MixedAreaCopyAsksAndMakesTheBlueprintWithOrWithoutBuriedPipes()
        {
            Select(m_controller, new[] { m_building, m_buriedPipe });
            // The blueprint is held back while the choice is pending.
            Assert.Null(m_controller.Blueprint);
            // The dialog opens only on the next frame, not inside the selection call.
            EngineFrame.Step();
            Assert.Equal("Underground pipes in copy area", m_host.Dialog.Title);
            Assert.Contains("Copy these pipes as well?", m_host.Dialog.FindAll<Label>().Single().Text);
            Assert.True(m_host.World.GameSpeed.IsPaused);

            m_host.Choose("No");
            // No keeps the building, drops the buried pipe and unpauses the game.
            Assert.Equal(new[] { m_building }, m_controller.Blueprint.Entities);
            Assert.False(m_host.World.GameSpeed.IsPaused);

            Select(m_controller, new[] { m_building, m_buriedPipe });
            EngineFrame.Step();
            m_host.Choose("Yes");
            Assert.Equal(new[] { m_building, m_buriedPipe }, m_controller.Blueprint.Entities);
        }

        /// <summary>
        /// A copy controller of another type, used to show that it copies without asking.
        /// </summary>
        private sealed class OtherCopyController : CopyEntityInputControllerBase
        {
        }

        [Fact]
        public void CloseMakesNoneAndSingleClicksNonAreaSelectionsAndOtherControllersPass()
        {
            Select(m_controller, new[] { m_building, m_buriedPipe });
            EngineFrame.Step();
            // Closing without a choice makes no blueprint at all.
            m_host.Dialog.Close();
            Assert.Null(m_controller.Blueprint);

            // A click selection, as opposed to an area one, is copied at once with both entities.
            Select(m_controller, new[] { m_building, m_buriedPipe }, isAreaSelection: false);
            Assert.Equal(2, m_controller.Blueprint.Entities.Count);
            var other = new OtherCopyController();
            Select(other, new[] { m_building, m_buriedPipe });
            Assert.Equal(2, other.Blueprint.Entities.Count);
        }

        [Fact]
        public void SurfacesCountAsOtherTargetsAndABuriedPartialPipeIsLeftOut()
        {
            var world = m_host.World;
            // Runs from x 4, outside the hill, to x 12 inside it. The partial covers only x 8..12.
            Transport partlyBuried = world.BuildTransport(world.PipeProto, new Tile3i(4, 14, 4), new Tile3i(12, 14, 4));
            var partial = new SubTransport(partlyBuried, world.MakeTrajectory(world.PipeProto, new Tile3i(8, 14, 4), new Tile3i(12, 14, 4)));
            Select(m_controller, new IStaticEntity[] { m_buriedPipe }, new[] { partial }, surfaces: 1);
            EngineFrame.Step();
            m_host.Choose("No");
            // Answering No drops the buried partial together with the buried pipe. The one surface
            // still counts as another target, so the dialog was shown and the surface is kept.
            Assert.Empty(m_controller.Blueprint.Entities);
            Assert.Empty(m_controller.Blueprint.PartialTransports);
            Assert.Equal(1, m_controller.Blueprint.SurfaceCount);
        }

        [Fact]
        public void SelectionWhileOneIsHeldIsSwallowed()
        {
            Select(m_controller, new[] { m_building, m_buriedPipe });
            // A second selection made while the first waits is swallowed, and the held selection's
            // answer still gives two entities.
            Select(m_controller, new[] { m_building });
            Assert.Null(m_controller.Blueprint);
            EngineFrame.Step();
            m_host.Choose("Yes");
            Assert.Equal(2, m_controller.Blueprint.Entities.Count);
        }
    }
}
