/*
 * Adds a toolbar mode button that switches a persistent underground pipe view on and off, with
 * PipeBlueprintVisibilityPatch doing the display work. Activation refreshes buried pipes, each
 * input update while active refreshes them again, and deactivation clears the overlays. Initialize
 * and Dispose share the controller and button through static fields, and Initialize disposes
 * first, so a repeated call replaces the button rather than adding a second one.
 */
using System;
using Mafi;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity.InputControl;
using Mafi.Unity.Ui.Hud;
using Mafi.Unity.UiStatic.Toolbar;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;

namespace PipeTerrainIgnoreMod
{
    internal static class PipeUndergroundViewController
    {
        private const string IconAssetPath = "Assets/Unity/UserInterface/Toolbar/XRayView.svg";

        private static UndergroundViewMode s_controller;
        private static Button s_button;

        internal static bool IsEnabled => s_controller?.IsActive ?? false;

        internal static void Initialize(DependencyResolver resolver)
        {
            Dispose();

            try
            {
                ToolbarHud toolbar = resolver.Resolve<ToolbarHud>();
                s_controller = new UndergroundViewMode();
                // The label is read once here, so it stays in the language that was active at
                // initialization.
                s_button = toolbar.AddToolButton(
                    new LocStrFormatted(PipeTerrainTexts.UndergroundView),
                    s_controller,
                    IconAssetPath,
                    9000f);
                Log.Info("[PipeTerrainIgnore] Schalter fuer die dauerhafte Untergrundansicht wurde zur Werkzeugleiste hinzugefuegt.");
            }
            catch (Exception exception)
            {
                // After a failure both fields are reset, so IsEnabled reports false and Dispose
                // has nothing to remove.
                s_controller = null;
                s_button = null;
                Log.Warning("[PipeTerrainIgnore] Schalter fuer die Untergrundansicht konnte nicht erstellt werden: " + exception.Message);
            }
        }

        internal static void Dispose()
        {
            // Deactivating before the button is removed makes sure the existing overlays are
            // cleared.
            if (s_controller?.IsActive ?? false)
                s_controller.Deactivate();

            s_button?.RemoveFromHierarchy();
            s_controller = null;
            s_button = null;
        }

        private sealed class UndergroundViewMode : IToolbarItemController
        {
            internal bool IsActive { get; private set; }
            public bool IsVisible => true;
            public bool DeactivateShortcutsIfNotVisible => false;
            public ControllerConfig Config => ControllerConfig.Mode;
            /// <summary>
            /// IsVisible never changes, so there is never a change to raise, and the empty
            /// accessors only satisfy the interface.
            /// </summary>
            public event Action<IToolbarItemController> VisibilityChanged { add { } remove { } }

            public void Activate()
            {
                if (IsActive)
                    return;

                IsActive = true;
                PipeBlueprintVisibilityPatch.RefreshBuriedPipesForPersistentView();
            }

            public void Deactivate()
            {
                if (!IsActive)
                    return;

                IsActive = false;
                PipeBlueprintVisibilityPatch.ClearExistingPipeOverlays(true);
            }

            /// <summary>
            /// Refreshes on every input update while active, so the view is redrawn continuously
            /// rather than only once at activation.
            /// </summary>
            public bool InputUpdate()
            {
                if (IsActive)
                    PipeBlueprintVisibilityPatch.RefreshBuriedPipesForPersistentView();
                return false;
            }
        }
    }
}
