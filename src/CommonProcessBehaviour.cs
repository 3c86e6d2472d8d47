/*
 * Starts, stops and restarts external executables described by ProcessDescriptor, keeping a shared
 * ProcessRegistry and a per-descriptor AppProcessWatcher in step. Start resolves relative paths
 * against the configured BuildsPaths, launches the program, replaces any registry entry with the
 * same Name and attaches a watcher whose stop event marks the descriptor not running. Stop removes
 * the descriptor and its watcher before killing the process tree found through WMI, skipping the
 * child whose id matches the watched SteamVR process. GetGameClientInfos reads the newest server
 * log under each build path and merges the clients parsed from them.
 */
using System.Diagnostics;
using System.Management;
using System.Net;
using System.Net.Sockets;
using Agent.Modules.LogParser;
using Agent.Modules.Settings;
using Agent.Modules.SteamVR;
using HTTPProtocol.Helpers;
using HTTPProtocol.Models;
using Serilog;
using Agent.Models;
using SystemProcess = System.Diagnostics.Process;

namespace Agent.Modules;

internal class CommonProcessBehaviour : IProcessBehaviour
{
    private readonly ProcessRegistry _registry;
    private readonly SettingsService _settingsService;
    private readonly SteamVRService _vrService;
    private readonly SteamVRProcessInfo _steamVRProcessInfo;
    private readonly ProcessesService _processesService;
    /// <summary>
    /// Keyed by the descriptor instance Start registered; Stop and OnProcessStopped find watchers
    /// by that key.
    /// </summary>
    private readonly Dictionary<ProcessDescriptor, AppProcessWatcher> _processWatchers = new();
    private readonly ILogger log = Log.ForContext<CommonProcessBehaviour>();

    public CommonProcessBehaviour(ProcessRegistry registry, SettingsService settingsService, SteamVRService vrService, SteamVRProcessInfo steamVRProcessInfo, ProcessesService processesService)
    {
        _settingsService = settingsService;
        _registry = registry;
        _vrService = vrService;
        _steamVRProcessInfo = steamVRProcessInfo;
        _processesService = processesService;
    }

