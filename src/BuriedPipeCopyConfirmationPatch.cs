/*
 * Holds back a mixed area copy in the copy-paste tool so the player can choose whether buried
 * liquid pipes go into the blueprint. A Harmony prefix on OnEntitiesSelected hands each call to
 * HoldMixedCopyBeforeBlueprint. It counts buried pipes against other copy targets and, when both
 * kinds are present, stores the arguments in a PendingCopy and skips the original. A deferred
 * callback then pauses the game and opens a yes/no window, and the answer replays the stored call
 * through reflection, with or without the buried pipes, while s_replaying lets it pass the prefix.
 * CaptureResolver must run before the dialog can open, and Dispose tears down the window, the
 * pause and the static state.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Collections.ReadonlyCollections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Terrain;
using Mafi.Localization;
using Mafi.Unity.InputControl;
using Mafi.Unity.Ui;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;

namespace PipeTerrainIgnoreMod {
    internal static class BuriedPipeCopyConfirmationPatch {
        /// <summary>
        /// If either type name is not found, the static initializer throws, so the class fails to
        /// initialize and the patch target below can't be resolved.
        /// </summary>
        private static readonly Type s_copyBaseType = AccessTools.TypeByName("Mafi.Unity.Ui.Controllers.Tools.CopyEntityInputControllerBase")
                ?? throw new TypeLoadException("CopyEntityInputControllerBase");
        private static readonly Type s_copyControllerType = AccessTools.TypeByName("Mafi.Unity.Ui.Controllers.Tools.CopyPasteEntityInputController")
                ?? throw new TypeLoadException("CopyPasteEntityInputController");
        /// <summary>
        /// The prefix's TargetMethod returns this method, and ExecutePendingCopy invokes it
        /// reflectively to replay a held selection.
        /// </summary>
        internal static readonly MethodInfo OnEntitiesSelectedMethod = AccessTools.Method(
                s_copyBaseType,
                "OnEntitiesSelected")
            ?? throw new MissingMethodException(s_copyBaseType.FullName, "OnEntitiesSelected");

        /// <summary>
        /// Set by CaptureResolver. While it is null, ShowCopyChoice skips the dialog and runs the
        /// copy with buried pipes.
        /// </summary>
        private static DependencyResolver s_resolver;
        /// <summary>
        /// Resolved lazily from s_resolver and reset whenever the resolver changes.
        /// </summary>
        private static UiContext s_uiContext;
        /// <summary>
        /// The selection awaiting the player's answer. While it is non-null, new area copies are
        /// dropped. ExecutePendingCopy, CancelPendingCopy or Dispose clears it.
        /// </summary>
        private static PendingCopy s_pendingCopy;
        private static Window s_choiceWindow;
        /// <summary>
        /// The hidden object carrying the scheduled dialog callback; it is replaced if a new copy
        /// is queued before the callback runs.
        /// </summary>
        private static GameObject s_deferredDialogObject;
        /// <summary>
        /// Filled only when the dialog paused a running game, so a game the player had already
        /// paused stays paused afterwards.
        /// </summary>
        private static GameSpeedController s_dialogGameSpeed;
        private static bool s_resumeAfterDialog;
        /// <summary>
        /// True only during the reflective replay, so the prefix lets that one call reach the
        /// original.
        /// </summary>
        private static bool s_replaying;
        private static bool s_warningLogged;

        /// <summary>
        /// Clearing the cached UiContext makes the next lookup come from the new resolver.
        /// </summary>
        internal static void CaptureResolver(DependencyResolver resolver) {
            s_resolver = resolver;
            s_uiContext = null;
        }

        internal static void Dispose() {
            if (s_choiceWindow != null && s_choiceWindow.IsOpen) {
                s_choiceWindow.CloseNoFade();
            }
            if (s_deferredDialogObject != null) {
                UnityEngine.Object.Destroy(s_deferredDialogObject);
            }
            s_choiceWindow = null;
            s_deferredDialogObject = null;
            // Resumes the simulation if the dialog had paused it; this does nothing if the close
            // handler already restored it.
            RestoreGameSpeedAfterDialog();
            s_pendingCopy = null;
            s_resolver = null;
            s_uiContext = null;
            s_replaying = false;
            s_warningLogged = false;
        }

        /// <summary>
        /// Returns true to let the original OnEntitiesSelected build the blueprint and false to
        /// skip it. Example: 3 buried pipes, 1 machine and 2 decals give buriedItems 3 and
        /// normalItems 3, so the selection is held; 4 buried pipes alone give normalItems 0, and
        /// the copy proceeds unchanged.
        /// </summary>
        internal static bool HoldMixedCopyBeforeBlueprint(
                object controller,
                IIndexable<IStaticEntity> selectedEntities,
                IIndexable<SubTransport> selectedPartialTransports,
                ImmutableArray<TileSurfaceCopyPasteData> selectedSurfaces,
                ImmutableArray<TileSurfaceCopyPasteData> selectedDecals,
                bool isAreaSelection,
                bool isLeftClick,
                RectangleTerrainArea2i? area) {
            // Lets through replayed calls, single-click selections and any controller whose exact
            // type is not the copy-paste controller, even if it derives from the same base.
            if (s_replaying || controller.GetType() != s_copyControllerType || !isAreaSelection) {
                return true;
            }
            // While an answer is pending, a further area selection is dropped outright: the
            // original is skipped and nothing is stored.
            if (s_pendingCopy != null) {
                return false;
            }
            try {
                // The selection is copied into new lists, so the held PendingCopy does not depend
                // on the caller's collections.
                Lyst<IStaticEntity> entities = new Lyst<IStaticEntity>();
                Lyst<SubTransport> partialTransports = new Lyst<SubTransport>();
                int buriedItems = 0;
                // Surfaces and decals always count as non-pipe targets.
                int normalItems = selectedSurfaces.Length + selectedDecals.Length;

                for (int index = 0; index < selectedEntities.Count; index++) {
                    IStaticEntity entity = selectedEntities[index];
                    entities.Add(entity);
                    // Whole entities use the demolition patch's test, while partial transports use
                    // the local test below.
                    if (BuriedPipeDemolitionConfirmationPatch.IsBuriedLiquidPipe(entity)) {
                        buriedItems++;
                    } else {
                        normalItems++;
                    }
                }
                for (int index = 0; index < selectedPartialTransports.Count; index++) {
                    SubTransport partial = selectedPartialTransports[index];
                    partialTransports.Add(partial);
                    if (IsBuriedLiquidPipe(partial)) {
                        buriedItems++;
                    } else {
                        normalItems++;
                    }
                }
                Log.Info("[PipeTerrainIgnore] Kopierrahmen ausgewertet: "
                        + entities.Count + " Objekte, "
                        + partialTransports.Count + " Teiltransporte, "
                        + selectedSurfaces.Length + " Oberflaechen, "
                        + selectedDecals.Length + " Decals, "
                        + buriedItems + " unterirdische Fluessigkeitsrohre, "
                        + normalItems + " andere Kopierziele.");
                // Only a selection containing both kinds needs a choice; all-buried and all-other
                // copies go through as usual.
                if (buriedItems == 0 || normalItems == 0) {
                    return true;
                }

                s_pendingCopy = new PendingCopy(
                    controller,
                    entities,
                    partialTransports,
                    selectedSurfaces,
                    selectedDecals,
                    isAreaSelection,
                    isLeftClick,
                    area);
                QueueCopyChoice();
                return false;
            } catch (Exception exception) {
                LogWarningOnce(exception);
                return true;
            }
        }

        /// <summary>
        /// Without a resolver the context stays null and the result is false, so the partial counts
        /// as a normal item. A partial counts as buried only when its transport prototype is a pipe
        /// and its own sub-trajectory, not the whole transport, meets terrain.
        /// </summary>
        private static bool IsBuriedLiquidPipe(SubTransport partial) {
            if (s_uiContext == null && s_resolver != null) {
                s_uiContext = s_resolver.Resolve<UiContext>();
            }
            return s_uiContext != null
                    && PipeTerrainRules.IsPipe(partial.OriginalTransport.Prototype)
                    && PipeTerrainRules.TrajectoryIntersectsTerrain(partial.SubTrajectory, s_uiContext.TerrainManager);
        }

        /// <summary>
        /// The dialog is not opened inside OnEntitiesSelected. Instead, a hidden GameObject with a
        /// DeferredDialog component runs it through the scheduled callback. Destroying an earlier
        /// object first leaves only one callback scheduled.
        /// </summary>
        private static void QueueCopyChoice() {
            if (s_deferredDialogObject != null) {
                UnityEngine.Object.Destroy(s_deferredDialogObject);
            }
            s_deferredDialogObject = new GameObject("PipeTerrainIgnore_DeferredCopyDialog");
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes;
            // Dispose destroys it.
            s_deferredDialogObject.hideFlags = HideFlags.HideAndDontSave;
            DeferredDialog trigger = s_deferredDialogObject.AddComponent<DeferredDialog>();
            trigger.Schedule(() => {
                // The reference is dropped as soon as the callback runs, so the field marks only a
                // callback that is still waiting.
                s_deferredDialogObject = null;
                try {
                    ShowCopyChoice();
                } catch (Exception exception) {
                    LogWarningOnce(exception);
                    RestoreGameSpeedAfterDialog();
                    ExecutePendingCopy(true);
                }
            });
        }

        private static void ShowCopyChoice() {
            // Without a resolver no dialog can be built, so the copy runs with buried pipes; with
            // no pending copy, ExecutePendingCopy returns at once.
            if (s_resolver == null || s_pendingCopy == null) {
                ExecutePendingCopy(true);
                return;
            }
            UiContext context = s_uiContext;
            if (context == null) {
                context = s_resolver.Resolve<UiContext>();
                s_uiContext = context;
            }
            GameSpeedController gameSpeed = s_resolver.Resolve<GameSpeedController>();
            s_dialogGameSpeed = gameSpeed;
            // Pauses only a running game and records that, so closing the dialog resumes only what
            // it paused.
            s_resumeAfterDialog = !gameSpeed.IsPaused;
            if (s_resumeAfterDialog) {
                gameSpeed.RequestPause();
            }

            // Either button sets this before closing the window, so the close handler can tell an
            // answer from a dismissal.
            bool decisionStarted = false;
            Window window = new Window(new LocStrFormatted(PipeTerrainTexts.CopyTitle));
            s_choiceWindow = window;
            window.DarkMask();
            window.CloseOnClickOutside();
            window.WindowWidth(560.px());
            // Every close, whether by a button or a click outside, restores the game speed; only a
            // close without an answer cancels the held copy.
            window.OnCloseStart += closedWindow => {
                // The field is cleared only if it still points at this window.
                if (s_choiceWindow == closedWindow) {
                    s_choiceWindow = null;
                }
                RestoreGameSpeedAfterDialog();
                if (!decisionStarted) {
                    CancelPendingCopy();
                }
            };
            Row buttons = new Row(2.pt());
            // Yes keeps buried pipes in the blueprint, and No filters them out.
            buttons.Add(new ButtonText(new LocStrFormatted(PipeTerrainTexts.Yes), () => {
                decisionStarted = true;
                window.Close();
                ExecutePendingCopy(true);
            }));
            buttons.Add(new ButtonText(new LocStrFormatted(PipeTerrainTexts.No), () => {
                decisionStarted = true;
                window.Close();
                ExecutePendingCopy(false);
            }));
            window.AddBodySingle(
                new Label(new LocStrFormatted(PipeTerrainTexts.CopyPrompt)),
                buttons);
            MoveNearCursor(window);
            window.Open(context.UiRoot);
            Log.Info("[PipeTerrainIgnore] Kopierauswahl eingefroren; Abfrage geoeffnet und Simulation pausiert.");
        }

        /// <summary>
        /// Replays the held OnEntitiesSelected call on the stored controller. When buried pipes are
        /// excluded, entities and partials are filtered with the same two tests used for counting,
        /// while surfaces, decals and the area pass unchanged.
        /// </summary>
        private static void ExecutePendingCopy(bool includeBuriedPipes) {
            PendingCopy pending = s_pendingCopy;
            if (pending == null) {
                return;
            }
            IIndexable<IStaticEntity> entities = pending.Entities;
            IIndexable<SubTransport> partialTransports = pending.PartialTransports;
            if (!includeBuriedPipes) {
                Lyst<IStaticEntity> filteredEntities = new Lyst<IStaticEntity>();
                for (int index = 0; index < pending.Entities.Count; index++) {
                    IStaticEntity entity = pending.Entities[index];
                    if (!BuriedPipeDemolitionConfirmationPatch.IsBuriedLiquidPipe(entity)) {
                        filteredEntities.Add(entity);
                    }
                }
                Lyst<SubTransport> filteredPartialTransports = new Lyst<SubTransport>();
                for (int index = 0; index < pending.PartialTransports.Count; index++) {
                    SubTransport partial = pending.PartialTransports[index];
                    if (!IsBuriedLiquidPipe(partial)) {
                        filteredPartialTransports.Add(partial);
                    }
                }
                entities = filteredEntities;
                partialTransports = filteredPartialTransports;
            }
            // The replay re-enters the prefix, and this flag makes it return true so the original
            // runs.
            s_replaying = true;
            try {
                // The argument order must match OnEntitiesSelected's parameters. Reflection wraps
                // any exception from the original in a TargetInvocationException, which reaches
                // the caller.
                OnEntitiesSelectedMethod.Invoke(
                    pending.Controller,
                    new object[] {
                        entities,
                        partialTransports,
                        pending.Surfaces,
                        pending.Decals,
                        pending.IsAreaSelection,
                        pending.IsLeftClick,
                        pending.Area
                    });
                Log.Info(includeBuriedPipes
                        ? "[PipeTerrainIgnore] Kopierblaupause mit unterirdischen Rohren erstellt."
                        : "[PipeTerrainIgnore] Kopierblaupause ohne unterirdische Rohre erstellt.");
            } finally {
                // The finally clears the held copy even if the replay throws, so a second call,
                // such as the fallback in QueueCopyChoice, does nothing.
                s_replaying = false;
                s_pendingCopy = null;
            }
        }

        /// <summary>
        /// Drops the held selection without building a blueprint, and returns quietly when nothing
        /// is pending.
        /// </summary>
        private static void CancelPendingCopy() {
            if (s_pendingCopy == null) {
                return;
            }
            s_pendingCopy = null;
            Log.Info("[PipeTerrainIgnore] Kopierauswahl abgebrochen; keine Kopierblaupause erstellt.");
        }

        /// <summary>
        /// Reads and clears both fields before resuming, so calls from the close handler, the
        /// failure path and Dispose resume at most once.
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
        /// Offsets the window from screen centre toward the cursor, clamped on both axes. Unity's
        /// mouse y grows upward, so requestedY is flipped. Example on 1920×1080: the margins are
        /// 960−270 = 690 and 540−160 = 380. A cursor at (100, 1000) gives x = −860, clamped to
        /// −690, and y = 540−1000 = −460, clamped to −380. Math.Max(0, …) keeps the margins
        /// non-negative on small screens.
        /// </summary>
        private static void MoveNearCursor(Window window) {
            Vector3 mouse = Input.mousePosition;
            int horizontalMargin = Math.Max(0, Screen.width / 2 - 270);
            int verticalMargin = Math.Max(0, Screen.height / 2 - 160);
            int requestedX = (int)mouse.x - Screen.width / 2;
            requestedX = Math.Max(-horizontalMargin, Math.Min(horizontalMargin, requestedX));
            int requestedY = Screen.height / 2 - (int)mouse.y;
            requestedY = Math.Max(-verticalMargin, Math.Min(verticalMargin, requestedY));
            window.TranslateFrame(requestedX.px(), requestedY.px());
        }

        /// <summary>
        /// Only the first failure is logged until Dispose resets the flag; later failures fall back
        /// silently.
        /// </summary>
        private static void LogWarningOnce(Exception exception) {
            if (s_warningLogged) {
                return;
            }
            Log.Warning("[PipeTerrainIgnore] Untergrund-Kopierauswahl konnte nicht angezeigt werden: " + exception.Message);
            s_warningLogged = true;
        }

        /// <summary>
        /// Snapshot of one OnEntitiesSelected call, holding the copied lists and the other
        /// arguments for the replay.
        /// </summary>
        private sealed class PendingCopy {
            internal readonly object Controller;
            internal readonly Lyst<IStaticEntity> Entities;
            internal readonly Lyst<SubTransport> PartialTransports;
            internal readonly ImmutableArray<TileSurfaceCopyPasteData> Surfaces;
            internal readonly ImmutableArray<TileSurfaceCopyPasteData> Decals;
            internal readonly bool IsAreaSelection;
            internal readonly bool IsLeftClick;
            internal readonly RectangleTerrainArea2i? Area;

            internal PendingCopy(
                    object controller,
                    Lyst<IStaticEntity> entities,
                    Lyst<SubTransport> partialTransports,
                    ImmutableArray<TileSurfaceCopyPasteData> surfaces,
                    ImmutableArray<TileSurfaceCopyPasteData> decals,
                    bool isAreaSelection,
                    bool isLeftClick,
                    RectangleTerrainArea2i? area) {
                Controller = controller;
                Entities = entities;
                PartialTransports = partialTransports;
                Surfaces = surfaces;
                Decals = decals;
                IsAreaSelection = isAreaSelection;
                IsLeftClick = isLeftClick;
                Area = area;
            }
        }
    }

    /// <summary>
    /// Registers the prefix on the reflected OnEntitiesSelected. Harmony binds the parameters by
    /// name, so they must keep the original method's names; __instance is the controller.
    /// </summary>
    [HarmonyPatch]
    internal static class CopyEntitiesSelectedPatch {
        [HarmonyTargetMethod]
        private static MethodBase TargetMethod() {
            return BuriedPipeCopyConfirmationPatch.OnEntitiesSelectedMethod;
        }

        [HarmonyPrefix]
        private static bool HoldBeforeOriginal(
                object __instance,
                IIndexable<IStaticEntity> selectedEntities,
                IIndexable<SubTransport> selectedPartialTransports,
                ImmutableArray<TileSurfaceCopyPasteData> selectedSurfaces,
                ImmutableArray<TileSurfaceCopyPasteData> selectedDecals,
                bool isAreaSelection,
                bool isLeftClick,
                RectangleTerrainArea2i? area) {
            // A false result skips the original method.
            return BuriedPipeCopyConfirmationPatch.HoldMixedCopyBeforeBlueprint(
                __instance,
                selectedEntities,
                selectedPartialTransports,
                selectedSurfaces,
                selectedDecals,
                isAreaSelection,
                isLeftClick,
                area);
        }
    }
}
