/*
 * The agent's entry point: it logs to the console, builds each service once by hand and shares
 * them. It then serves them over HTTP on all interfaces, on the port given as the first
 * command-line argument or 5000. The routes fall into groups: software and manifest info,
 * settings, processes, audio, OBS and the video player. Most routes hand a service method straight
 * to the framework, which binds query string and JSON body parameters.
 */
using Agent.Models;
using Agent.Modules;
using Agent.Modules.LocalMplayer;
using Agent.Modules.OBS;
using Agent.Modules.Settings;
using Agent.Modules.SoftwareInfo;
using Agent.Modules.SteamVR;
using HTTPProtocol.Models;
using HTTPProtocol.Models.Config;
using HTTPProtocol.Models.Settings;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Serilog;
using Valve.VR;

Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
// From here on, relative paths resolve against the program folder, whatever folder it was started
// from.
Directory.SetCurrentDirectory(AppContext.BaseDirectory);

// int.Parse throws on a first argument that is not a number, which stops start-up.
var settingsService = new SettingsService
{
    ConfigRoot = AppContext.BaseDirectory,
    ProgramPort = args.Length > 0 ? int.Parse(args[0]) : 5000
};
// Settings are read first, and their build roots are handed to BuildsRoot; per SettingsTests, that
// setter drops empty entries and creates missing folders.
settingsService.BuildsRoot = settingsService.Settings.Item().BuildsPaths;

var agentInfoService = new AgentInfoService();
// This single instance, and with it a single vrserver watcher, is shared by the process and
// software-info services.
var steamVRProcessInfo = new SteamVRProcessInfo();
var processesService = new ProcessesService(settingsService, new SteamVRService(), steamVRProcessInfo);
var softwareInfoService = new SoftwareInfoService(processesService, settingsService, new OpenVrApi(), steamVRProcessInfo);
var audioService = new AudioService(settingsService, agentInfoService);
var obs = new OBS(settingsService, processesService);
var videoSurface = new LocalVideoSurface(settingsService, processesService);

var app = WebApplication.Create();

app.MapGet("/ip", softwareInfoService.GetIpAddress);
app.MapGet("/openvr", softwareInfoService.GetCurrentOpenVrInfo);
app.MapGet("/virtualdesktop", softwareInfoService.GetVirtualDesktopProcessDescriptor);
app.MapGet("/bhaptics", softwareInfoService.GetBhapticsPlayerProcessDescriptor);
app.MapGet("/manifests", softwareInfoService.GetGameManifestList);
// A manifest that is found goes out as raw JSON text; a null result becomes 404.
app.MapGet("/manifest", (string path, string version) =>
    softwareInfoService.GetGameManifest(path, version) is { } manifest
        ? Results.Content(manifest, "application/json")
        : Results.NotFound());
app.MapPost("/manifest", (ManifestInfo manifestInfo) => softwareInfoService.UploadManifest(manifestInfo));
app.MapPost("/manifest/backup", (string path) => softwareInfoService.BackupManifest(path));
app.MapGet("/trackingini", (string path, string build) =>
{
    try
    {
        // Only a missing build folder becomes 404; any other exception escapes this handler.
        return Results.Ok(softwareInfoService.GetTrackingIniMD5(path, build));
    }
    catch (DirectoryNotFoundException ex)
    {
        return Results.NotFound(ex.Message);
    }
});
app.MapGet("/configpath", softwareInfoService.CheckConfigPath);
app.MapPost("/folders", softwareInfoService.TryCreateFolder);
app.MapPost("/globalsettings", async (HttpRequest request) =>
{
    // The body is parsed with Newtonsoft because TalmetiaGlobalSettings keeps its members through
    // Newtonsoft's JsonExtensionData, which the framework's System.Text.Json binding ignores.
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    return settingsService.SaveTalmetiaGlobalSettings(Newtonsoft.Json.JsonConvert.DeserializeObject<TalmetiaGlobalSettings>(body));
});

// Returns the registry's live values, serialized when the response is written.
app.MapGet("/processes", () => processesService.Processes.Values);
app.MapPost("/processes/start", (ProcessDescriptor pd) => processesService.Start(pd));
app.MapPost("/processes/stop", (ProcessDescriptor pd) => processesService.Stop(pd));
app.MapPost("/processes/restart", (ProcessDescriptor pd) => processesService.Restart(pd));
app.MapGet("/clients", processesService.GetGameClientInfos);

app.MapGet("/audio", () => agentInfoService.CurrentMediaInfo);
app.MapPost("/audio", (AudioDeviceInfo adi, bool isPlayback) => audioService.UpdateAudioProperties(adi, isPlayback));
// The task from Play is discarded, so the response does not wait for playback.
app.MapPost("/audio/play", () => { _ = audioService.Play(); });
app.MapPost("/audio/stop", audioService.Stop);

app.MapPost("/obs/launch", obs.Launch);
app.MapPost("/obs/close", obs.Close);
app.MapPost("/video/start", videoSurface.Init);
app.MapPost("/video/stop", videoSurface.StopPlaylist);

// The * binds every network interface.
app.Run($"http://*:{settingsService.ProgramPort}");
