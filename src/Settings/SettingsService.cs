/*
 * Holds the agent's configuration and a few paths kept alongside it. Setting ConfigRoot creates
 * the folder if needed and builds a new settings component over settings.json in it. Settings
 * therefore stays null until ConfigRoot has been assigned, and every member that reads Settings
 * depends on that order. BuildsRoot accepts a list only after checking each path's drive and
 * creating missing folders. DevconRoot falls back to a devcon folder beside the executable when
 * the setting is blank.
 */
using Agent.Dto;
using HTTPProtocol.Models.Config;

namespace Agent.Modules.Settings;

public class SettingsService
{
    private string _configRoot;
    private List<string> _buildsRoot;
    private bool _isUpdating = false;
    private int _programPort;
    private string _devconRoot;
    private readonly Serilog.ILogger log = Serilog.Log.ForContext(typeof(ProcessRegistry));

    public SettingsService()
    {
    }

    #region Config init

    private void  InitConfig()
    {
        Settings = new ConfigComponent<AgentSettings>(ConfigRoot, "settings.json", "value");
        Settings.Init(new AgentSettings());
    }

    public string ConfigRoot
    {
        get => _configRoot;
        set
        {
            _configRoot = value;
            if (!Directory.Exists(_configRoot)) Directory.CreateDirectory(_configRoot);
            // Assigning ConfigRoot again replaces the Settings component with one bound to the new
            // folder.
            InitConfig();
        }
    }

    public List<string> BuildsRoot
    {
        get => _buildsRoot;
        set
        {
            var validPaths = new List<string>();
            var errors = new List<string>();

            foreach (var path in value)
            {
                // Bad entries are collected rather than thrown, so one bad path does not reject
                // the others.
                if (string.IsNullOrEmpty(path))
                {
                    errors.Add("Path cannot be null or empty.");
                    continue;
                }

                try
                {
                    var fullPath = Path.GetFullPath(path);
                    var driveLetter = Path.GetPathRoot(fullPath);

                    if (string.IsNullOrEmpty(driveLetter))
                    {
                        errors.Add($"Invalid path format: {path}");
                        continue;
                    }

                    // Drive names come in the same form that GetPathRoot gives for a full path,
                    // such as C:\, so the two compare directly without regard to case.
                    if (!DriveInfo.GetDrives().Any(d => d.Name.Equals(driveLetter, StringComparison.OrdinalIgnoreCase)))
                    {
                        errors.Add($"Drive '{driveLetter}' does not exist for path: {path}");
                        continue;
                    }

                    if (!Directory.Exists(fullPath))
                    {
                        Directory.CreateDirectory(fullPath);
                        log.Information($"Created directory: {fullPath}");
                    }

                    validPaths.Add(fullPath);
                }
                catch (Exception ex)
                {
                    errors.Add($"Path '{path}' validation failed: {ex.Message}");
                }
            }

            // When no entry is valid, the previous list is kept rather than replaced with an empty
            // one.
            if (validPaths.Count == 0)
            {
                log.Error($"All paths are invalid. Errors: {string.Join("; ", errors)}");
                return;
            }

            if (errors.Any())
            {
                log.Warning($"Some paths were invalid but {validPaths.Count} were accepted. Errors: {string.Join("; ", errors)}");
            }

            // Only the valid paths are stored, normalized to full paths. For an input of relative,
            // valid path, and empty entry, the result holds one full path and a warning lists the
            // errors.
            _buildsRoot = validPaths;
        }
    }

    public string DevconRoot
    {
        get
        {
            // Only a null or empty setting triggers the default. Otherwise the getter returns the
            // value last assigned through the setter, which is null if nothing was assigned.
            if (Settings.Item().DevconFolderPath == String.Empty || Settings.Item().DevconFolderPath == null)
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devcon");
            return _devconRoot;
        }
        set => _devconRoot = value;
    }

    public int ProgramPort
    {
        get => _programPort;
        set => _programPort = value;
    }

    #endregion Config init

    internal ConfigComponent<AgentSettings> Settings { get; set; }

    internal void UpdateSettings(AgentSettings settings)
    {
        // A call that arrives while an earlier Update is still running returns at once without
        // applying its settings. The finally block clears the flag even when Update throws.
        if (_isUpdating) return;
        try
        {
            _isUpdating = true;
            Settings.Update(settings);
        }
        finally
        {
            _isUpdating = false;
        }
    }


    public bool SaveTalmetiaGlobalSettings(TalmetiaGlobalSettings talmetiaGlobalSettings)
    {
        // The target file is the one named by the global settings path in the current settings.
        // Its JSON is fully replaced with the indented form of the given object.
        var path = Settings.Item().TalmetiaGlobalSettingsPath;

        var jsonTalmetiaGlobalSettings =
            Newtonsoft.Json.JsonConvert.SerializeObject(talmetiaGlobalSettings, Newtonsoft.Json.Formatting.Indented);

        try
        {
            File.WriteAllText(path, jsonTalmetiaGlobalSettings);
            return true;
        }
        catch (IOException ex)
        {
            // Only IOException is caught here and turned into false. Other exceptions, such as one
            // raised by a null or invalid path, reach the caller.
            log.Error("Save TalmetiaGlobalSettings Error " + ex.Message);
            return false;
        }
    }
}
