/*
 * Answers queries about the local machine and its game builds. It reports tracked-device state
 * from the OpenVR wrapper, descriptors for three helper processes, game manifests and Tracking.ini
 * paths under the build folders listed in settings, and the host's IPv4 address. Each build-folder
 * operation walks every configured base folder and joins caller-supplied path parts onto it. Any
 * result that resolves outside that base is rejected by IsInsideBase. Lookups return the first
 * hit, while UploadManifest writes to every base and, if a write fails, restores the newest
 * timestamped copy made by BackupManifest.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Agent.Models;
using Agent.Modules.Settings;
using Agent.Modules.SteamVR;
using Valve.VR;
using HTTPProtocol.Models.Settings;
using Agent.Modules.VirtualDesktop;
using Agent.Modules.bHaptics;
using IOPath = System.IO.Path;

namespace Agent.Modules.SoftwareInfo;

public class SoftwareInfoService : IDisposable
{
    private readonly ProcessesService _processesService;
    private readonly SettingsService _settingService;
    private readonly OpenVrApi _openVrApi;
    private readonly SteamVRProcessInfo _steamVRProcessInfo;

    private readonly Serilog.ILogger log = Serilog.Log.ForContext(typeof(SoftwareInfoService));

    /// <summary>
    /// File name shared by lookup, backup, upload and restore. Backup and restore build their
    /// Manifest_*.json pattern from this name without its extension.
    /// </summary>
    private readonly string _manifestName = "Manifest.json";

    public SoftwareInfoService(ProcessesService processesService, SettingsService settingService, OpenVrApi openVrApi, SteamVRProcessInfo steamVRProcessInfo)
    {
        _processesService = processesService;
        _settingService = settingService;
        _openVrApi = openVrApi;
        _steamVRProcessInfo = steamVRProcessInfo;
    }

    /// <summary>
    /// Получение текущей информации об OpenVR.
    /// </summary>
    /// <returns>Информация о OpenVR.</returns>
    internal HTTPProtocol.Models.SteamVR.OpenVrInfo GetCurrentOpenVrInfo()
    {
        // Device entries are copied field by field into the transport model. When the wrapper has
        // no device list, the ?. operator leaves TrackedDevices null rather than empty.
        return new HTTPProtocol.Models.SteamVR.OpenVrInfo
        {
            TrackedDevices = _openVrApi.TrackedDevices?.Select(td => new HTTPProtocol.Models.SteamVR.TrackedDevice
            {
                BatteryValue = td.BatteryValue,
                DongleSerialNumber = td.DongleSerialNumber,
                Index = td.Index,
                IsCharging = td.IsCharging,
                IsTracked = td.IsTracked,
                SerialNumber = td.SerialNumber,
                Type = td.Type
            }).ToList(),
            CurrentUniverseId = _openVrApi.CurrentUniverseId,
            MultiverseLastUpdate = _openVrApi.GetMultiverseLastUpdate(),
            SteamVrProcess = GetProcessDescriptor()
        };
    }

    public ProcessDescriptor GetProcessDescriptor()
    {
        // A process id from the watcher counts as running. A descriptor already registered in
        // ProcessesService under the same name wins. Otherwise one is built from the watcher's id
        // and path, and null is returned when there is no id.
        if (_steamVRProcessInfo.Watcher.Model.ProcessId.HasValue)
        {
            if (_processesService.Processes.Values.Any(pd => pd.Name == "SteamVR"))
                return _processesService.ByName("SteamVR");
            return new ProcessDescriptor()
            {
                IsRun = true,
                Name = "SteamVR",
                PID = (int)_steamVRProcessInfo.Watcher.Model.ProcessId.Value,
                Path = _steamVRProcessInfo.Watcher.Model.ExePath
            };
        }
        return null;
    }

    public ProcessDescriptor GetVirtualDesktopProcessDescriptor()
    {
        // Same rule as GetProcessDescriptor, but the watcher data comes from a static singleton
        // instead of an injected object.
        if (VirtualDesktopProcessInfo.Instance.Model.ProcessId.HasValue)
        {
            if (_processesService.Processes.Values.Any(pd => pd.Name == "VirtualDesktop.Streamer"))
                return _processesService.ByName("VirtualDesktop.Streamer");
            return new ProcessDescriptor()
            {
                IsRun = true,
                Name = "VirtualDesktop.Streamer",
                PID = (int)VirtualDesktopProcessInfo.Instance.Model.ProcessId.Value,
                Path = VirtualDesktopProcessInfo.Instance.Model.ExePath
            };
        }
        return null;
    }

    public ProcessDescriptor GetBhapticsPlayerProcessDescriptor()
    {
        // Same rule again for a third process, also read from a static singleton.
        if (BhapticsPlayerProcessInfo.Instance.Model.ProcessId.HasValue)
        {
            if (_processesService.Processes.Values.Any(pd => pd.Name == "BhapticsPlayer"))
                return _processesService.ByName("BhapticsPlayer");
            return new ProcessDescriptor()
            {
                IsRun = true,
                Name = "BhapticsPlayer",
                PID = (int)BhapticsPlayerProcessInfo.Instance.Model.ProcessId.Value,
                Path = BhapticsPlayerProcessInfo.Instance.Model.ExePath
            };
        }
        return null;
    }

    /// <summary>
    /// Получение манифеста игры.
    /// </summary>
    /// <param name="path">Путь до директории игры относительно <see cref="SettingsService.BuildsRoot"/>.</param>
    /// <returns>Содержимое манифеста игры.</returns>
    public string GetGameManifest(string path, string version)
    {
        // For each base, path and version are joined into base\path\version\Manifest.json. For
        // example, D:\Builds with Game and 1.2 gives D:\Builds\Game\1.2\Manifest.json. The first
        // file that exists is returned as raw text, null means none was found, and access errors
        // go to the console and move on to the next base.
        var paths = _settingService.Settings.Item().BuildsPaths;
        foreach (var pathItem in paths)
        {
            try
            {
                var manifestPath = IOPath.Combine(pathItem, path, version, _manifestName);
                if (!IsInsideBase(pathItem, manifestPath))
                {
                    log.Warning($"Manifest path is outside of build path {pathItem}: {manifestPath}");
                    continue;
                }
                if (File.Exists(manifestPath))
                {
                    return File.ReadAllText(manifestPath);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Error accessing {pathItem}: {e.Message}");
            }
        }
        return null;
    }

    /// <summary>
    /// Получение списка всех манифестов игр.
    /// </summary>
    /// <returns>Содержимое манифеста игр.</returns>
    public List<string> GetGameManifestList()
    {
        // The expected layout is base\game\build\Manifest.json, and only those two folder levels
        // are searched. A missing base is logged and skipped. An error on one manifest skips only
        // that manifest, while an error while listing folders skips the rest of that base.
        var paths = _settingService.Settings.Item().BuildsPaths;
        var manifests = new List<string>();

        foreach (var path in paths)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    log.Warning($"Directory '{path}' does not exist. Skipping.");
                    continue;
                }

                var gameDirs = Directory.GetDirectories(path);
                foreach (var gameDir in gameDirs)
                {
                    var buildDirs = Directory.GetDirectories(gameDir);
                    foreach (var buildDir in buildDirs)
                    {
                        var configPath = IOPath.Combine(buildDir, _manifestName);
                        log.Information($"Checking manifest: {configPath}");
                        if (!File.Exists(configPath))
                        {
                            log.Information($"Manifest not found: {configPath}");
                            continue;
                        }

                        try
                        {
                            var manifestContent = File.ReadAllText(configPath);
                            var version = new DirectoryInfo(buildDir).Name;
                            // The build folder's name is written into an empty version field in
                            // the text itself. If the text mentions BuildVersion, an empty
                            // "BuildVersion": "" is filled. Otherwise an empty "Version": "" is
                            // filled. For example, folder 1.0.3 turns "Version": "" into
                            // "Version": "1.0.3". Any other spacing, or a field that already has a
                            // value, is left as is.
                            if (!manifestContent.Contains("BuildVersion"))
                            {
                                manifestContent = manifestContent.Replace("\"Version\": \"\"", "\"Version\": \"" + version + "\"");
                            }
                            else
                            {
                                manifestContent = manifestContent.Replace("\"BuildVersion\": \"\"", "\"BuildVersion\": \"" + version + "\"");
                            }
                            manifests.Add(manifestContent);
                        }
                        catch (Exception ex)
                        {
                            log.Error($"Error processing {configPath}: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error($"Critical error in path {path}: {ex.Message}");
            }
        }
        return manifests;
    }

    /// <summary>
    /// Получение IP адреса.
    /// </summary>
    /// <returns>IP адрес в формате строки.</returns>
    public string GetIpAddress()
    {
        // Returns the first IPv4 address in the order the host entry lists them. If only other
        // address families are present, it returns null.
        var host = Dns.GetHostEntry(Dns.GetHostName());
        foreach (var ip in host.AddressList)
        {
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                return ip.ToString();
            }
        }
        return null;
    }

    /// <summary>
    /// Построение пути до файла Tracking.ini.
    /// </summary>
    /// <param name="gamePath">Путь до директории игры относительно <see cref="SettingsService.BuildsRoot"/>.</param>
    /// <returns>Путь до файла Tracking.ini.</returns>
    /// <exception cref="DirectoryNotFoundException"></exception>
    public string PathToTrackingIni(string gamePath, string build)
    {
        // Builds base\game\build\WindowsNoEditor for each base, then takes that folder's first
        // subfolder whose name lacks Engine. The config folder beneath it is created if missing,
        // so this call changes the disk even when the caller only wants to read. The returned path
        // may point to a file that does not exist yet. If no base yields a path,
        // DirectoryNotFoundException lists each base's reason.
        var paths = _settingService.Settings.Item().BuildsPaths;
        var errors = new List<string>();

        foreach (var basePath in paths)
        {
            try
            {
                var searchPath = IOPath.Combine(basePath, gamePath, build, "WindowsNoEditor");
                if (!IsInsideBase(basePath, searchPath))
                {
                    errors.Add($"Path is outside of build path: {searchPath}");
                    continue;
                }
                if (!Directory.Exists(searchPath))
                {
                    errors.Add($"Base path not found: {searchPath}");
                    continue;
                }

                var subdirs = Directory.GetDirectories(searchPath);
                string validDir = null;

                foreach (var dir in subdirs)
                {
                    // The check ignores case and takes the first suitable folder in GetDirectories
                    // order. With subfolders Engine and MyGame, MyGame is chosen. A project folder
                    // whose own name contains Engine is passed over.
                    if (!IOPath.GetFileName(dir).Contains("Engine", StringComparison.OrdinalIgnoreCase))
                    {
                        validDir = dir;
                        break;
                    }
                }

                if (validDir == null)
                {
                    errors.Add($"No valid directory found in: {searchPath}");
                    continue;
                }

                var configFolder = IOPath.Combine(validDir, "Saved", "Config", "WindowsNoEditor");

                if (!Directory.Exists(configFolder))
                {
                    Directory.CreateDirectory(configFolder);
                }

                var path = IOPath.Combine(configFolder, "Tracking.ini");
                return path;
            }
            catch (Exception ex)
            {
                errors.Add($"Error in path {basePath}: {ex.Message}");
            }
        }

        throw new DirectoryNotFoundException(
            $"Tracking.ini not found in any of the build paths. Errors: {string.Join("; ", errors)}");
    }

    /// <summary>
    /// Получение md5 файла Tracking.ini.
    /// </summary>
    /// <param name="gamepath">Путь до директории игры относительно <see cref="SettingsService.BuildsRoot"/>.</param>
    /// <returns>Hash-код файла Tracking.ini.</returns>
    public string? GetTrackingIniMD5(string gamepath, string? build)
    {
        // When no base yields a folder, PathToTrackingIni throws, and that exception reaches the
        // caller of this method. A path whose file does not exist yet gives null just below.
        var path = PathToTrackingIni(gamepath, build);
        if (path == null)
        {
            return null;
        }

        if (!File.Exists(path))
            return null;

        log.Information(path);
        try
        {
            // The content is trimmed before hashing, so leading or trailing whitespace does not
            // change the result. ASCII encoding turns every non-ASCII character into '?'. The hash
            // is returned as 32 uppercase hex digits with the dashes removed.
            string text = File.ReadAllText(path).Trim();
            using (MD5 md5 = MD5.Create())
            {
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(text);
                byte[] hashBytes = md5.ComputeHash(inputBytes);
                string hash = BitConverter.ToString(hashBytes).Replace("-", "");
                log.Information("hash " + hash);
                return hash;
            }
        }
        catch (Exception ex)
        {
            log.Error(ex.Message);
            return null;
        }
    }

    public void BackupManifest(string path)
    {
        var paths = _settingService.Settings.Item().BuildsPaths;
        // For each base that holds the manifest, a copy named Manifest_ddMMyyyy_HHmmss.json is
        // placed beside it. The count only decides whether the final error is logged, because the
        // method returns nothing.
        var successCount = 0;

        foreach (var basePath in paths)
        {
            var currentFilePath = IOPath.Combine(basePath, path, _manifestName);

            if (!IsInsideBase(basePath, currentFilePath))
            {
                log.Warning($"Manifest path is outside of build path {basePath}: {currentFilePath}");
                continue;
            }

            if (!File.Exists(currentFilePath))
            {
                log.Warning($"Manifest not found: {currentFilePath}");
                continue;
            }

            try
            {
                // A copy made at 14:05:09 gets a name ending in _140509. File.Copy does not
                // overwrite, so a second backup within the same second fails and is logged.
                var date = DateTime.Now.ToString("ddMMyyyy_HHmmss");
                var newFileName = $"{Path.GetFileNameWithoutExtension(_manifestName)}_{date}.json";
                var newFilePath = IOPath.Combine(basePath, path, newFileName);

                File.Copy(currentFilePath, newFilePath);
                log.Information($"Backup created: {newFilePath}");
                successCount++;
            }
            catch (Exception ex)
            {
                log.Error($"Failed to backup {currentFilePath}: {ex.Message}");
            }
        }

        if (successCount == 0)
        {
            log.Error("No valid manifests found for backup.");
        }
    }

    public bool UploadManifest(ManifestInfo manifestInfo)
    {
        // Writes to every base folder and returns true if at least one write succeeded. Paths that
        // resolve outside a base are counted as errors and skipped.
        var paths = _settingService.Settings.Item().BuildsPaths;
        var successCount = 0;
        var errors = new List<string>();

        foreach (var basePath in paths)
        {
            var directoryPath = IOPath.Combine(basePath, manifestInfo.AppPath);
            var filePath = IOPath.Combine(directoryPath, _manifestName);

            if (!IsInsideBase(basePath, filePath))
            {
                errors.Add($"Path: {filePath}, Error: path is outside of build path {basePath}");
                log.Error($"Manifest path is outside of build path {basePath}: {filePath}");
                continue;
            }

            try
            {
                // Missing folders for the app path are created first, so a brand-new app can
                // receive its first manifest.
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                log.Information($"Writing manifest to: {filePath}");
                File.WriteAllText(filePath, manifestInfo.ArtifactManifest);
                successCount++;
                log.Information($"Successfully wrote manifest to: {filePath}");
            }
            catch (Exception ex)
            {
                errors.Add($"Path: {filePath}, Error: {ex.Message}");
                // After a failed write, the manifest is rolled back to its newest backup. If no
                // backup exists, the failure is only logged.
                log.Error($"Error writing manifest to {filePath}: {ex}");

                // Попытка восстановить предыдущую версию
                if (RestorePreviousManifest(filePath))
                {
                    log.Warning($"Restored previous manifest for: {filePath}");
                }
                else
                {
                    log.Error($"Failed to restore manifest for: {filePath}");
                }
            }
        }

        if (successCount > 0)
        {
            log.Information($"{successCount}/{paths.Count} manifests successfully updated");
            return true;
        }

        log.Error($"All {paths.Count} manifest updates failed. Errors: {string.Join("; ", errors)}");
        return false;
    }

    private static bool IsInsideBase(string basePath, string candidatePath)
    {
        try
        {
            // The base gets a trailing separator so that a sibling such as D:\Builds2 does not
            // count as inside D:\Builds. An empty base resolves to the current directory. The
            // comparison ignores case, and any exception while resolving a path gives false.
            var baseFull = IOPath.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            if (!IOPath.EndsInDirectorySeparator(baseFull))
                baseFull += IOPath.DirectorySeparatorChar;
            var candidateFull = IOPath.GetFullPath(candidatePath);
            return candidateFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private bool RestorePreviousManifest(string currentFilePath)
    {
        try
        {
            var directory = Path.GetDirectoryName(currentFilePath);
            // Backups are matched by Manifest_*.json and split at the first underscore, so
            // Manifest_ddMMyyyy_HHmmss yields the stamp ddMMyyyy_HHmmss. They are sorted newest
            // first. Names that fail to parse sort last as DateTime.MinValue.
            var backupFiles = Directory.GetFiles(directory,
                $"{Path.GetFileNameWithoutExtension(currentFilePath)}_*.json")
                .OrderByDescending(f => DateTime.TryParseExact(Path.GetFileNameWithoutExtension(f).Split('_', 2)[1],
                    "ddMMyyyy_HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var stamp) ? stamp : DateTime.MinValue)
                .ToList();

            if (backupFiles.Any())
            {
                var lastBackup = backupFiles.First();
                // The chosen backup overwrites the current file. The backup itself stays in place,
                // so it can be restored again later.
                File.Copy(lastBackup, currentFilePath, overwrite: true);
                return true;
            }
        }
        catch (Exception ex)
        {
            log.Error($"Restore failed for {currentFilePath}: {ex.Message}");
        }
        return false;
    }

    /// <summary>
    /// Проверка пути до файла конфигурации.
    /// </summary>
    /// <param name="path">Проверяемый путь.</param>
    /// <returns>Правильность пути.</returns>
    public bool CheckConfigPath(string path)
    {
        try
        {
            // A folder path or a missing file gives false, and any exception also gives false.
            return File.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns false at once on an empty root or a missing drive, even after earlier roots were
    /// created; otherwise true only when every root was created.
    /// </summary>
    public bool TryCreateFolder(List<string> rootPaths)
    {
        bool allCreated = false;
        bool failed = false;

        foreach (var root in rootPaths)
        {
            if (String.IsNullOrEmpty(root)) return false;
            try
            {
                // The root is taken with its trailing backslash trimmed, so C:\Games gives C:,
                // which is then checked for existence. A relative path has an empty root and makes
                // the method return false.
                var drive = Path.GetPathRoot(root)?.TrimEnd('\\');
                if (drive == null || !Directory.Exists(drive))
                    return false;

                Directory.CreateDirectory(root);
                // The flag turns true at the first success, so an empty list returns false. An
                // exception on a later root sets failed, and the loop still goes on to create the
                // remaining roots.
                allCreated = true;
            }
            catch (Exception ex)
            {
                log.Error($"Failed to create directory: {ex.Message}");
                failed = true;
            }
        }
        return allCreated && !failed;
    }

    #region IDisposable implementation

    /// <summary>
    /// There is nothing to release, so Dispose is empty.
    /// </summary>
    public void Dispose()
    {
    }

    #endregion
}