    public StartProcessResult Restart(ProcessDescriptor pd)
    {
        var stopResult = Stop(pd);
        // Restarts only when Stop reports no error; Stop logs kill failures without reporting
        // them, so a descriptor whose PID no longer exists is still started again.
        if (stopResult.Error == StartProcessError.None && string.IsNullOrEmpty(stopResult.ErrorText)) return Start(stopResult?.ProcessDescriptor, true);
        return stopResult;
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that id; any other exception
    /// reaches the caller.
    /// </summary>
    public static bool IsRunning(int pid)
    {
        try
        {
            SystemProcess.GetProcessById(pid);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public StartProcessResult Start(ProcessDescriptor pd, bool startWatcher = true)
    {
        try
        {
            log.Information("Prepare to start process " + pd.AppName + " " + pd.Path);
            log.Information($"UseShellExecute is {pd.UseShellExecute}");
            var fullFilePath = pd.Path;
            var fileExist = File.Exists(fullFilePath);
            // The search runs only for a relative path not found from the current directory; a
            // missing absolute path goes straight to FileNotFoundException.
            if (!fileExist && !Path.IsPathRooted(pd.Path))
            {
                log.Information("File not found at specified path. Searching in Agent's BuildsPaths...");
                var paths = _settingsService.Settings.Item().BuildsPaths;
                if (paths == null || !paths.Any())
                {
                    log.Error("BuildsPaths configuration is missing or empty");
                }

                // The first listed build path that contains the file wins and overwrites pd.Path.
                // Example: BuildsPaths D:\A and E:\B with pd.Path Game\Game.exe check
                // D:\A\Game\Game.exe, then E:\B\Game\Game.exe. A null or empty list only logs and
                // falls through to the not-found error.
                foreach (var path in paths ?? new List<string>())
                {
                    var combinedPath = Path.Combine(path, pd.Path);
                    // Assigned before the check so that, after the break, fullFilePath holds the
                    // found path used for the launch and the watcher.
                    fullFilePath = combinedPath;
                    log.Debug("Checking path: " + combinedPath);

                    if (File.Exists(combinedPath))
                    {
                        pd.Path = combinedPath;
                        fileExist = true;
                        log.Information("Found file at: " + combinedPath);
                        break;
                    }
                }
            }

            if (!fileExist)
            {
                throw new FileNotFoundException("File not found: " + pd.Path);
            }
            // The using block releases only this Process object when Start returns; the launched
            // program keeps running. The working directory is the executable's own folder.
            using var process = new SystemProcess
            {
                StartInfo =
                {
                    UseShellExecute = pd.UseShellExecute,
                    WorkingDirectory = Path.GetDirectoryName(fullFilePath),
                    FileName = fullFilePath,
                    Arguments = pd.Args,
                }
            };
            log.Information("Starting process " + pd.AppName + " " + fullFilePath); 
            // The lock check only logs; the launch goes ahead either way.
            if (IsFileLocked(fullFilePath))
            {
                log.Error("FILE IS LOCKED");
            }
            process.Start();

            log.Information($"Process {pd.AppName} {fullFilePath} started with {process.Id} PID");
            pd.PID = process.Id;
            pd.IsRun = IsRunning(process.Id);

            // A GUID is assigned only when the caller left it empty, so a restarted descriptor
            // keeps its GUID.
            if (pd.GUID.Equals(Guid.Empty)) pd.GUID = Guid.NewGuid();
            try
            {
                // Найти запись для этого Name - если есть и запущается новый пид, то удалить старую запись
                var existing =  _registry.ByName(pd.Name);
                // A relaunch under the same Name replaces the earlier registry entry and
                // unsubscribes and disposes its watcher; failures here are logged and the new
                // descriptor is still added.
                if (existing != null)
                {
                    _registry.Remove(existing);
                    if (_processWatchers.Remove(existing, out var oldWatcher))
                    {
                        oldWatcher.OnProcessStopped -= OnProcessStopped;
                        oldWatcher.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error removing old process descriptor for " + pd.Name);
            }

            log.Information($"Try add process {pd.AppName} {fullFilePath} to registry");
            _registry.Add(pd);
            log.Information($"Process {pd.AppName} {pd.PID} added to registry");

            if (startWatcher)
            {
                // The watcher is built from the executable path and its stop event clears IsRun;
                // with startWatcher false the descriptor is registered without one.
                var watcher = new AppProcessWatcher(fullFilePath);
                watcher.OnProcessStopped += OnProcessStopped;
                _processWatchers[pd] = watcher;
            }

            var result = new StartProcessResult()
            {
                ProcessDescriptor = pd,
            };

            return result;
        }
        catch (FileNotFoundException fileNotFoundEx)
        {
            log.Error(fileNotFoundEx, "Error starting process, file " + pd?.Path + " not found");
            var result = new StartProcessResult()
            {
                ProcessDescriptor = pd,
                ErrorText = fileNotFoundEx.Message,
                Error = StartProcessError.FileNotFound
            };

            return result;
        }
        catch (Exception ex)
        {
            // Every other failure, including one from process.Start, becomes an Undefined error
            // carrying the exception message.
            log.Error(ex, "Error starting process " + pd?.Path);
            var result = new StartProcessResult()
            {
                ProcessDescriptor = pd,
                ErrorText = ex.Message,
                Error = StartProcessError.Undefined
            };

            return result;
        }
    }
    /// <summary>
    /// Opens the file for reading with FileShare.None; any failure, including denied access or a
    /// missing file, counts as locked.
    /// </summary>
    private bool IsFileLocked(string path)
    {
        try
        {
            using var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None);
            log.Information("File is accessible");
            return false;
        }
        catch(Exception ex)
        {
            log.Error(ex, "File is locked");
            return true;
        }
    }

    /// <summary>
    /// Depth-first: each child's descendants are killed before the child, and all children before
    /// the parent. A child whose id equals the watched SteamVR process id is skipped together with
    /// everything under it.
    /// </summary>
    private void KillProcessAndChildren(SystemProcess process)
    {
        try
        {
            log.Information("Try get child processes of " + process.ProcessName);
            var childProcesses = GetChildProcesses(process);
            log.Information($"{childProcesses.Count} childs found of {process.ProcessName}");
            foreach (var childProcess in childProcesses)
            {
                if (childProcess.Id == _steamVRProcessInfo.Watcher.Model.ProcessId)
                    continue;
                
                KillProcessAndChildren(childProcess);
                
                KillProcessSafe(childProcess);
            }
            foreach (var childProcess in childProcesses) childProcess.Dispose();

            KillProcessSafe(process);
        }
        catch (Exception ex)
        {
            log.Error(ex, "Error killing process " + process.ProcessName);
        }
    }

    /// <summary>
    /// Kills through ProcessesService first, then uses Process.Kill if the id still exists; errors
    /// are logged, not thrown, so one failure does not halt the rest of the tree.
    /// </summary>
    private void KillProcessSafe(SystemProcess process)
    {
        try
        {
            log.Information("Kill process " + process.ProcessName);
            _processesService.KillProcessById(process.Id);
            
            if(IsRunning(process.Id))
            {
                log.Information("Process " + process.ProcessName + " still running. Kill process again");
                process.Kill();
            }
        }
        catch (Exception ex)
        {
            log.Error(ex, "Error killing process " + process.ProcessName);
        }
    }

    private static IList<SystemProcess> GetChildProcesses(SystemProcess process)
    {
        try
        {
            // WMI lists processes whose ParentProcessID is this process; a child that exits before
            // GetProcessById finds it becomes null and is filtered out.
            using var searcher = new ManagementObjectSearcher($"Select * From Win32_Process Where ParentProcessID={process.Id}");
            using var children = searcher.Get();
            var childProcesses = children
                .Cast<ManagementObject>()
                .Select(mo =>
                {
                    try
                    {
                        return SystemProcess.GetProcessById(Convert.ToInt32(mo["ProcessID"]));
                    }
                    catch (ArgumentException)
                    {
                        return null;
                    }
                })
                .Where(child => child != null)
                .ToList();
    
            return childProcesses;
        }
        catch (ManagementException e)
        {
            // A failed query yields an empty list, so only the parent itself is killed.
            Log.Error(e, "WMI error getting child processes");
            return new List<SystemProcess>();
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Error getting child processes");
            return new List<SystemProcess>();
        }
    }

    /// <summary>
    /// Removes the descriptor from the registry and detaches its watcher before killing, so the
    /// deliberate kill does not reach OnProcessStopped.
    /// </summary>
    public StartProcessResult Stop(ProcessDescriptor pd)
    {
        try
        {
            log.Information($"Try to remove descriptor from registry {pd.AppName} {pd.Name} {pd.Path}");
            _registry.Remove(pd);
            log.Information($"Descriptor from registry removed {pd.AppName} {pd.Name} {pd.Path}");

            if (_processWatchers.TryGetValue(pd, out var watcher))
            {
                watcher.OnProcessStopped -= OnProcessStopped;
                watcher.Dispose();
                _processWatchers.Remove(pd);
            }

            try
            {
                log.Information($"Getting process by ID {pd.PID}");
                // If the PID no longer exists this throws; the error is logged and Stop still
                // marks the descriptor stopped and returns a result with no error.
                using var process = SystemProcess.GetProcessById(pd.PID);
                log.Information($"Try to kill process {process.ProcessName} {pd.Name} {pd.Path}");

                KillProcessAndChildren(process);


            }
            catch (Exception ex)
            {
                log.Error(ex, "Error stopping process " + pd?.Path);
            }

            pd.IsRun = false;

            var result = new StartProcessResult()
            {
                ProcessDescriptor = pd,
            };

            return result;
        }
        catch (Exception ex)
        {
            log.Error(ex, "Error stopping process " + pd?.Path);
            // Unlike Start, the error text here is the full exception string, including the stack
            // trace.
            var result = new StartProcessResult()
            {
                ProcessDescriptor = pd,
                ErrorText = ex.ToString(),
                Error = StartProcessError.Undefined
            };

            return result;
        }
    }

    private void OnProcessStopped(object sender, EventArgs e)
    {
        // Reverse lookup over the watcher map; when no entry matches, FirstOrDefault yields a
        // default pair whose Key is null.
        var watcher = sender as AppProcessWatcher;
        if (watcher?.Model?.ExePath != null)
        {
            var pd = _processWatchers.FirstOrDefault(pair => pair.Value == watcher).Key;
            if (pd != null)
            {
                try
                {
                    // The descriptor stays in the registry and keeps its watcher; only IsRun is
                    // cleared and the entry updated.
                    pd.IsRun = false;
                    _registry.Update(pd);
                }
                catch (Exception ex)
                {
                    log.Error(ex, "Error updating process descriptor in registry");
                }
            }
        }
    }

    /// <summary>
    /// Returns the first IPv4 address the DNS host entry lists for this machine, or an empty string
    /// when there is none.
    /// </summary>
    private static string GetLocalIPAddress()
    {
        var host = Dns.GetHostEntry(Dns.GetHostName());
        foreach (var ip in host.AddressList)
        {
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                return ip.ToString();
            }
        }
        return string.Empty;
    }

    private string GetLatestServerLogPath(string buildPath, string appPath, string buildVersion)
    {
        try
        {
	        appPath = Path.Combine(buildPath, appPath);
	        string gameName = Path.GetFileNameWithoutExtension(appPath);
		
	        // Strips Server and -Win64-Shipping from the executable name to get the game folder
	        // name, and FindLastIndex takes the deepest path part equal to it, ignoring case.
	        // Example: build D:\Builds with MyGame\Binaries\Win64\MyGameServer-Win64-Shipping.exe
	        // gives MyGame, then D:\Builds\MyGame\Saved\Logs.
	        gameName = gameName.Replace("Server", "").Replace("-Win64-Shipping", "").Trim();
            // 1. Разделяем и ищем game name в appPath
            var directoryParts = appPath.Split(Path.DirectorySeparatorChar);
            int gameDirIndex = Array.FindLastIndex(directoryParts, part => part.Equals(gameName, StringComparison.OrdinalIgnoreCase));

            if (gameDirIndex == -1)
            {
                log.Error("Game name not found in appPath.");
                // Only a name miss falls back to searching up to three levels under the
                // executable's folder; a missing or empty Saved\Logs returns null below.
                return FindLogsInNearbyDirectories(Path.GetDirectoryName(appPath), 3);
            }

            // 2. Поиск в Saved/Logs игровой папки
            string gameDirPath = string.Join(Path.DirectorySeparatorChar.ToString(), directoryParts.Take(gameDirIndex + 1));
            string logPath = Path.Combine(gameDirPath, "Saved", "Logs");

            var logDirectory = new DirectoryInfo(logPath);
            if (logDirectory.Exists)
            {
                var logFiles = logDirectory.GetFiles();
                if (logFiles.Any())
                {
                    // Newest file by last write time, whatever its extension.
                    return logFiles.OrderByDescending(f => f.LastWriteTime).First().FullName;
                }
            }
        }
        catch (Exception ex)
        {
            log.Error(ex, "Error getting latest server log path");
        }

        return null;
    }

    /// <summary>
    /// Pre-order depth-first search: each subfolder's Logs folder is checked before recursing with
    /// depth - 1, and the first hit in Directory.GetDirectories order is returned. With depth 3,
    /// Logs folders in subfolders up to three levels below basePath are checked.
    /// </summary>
    private string FindLogsInNearbyDirectories(string basePath, int depth)
    {
        if (depth <= 0)
            return null;

        try
        {
            foreach (string dir in Directory.GetDirectories(basePath))
            {
                // Поиск Logs
                string logsPath = Path.Combine(dir, "Logs");
                if (Directory.Exists(logsPath))
                {
                    var logFiles = Directory.GetFiles(logsPath);
                    if (logFiles.Any())
                    {
                        return logFiles.OrderByDescending(f => new FileInfo(f).LastWriteTime).First();
                    }
                }
                
                // Рекурсивный поиск в других папках
                string logsInNearbyDir = FindLogsInNearbyDirectories(dir, depth - 1);
                if (logsInNearbyDir != null) 
                    return logsInNearbyDir;
            }
        }
        catch (Exception ex)
        {
            // An error aborts only this level's scan; the caller gets null and moves on to its
            // next folder.
            log.Error(ex, "Error finding logs in nearby directories");
        }
        return null;
    }
    
    public TResult<List<GameClientInfo>> GetGameClientInfos(string appPath, string buildVersion)
    {
        
        var paths = _settingsService.Settings.Item().BuildsPaths;
        var allClients = new List<GameClientInfo>();
        var errors = new List<string>();
        // Holds resolved log paths already parsed, so two build paths that lead to the same file
        // contribute its clients once.
        var readLogs = new HashSet<string>();

        // Собираем данные со всех источников
        foreach (var buildPath in paths)
        {           
            var latestLog = GetLatestServerLogPath(buildPath, appPath, buildVersion);
            if (string.IsNullOrEmpty(latestLog))
            {
                errors.Add($"Log not found in path: {buildPath}");
                continue;
            }
            // A repeated log is skipped without adding to errors.
            if (!readLogs.Add(latestLog)) continue;

            try
            {
                var clients = GameLogParser.GetGameClientInfo(latestLog);
                if (clients == null || clients.Count == 0)
                {
                    errors.Add($"No client info in log: {latestLog}");
                    continue;
                }

                allClients.AddRange(clients);
            }
            catch (Exception ex)
            {
                // A parse failure is recorded and the remaining build paths are still read.
                errors.Add($"Error parsing log {latestLog}: {ex.Message}");
            }
        }

        // Формируем результат
        if (allClients.Count == 0)
        {
            // Example: with two build paths, one without a log and one whose log has no clients,
            // the message lists both errors joined by "; ".
            return new TResult<List<GameClientInfo>>
            {
                Success = false,
                Message = $"No valid data found. Errors: {string.Join("; ", errors)}"
            };
        }

        // With at least one client found, the collected errors are discarded.
        return new TResult<List<GameClientInfo>> 
        { 
            Success = true, 
            Result = allClients 
        };

        
    }
}
