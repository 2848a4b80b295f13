/*
 * Lets pipe transports pass through terrain and warns when mining would dig into buried pipes.
 * Harmony patches on the transport path finder and the construction helper stop terrain from
 * blocking pipe prototypes. They also let solid terrain hold up buried pipe sections. A
 * thread-static depth counter keeps that ground-support override limited to pillar placement for a
 * pipe trajectory. Other patches on the mining designation tool and the mining tower area editor
 * set shared flags in PipeMiningWarningState, refresh the buried-pipe overlays, and show cursor
 * warnings through two lazily created CursorMessage holders. The mod class applies every patch
 * when it is constructed, gives the dependency resolver to the UI helpers only on the client, and
 * removes patches and UI objects on Dispose.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Base.Prototypes.Machines;
using Mafi.Base.Prototypes.Logistics;
using Mafi.Collections;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Game;
using Mafi.Core.Ports.Io;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain;
using Mafi.Core.Vehicles;
using Mafi.Localization;
using Mafi.Numerics;
using Mafi.Unity.InputControl;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Controllers;
using Mafi.Unity.Ui.Controllers.Designations;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;

namespace PipeTerrainIgnoreMod;

/// <summary>
/// Each postfix returns early for any controller other than MiningDesignationController, so the
/// other terrain designation tools keep their normal behaviour.
/// </summary>
[HarmonyPatch(typeof(TerrainDesignationController))]
internal static class PipeMiningWarningPatch
{
    /// <summary>
    /// Reads TerrainCursor's private m_isActivated field by reflection. InputUpdate uses it to tell
    /// whether the mining cursor is live.
    /// </summary>
    private static readonly AccessTools.FieldRef<TerrainCursor, bool> s_isTerrainCursorActivated =
        AccessTools.FieldRefAccess<TerrainCursor, bool>("m_isActivated");

    [HarmonyPostfix]
    [HarmonyPatch("Activate")]
    private static void ShowBuriedPipes(TerrainDesignationController __instance)
    {
        if (__instance is not MiningDesignationController)
            return;

        PipeMiningWarningState.IsActive = true;
        // Existing overlays are cleared before they are rebuilt for the mining view.
        PipeBlueprintVisibilityPatch.ClearExistingPipeOverlays();
        PipeBlueprintVisibilityPatch.RefreshBuriedPipesForMining();
    }

    [HarmonyPostfix]
    [HarmonyPatch("InputUpdate")]
    private static void WarnAtCursor(
        TerrainDesignationController __instance,
        TerrainCursor ___m_terrainCursor,
        ShortcutsManager ___m_shortcutsManager,
        Tile2i ___m_areaStart,
        Tile2i ___m_areaEnd,
        Tile2i ___m_startUndesignationCursor,
        bool ___m_areaChanged)
    {
        if (__instance is not MiningDesignationController)
            return;

        // When the cursor is not activated, the mining flag is switched off and any message is
        // hidden, so no warning from an earlier frame stays on screen.
        if (!s_isTerrainCursorActivated(___m_terrainCursor))
        {
            PipeMiningWarningState.IsActive = false;
            PipeTerrainAreaWarningUi.Hide();
            return;
        }

        PipeMiningWarningState.IsActive = true;
        // While the tool is active, the overlays are refreshed on every input update.
        PipeBlueprintVisibilityPatch.RefreshBuriedPipesForMining();

        bool hasCursor = ___m_terrainCursor.HasValue;
        bool cursorWillMine = hasCursor && PipeBlueprintVisibilityPatch.HasBuriedLiquidPipeAt(
            ___m_terrainCursor.Tile2iClampedToLimits);

        // ClearDesignation counts whether it is held, pressed or released. This way the frame in
        // which it is released still checks the rectangle that is about to be cleared.
        bool clearShortcut = ___m_shortcutsManager.IsOn(___m_shortcutsManager.ClearDesignation)
                          || ___m_shortcutsManager.IsDown(___m_shortcutsManager.ClearDesignation)
                          || ___m_shortcutsManager.IsUp(___m_shortcutsManager.ClearDesignation);
        // The rectangle is checked only when the area changed, the primary action is held, or the
        // clear shortcut is involved. Otherwise only the tile under the cursor is tested.
        bool rectangleUpdated = ___m_areaChanged || ___m_shortcutsManager.IsPrimaryActionOn || clearShortcut;
        bool areaWillMine = false;
        if (hasCursor && rectangleUpdated)
        {
            // While clearing, the rectangle runs from the undesignation start to the current
            // clamped cursor tile. Otherwise it uses the stored designation area.
            Tile2i rectangleStart = clearShortcut ? ___m_startUndesignationCursor : ___m_areaStart;
            Tile2i rectangleEnd = clearShortcut ? ___m_terrainCursor.Tile2iClampedToLimits : ___m_areaEnd;
            areaWillMine = PipeBlueprintVisibilityPatch.HasBuriedLiquidPipeInRectangle(
                rectangleStart, rectangleEnd);
        }

        // The area message wins. If both the cursor tile and the rectangle hit pipes, the
        // selection warning is shown rather than the single-pipe warning.
        if (cursorWillMine || areaWillMine)
            PipeTerrainAreaWarningUi.Show(new LocStrFormatted(
                areaWillMine
                    ? PipeTerrainTexts.SelectionCrossesPipesWarning
                    : PipeTerrainTexts.BuriedPipeWarning));
        else
            PipeTerrainAreaWarningUi.Hide();
    }

    [HarmonyPostfix]
    [HarmonyPatch("Deactivate")]
    private static void HideBuriedPipes(TerrainDesignationController __instance)
    {
        if (__instance is not MiningDesignationController)
            return;

        PipeMiningWarningState.IsActive = false;
        PipeTerrainAreaWarningUi.Hide();
        PipeBlueprintVisibilityPatch.ClearExistingPipeOverlays();
    }
}

/// <summary>
/// Holds one CursorMessage for the mining designation warning. It is created on the first Show from
/// the captured resolver.
/// </summary>
internal static class PipeTerrainAreaWarningUi
{
    private static DependencyResolver? s_resolver;
    private static CursorMessage? s_cursorMessage;
    /// <summary>
    /// Makes a display failure get logged only once, until Dispose resets it.
    /// </summary>
    private static bool s_warningLogged;

    internal static void CaptureResolver(DependencyResolver resolver)
    {
        s_resolver = resolver;
    }

    internal static void Show(LocStrFormatted message)
    {
        try
        {
            if (s_cursorMessage == null)
            {
                // Until a resolver has been captured, for example when not running as client, Show
                // does nothing.
                if (s_resolver == null)
                    return;

                var uiContext = s_resolver.Resolve<UiContext>();
                s_cursorMessage = new CursorMessage(uiContext.CameraController, uiContext.UiRoot);
            }
            s_cursorMessage.MessageWarning(message);
        }
        catch (Exception ex)
        {
            // Any exception hides the message and is logged once. It is not rethrown, so the
            // InputUpdate postfix that calls Show carries on.
            Hide();
            if (!s_warningLogged)
            {
                Log.Warning($"[PipeTerrainIgnore] Warnung fuer den roten Auswahlbereich konnte nicht angezeigt werden: {ex.Message}");
                s_warningLogged = true;
            }
        }
    }

    internal static void Hide()
    {
        s_cursorMessage?.Hide();
    }

    /// <summary>
    /// Takes the element out of the UI hierarchy and resets every field, so a later Show builds a
    /// new message against a newly captured resolver.
    /// </summary>
    internal static void Dispose()
    {
        if (s_cursorMessage != null)
        {
            s_cursorMessage.Hide();
            s_cursorMessage.RemoveFromHierarchy();
        }
        s_cursorMessage = null;
        s_resolver = null;
        s_warningLogged = false;
    }
}

/// <summary>
/// These prefixes run before the extension methods activate the area editor. Tower activation sets
/// IsTowerAreaActive and zone activation clears it, because the same editor serves both.
/// </summary>
[HarmonyPatch(typeof(MultiAreaEditControllerExtensions))]
internal static class PipeTowerAreaActivationPatch
{
    [HarmonyPrefix]
    [HarmonyPatch("ActivateForTower")]
    private static void BeginTowerAreaEdit()
    {
        PipeMiningWarningState.IsTowerAreaActive = true;
        PipeBlueprintVisibilityPatch.ClearExistingPipeOverlays();
        PipeBlueprintVisibilityPatch.RefreshBuriedPipesForMining();
    }

    [HarmonyPrefix]
    [HarmonyPatch("ActivateForZone")]
    private static void IgnoreLogisticsZoneEdit()
    {
        PipeMiningWarningState.IsTowerAreaActive = false;
        PipeTowerAreaWarningUi.Hide();
        PipeBlueprintVisibilityPatch.ClearExistingPipeOverlays();
    }
}

[HarmonyPatch]
internal static class PipeTowerPolygonInputPatch
{
    private const string PolygonEditStateName =
        "Mafi.Unity.Ui.Controllers.PolygonEditState";

    /// <summary>
    /// Harmony calls TargetMethod to find the patch target, and PolygonEditState is looked up by
    /// its full name. With throwOnError set, a missing type throws. A missing InputUpdate throws
    /// MissingMethodException. Either one makes PatchAll fail instead of silently skipping this
    /// patch.
    /// </summary>
    private static MethodBase TargetMethod()
    {
        Type? stateType = typeof(MultiAreaEditController).Assembly.GetType(
            PolygonEditStateName, throwOnError: true);
        return AccessTools.Method(stateType, "InputUpdate")
            ?? throw new MissingMethodException(PolygonEditStateName, "InputUpdate");
    }

    [HarmonyPostfix]
    private static void WarnForTowerMiningArea(object __instance)
    {
        // The polygon editor is also used for logistics zones, so the postfix acts only while a
        // tower area edit is flagged.
        if (!PipeMiningWarningState.IsTowerAreaActive)
            return;

        PipeBlueprintVisibilityPatch.RefreshBuriedPipesForMining();
        PipeTowerAreaWarningUi.Refresh(__instance);
    }
}

/// <summary>
/// Ends the tower session only when the editor is switched off while the flag is set. Setting it to
/// true, or a second false, does nothing.
/// </summary>
[HarmonyPatch(typeof(MultiAreaEditController), nameof(MultiAreaEditController.IsActive), MethodType.Setter)]
internal static class PipeTowerAreaActiveStatePatch
{
    [HarmonyPostfix]
    private static void EndTowerAreaEdit(bool value)
    {
        if (value || !PipeMiningWarningState.IsTowerAreaActive)
            return;

        PipeMiningWarningState.IsTowerAreaActive = false;
        PipeTowerAreaWarningUi.Hide();
        PipeBlueprintVisibilityPatch.ClearExistingPipeOverlays();
    }
}

/// <summary>
/// Tower area version of the mining warning holder. It tests the edited polygon on every refresh
/// and builds its CursorMessage on demand.
/// </summary>
internal static class PipeTowerAreaWarningUi
{
    private static DependencyResolver? s_resolver;
    private static CursorMessage? s_cursorMessage;
    private static bool s_warningLogged;

    internal static void CaptureResolver(DependencyResolver resolver)
    {
        s_resolver = resolver;
    }

    internal static void Refresh(object polygonEditState)
    {
        try
        {
            Polygon2fMutable? polygon = GetPolygon(polygonEditState);
            // If there is no readable polygon, or no buried pipe lies inside it, the message is
            // hidden and nothing is built.
            if (polygon == null || !PipeBlueprintVisibilityPatch.HasBuriedLiquidPipeInside(polygon))
            {
                Hide();
                return;
            }

            if (s_cursorMessage == null)
            {
                if (s_resolver == null)
                    return;

                var uiContext = s_resolver.Resolve<UiContext>();
                s_cursorMessage = new CursorMessage(uiContext.CameraController, uiContext.UiRoot);
            }
            s_cursorMessage.MessageWarning(new LocStrFormatted(
                PipeTerrainTexts.MiningAreaCrossesPipesWarning));
        }
        catch (Exception ex)
        {
            Hide();
            if (!s_warningLogged)
            {
                Log.Warning(
                    $"[PipeTerrainIgnore] Minenturm-Abbaugebietswarnung konnte nicht angezeigt werden: {ex.Message}");
                s_warningLogged = true;
            }
        }
    }

    internal static void Hide()
    {
        s_cursorMessage?.Hide();
    }

    internal static void Dispose()
    {
        if (s_cursorMessage != null)
        {
            s_cursorMessage.Hide();
            s_cursorMessage.RemoveFromHierarchy();
        }
        s_cursorMessage = null;
        s_resolver = null;
        s_warningLogged = false;
        // Also clears the tower flag, so after disposal no tower session counts as active.
        PipeMiningWarningState.IsTowerAreaActive = false;
    }

    /// <summary>
    /// Reads the public instance field Polygon by reflection. It returns null when the field is
    /// absent or its value is not a Polygon2fMutable.
    /// </summary>
    private static Polygon2fMutable? GetPolygon(object polygonEditState)
    {
        return polygonEditState.GetType()
            .GetField("Polygon", BindingFlags.Instance | BindingFlags.Public)?
            .GetValue(polygonEditState) as Polygon2fMutable;
    }
}

/// <summary>
/// Mod entry point. Patching happens in the constructor, and static UI helpers are wired in
/// Initialize and released in Dispose.
/// </summary>
public sealed class PipeTerrainIgnoreMod : IMod, IDisposable
{
    private readonly Harmony m_harmony;
    public ModManifest Manifest { get; }
    public bool IsUiOnly => false;
    public Option<IConfig> ModConfig => Option<IConfig>.None;
    public ModJsonConfig JsonConfig { get; }

    public PipeTerrainIgnoreMod(ModManifest manifest)
    {
        Manifest = manifest;
        JsonConfig = new ModJsonConfig(this);
        m_harmony = new Harmony("ModAuthor.PipeTerrainIgnoreMod");
        // Every [HarmonyPatch] class in this assembly is applied as soon as the mod is
        // constructed.
        m_harmony.PatchAll(typeof(PipeTerrainIgnoreMod).Assembly);
        Log.Info("[PipeTerrainIgnore] Rohr-Gelaendekollisionen werden ignoriert.");
    }

    public void RegisterPrototypes(ProtoRegistrator registrator)
    {
    }

    public void RegisterDependencies(DependencyResolverBuilder builder,
        ProtosDb protosDb, bool gameWasLoaded)
    {
        PipeConnectorRules.ConfigurePipeConnectors(protosDb);
    }

    public void EarlyInit(DependencyResolver resolver)
    {
    }

    public void Initialize(DependencyResolver resolver, bool isClient)
    {
        // Resolvers are captured only on the client. Elsewhere the warning helpers keep a null
        // resolver and skip showing messages.
        if (isClient)
        {
            PipeBlueprintVisibilityPatch.CaptureResolver(resolver);
            PipeConnectorVisibility.CaptureResolver(resolver);
            PipeDepthIndicator.CaptureResolver(resolver);
            PipeUndergroundViewController.Initialize(resolver);
            BuriedPipeDemolitionConfirmationPatch.CaptureResolver(resolver);
            BuriedPipeCopyConfirmationPatch.CaptureResolver(resolver);
            PipeTerrainAreaWarningUi.CaptureResolver(resolver);
            PipeTowerAreaWarningUi.CaptureResolver(resolver);
        }
        Log.Info("[PipeTerrainIgnore] Aktiv: Nur Rohre duerfen das Gelaende durchqueren.");
    }

    public void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> rawConfigData)
    {
    }

    public void Dispose()
    {
        // Removes only the patches registered under this Harmony id, then releases the static UI
        // state.
        m_harmony.UnpatchAll(m_harmony.Id);
        PipeDepthIndicator.Dispose();
        PipeUndergroundViewController.Dispose();
        PipeBlueprintVisibilityPatch.DisposeMaterials();
        BuriedPipeDemolitionConfirmationPatch.Dispose();
        BuriedPipeCopyConfirmationPatch.Dispose();
        PipeTerrainAreaWarningUi.Dispose();
        PipeTowerAreaWarningUi.Dispose();
    }
}

internal static class PipeTerrainRules
{
    /// <summary>
    /// Delegate to the path finder's private computeHeightData. IsInsideTerrain uses it when a
    /// lookup entry is still zero.
    /// </summary>
    private static readonly Func<TransportPathFinder, int, byte>
        ComputeHeightData = AccessTools.MethodDelegate<Func<TransportPathFinder, int, byte>>(
            AccessTools.Method(typeof(TransportPathFinder), "computeHeightData"));

    /// <summary>
    /// A prototype counts as a pipe when its port shape id is the pipe shape. A null prototype is
    /// never a pipe.
    /// </summary>
    internal static bool IsPipe(TransportProto proto)
    {
        return proto != null && proto.PortsShape.Id == Mafi.Base.Ids.IoPortShapes.Pipe;
    }

    internal static bool IsInsideTerrain(TransportPathFinder pathFinder, int nodeIndex,
        byte[] terrainHeightLookup)
    {
        // The low 16 bits hold the node. Bits 0 to 11 are the tile index and bits 12 to 15 are the
        // height. Example: 0x3025 gives tile 37 at height 3.
        nodeIndex &= 0xffff;
        int tileIndex = nodeIndex & 0xfff;
        byte terrainHeight = terrainHeightLookup[tileIndex];
        // A zero entry is treated as not yet filled, so the height is computed through the path
        // finder instead.
        if (terrainHeight == 0)
            terrainHeight = ComputeHeightData(pathFinder, nodeIndex);

        int nodeHeight = nodeIndex >> 12;
        // The node must sit more than one level below the terrain value. With a terrain value of
        // 5, heights 0 to 3 are inside and height 4 is not.
        return nodeHeight < terrainHeight - 1;
    }

    /// <summary>
    /// Returns true as soon as any occupied tile range starts below that tile's lowest
    /// non-colliding height. An empty OccupiedTiles gives false.
    /// </summary>
    internal static bool TrajectoryIntersectsTerrain(
        TransportTrajectory trajectory,
        TerrainManager terrainManager)
    {
        var occupiedTiles = trajectory.OccupiedTiles;
        for (int i = 0; i < occupiedTiles.Length; i++)
        {
            OccupiedTileRange range = occupiedTiles[i];
            TerrainTile tile = terrainManager[(Tile2i)range.Position];
            HeightTilesI lowestAllowedHeight =
                TransportHelper.GetLowestNonCollidingHeight(tile);
            if (range.From < lowestAllowedHeight)
                return true;
        }
        return false;
    }
}

/// <summary>
/// Clears a terrain collision result only for pipe prototypes. Other transports keep the original
/// answer.
/// </summary>
[HarmonyPatch(typeof(TransportPathFinder), "isCollidingWithTerrain")]
internal static class PipePathFinderTerrainPatch
{
    [HarmonyPostfix]
    private static void IgnoreTerrainForPipes(TransportProto ___m_proto, ref bool __result)
    {
        if (__result && PipeTerrainRules.IsPipe(___m_proto))
            __result = false;
    }
}

[HarmonyPatch(typeof(TransportPathFinder), "canBeSupportedByPillar")]
internal static class BuriedPipePathSupportPatch
{
    [HarmonyPrefix]
    private static bool TreatTerrainAsSupportForBuriedPipes(
        TransportPathFinder __instance,
        int nodeIndex,
        TransportProto ___m_proto,
        byte[] ___m_terrainHeightLookup,
        ref bool __result)
    {
        // Non-pipe prototypes and nodes not inside terrain fall through to the original pillar
        // check.
        if (!PipeTerrainRules.IsPipe(___m_proto)
            || !PipeTerrainRules.IsInsideTerrain(__instance, nodeIndex, ___m_terrainHeightLookup))
        {
            return true;
        }

        // For a pipe node inside terrain, the node is reported as supported and the original
        // method is skipped.
        __result = true;
        return false;
    }
}

[HarmonyPatch(typeof(TransportsConstructionHelper), "CheckTerrainCollision")]
internal static class PipeConstructionTerrainPatch
{
    [HarmonyPostfix]
    private static void IgnoreTerrainForPipes(
        TransportTrajectory trajectory,
        ref bool __result)
    {
        // Only turns a false result into true, and only for pipe trajectories. A true result is
        // never changed.
        if (!__result && PipeTerrainRules.IsPipe(trajectory.TransportProto))
            __result = true;
    }
}

/// <summary>
/// Nesting counter marking that pillars are being found for a buried pipe. It is thread-static, so
/// the scope is per thread. Exit stops at zero, so an unmatched Exit cannot make it negative.
/// </summary>
internal static class PipeSupportContext
{
    [ThreadStatic]
    private static int s_depth;

    internal static bool IsActive => s_depth > 0;

    internal static void Enter()
    {
        s_depth++;
    }

    internal static void Exit()
    {
        if (s_depth > 0)
            s_depth--;
    }
}

[HarmonyPatch(typeof(TransportsConstructionHelper), "TryFindPillarsForTrajectory")]
internal static class BuriedPipeConstructionSupportPatch
{
    /// <summary>
    /// Gives ref access to a field on the prototype object. The prototype is shared, so a change is
    /// visible to every reader of it until it is restored.
    /// </summary>
    private static readonly AccessTools.FieldRef<TransportProto, bool>
        NeedsPillarsAtGround = AccessTools.FieldRefAccess<TransportProto, bool>(
            "NeedsPillarsAtGround");

    [HarmonyPrefix]
    private static void LetTerrainSupportBuriedPipeSections(
        TransportTrajectory trajectory,
        TerrainManager ___m_terrainManager,
        out PatchState __state)
    {
        // State is always allocated, so the finalizer gets a non-null object even when nothing was
        // changed.
        __state = new PatchState();
        TransportProto proto = trajectory.TransportProto;
        if (!PipeTerrainRules.IsPipe(proto)
            || !PipeTerrainRules.TrajectoryIntersectsTerrain(trajectory, ___m_terrainManager))
        {
            return;
        }

        // The previous value is saved before the field is cleared, so the finalizer restores
        // exactly what was there.
        ref bool needsPillarsAtGround = ref NeedsPillarsAtGround(proto);
        __state.Proto = proto;
        __state.PreviousNeedsPillarsAtGround = needsPillarsAtGround;
        __state.Applied = true;
        needsPillarsAtGround = false;
        PipeSupportContext.Enter();
    }

    /// <summary>
    /// Harmony runs the finalizer whether or not the original method throws. It restores the flag,
    /// leaves the support context, and returns the exception unchanged so it still propagates.
    /// </summary>
    [HarmonyFinalizer]
    private static Exception? RestorePipePrototype(Exception? __exception, PatchState __state)
    {
        if (__state.Applied && __state.Proto != null)
        {
            NeedsPillarsAtGround(__state.Proto) = __state.PreviousNeedsPillarsAtGround;
            PipeSupportContext.Exit();
            __state.Applied = false;
        }
        return __exception;
    }

    private sealed class PatchState
    {
        internal TransportProto? Proto;
        internal bool PreviousNeedsPillarsAtGround;
        internal bool Applied;
    }
}

[HarmonyPatch(
    typeof(TransportHelper),
    nameof(TransportHelper.IsAtGroundWithNoNeedForPillarBelow))]
internal static class BuriedPipeGroundSupportPatch
{
    [HarmonyPostfix]
    private static void TreatSolidTerrainAsGroundSupport(
        TerrainTile tile,
        HeightTilesI height,
        ref bool __result)
    {
        // Only inside the support context is any height below the tile's lowest non-colliding
        // height treated as ground needing no pillar. Example: a lowest height of 6 and a section
        // at 4 gives true.
        if (!__result && PipeSupportContext.IsActive
            && height < TransportHelper.GetLowestNonCollidingHeight(tile))
        {
            __result = true;
        }
    }
}
