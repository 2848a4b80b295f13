/*
 * Holds two static flags shared across the mod; both start false.
 */
namespace PipeTerrainIgnoreMod
{
    internal static class PipeMiningWarningState
    {
        internal static bool IsActive;
        internal static bool IsTowerAreaActive;
    }
}
