/*
 * Checks the see-through copies the mod draws for buried pipes and connectors: inside a pipe
 * preview, for already built pipes, for a connector being placed, and while the underground view
 * toggle is on. Each test gets a fresh host and a TransportPreviewVisualizer, and counts copies by
 * their object names across the engine. The tests follow the copies' life: a preview, a placer or
 * the toggle creates them, later updates keep or refresh them, and a belt preview, Clear, the
 * placer's end or the toggle's second click removes them. The last test covers the per-colour
 * material cache.
 */
using System;
using System.Linq;
using System.Reflection;
using Mafi;
using Mafi.Core;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Products;
using Mafi.Unity.Entities.Static;
using Mafi.Unity.InputControl.Factory;
using Mafi.Unity.Ui.Controllers.LayoutEntityPlacing;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PipeTerrainIgnoreMod.Tests
{
    /// <summary>Jobs 6 and 7: see-through copies of buried pipes and connectors while building, and
    /// the underground view toggle. The hill stands at x 8..14 (height 8, ground 2).</summary>
    public sealed class XrayTests : IDisposable
    {
        /// <summary>
        /// The host is disposed per test, clearing every engine object the copies leave behind.
        /// </summary>
        private readonly ModHost m_host = new ModHost();
        private readonly TransportPreviewVisualizer m_visualizer;

        public XrayTests()
        {
            m_visualizer = new TransportPreviewVisualizer(m_host.World.PreviewManager);
        }

        public void Dispose() => m_host.Dispose();

        /// <summary>
        /// Passing true includes inactive children, so hidden copies are found too.
        /// </summary>
        private static GameObject[] ChildrenNamed(GameObject parent, string name) =>
            parent.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).Where(g => g.name == name).ToArray();

        /// <summary>Pivots 0..5 where only pivot 2 lies in the hill, so segments 1 and 2 are buried.</summary>
        private TransportTrajectory PipeThroughHill() => m_host.World.MakeTrajectory(m_host.World.PipeProto,
            new Tile3i(0, 5, 4), new Tile3i(6, 5, 4), new Tile3i(11, 5, 4), new Tile3i(17, 5, 4), new Tile3i(20, 5, 4), new Tile3i(20, 9, 4));

        /// <summary>
        /// Both lie at height 4 under the hill, so each is treated as buried.
        /// </summary>
        private void BuildBuriedPipeAndConnector()
        {
            m_host.World.BuildTransport(m_host.World.PipeProto, new Tile3i(9, 12, 4), new Tile3i(13, 12, 4));
            m_host.World.BuildConnector(m_host.World.PipeConnectorProto, new Tile3i(10, 14, 4));
        }

        [Fact]
        public void PipePreviewThroughHillGetsMovingCopiesAndBuriedPipesAndConnectorsShowUntilBeltClearOrPlacerEnd()
        {
            var world = m_host.World;
            BuildBuriedPipeAndConnector();

            // The pivots at x 6 and 11 start the two buried segments, and their model pieces sit
            // half a tile further on, at 6.5 and 11.5.
            GameObject preview = m_visualizer.ShowPreview(PipeThroughHill(), null, false).Value;
            GameObject section = ChildrenNamed(preview, "PipeTerrainIgnore_BuriedSection").Single();
            // One model segment per buried segment, starting at pivot 1.
            Assert.Equal(new[] { 6.5f, 11.5f }, section.GetComponentsInChildren<MeshFilter>(true)
                .Where(f => f.GetComponent<PipeDirectionArrowAnimator>() == null).Select(f => f.transform.position.x));
            // The segments of 5 and 6 units carry one arrow each, two in all, and one engine frame
            // must move them.
            PipeDirectionArrowAnimator[] arrows = section.GetComponentsInChildren<PipeDirectionArrowAnimator>(true);
            Assert.Equal(2, arrows.Length);
            Vector3 before = arrows[0].transform.position;
            EngineFrame.Step();
            Assert.NotEqual(before, arrows[0].transform.position);

            // Showing a pipe preview also shows the already built buried pipe and connector; the
            // connector copy has meshes but no StaticEntityMb, so it is drawn only and is not a
            // live entity.
            Assert.Single(ModHost.Named("PipeTerrainIgnore_ExistingPipe"));
            GameObject connectorCopy = ModHost.Named("PipeTerrainIgnore_BuriedConnector").Single();
            Assert.Null(connectorCopy.GetComponentsInChildren<StaticEntityMb>(true).FirstOrDefault());
            Assert.NotEmpty(connectorCopy.GetComponentsInChildren<MeshRenderer>(true));

            // A connector placed at height 4 inside the hill gets an xray child whose colour has
            // no red; raised to height 8, the surface height, it loses that child.
            var connectorPreview = new LayoutEntityPreview(world.Terrain, world.PipeConnectorProto,
                world.Resolver.InvokeFactoryHierarchy<GameObject>(world.PipeConnectorProto)) { Transform = new TileTransform(new Tile3i(10, 20, 4)) };
            connectorPreview.RenderUpdate();
            GameObject xray = ChildrenNamed(connectorPreview.EntityPreviewGameObject, "PipeTerrainIgnore_ConnectorPreviewXray").First();
            Assert.Equal(0f, xray.GetComponent<Renderer>().sharedMaterial.GetColor("_Color").r);
            connectorPreview.Transform = new TileTransform(new Tile3i(10, 20, 8));
            connectorPreview.RenderUpdate();
            Assert.Empty(ChildrenNamed(connectorPreview.EntityPreviewGameObject, "PipeTerrainIgnore_ConnectorPreviewXray"));

            // Switching to a belt preview removes both the buried section and the existing-pipe
            // copies.
            m_visualizer.ShowPreview(world.MakeTrajectory(world.BeltProto, new Tile3i(0, 5, 4), new Tile3i(20, 5, 4)), null, false);
            Assert.Empty(ModHost.Named("PipeTerrainIgnore_BuriedSection"));
            Assert.Empty(ModHost.Named("PipeTerrainIgnore_ExistingPipe"));

            m_visualizer.ShowPreview(PipeThroughHill(), null, false);
            // Clear alone also removes the copies.
            m_visualizer.Clear();
            Assert.Empty(ModHost.Named("PipeTerrainIgnore_ExistingPipe"));

            // The connector preview's next update brings the existing-pipe copy back, and ending
            // the mass placer removes both kinds of copy.
            connectorPreview.RenderUpdate();
            Assert.Single(ModHost.Named("PipeTerrainIgnore_ExistingPipe"));
            new StaticEntityMassPlacer(connectorPreview).Deactivate();
            Assert.Empty(ModHost.Named("PipeTerrainIgnore_ExistingPipe"));
            Assert.Empty(ModHost.Named("PipeTerrainIgnore_BuriedConnector"));
        }

        [Fact]
        public void UndergroundViewToggleShowsBuriedPipesThroughOtherToolsClearsAndHidesThemWhenOff()
        {
            BuildBuriedPipeAndConnector();
            var toggle = m_host.World.Toolbar.Buttons.Single();

            // With the toggle on, copies survive the visualizer's Clear and the next toolbar
            // update.
            toggle.Click();
            Assert.Single(ModHost.Named("PipeTerrainIgnore_ExistingPipe"));
            Assert.Single(ModHost.Named("PipeTerrainIgnore_BuriedConnector"));
            m_visualizer.Clear();
            m_host.World.Toolbar.InputUpdate();
            Assert.Single(ModHost.Named("PipeTerrainIgnore_ExistingPipe"));
            Assert.Single(ModHost.Named("PipeTerrainIgnore_BuriedConnector"));

            // The second click turns the view off and removes every copy.
            toggle.Click();
            Assert.Empty(ModHost.Named("PipeTerrainIgnore_ExistingPipe"));
            Assert.Empty(ModHost.Named("PipeTerrainIgnore_BuriedConnector"));

            // Disposing the materials while the view is on clears the copies instead of re-rendering them.
            toggle.Click();
            PipeBlueprintVisibilityPatch.DisposeMaterials();
            Assert.Empty(ModHost.Named("PipeTerrainIgnore_ExistingPipe"));
            Assert.Empty(ModHost.Named("PipeTerrainIgnore_BuriedConnector"));
        }

        [Fact]
        public void ArrowsComeOnePerFourUnitsWithEvenlySpreadPhases()
        {
            // A 10-unit segment from inside the hill: two arrows, half a segment apart.
            var trajectory = m_host.World.MakeTrajectory(m_host.World.PipeProto, new Tile3i(9, 20, 4), new Tile3i(19, 20, 4));
            // At one arrow per four units, 10 / 4 = 2.5 gives two arrows, and evenly spread phases
            // put them 5 units apart.
            GameObject preview = m_visualizer.ShowPreview(trajectory, null, false).Value;
            PipeDirectionArrowAnimator[] arrows = preview.GetComponentsInChildren<PipeDirectionArrowAnimator>(true);
            Assert.Equal(2, arrows.Length);
            Assert.Equal(5f, Math.Abs(arrows[0].transform.position.x - arrows[1].transform.position.x), 3);
        }

        [Fact]
        public void ExistingPipesTakeQuantisedTransportColoursOrCyanWhenEmptyOrCarryingNothing()
        {
            var world = m_host.World;
            // The test reads colours[0] as this pipe's copy, so it relies on the copies coming
            // back in build order.
            Transport coloured = world.BuildTransport(world.PipeProto, new Tile3i(9, 12, 4), new Tile3i(13, 12, 4));
            coloured.TransportColor = new ColorRgba(252, 100, 50, 255);
            coloured.LastInsertedProduct = new ProductSlimId(7);
            // This pipe has a colour but no product, so it is drawn cyan.
            Transport phantom = world.BuildTransport(world.PipeProto, new Tile3i(9, 14, 4), new Tile3i(13, 14, 4));
            phantom.TransportColor = new ColorRgba(252, 100, 50, 255);
            // This pipe has a product but the default colour, so it is also drawn cyan.
            Transport colourless = world.BuildTransport(world.PipeProto, new Tile3i(9, 16, 4), new Tile3i(13, 16, 4));
            colourless.LastInsertedProduct = new ProductSlimId(7);

            m_host.World.Toolbar.Buttons.Single().Click();
            Color[] colours = ModHost.Named("PipeTerrainIgnore_ExistingPipe")
                .Select(g => g.GetComponentsInChildren<MeshRenderer>(true).First(r => r.GetComponent<PipeDirectionArrowAnimator>() == null))
                .Select(r => r.sharedMaterial.GetColor("_Color")).ToArray();
            Assert.Equal(3, colours.Length);
            // Quantising maps 252, 100, 50 to 255, 104, 48.
            Assert.Equal(new[] { 255f, 104f, 48f }, new[] { colours[0].r, colours[0].g, colours[0].b }.Select(c => (float)Math.Round(c * 255f)));
            Assert.All(colours.Skip(1), c => Assert.Equal(new[] { 0f, 1f, 1f }, new[] { c.r, c.g, c.b }));
        }

        [Fact]
        public void RefreshOfExistingPipesWaitsTwentyFrames()
        {
            var world = m_host.World;
            world.BuildTransport(world.PipeProto, new Tile3i(9, 12, 4), new Tile3i(13, 12, 4));
            world.Toolbar.Buttons.Single().Click();
            world.BuildTransport(world.PipeProto, new Tile3i(9, 14, 4), new Tile3i(13, 14, 4));

            // After 19 frames the new pipe is not yet shown; the update after the twentieth frame
            // picks it up.
            for (int frame = 0; frame < 19; frame++)
                EngineFrame.Step();
            world.Toolbar.InputUpdate();
            Assert.Single(ModHost.Named("PipeTerrainIgnore_ExistingPipe"));
            EngineFrame.Step();
            world.Toolbar.InputUpdate();
            Assert.Equal(2, ModHost.Named("PipeTerrainIgnore_ExistingPipe").Length);
        }

        [Fact]
        public void XrayMaterialIsOnePerColourMadeAgainWhenDestroyedAndFallsBackToTemplateWithoutShader()
        {
            var colour = new ColorRgba(10, 20, 30, 255);
            // The same colour must return the same cached material.
            Material first = PipeBlueprintVisibilityPatch.GetOrCreateXrayMaterial(colour, null);
            Assert.Same(first, PipeBlueprintVisibilityPatch.GetOrCreateXrayMaterial(colour, null));
            // 8 is Unity's CompareFunction.Always, so the copies draw whatever terrain lies in
            // front of them.
            Assert.Equal(8, first.GetInt("_ZTest"));
            // A destroyed cached material is replaced by a new one instead of being returned.
            Object.Destroy(first);
            Material second = PipeBlueprintVisibilityPatch.GetOrCreateXrayMaterial(colour, null);
            Assert.True(second != null && !ReferenceEquals(first, second));

            // As if the shader bundle had failed to load.
            typeof(PipeBlueprintVisibilityPatch).GetField("s_xrayShader", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // Without the shader the template's shader is used, and with neither a shader nor a
            // template the result is null.
            var template = new Material(new Shader("Preview", "_Color"));
            Material fallback = PipeBlueprintVisibilityPatch.GetOrCreateXrayMaterial(new ColorRgba(40, 50, 60, 255), template);
            Assert.Same(template.shader, fallback.shader);
            Assert.Null(PipeBlueprintVisibilityPatch.GetOrCreateXrayMaterial(new ColorRgba(70, 80, 90, 255), null));
        }
    }
}
