/*
 * Starts and stops a streaming application whose folder, executable, arguments and scene names
 * come from settings. Launch kills every process with the configured process name, then starts a
 * new one. Its arguments are the base arguments plus a --scene option chosen by ShowNameOnStream,
 * and the new process id is stored. Close waits three seconds and then kills that stored id
 * through ProcessesService. Folder, file name, arguments and scene names are read once in the
 * constructor. The scene choice and the process name are read from settings on each call.
 */
using System.Diagnostics;
using Agent.Modules.Settings;

namespace Agent.Modules.OBS;

public class OBS
{
    private readonly Serilog.ILogger log = Serilog.Log.ForContext(typeof(OBS));
    private readonly SettingsService _settingsService;
    private readonly ProcessesService _processesService;
    /// <summary>
    /// Process id from the last successful Launch. It is 0 before then, and it keeps its value
    /// after Close.
    /// </summary>
    private int _procid;
    private string _path;
    private string _obsfilename;
    private string _args;
    private string _withNameScene;
    private string _withoutNameScene;

    public OBS(SettingsService settingsService, ProcessesService processesService)
    {
        _settingsService = settingsService;
        _processesService = processesService;

        _path = _settingsService.Settings.Item().ObsPath;
        _obsfilename = _settingsService.Settings.Item().ObsFilename;
        _args = _settingsService.Settings.Item().ObsArgs;
        _withNameScene = _settingsService.Settings.Item().WithNameSceneName;
        _withoutNameScene = _settingsService.Settings.Item().WithoutNameSceneName;
    }

    public async Task<string> Launch()
    {
        KillCurrentOBS();
        using var proc = new Process();

        var sceneName = _settingsService.Settings.Item().ShowNameOnStream
        ? _withNameScene
        : _withoutNameScene;

        // Double quotes are removed from the scene name so it cannot end the quoted argument
        // early. A null name gives an empty quoted scene. For example, base arguments -x and scene
        // My Scene give -x --scene "My Scene".
        var args = _args + $" --scene \"{sceneName?.Replace("\"", "")}\"";
        try
        {
            // The process starts with its install folder as the working directory, and the
            // executable path is built from that same folder.
            proc.StartInfo.WorkingDirectory = _path;
            proc.StartInfo.FileName = Path.Combine(_path, _obsfilename);
            proc.StartInfo.Arguments = args;
            proc.Start();
            _procid = proc.Id;
            return "OBS started";
        }
        catch (Exception ex)
        {
            log.Error(ex, "OBS start error");
            return "OBS start error";
        }
    }

    public async Task<string> Close()
    {
        // The fixed three-second wait comes before the kill, so the returned task finishes about
        // three seconds after the call.
        await Task.Delay(3 * 1000);
        try
        {
            _processesService.KillProcessById(_procid);
            return "OBS stopped";
        }
        catch (Exception ex)
        {
            log.Error(ex, "OBS start error");
            return "OBS stop error";
        }
    }

    private void KillCurrentOBS()
    {
        var procName = _settingsService.Settings.Item().ObsProcName;
        var processes = Process.GetProcessesByName(procName);
        foreach (var p in processes)
        {
            _processesService.KillProcessById(p.Id);
            p.Dispose();
        }
    }
}
