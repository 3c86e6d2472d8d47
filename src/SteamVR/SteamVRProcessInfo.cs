/*
 * Holds a vrserver watcher; each new instance starts its own watcher.
 */
namespace Agent.Modules.SteamVR;

public class SteamVRProcessInfo
{
    public AppProcessWatcher Watcher { get; } = new("vrserver.exe");
}
