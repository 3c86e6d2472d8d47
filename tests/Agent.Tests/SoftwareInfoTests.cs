/*
 * Tests SoftwareInfoService on a sandbox. It covers uploading, reading, listing and backing up
 * manifests, refusing paths that leave the build root, and hashing Tracking.ini. It also covers
 * creating folders, checking the config path, and reporting SteamVR, bHaptics and Virtual Desktop
 * processes. The helper processes are shell scripts whose file names match the names the watchers
 * look for.
 */
using Agent.Modules.SoftwareInfo;
using Agent.Modules.SteamVR;
using HTTPProtocol.Models.Settings;
using Valve.VR;

namespace Agent.Tests;

public class SoftwareInfoTests
{
    private static SoftwareInfoService NewService(Sandbox sandbox, SteamVRProcessInfo steamVR = null)
    {
        // A SteamVRProcessInfo starts its vrserver watcher when created, so a test that needs
        // vrserver must start the script first and pass the info in.
        steamVR ??= new SteamVRProcessInfo();
        return new SoftwareInfoService(sandbox.NewProcessesService(), sandbox.Settings, new OpenVrApi(), steamVR);
    }

    [Fact]
    public void ManifestsAreUploadedReadListedAndBackedUp()
    {
        using var sandbox = new Sandbox();
        var service = NewService(sandbox);

        // AppPath is relative to the build root and names both game and version folder.
        Assert.True(service.UploadManifest(new ManifestInfo { AppPath = Path.Combine("Quest", "1.4.2"), ArtifactManifest = "{\"BuildVersion\": \"\"}" }));

        Assert.Equal("{\"BuildVersion\": \"\"}", service.GetGameManifest("Quest", "1.4.2"));
        // The list fills BuildVersion from the version folder when the stored value is empty,
        // unlike the single read above.
        Assert.Equal(new[] { "{\"BuildVersion\": \"1.4.2\"}" }, service.GetGameManifestList());
        service.BackupManifest(Path.Combine("Quest", "1.4.2"));
        // The backup copy sits next to the manifest, named Manifest_ plus a suffix.
        Assert.Single(Directory.GetFiles(Path.Combine(sandbox.Builds, "Quest", "1.4.2"), "Manifest_*.json"));
    }

    [Fact]
    public void ManifestPathsOutsideTheBuildRootAreRefused()
    {
        using var sandbox = new Sandbox();
        Directory.CreateDirectory(Path.Combine(sandbox.Root, "Other", "1.0"));
        File.WriteAllText(Path.Combine(sandbox.Root, "Other", "1.0", "Manifest.json"), "{}");
        var service = NewService(sandbox);

        // The ".." would leave the build root, so a read gives null and an upload gives false.
        Assert.Null(service.GetGameManifest(Path.Combine("..", "Other"), "1.0"));
        Assert.False(service.UploadManifest(new ManifestInfo { AppPath = Path.Combine("..", "Other", "1.0"), ArtifactManifest = "{\"x\":1}" }));
        // The file outside the build root stays as it was.
        Assert.Equal("{}", File.ReadAllText(Path.Combine(sandbox.Root, "Other", "1.0", "Manifest.json")));
    }

    [Fact]
    public void TrackingIniHashIsTakenFromTheGameProjectFolder()
    {
        using var sandbox = new Sandbox();
        var build = Path.Combine(sandbox.Builds, "Quest", "2.0", "WindowsNoEditor");
        // An Engine folder sits beside the project folder, and the lookup must pick the folder
        // named like the game.
        Directory.CreateDirectory(Path.Combine(build, "Engine"));
        var config = Directory.CreateDirectory(Path.Combine(build, "Quest", "Saved", "Config", "WindowsNoEditor")).FullName;
        File.WriteAllText(Path.Combine(config, "Tracking.ini"), "  abc\n");
        var service = NewService(sandbox);

        Assert.Equal("900150983CD24FB0D6963F7D28E17F72", service.GetTrackingIniMD5("Quest", "2.0"));
        // A version with no build folder throws DirectoryNotFoundException, which Program turns
        // into 404.
        Assert.Throws<DirectoryNotFoundException>(() => service.GetTrackingIniMD5("Quest", "9.9"));
    }

