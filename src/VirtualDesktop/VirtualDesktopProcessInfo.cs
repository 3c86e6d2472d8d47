/*
 * One process-wide watcher for VirtualDesktop.Streamer processes.
 */
namespace Agent.Modules.VirtualDesktop;

public static class VirtualDesktopProcessInfo
{
    public static AppProcessWatcher Instance { get; } = new("VirtualDesktop.Streamer.exe");
}
