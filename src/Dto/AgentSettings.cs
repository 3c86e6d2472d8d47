/*
 * The agent's saved settings, which SettingsService reads and writes as one object. They cover
 * build roots, audio devices, OBS launch and scene names, the video player and a few paths.
 */
using HTTPProtocol.Models;
using HTTPProtocol.Models.Config;

namespace Agent.Dto;

public class AgentSettings
{
    /// <summary>
    /// Starts as an empty list, so a fresh settings object can take Add without a null check.
    /// </summary>
    public List<string> BuildsPaths { get; set; } = new();
    public AudioDeviceInfo AudioDevice { get; set; }
    public AudioDeviceInfo CaptureDevice { get; set; }
    /// <summary>Milliseconds.</summary>
    public int AudioDeviceChangeDelay { get; set; }
    /// <summary>Seconds.</summary>
    public int DelayBeforeClosePlayer { get; set; }
    /// <summary>
    /// Created by default, so tests can set player fields on fresh settings.
    /// </summary>
    public LocalSurfaceSettings LocalSurfaceSettings { get; set; } = new();
    public string ObsPath { get; set; }
    public string ObsFilename { get; set; }
    public string ObsArgs { get; set; }
    public string ObsProcName { get; set; }
    public string WithNameSceneName { get; set; }
    public string WithoutNameSceneName { get; set; }
    public bool ShowNameOnStream { get; set; }
    public string DevconFolderPath { get; set; }
    public string TalmetiaGlobalSettingsPath { get; set; }
}