    [Fact]
    public void TrackingIniIsFoundUnderABuildRootWhosePathSaysEngine()
    {
        // The build root's own path contains Engine, which must not confuse the lookup.
        using var sandbox = new Sandbox("EngineBuilds");
        Directory.CreateDirectory(Path.Combine(sandbox.Builds, "Quest", "2.0", "WindowsNoEditor", "Quest"));

        // Only the computed path is checked here, so the file itself need not exist.
        var path = NewService(sandbox).PathToTrackingIni("Quest", "2.0");

        Assert.Equal(Path.Combine(sandbox.Builds, "Quest", "2.0", "WindowsNoEditor", "Quest", "Saved", "Config", "WindowsNoEditor", "Tracking.ini"), path);
    }

    [Fact]
    public void FoldersAreCreatedAndAFailedOneIsReported()
    {
        using var sandbox = new Sandbox();
        var service = NewService(sandbox);
        var first = Path.Combine(sandbox.Root, "a", "b");
        var second = Path.Combine(sandbox.Root, "c");
        var blocker = Path.Combine(sandbox.Root, "file");
        // A file in the way makes creating a folder beneath it fail.
        File.WriteAllText(blocker, "");

        Assert.True(service.TryCreateFolder(new List<string> { first, second }));
        Assert.True(Directory.Exists(first) && Directory.Exists(second));
        // A single failure makes the whole call false.
        Assert.False(service.TryCreateFolder(new List<string> { Path.Combine(blocker, "sub"), Path.Combine(sandbox.Root, "d") }));
    }

    [Fact]
    public void ConfigPathIsCheckedForAFile()
    {
        using var sandbox = new Sandbox();
        var service = NewService(sandbox);

        // The Sandbox constructor has already saved settings.json there.
        Assert.True(service.CheckConfigPath(Path.Combine(sandbox.Settings.ConfigRoot, "settings.json")));
        Assert.False(service.CheckConfigPath(Path.Combine(sandbox.Root, "missing.json")));
    }

    [Fact]
    public void OpenVrInfoCarriesTheDevicesAndTheSteamVRProcess()
    {
        using var sandbox = new Sandbox();
        // The script runs as a process named vrserver, the name the watcher seeks for
        // vrserver.exe.
        var vrserver = sandbox.Run(sandbox.Script("vrserver", "sleep 30"));
        // Created after the script starts, so the watcher's first check already sees it.
        var steamVR = new SteamVRProcessInfo();
        var service = NewService(sandbox, steamVR);

        var info = service.GetCurrentOpenVrInfo();

        // The tracked devices come from OpenVrApi, which lists three.
        Assert.Equal(3, info.TrackedDevices.Count);
        Assert.Equal(vrserver.Id, info.SteamVrProcess.PID);
        // The descriptor is named SteamVR even though the process is vrserver.
        Assert.Equal("SteamVR", info.SteamVrProcess.Name);
    }

    [Fact]
    public void HelperProcessDescriptorsFollowTheirProcesses()
    {
        using var sandbox = new Sandbox();
        var service = NewService(sandbox);
        var haptics = sandbox.Run(sandbox.Script("BhapticsPlayer", "sleep 30"));
        var streamer = sandbox.Run(sandbox.Script("VirtualDesktop.Streamer", "sleep 30"));

        // Polled because these process-wide watchers check only once a second.
        Assert.True(Sandbox.Eventually(() => service.GetBhapticsPlayerProcessDescriptor()?.PID == haptics.Id));
        Assert.True(Sandbox.Eventually(() => service.GetVirtualDesktopProcessDescriptor()?.PID == streamer.Id));
        haptics.Kill();
        // Once the watcher sees no process after the kill, the descriptor becomes null.
        Assert.True(Sandbox.Eventually(() => service.GetBhapticsPlayerProcessDescriptor() == null));
    }
}
