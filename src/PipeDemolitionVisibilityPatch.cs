/*
 * Shows buried pipe overlays while the demolition tool is active. Activate turns the overlay on
 * and draws it. Each InputUpdate postfix freezes a pending demolition selection and redraws while
 * the overlay is on. A secondary-action release or Deactivate turns the overlay off and clears it.
 */
using HarmonyLib;
using Mafi.Unity.InputControl;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Controllers.Tools;

namespace PipeTerrainIgnoreMod {
    [HarmonyPatch(typeof(DeleteEntityInputController))]
    internal static class PipeDemolitionVisibilityPatch {
        private static bool s_overlayEnabled;

        [HarmonyPostfix]
        [HarmonyPatch("Activate")]
        private static void ShowBuriedPipes() {
            s_overlayEnabled = true;
            PipeBlueprintVisibilityPatch.ClearExistingPipeOverlays(false);
            PipeBlueprintVisibilityPatch.RefreshBuriedPipesForDemolition();
        }

        [HarmonyPrefix]
        [HarmonyPatch("InputUpdate")]
        private static void DetectCancel(ShortcutsManager ___m_shortcutsManager) {
            if (___m_shortcutsManager.IsSecondaryActionUp) {
                s_overlayEnabled = false;
                PipeBlueprintVisibilityPatch.ClearExistingPipeOverlays(false);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("InputUpdate")]
        private static void RefreshBuriedPipes(DeleteEntityInputController __instance) {
            // Runs on every update, whether or not the overlay is on.
            BuriedPipeDemolitionConfirmationPatch.FreezePendingSelection(__instance);
            if (s_overlayEnabled) {
                PipeBlueprintVisibilityPatch.RefreshBuriedPipesForDemolition();
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("Deactivate")]
        private static void HideBuriedPipes() {
            s_overlayEnabled = false;
            PipeBlueprintVisibilityPatch.ClearExistingPipeOverlays(false);
        }
    }
}
