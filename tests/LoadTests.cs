/*
 * Checks that loading the mod patches a fixed set of game methods, adjusts the pipe connector
 * protos and adds client UI, and that Dispose undoes all of it. PatchedMethods asks Harmony for
 * the patched methods owned by this id, names each by type and method, and sorts the names
 * ordinally so they can be compared in order. A server host gets neither the toolbar button nor
 * the panel.
 */
using System.Linq;
using HarmonyLib;
using Mafi.Unity.Ui.Library;
using Xunit;

namespace PipeTerrainIgnoreMod.Tests
{
    public class LoadTests
    {
        /// <summary>
        /// Must match the id the mod patches under, or PatchedMethods finds nothing.
        /// </summary>
        private const string HarmonyId = "ModAuthor.PipeTerrainIgnoreMod";

        private static string[] PatchedMethods() => Harmony.GetAllPatchedMethods()
            .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(HarmonyId))
            .Select(m => m.DeclaringType.Name + "." + m.Name)
            .OrderBy(n => n, System.StringComparer.Ordinal)
            .ToArray();

        [Fact]
        public void LoadPatchesPreparesPipeConnectorsAndAddsClientUiThenDisposeRemovesAll()
        {
            var host = new ModHost(isClient: true);
            try
            {
                Assert.Equal(new[] {
                    "AreaRemovalHandler.TryHandleMouseUp",
                    "CopyEntityInputControllerBase.OnEntitiesSelected",
                    "DeleteEntityInputController.Activate",
                    "DeleteEntityInputController.Deactivate",
                    "DeleteEntityInputController.InputUpdate",
                    "LayoutEntityPreview.CanMoveUpDownIfInvalid",
                    "LayoutEntityPreview.CanMoveUpDownIfValid",
                    "LayoutEntityPreview.RenderUpdate",
                    "LayoutEntityTerrainValidator.isValidVertex",
                    "MultiAreaEditController.set_IsActive",
                    "MultiAreaEditControllerExtensions.ActivateForTower",
                    "MultiAreaEditControllerExtensions.ActivateForZone",
                    "PolygonEditState.InputUpdate",
                    "StaticEntitiesTerrainInteractionManager.CanAdd",
                    "StaticEntityMassPlacer.Deactivate",
                    "TerrainDesignationController.Activate",
                    "TerrainDesignationController.Deactivate",
                    "TerrainDesignationController.InputUpdate",
                    "TransportBuildController.Deactivate",
                    "TransportBuildController.InputUpdate",
                    "TransportBuildController.pickAtCursorPosition",
                    "TransportBuildController.transportDown",
                    "TransportHelper.GetLowestNonCollidingHeight",
                    "TransportHelper.IsAtGroundWithNoNeedForPillarBelow",
                    "TransportPathFinder.canBeSupportedByPillar",
                    "TransportPathFinder.isCollidingWithTerrain",
                    "TransportPreviewManager..ctor",
                    "TransportPreviewVisualizer.<ShowPreview>g__tryShowTransport|18_1",
                    "TransportPreviewVisualizer.Clear",
                    "TransportsConstructionHelper.CheckTerrainCollision",
                    "TransportsConstructionHelper.TryFindPillarsForTrajectory",
                    "TransportsConstructionHelper.areAnySameMiniZippersAround",
                }, PatchedMethods());

                var world = host.World;
                // Pipe connectors may sit from 6 below to 3 above, with a buried tolerance of 7
                // and underground picking. Belt protos keep a lower bound of 0, no tolerance and
                // no underground picking.
                Assert.Equal(-6, world.PipeConnectorProto.Layout.PlacementHeightRange.From.Value);
                Assert.Equal(3, world.PipeConnectorProto.Layout.PlacementHeightRange.To.Value);
                Assert.Equal(7f, world.PipeBalancerProto.CustomBuriedTolerance.Value.Value);
                Assert.True(world.PipeBalancerProto.Graphics.CanBePickedUnderground);
                Assert.Equal(0, world.BeltConnectorProto.Layout.PlacementHeightRange.From.Value);
                Assert.Null(world.BeltBalancerProto.CustomBuriedTolerance);
                Assert.False(world.BeltConnectorProto.Graphics.CanBePickedUnderground);

                // On the client the mod adds exactly one toolbar button and one follow panel.
                Assert.Equal(new[] { "Underground pipe view" }, world.Toolbar.Buttons.Select(b => b.Text));
                Assert.Single(world.UiRoot.FindAll<CursorFollowPanel>());
            }
            finally
            {
                host.Dispose();
            }

            // After Dispose, no patch owned by this id remains and the client UI is gone.
            Assert.Empty(PatchedMethods());
            Assert.Empty(host.World.Toolbar.Buttons);
            Assert.Empty(host.World.UiRoot.FindAll<CursorFollowPanel>());

            // Built after the client host is disposed, so any UI it showed would come from the
            // server path alone.
            using var server = new ModHost(isClient: false);
            Assert.Empty(server.World.Toolbar.Buttons);
            Assert.Empty(server.World.UiRoot.FindAll<CursorFollowPanel>());
        }
    }
}
