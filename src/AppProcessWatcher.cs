/*
 * Polls for processes named like an executable's file and keeps the first one's id in Model. The
 * constructor checks once at once, so Model is filled before it returns. A timer then repeats the
 * check every second on a pool thread until Dispose. A check raises OnProcessStopped only when an
 * id was seen before and none is now.
 */
using System.Diagnostics;

namespace Agent.Modules;

/// <summary>
/// Watches for a running process named like the file of ExePath, once a second.
/// </summary>
public class AppProcessWatcher : IDisposable
{
    private readonly string _processName;
    private readonly Timer _timer;

    public AppProcessWatcher(string exePath)
    {
        Model = new AppProcessModel { ExePath = exePath };
        // For "vrserver.exe" this gives "vrserver", the name GetProcessesByName matches.
        _processName = Path.GetFileNameWithoutExtension(exePath);
        Check(null);
        _timer = new Timer(Check, null, 1000, 1000);
    }

    public AppProcessModel Model { get; }

    public event EventHandler OnProcessStopped;

    private void Check(object state)
    {
        var processes = Process.GetProcessesByName(_processName);
        var wasSeen = Model.ProcessId.HasValue;
        Model.ProcessId = (uint?)processes.FirstOrDefault()?.Id;
        foreach (var process in processes) process.Dispose();
        if (wasSeen && !Model.ProcessId.HasValue) OnProcessStopped?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() => _timer.Dispose();
}
