/*
 * Changes the pipe build tool and the area-demolition tool through Harmony patches on private game
 * methods. When a pipe is being placed, the cursor can go down to six levels below terrain,
 * blueprint picking keeps that underground height, and a panel near the cursor shows the depth.
 * For area demolition, a prefix reads the removal handler's private selection lists through
 * reflection. If a buried pipe is mixed with other targets, it holds the call, pauses the game and
 * opens a choice dialog one frame later. The dialog then replays the original call, either
 * complete or with buried-pipe commands filtered out, or cancels it. Shared static state links
 * these steps, and the CaptureResolver and Dispose methods set it up and tear it down.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Mafi;
using Mafi.Base;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Input;
using Mafi.Core.Mods;
using Mafi.Core.Terrain.Trees;
using Mafi.Core.Terrain;
using Mafi.Serialization;
using HarmonyLib;
using Mafi.Unity.Camera;
using Mafi.Unity.InputControl;
using UnityEngine;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Controllers;
using Mafi.Unity.Ui.Controllers.Tools;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using Mafi.Localization;

namespace PipeTerrainIgnoreMod {
    /// <summary>
    /// Replaces the build tool's lower-transport step for pipes only, so the lower limit comes from
    /// MinimumPipeRelativeHeight.
    /// </summary>
    [HarmonyPatch(typeof(TransportBuildController), "transportDown")]
    internal static class PipeDepthControlPatch {
        /// <summary>
        /// Lowest allowed cursor height relative to terrain for pipes. Lowering from -6 computes
        /// -7, which Max clamps back to -6, so the height is unchanged and the invalid-operation
        /// sound plays.
        /// </summary>
        internal static readonly ThicknessTilesI MinimumPipeRelativeHeight = new ThicknessTilesI(-6);

        /// <summary>
        /// Harmony fills the triple-underscore parameters from the controller's private fields of
        /// the same names. Returning true lets the original method run, and returning false skips
        /// it, so pipe handling fully replaces the original.
        /// </summary>
        [HarmonyPrefix]
        private static bool AllowSixUndergroundLevelsForPipes(
            Option<TransportProto> ___m_currTransportProto,
            TerrainCursor ___m_terrainCursor,
            AudioSource ___m_downSound,
            AudioSource ___m_invalidOpSound,
            ref Vector3 ___m_lastMousePos) {
            // Only pipes are handled here. With no prototype or a non-pipe transport, the original
            // lowering rule applies.
            if (___m_currTransportProto.IsNone ||
                !PipeTerrainRules.IsPipe(___m_currTransportProto.Value)) {
                return true;
            }

            ThicknessTilesI before = ___m_terrainCursor.RelativeHeight;
            // Trace: before 0 gives next -1. Before -6 gives -7, clamped to -6. The clamp only
            // limits the downward step, so a value already below -6 would be raised to -6.
            ThicknessTilesI next = (before - ThicknessTilesI.One).Max(
                MinimumPipeRelativeHeight);
            ___m_terrainCursor.RelativeHeight = next;
            // Because the parameter is ref, the zero vector is written back into the controller's
            // own field, not into a local copy.
            ___m_lastMousePos = Vector3.zero;
            // An unchanged height means the limit was already reached, so the invalid sound plays
            // instead of the lowering sound.
            if (before != next) {
                ___m_downSound.Play();
            } else {
                ___m_invalidOpSound.Play();
            }

            return false;
        }
    }

    /// <summary>
    /// Carries the cursor height chosen during blueprint picking to the GetLowestNonCollidingHeight
    /// prefix, which has no access to the controller. The counter allows nested Enter calls, but
    /// each Enter overwrites SelectedHeight and Exit never restores an earlier one.
    /// </summary>
    internal static class PipeBlueprintCursorContext {
        /// <summary>
        /// ThreadStatic makes the context visible only on the thread that called Enter. These
        /// fields have no initializer, so each thread starts at zero and default.
        /// </summary>
        [ThreadStatic]
        private static int s_depth;
        [ThreadStatic]
        private static HeightTilesI s_selectedHeight;

        internal static bool IsActive { get { return s_depth > 0; } }
        internal static HeightTilesI SelectedHeight { get { return s_selectedHeight; } }

        internal static void Enter(HeightTilesI selectedHeight) {
            s_selectedHeight = selectedHeight;
            s_depth++;
        }

        /// <summary>
        /// The guard keeps the count from going negative. Otherwise an unmatched Exit would need an
        /// extra Enter before IsActive became true again.
        /// </summary>
        internal static void Exit() {
            if (s_depth > 0) {
                s_depth--;
            }
        }
    }

    /// <summary>
    /// Wraps blueprint picking so that, for underground pipes, the picked height stays at the
    /// cursor height instead of being recomputed from terrain.
    /// </summary>
    [HarmonyPatch(typeof(TransportBuildController), "pickAtCursorPosition")]
    internal static class PipeBlueprintPickerPatch {
        [HarmonyPrefix]
        private static void PreserveUndergroundPipeCursor(
            Option<TransportProto> ___m_currTransportProto,
            TerrainCursor ___m_terrainCursor,
            out PatchState __state) {
            // The state object is created on every path, so the finalizer can read Applied without
            // a null check.
            __state = new PatchState();
            // The context is entered only for a pipe whose cursor is below terrain. A relative
            // height of zero or higher leaves picking unchanged.
            if (___m_currTransportProto.IsNone ||
                !PipeTerrainRules.IsPipe(___m_currTransportProto.Value) ||
                ___m_terrainCursor.RelativeHeight >= ThicknessTilesI.Zero) {
                return;
            }

            PipeBlueprintCursorContext.Enter(___m_terrainCursor.Tile3i.Height);
            __state.Applied = true;
        }

        /// <summary>
        /// Harmony runs a finalizer even when the original throws, so Exit always pairs with the
        /// Enter made by the prefix. Returning the received exception keeps it thrown, and
        /// returning null on success changes nothing.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception ClearBlueprintCursorContext(
            Exception __exception, PatchState __state) {
            if (__state.Applied) {
                PipeBlueprintCursorContext.Exit();
                __state.Applied = false;
            }
            return __exception;
        }

        /// <summary>
        /// A class, not a struct, so the Applied flag set in the prefix is the value the finalizer
        /// receives.
        /// </summary>
        private sealed class PatchState {
            internal bool Applied;
        }
    }

    /// <summary>
    /// While the context is active, every call to this helper on that thread returns the stored
    /// height. This covers calls inside pickAtCursorPosition, not just one call.
    /// </summary>
    [HarmonyPatch(typeof(TransportHelper), "GetLowestNonCollidingHeight")]
    internal static class PipeBlueprintTerrainHeightPatch {
        [HarmonyPrefix]
        private static bool KeepUndergroundBlueprintHeight(ref HeightTilesI __result) {
            if (!PipeBlueprintCursorContext.IsActive) {
                return true;
            }

            // Skipping the original means no collision search runs at all. The result is exactly
            // the cursor tile height recorded by Enter.
            __result = PipeBlueprintCursorContext.SelectedHeight;
            return false;
        }
    }

    /// <summary>
    /// Owns one cursor-following panel with a single label. s_lastDepth caches the depth last
    /// written so the label text is rebuilt only when the depth changes. int.MaxValue marks that
    /// nothing is cached, because displayed depths are always negative.
    /// </summary>
    internal static class PipeDepthIndicator {
        private static CursorFollowPanel s_panel;
        private static Label s_label;
        private static int s_lastDepth = int.MaxValue;

        /// <summary>
        /// Dispose runs first so a repeated capture removes the old panel. If any resolve or
        /// construction step throws, both fields stay null, and Refresh then only hides.
        /// </summary>
        internal static void CaptureResolver(DependencyResolver resolver) {
            Dispose();
            try {
                UiContext uiContext = resolver.Resolve<UiContext>();
                s_panel = new CursorFollowPanel(
                    resolver.Resolve<CameraController>(), uiContext.UiRoot);
                s_panel.SetAdditionalBottomOffset(22f);
                s_label = new Label(new LocStrFormatted(string.Empty));
                s_panel.Body.Add(s_label);
            } catch (Exception exception) {
                s_panel = null;
                s_label = null;
                Log.Warning("[PipeTerrainIgnore] Tiefenanzeige konnte nicht erstellt werden: " +
                            exception.Message);
            }
        }

        /// <summary>
        /// Called after every input update of the build tool. It hides the panel unless a pipe is
        /// selected and the cursor is below terrain.
        /// </summary>
        internal static void Refresh(
            Option<TransportProto> transportProto, TerrainCursor terrainCursor) {
            if (s_panel == null || s_label == null ||
                transportProto.IsNone ||
                !PipeTerrainRules.IsPipe(transportProto.Value) ||
                terrainCursor.RelativeHeight >= ThicknessTilesI.Zero) {
                Hide();
                return;
            }

            // The raw negative relative height is passed on. For example, a cursor three levels
            // down gives -3 to FormatDepth.
            int displayedHeight = terrainCursor.RelativeHeight.Value;
            if (displayedHeight != s_lastDepth) {
                s_label.Value(new LocStrFormatted(PipeTerrainTexts.FormatDepth(displayedHeight)));
                s_lastDepth = displayedHeight;
            }
            s_panel.Show();
        }

        /// <summary>
        /// Resetting the cache forces the next Refresh to rewrite the label, even if the depth
        /// matches the last shown value.
        /// </summary>
        internal static void Hide() {
            if (s_panel != null) {
                s_panel.Hide();
            }
            s_lastDepth = int.MaxValue;
        }

        /// <summary>
        /// Detaches the panel from the UI tree and drops both references, so a later
        /// CaptureResolver builds a fresh panel.
        /// </summary>
        internal static void Dispose() {
            if (s_panel != null) {
                s_panel.Hide();
                s_panel.RemoveFromHierarchy();
            }
            s_panel = null;
            s_label = null;
            s_lastDepth = int.MaxValue;
        }
    }

    /// <summary>
    /// A postfix, so the panel reflects the cursor height after the controller has processed this
    /// frame's input.
    /// </summary>
    [HarmonyPatch(typeof(TransportBuildController), "InputUpdate")]
    internal static class PipeDepthIndicatorUpdatePatch {
        [HarmonyPostfix]
        private static void UpdateDepthIndicator(
            Option<TransportProto> ___m_currTransportProto,
            TerrainCursor ___m_terrainCursor) {
            PipeDepthIndicator.Refresh(___m_currTransportProto, ___m_terrainCursor);
        }
    }

    /// <summary>
    /// Hides the panel when the build tool is deactivated, because the update postfix stops running
    /// once the tool is no longer active.
    /// </summary>
    [HarmonyPatch(typeof(TransportBuildController), "Deactivate")]
    internal static class PipeDepthIndicatorDeactivatePatch {
        [HarmonyPostfix]
        private static void HideDepthIndicator() {
            PipeDepthIndicator.Hide();
        }
    }

    /// <summary>
    /// Loops its GameObject from start to end at TravelSpeed units per second. The path is raised
    /// by a fixed offset along the chosen up axis, and the object is rotated to face along the
    /// segment.
    /// </summary>
    internal sealed class PipeDirectionArrowAnimator : MonoBehaviour {
        private const float TravelSpeed = 1.5f;
        private Vector3 m_start;
        private Vector3 m_end;
        private Vector3 m_offset;
        private float m_duration;
        private float m_phase;

        internal void Initialize(Vector3 start, Vector3 end, float phase) {
            m_start = start;
            m_end = end;
            m_phase = phase;

            Vector3 direction = end - start;
            float length = direction.magnitude;
            // A near-zero segment has no direction to face and would make the duration zero.
            // Disabling the component stops Update, so the object stays wherever it was.
            if (length < 0.001f) {
                enabled = false;
                return;
            }

            direction /= length;
            // LookRotation is undefined when the up vector is parallel to the direction. For
            // near-vertical segments, where the absolute dot product exceeds 0.92, forward is used
            // as up instead.
            Vector3 up = Mathf.Abs(Vector3.Dot(direction, Vector3.up)) > 0.92f ?
                Vector3.forward : Vector3.up;
            m_offset = up * 0.32f;
            // Example: a length of 3 gives 2 seconds per loop. A length of 0.2 gives 0.133, which
            // is raised to the 0.25 minimum.
            m_duration = Mathf.Max(0.25f, length / TravelSpeed);
            transform.rotation = Quaternion.LookRotation(direction, up);
            UpdatePosition(0f);
        }

        private void Update() {
            // Progress comes from global time, so arrows with equal durations move in step, and
            // m_phase shifts each arrow along its own loop.
            UpdatePosition(Time.time / m_duration);
        }

        private void UpdatePosition(float timePhase) {
            // Repeat wraps into the range 0 to 1. For example, a time phase of 2.7 with a phase of
            // 0.5 gives 0.2 of the way from start to end.
            float progress = Mathf.Repeat(timePhase + m_phase, 1f);
            transform.position = Vector3.Lerp(m_start, m_end, progress) + m_offset;
        }
    }

    /// <summary>
    /// Runs one action on the first Update whose frame number is greater than the scheduling frame,
    /// then destroys its own GameObject. Scheduling on frame 100 skips frame 100 and runs on frame
    /// 101.
    /// </summary>
    internal sealed class DeferredDialog : MonoBehaviour {
        private Action m_action;
        private int m_scheduledFrame;

        internal void Schedule(Action action) {
            m_action = action;
            m_scheduledFrame = Time.frameCount;
        }

        private void Update() {
            if (m_action == null || Time.frameCount <= m_scheduledFrame) {
                return;
            }

            // The action is cleared before it is invoked, so it cannot run twice. If it throws,
            // Destroy is not reached, but the component stays idle.
            Action action = m_action;
            m_action = null;
            action();
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// The handler type is not reachable at compile time, so the target is supplied through
    /// TargetMethod from the reflection lookup below.
    /// </summary>
    [HarmonyPatch]
    internal static class AreaRemovalMouseUpPatch {
        [HarmonyTargetMethod]
        private static MethodBase TargetMethod() {
            return BuriedPipeDemolitionConfirmationPatch.AreaMouseUpMethod;
        }

        /// <summary>
        /// The parameter names must match the original method's names for Harmony to bind them. The
        /// instance comes in as object and is forwarded unchanged.
        /// </summary>
        [HarmonyPrefix]
        private static bool HoldBeforeOriginal(
            object __instance,
            Option<IStaticEntity> entityUnderCursor,
            Action<IInputCommand> scheduleCommand,
            bool useQuickRemove,
            ref bool __result) {
            return BuriedPipeDemolitionConfirmationPatch.HoldMixedAreaBeforeCommandsAreCreated(
                __instance, entityUnderCursor, scheduleCommand,
                useQuickRemove, ref __result);
        }
    }

    /// <summary>
    /// Holds the area-demolition state machine. s_pendingRemoval is non-null while the dialog
    /// decision is open. s_replayingPendingHandler is true only while the held call is being
    /// replayed, and during that time the prefix lets the original run.
    /// </summary>
    internal static class BuriedPipeDemolitionConfirmationPatch {
        /// <summary>
        /// Each reflection lookup throws if its member is absent, so the type initializer fails and
        /// the first use of this class fails, starting with Harmony's TargetMethod call.
        /// </summary>
        private static readonly Type s_areaRemovalHandlerType =
            AccessTools.TypeByName("Mafi.Unity.Ui.Controllers.Tools.AreaRemovalHandler") ??
            throw new TypeLoadException("AreaRemovalHandler");
        internal static readonly MethodInfo AreaMouseUpMethod = AccessTools.Method(
            s_areaRemovalHandlerType, "TryHandleMouseUp") ??
            throw new MissingMethodException(
                s_areaRemovalHandlerType.FullName, "TryHandleMouseUp");
        internal static readonly MethodInfo AreaDeactivateMethod = AccessTools.Method(
            s_areaRemovalHandlerType, "Deactivate") ??
            throw new MissingMethodException(
                s_areaRemovalHandlerType.FullName, "Deactivate");
        private static readonly FieldInfo s_selectedEntitiesField = AccessTools.Field(
            s_areaRemovalHandlerType, "m_selectedEntities") ??
            throw new MissingFieldException(
                s_areaRemovalHandlerType.FullName, "m_selectedEntities");
        private static readonly FieldInfo s_partialTransportsField = AccessTools.Field(
            s_areaRemovalHandlerType, "m_selectedPartialTransports") ??
            throw new MissingFieldException(
                s_areaRemovalHandlerType.FullName, "m_selectedPartialTransports");
        private static readonly FieldInfo s_selectedTreesField = AccessTools.Field(
            s_areaRemovalHandlerType, "m_selectedTrees") ??
            throw new MissingFieldException(
                s_areaRemovalHandlerType.FullName, "m_selectedTrees");
        private static readonly FieldInfo s_activeHandlerField = AccessTools.Field(
            typeof(DeleteEntityInputController), "m_activeHandler") ??
            throw new MissingFieldException(
                typeof(DeleteEntityInputController).FullName, "m_activeHandler");
        /// <summary>
        /// Reads the static None member of the Option type behind m_activeHandler, so
        /// FreezePendingSelection can store an empty option without naming the type.
        /// </summary>
        private static readonly FieldInfo s_noActiveHandlerField = AccessTools.Field(
            s_activeHandlerField.FieldType, "None") ??
            throw new MissingFieldException(
                s_activeHandlerField.FieldType.FullName, "None");
        /// <summary>
        /// The resolver is captured once, and UiContext and IEntitiesManager are resolved from it
        /// lazily on first need.
        /// </summary>
        private static DependencyResolver s_resolver;
        private static UiContext s_uiContext;
        private static IEntitiesManager s_entitiesManager;
        private static PendingAreaRemoval s_pendingRemoval;
        private static Window s_choiceWindow;
        private static GameObject s_deferredDialogObject;
        /// <summary>
        /// Remembers the controller and whether the dialog itself paused the game, so only a pause
        /// caused by the dialog is undone.
        /// </summary>
        private static GameSpeedController s_dialogGameSpeed;
        private static bool s_resumeAfterDialog;
        private static bool s_replayingPendingHandler;
        private static bool s_warningLogged;

        /// <summary>
        /// Clears the cached services so they are resolved again from the new resolver.
        /// </summary>
        internal static void CaptureResolver(DependencyResolver resolver) {
            s_resolver = resolver;
            s_uiContext = null;
            s_entitiesManager = null;
        }

        /// <summary>
        /// Closes any open dialog and drops any dialog not yet shown. It then resumes the game if
        /// the dialog paused it and cancels a held removal, which deactivates its handler. Finally
        /// it clears every static reference.
        /// </summary>
        internal static void Dispose() {
            if (s_choiceWindow != null && s_choiceWindow.IsOpen) {
                s_choiceWindow.CloseNoFade();
            }
            if (s_deferredDialogObject != null) {
                UnityEngine.Object.Destroy(s_deferredDialogObject);
            }
            s_choiceWindow = null;
            s_deferredDialogObject = null;
            RestoreGameSpeedAfterDialog();
            CancelPendingRemoval();
            s_resolver = null;
            s_uiContext = null;
            s_entitiesManager = null;
            s_replayingPendingHandler = false;
            s_warningLogged = false;
        }

        internal static bool HoldMixedAreaBeforeCommandsAreCreated(
            object handler,
            Option<IStaticEntity> entityUnderCursor,
            Action<IInputCommand> scheduleCommand,
            bool useQuickRemove,
            ref bool result) {
            // During a replay, or while a decision is already pending, the original runs unchanged
            // with no second dialog.
            if (s_replayingPendingHandler || s_pendingRemoval != null) {
                return true;
            }

            try {
                AnalyzeSelection(
                    handler, out int selectedCount, out int treeCount,
                    out int partialCount, out int buriedCount, out int otherCount);
                Log.Info("[PipeTerrainIgnore] Abrissrahmen ausgewertet: " +
                         selectedCount + " Objekte, " +
                         partialCount + " Teiltransporte, " +
                         treeCount + " Baeume, " +
                         buriedCount + " unterirdische Fluessigkeitsrohre, " +
                         otherCount + " andere Ziele.");
                // Only mixed selections are held. For example, 3 buried pipes and 0 others run
                // normally, and 2 buried pipes with 5 others open the dialog. Trees always count
                // as others.
                if (buriedCount == 0 || otherCount == 0) {
                    return true;
                }

                s_pendingRemoval = new PendingAreaRemoval(
                    handler, entityUnderCursor, scheduleCommand, useQuickRemove);
                QueueAreaDemolitionChoice();
                // Setting the result to true while skipping the original reports the mouse-up as
                // handled even though no commands were created yet.
                result = true;
                return false;
            } catch (Exception exception) {
                LogWarningOnce(exception);
                return true;
            }
        }

        /// <summary>
        /// While a removal is held, this sets the controller's m_activeHandler field to the empty
        /// option.
        /// </summary>
        internal static void FreezePendingSelection(
            DeleteEntityInputController controller) {
            if (s_pendingRemoval == null || s_replayingPendingHandler) {
                return;
            }

            object none = s_noActiveHandlerField.GetValue(null);
            if (none == null) {
                throw new InvalidOperationException(
                    "Option<IStaticEntityRemovalHandler>.None is unavailable.");
            }

            s_activeHandlerField.SetValue(controller, none);
        }

        /// <summary>
        /// Counts each selected entity and each partial-transport entry once, as either buried or
        /// other. Each partial entry is judged by its transport only, ignoring which sub-ranges
        /// were selected.
        /// </summary>
        private static void AnalyzeSelection(
            object handler,
            out int selectedCount,
            out int treeCount,
            out int partialCount,
            out int buriedCount,
            out int otherCount) {
            var selectedEntities = (Lyst<IStaticEntity>)
                s_selectedEntitiesField.GetValue(handler);
            selectedCount = selectedEntities.Count;
            buriedCount = 0;
            otherCount = 0;
            for (int i = 0; i < selectedEntities.Count; i++) {
                if (IsBuriedLiquidPipe(selectedEntities[i])) {
                    buriedCount++;
                } else {
                    otherCount++;
                }
            }

            var partialTransports = (Lyst<KeyValuePair<Transport,
                ImmutableArray<Pair<Tile3i, Tile3i>>>>)
                s_partialTransportsField.GetValue(handler);
            partialCount = partialTransports.Count;
            for (int i = 0; i < partialTransports.Count; i++) {
                if (IsBuriedLiquidPipe(partialTransports[i].Key)) {
                    buriedCount++;
                } else {
                    otherCount++;
                }
            }

            var selectedTrees = (Lyst<TreeId>)s_selectedTreesField.GetValue(handler);
            treeCount = selectedTrees.Count;
            otherCount += treeCount;
        }

        /// <summary>
        /// An entity counts as buried in two cases: a transport with a pipe prototype whose
        /// trajectory meets terrain, or a layout entity with a pipe-connector prototype whose
        /// footprint meets terrain. Without a resolvable UiContext, nothing counts as buried.
        /// </summary>
        internal static bool IsBuriedLiquidPipe(IStaticEntity entity) {
            if (s_uiContext == null && s_resolver != null) {
                s_uiContext = s_resolver.Resolve<UiContext>();
            }
            if (s_uiContext == null) {
                return false;
            }

            if (entity is Transport transport) {
                return PipeTerrainRules.IsPipe(transport.Prototype) &&
                       PipeTerrainRules.TrajectoryIntersectsTerrain(
                           transport.Trajectory, s_uiContext.TerrainManager);
            }

            if (entity is ILayoutEntity layoutEntity &&
                PipeConnectorRules.IsPipeConnector(layoutEntity.Prototype)) {
                return PipeConnectorRules.IntersectsTerrain(
                    layoutEntity.Prototype, layoutEntity.Transform,
                    s_uiContext.TerrainManager);
            }

            return false;
        }

        /// <summary>
        /// Shows the dialog on a later frame through a hidden helper object, replacing any helper
        /// still waiting. HideAndDontSave keeps the helper out of the scene hierarchy and out of
        /// saving.
        /// </summary>
        private static void QueueAreaDemolitionChoice() {
            if (s_deferredDialogObject != null) {
                UnityEngine.Object.Destroy(s_deferredDialogObject);
            }

            s_deferredDialogObject = new GameObject(
                "PipeTerrainIgnore_DeferredDemolitionDialog");
            s_deferredDialogObject.hideFlags = HideFlags.HideAndDontSave;
            var dialog = s_deferredDialogObject.AddComponent<DeferredDialog>();
            dialog.Schedule(() => {
                // The field is cleared first because the helper destroys its own GameObject right
                // after this action.
                s_deferredDialogObject = null;
                try {
                    ShowAreaDemolitionChoice();
                } catch (Exception exception) {
                    // If the dialog cannot be shown, the held removal is not lost. It runs in full
                    // after any pause is undone.
                    LogWarningOnce(exception);
                    RestoreGameSpeedAfterDialog();
                    ExecutePendingRemoval(ignoreBuriedPipes: false);
                }
            });
        }

        private static void ShowAreaDemolitionChoice() {
            // With no resolver the dialog cannot be built, so the selection is demolished as
            // originally requested.
            if (s_resolver == null || s_pendingRemoval == null) {
                ExecutePendingRemoval(ignoreBuriedPipes: false);
                return;
            }
            if (s_uiContext == null) {
                s_uiContext = s_resolver.Resolve<UiContext>();
            }

            var gameSpeed = s_resolver.Resolve<GameSpeedController>();
            s_dialogGameSpeed = gameSpeed;
            // The game is paused only if it was running, and s_resumeAfterDialog records that this
            // code must resume it.
            s_resumeAfterDialog = !gameSpeed.IsPaused;
            if (s_resumeAfterDialog) {
                gameSpeed.RequestPause();
            }

            // The captured flag tells a button choice apart from any other close, such as a click
            // outside. Only closes without a choice cancel the removal.
            bool decisionStarted = false;
            var window = new Window(new LocStrFormatted(PipeTerrainTexts.DemolitionTitle), false);
            s_choiceWindow = window;
            window.DarkMask();
            window.CloseOnClickOutside();
            window.WindowWidth(560.px());
            // Runs on every close. It drops the window reference, undoes the pause and, if no
            // button was chosen, cancels the held removal.
            window.OnCloseStart += closedWindow => {
                if (s_choiceWindow == closedWindow) {
                    s_choiceWindow = null;
                }
                RestoreGameSpeedAfterDialog();
                if (!decisionStarted) {
                    CancelPendingRemoval();
                }
            };

            var buttons = new Row(2.pt());
            buttons.Add(new ButtonText(
                new LocStrFormatted(PipeTerrainTexts.DemolishAll), () => {
                    // The flag must be set before Close so the close handler does not cancel the
                    // removal that is about to run.
                    decisionStarted = true;
                    window.Close();
                    ExecutePendingRemoval(ignoreBuriedPipes: false);
                }));
            buttons.Add(new ButtonText(
                new LocStrFormatted(PipeTerrainTexts.IgnorePipes), () => {
                    decisionStarted = true;
                    window.Close();
                    ExecutePendingRemoval(ignoreBuriedPipes: true);
                }));

            window.AddBodySingle(
                new Label(new LocStrFormatted(PipeTerrainTexts.DemolitionPrompt)),
                buttons);
            MoveNearCursor(window);
            window.Open(s_uiContext.UiRoot);
            Log.Info("[PipeTerrainIgnore] Abrissbefehle angehalten; Auswahl " +
                     "geoeffnet und Simulation pausiert.");
        }

        /// <summary>
        /// Replays the held TryHandleMouseUp call with its original arguments. When ignoring pipes,
        /// a wrapper drops every scheduled command that targets a buried pipe. The finally block
        /// clears the pending state and deactivates the handler even when the replay throws,
        /// wrapped by reflection in TargetInvocationException.
        /// </summary>
        private static void ExecutePendingRemoval(bool ignoreBuriedPipes) {
            PendingAreaRemoval pending = s_pendingRemoval;
            if (pending == null) {
                return;
            }

            Action<IInputCommand> scheduleCommand = ignoreBuriedPipes
                ? command => {
                      if (!TargetsBuriedLiquidPipe(command)) {
                          pending.ScheduleCommand(command);
                      }
                  }
                : pending.ScheduleCommand;

            // While this is true, the mouse-up prefix passes straight to the original, so the
            // replay is not held again.
            s_replayingPendingHandler = true;
            try {
                AreaMouseUpMethod.Invoke(pending.Handler, new object[] {
                    pending.EntityUnderCursor,
                    scheduleCommand,
                    pending.UseQuickRemove
                });
                Log.Info(ignoreBuriedPipes
                    ? "[PipeTerrainIgnore] Abrissliste ohne unterirdische " +
                      "Fluessigkeitsrohre gesendet."
                    : "[PipeTerrainIgnore] Vollstaendige Abrissliste gesendet.");
            } finally {
                s_replayingPendingHandler = false;
                s_pendingRemoval = null;
                AreaDeactivateMethod.Invoke(pending.Handler, Array.Empty<object>());
            }
        }

        /// <summary>
        /// Commands whose type yields no entity id, or any command when no resolver is present, are
        /// treated as not buried and pass through.
        /// </summary>
        private static bool TargetsBuriedLiquidPipe(IInputCommand command) {
            if (!TryGetTargetEntityId(command, out EntityId entityId) ||
                s_resolver == null) {
                return false;
            }
            if (s_entitiesManager == null) {
                s_entitiesManager = s_resolver.Resolve<IEntitiesManager>();
            }
            return s_entitiesManager.TryGetEntity(entityId,
                       out IStaticEntity entity) && IsBuriedLiquidPipe(entity);
        }

        /// <summary>
        /// Extracts the target id from the known demolition command types. Transport-segment
        /// commands use their transport id. Any other type reports no target.
        /// </summary>
        private static bool TryGetTargetEntityId(
            IInputCommand command, out EntityId entityId) {
            switch (command) {
                case Mafi.Core.Entities.Static.Commands
                        .StartDeconstructionOfStaticEntityCmd cmd:
                    entityId = cmd.EntityId;
                    return true;
                case Mafi.Core.Entities.Static.Commands
                        .FinishBuildOfStaticEntityCmd cmd:
                    entityId = cmd.EntityId;
                    return true;
                case Mafi.Core.Entities.Static.Commands
                        .StartDeconstructionOfTransportSubSectionsCmd cmd:
                    entityId = cmd.TransportId;
                    return true;
                case Mafi.Core.Entities.QuickRemoveEntityRefundCmd cmd:
                    entityId = cmd.EntityId;
                    return true;
                case Mafi.Core.Entities.Static.QuickRemoveFromEntityCmd cmd:
                    entityId = cmd.EntityId;
                    return true;
                case Mafi.Core.Factory.Transports.DeconstructTransportSegmentCmd cmd:
                    entityId = cmd.TransportId;
                    return true;
                case Mafi.Core.Factory.Transports.ClearTransportCmd cmd:
                    entityId = cmd.TransportId;
                    return true;
                default:
                    entityId = default;
                    return false;
            }
        }

        /// <summary>
        /// Drops the held call without replaying it, so the game receives no demolition commands,
        /// and deactivates the handler.
        /// </summary>
        private static void CancelPendingRemoval() {
            PendingAreaRemoval pending = s_pendingRemoval;
            if (pending == null) {
                return;
            }

            s_pendingRemoval = null;
            AreaDeactivateMethod.Invoke(
                pending.Handler, Array.Empty<object>());
            Log.Info("[PipeTerrainIgnore] Abrissauswahl abgebrochen; keine " +
                     "Abrissbefehle gesendet.");
        }

        /// <summary>
        /// Read-and-clear, so repeated calls from the close handler and Dispose resume the game at
        /// most once.
        /// </summary>
        private static void RestoreGameSpeedAfterDialog() {
            GameSpeedController gameSpeed = s_dialogGameSpeed;
            bool resume = s_resumeAfterDialog;
            s_dialogGameSpeed = null;
            s_resumeAfterDialog = false;
            if (resume && gameSpeed != null) {
                gameSpeed.RequestResume();
            }
        }

        /// <summary>
        /// Logs only the first failure since the last Dispose, so a repeating failure does not
        /// flood the log.
        /// </summary>
        private static void LogWarningOnce(Exception exception) {
            if (s_warningLogged) {
                return;
            }
            Log.Warning("[PipeTerrainIgnore] Untergrund-Abrissauswahl konnte " +
                        "nicht angezeigt werden: " + exception.Message);
            s_warningLogged = true;
        }

        /// <summary>
        /// Offsets the window from the screen center toward the mouse, clamped so the window stays
        /// on screen. Unity counts mouse y from the bottom, so y is flipped. On a 1920 by 1080
        /// screen, a mouse at (1800, 100) gives an x offset of 840 clamped to 690 and a y offset of
        /// 440 clamped to 380.
        /// </summary>
        private static void MoveNearCursor(Window window) {
            Vector3 mouse = Input.mousePosition;
            int maximumOffsetX =
                Math.Max(0, Screen.width / 2 - 270);
            int maximumOffsetY =
                Math.Max(0, Screen.height / 2 - 160);
            int offsetX = Math.Max(-maximumOffsetX, Math.Min(
                maximumOffsetX, (int)mouse.x - Screen.width / 2));
            int offsetY = Math.Max(-maximumOffsetY, Math.Min(
                maximumOffsetY, Screen.height / 2 - (int)mouse.y));
            window.TranslateFrame(offsetX.px(), offsetY.px());
        }

        /// <summary>
        /// Holds the arguments of the held mouse-up call so ExecutePendingRemoval can replay it
        /// exactly, including the game's own command scheduler.
        /// </summary>
        private sealed class PendingAreaRemoval {
            internal readonly object Handler;
            internal readonly Option<IStaticEntity> EntityUnderCursor;
            internal readonly Action<IInputCommand> ScheduleCommand;
            internal readonly bool UseQuickRemove;

            internal PendingAreaRemoval(
                object handler,
                Option<IStaticEntity> entityUnderCursor,
                Action<IInputCommand> scheduleCommand,
                bool useQuickRemove) {
                Handler = handler;
                EntityUnderCursor = entityUnderCursor;
                ScheduleCommand = scheduleCommand;
                UseQuickRemove = useQuickRemove;
            }
        }
    }
}
