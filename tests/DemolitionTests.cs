/*
 * Tests the delete tool with buried pipes: while active it shows them, and an area removal holding
 * buried pipes together with other targets waits for a dialog choice. The
 * DeleteEntityInputController sends its commands into m_sent, and targets are selected through the
 * AreaRemovalHandler. DragAndRelease spans two InputUpdate calls so that the handler's mouse-up
 * runs. The dialog appears one EngineFrame.Step later and pauses the game. "Ignore pipes" sends
 * the commands without the buried pipes and "Demolish all" sends them with the pipes. Other tests
 * cover closing, failure, a pause kept and disposal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Commands;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Input;
using Mafi.Core.Terrain.Trees;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Controllers.Tools;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using Xunit;

namespace PipeTerrainIgnoreMod.Tests
{
    /// <summary>Job 8: the delete tool shows buried pipes and asks before an area removal that holds
    /// both buried pipes and other targets.</summary>
    public sealed class DemolitionTests : IDisposable
    {
        private readonly ModHost m_host = new ModHost();
        /// <summary>
        /// Collects every command the controller sends, so the tests can count and inspect them.
        /// </summary>
        private readonly List<IInputCommand> m_sent = new List<IInputCommand>();
        private readonly AreaRemovalHandler m_handler = new AreaRemovalHandler();
        private readonly DeleteEntityInputController m_controller;
        private readonly Transport m_buriedPipe;
        private readonly Transport m_partlyBuriedPipe;
        private readonly IStaticEntity m_building;

        public DemolitionTests()
        {
            var world = m_host.World;
            m_controller = new DeleteEntityInputController(world.Shortcuts, m_handler, m_sent.Add);
            m_buriedPipe = world.BuildTransport(world.PipeProto, new Tile3i(9, 12, 4), new Tile3i(13, 12, 4));
            // Runs from x 4 to x 12, so only its part inside the hill is buried. Select hands over
            // x 8..12 of it as a partial removal.
            m_partlyBuriedPipe = world.BuildTransport(world.PipeProto, new Tile3i(4, 14, 4), new Tile3i(12, 14, 4));
            m_building = world.BuildBuilding(new Tile3i(3, 3, 2));
        }

        public void Dispose() => m_host.Dispose();

        /// <summary>
        /// Gives the handler whole entities and trees, plus, when partial is given, the span x
        /// 8..12 of that transport.
        /// </summary>
        private void Select(IStaticEntity[] entities, Transport partial = null, params TreeId[] trees) => m_handler.Select(
            entities,
            partial == null ? new KeyValuePair<Transport, ImmutableArray<Pair<Tile3i, Tile3i>>>[0] : new[] {
                new KeyValuePair<Transport, ImmutableArray<Pair<Tile3i, Tile3i>>>(partial,
                    ImmutableArray<Pair<Tile3i, Tile3i>>.Create(new Pair<Tile3i, Tile3i>(new Tile3i(8, 14, 4), new Tile3i(12, 14, 4)))) },
            trees);

        /// <summary>
        /// Action down on the first update and up on the second, with each flag cleared afterwards,
        /// so the controller sees one complete click.
        /// </summary>
        private void DragAndRelease()
        {
            var keys = m_host.World.Shortcuts;
            keys.IsPrimaryActionDown = true;
            m_controller.InputUpdate();
            keys.IsPrimaryActionDown = false;
            keys.IsPrimaryActionUp = true;
            m_controller.InputUpdate();
            keys.IsPrimaryActionUp = false;
        }

        [Fact]
        public void MixedAreaRemovalWaitsForTheChoiceAndSendsWithOrWithoutBuriedPipes()
        {
            var world = m_host.World;
            m_controller.Activate();
            // Activating shows one marker per existing pipe, which is two here, with a green
            // channel of 190 in its material colour.
            GameObject[] shown = ModHost.Named("PipeTerrainIgnore_ExistingPipe");
            Assert.Equal(2, shown.Length);
            Assert.Equal(190f, Math.Round(shown[0].GetComponentsInChildren<MeshRenderer>(true)[0].sharedMaterial.GetColor("_Color").g * 255f));

            Select(new[] { m_buriedPipe, m_building }, m_partlyBuriedPipe);
            DragAndRelease();
            // The removal is held back: nothing is sent, and there is no dialog until the next
            // frame.
            Assert.Empty(m_sent);
            Assert.Null(m_host.Dialog);
            // The cursor is near the right edge, so the dialog's position has to be clamped to the
            // screen.
            Input.mousePosition = new Vector3(1900f, 100f, 0f);
            EngineFrame.Step();
            Assert.Equal(new[] { "Demolish all", "Ignore pipes" }, m_host.Dialog.FindAll<ButtonText>().Select(b => b.Text));
            // Near the cursor, kept on the 1920 by 1080 screen.
            Assert.Equal(new[] { 690f, 380f }, new[] { m_host.Dialog.OffsetX.Value, m_host.Dialog.OffsetY.Value });
            Assert.True(world.GameSpeed.IsPaused);

            m_host.Choose("Ignore pipes");
            // Ignore pipes drops both the buried pipe and the buried partial, leaving one command
            // for the building.
            Assert.Equal(m_building.Id, Assert.IsType<StartDeconstructionOfStaticEntityCmd>(Assert.Single(m_sent)).EntityId);
            Assert.False(world.GameSpeed.IsPaused);
            Assert.Null(m_host.Dialog);
            // The handler was deactivated: its selection is gone.
            m_handler.TryHandleMouseUp(Option<IStaticEntity>.None, m_sent.Add, false);
            Assert.Single(m_sent);

            m_sent.Clear();
            Select(new[] { m_buriedPipe, m_building }, m_partlyBuriedPipe);
            DragAndRelease();
            EngineFrame.Step();
            m_host.Choose("Demolish all");
            // Demolish all sends all three: the buried pipe, the partial and the building.
            Assert.Equal(3, m_sent.Count);
            Assert.False(world.GameSpeed.IsPaused);
        }

        [Fact]
        public void CloseWithoutChoiceSendsNothingAndAGamePausedBeforeStaysPaused()
        {
            // The game is already paused, so neither closing nor choosing may resume it.
            m_host.World.GameSpeed.RequestPause();
            Select(new[] { m_buriedPipe, m_building });
            DragAndRelease();
            EngineFrame.Step();
            // Clicking outside closes the dialog without a choice, and nothing is sent.
            m_host.Dialog.ClickOutside();
            Assert.Empty(m_sent);
            Assert.True(m_host.World.GameSpeed.IsPaused);

            Select(new[] { m_buriedPipe, m_building });
            DragAndRelease();
            EngineFrame.Step();
            m_host.Choose("Demolish all");
            Assert.Equal(2, m_sent.Count);
            Assert.True(m_host.World.GameSpeed.IsPaused);
        }

        [Fact]
        public void OnlyBuriedPipesNoBuriedPipesAndASecondSelectionWhileOneIsHeldPassStraightThrough()
        {
            // With only buried targets there is no dialog and both commands go out at once. A
            // selection with no buried pipe then sends its one command.
            Select(new IStaticEntity[] { m_buriedPipe }, m_partlyBuriedPipe);
            DragAndRelease();
            Assert.Equal(2, m_sent.Count);
            Select(new[] { m_building });
            DragAndRelease();
            Assert.Equal(3, m_sent.Count);

            // This mixed selection is held back. A second handler's mixed selection then passes
            // straight through with its two commands, giving five in all.
            Select(new[] { m_buriedPipe, m_building });
            DragAndRelease();
            var other = new AreaRemovalHandler();
            other.Select(new[] { m_buriedPipe, m_building }, new KeyValuePair<Transport, ImmutableArray<Pair<Tile3i, Tile3i>>>[0], new TreeId[0]);
            other.TryHandleMouseUp(Option<IStaticEntity>.None, m_sent.Add, false);
            Assert.Equal(5, m_sent.Count);
        }

        [Fact]
        public void CommandsWithNoKnownTargetAreNeverFilteredAndTheHeldHandlerIsClearedEachFrame()
        {
            // A buried pipe plus a tree. The tree's command has no known entity target, so Ignore
            // pipes keeps it.
            Select(new IStaticEntity[] { m_buriedPipe }, null, new TreeId(new Tile2i(1, 1)));
            DragAndRelease();
            // A new press in the next input update leaves the controller with no active handler.
            m_host.World.Shortcuts.IsPrimaryActionDown = true;
            m_controller.InputUpdate();
            Assert.False(m_controller.HasActiveHandler);
            m_host.World.Shortcuts.IsPrimaryActionDown = false;

            EngineFrame.Step();
            m_host.Choose("Ignore pipes");
            Assert.IsType<RemoveTreeCmd>(Assert.Single(m_sent));
        }

        [Fact]
        public void FailureWhileShowingTheDialogSendsTheFullRemovalOnceAndResumes()
        {
            // A UI context without a root makes opening the dialog fail after the game was paused.
            m_host.World.Resolver.Register(new UiContext(null, m_host.World.Terrain, m_host.World.Camera));
            Select(new[] { m_buriedPipe, m_building });
            DragAndRelease();
            EngineFrame.Step();
            // Opening failed, so the full removal went out once, the game resumed and the failure
            // was logged.
            Assert.Equal(2, m_sent.Count);
            Assert.False(m_host.World.GameSpeed.IsPaused);
            Assert.Contains(Log.Lines, l => l.Contains("Untergrund-Abrissauswahl konnte nicht angezeigt werden"));
            // A further frame sends nothing more.
            EngineFrame.Step();
            Assert.Equal(2, m_sent.Count);
        }

        [Fact]
        public void DisposeCancelsAHeldRemoval()
        {
            Select(new[] { m_buriedPipe, m_building });
            DragAndRelease();
            // Disposing the host while a removal is held drops it: no commands, no dialog, and the
            // game left unpaused.
            m_host.Dispose();
            EngineFrame.Step();
            Assert.Empty(m_sent);
            Assert.Null(m_host.Dialog);
            Assert.False(m_host.World.GameSpeed.IsPaused);
        }
    }
}
