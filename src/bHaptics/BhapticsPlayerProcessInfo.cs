/*
 * One process-wide watcher for BhapticsPlayer processes.
 */
namespace Agent.Modules.bHaptics;

public static class BhapticsPlayerProcessInfo
{
    public static AppProcessWatcher Instance { get; } = new("BhapticsPlayer.exe");
}
