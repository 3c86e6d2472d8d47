/*
 * The front for process control. It owns a ProcessRegistry and a CommonProcessBehaviour that
 * receives both the registry and this service. Start, stop and restart pass straight through to
 * the behaviour, and each result is logged with ProcessLogger before it is returned. Processes
 * exposes the registry's live dictionary, so the HTTP layer and tests see changes at once.
 * KillProcessById ends any process by id, registered or not.
 */
using System.Collections.Concurrent;
using Agent.Models;
using Agent.Modules.Processes;
using Agent.Modules.Settings;
using Agent.Modules.SteamVR;
using HTTPProtocol.Helpers;
using HTTPProtocol.Models;
using Serilog;

namespace Agent.Modules;

public class ProcessesService
{
    private readonly ProcessRegistry _registry = new();
    private readonly IProcessBehaviour _behaviour;
    private readonly ILogger log = Log.ForContext<ProcessesService>();

    public ProcessesService(SettingsService settingsService, SteamVRService vrService, SteamVRProcessInfo steamVRProcessInfo)
    {
        // _registry is already set here, because field initializers run before the constructor
        // body.
        _behaviour = new CommonProcessBehaviour(_registry, settingsService, vrService, steamVRProcessInfo, this);
    }

    public ConcurrentDictionary<Guid, ProcessDescriptor> Processes => _registry.Processes;

    public ProcessDescriptor ByName(string name) => _registry.ByName(name);

    public StartProcessResult Start(ProcessDescriptor pd) => Logged("Start", _behaviour.Start(pd));

    public StartProcessResult Stop(ProcessDescriptor pd) => Logged("Stop", _behaviour.Stop(pd));

    public StartProcessResult Restart(ProcessDescriptor pd) => Logged("Restart", _behaviour.Restart(pd));

    public TResult<List<GameClientInfo>> GetGameClientInfos(string appPath, string buildVersion) =>
        _behaviour.GetGameClientInfos(appPath, buildVersion);

    public void KillProcessById(int id)
    {
        log.Information($"Kill process {id}");
        // GetProcessById throws ArgumentException when no process has that id; it is not caught,
        // so it reaches the caller.
        using var process = System.Diagnostics.Process.GetProcessById(id);
        process.Kill();
    }

    private static StartProcessResult Logged(string action, StartProcessResult result)
    {
        // Per ProcessesTests, this goes into a dated *_processes.yaml file under the user data
        // folder.
        ProcessLogger.LogProcess(action, result);
        return result;
    }
}
