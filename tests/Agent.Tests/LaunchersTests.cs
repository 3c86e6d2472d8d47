/*
 * Runs the OBS and mpv launchers against shell scripts that write their arguments to an args file
 * beside themselves and then sleep. Each test can then read the exact command line, and it checks
 * that closing leaves no process of that name.
 */
using System.Diagnostics;
using Agent.Modules.LocalMplayer;
using Agent.Modules.OBS;

namespace Agent.Tests;

public class LaunchersTests
{
    /// <summary>
    /// echo joins the arguments with spaces and adds a newline; sleep 30 keeps the process alive
    /// long enough to be closed.
    /// </summary>
    private const string RecordArgs = "echo \"$@\" > \"$(dirname \"$0\")/args\"\nsleep 30";

    [Fact]
    public async Task ObsIsLaunchedWithItsSceneAndClosed()
    {
        using var sandbox = new Sandbox();
        sandbox.Script(Path.Combine("obs", "agtobs"), RecordArgs);
        var settings = sandbox.Settings.Settings.Item();
        settings.ObsPath = Path.Combine(sandbox.Root, "obs");
        // The process name matches the script's file name, so the launched process can be found by
        // name.
        settings.ObsFilename = settings.ObsProcName = "agtobs";
        settings.ObsArgs = "--minimize-to-tray";
        settings.WithNameSceneName = "Named";
        settings.WithoutNameSceneName = "Plain";
        settings.ShowNameOnStream = true;
        sandbox.Settings.UpdateSettings(settings);
        var obs = new OBS(sandbox.Settings, sandbox.NewProcessesService());

        Assert.Equal("OBS started", await obs.Launch());

        var args = Path.Combine(sandbox.Root, "obs", "args");
        // The script may not have run yet when Launch returns, so the test waits for a non-empty
        // args file.
        Assert.True(Sandbox.Eventually(() => File.Exists(args) && File.ReadAllText(args) != ""));
        // With ShowNameOnStream true, the WithNameSceneName scene is used, added as --scene after
        // the configured arguments.
        Assert.Equal("--minimize-to-tray --scene Named\n", File.ReadAllText(args));
        Assert.Equal("OBS stopped", await obs.Close());
        Assert.True(Sandbox.Eventually(() => Process.GetProcessesByName("agtobs").Length == 0));
    }

    [Fact]
    public async Task VideoLoopWritesItsPlaylistAndStartsThePlayer()
    {
        using var sandbox = new Sandbox();
        var videos = Directory.CreateDirectory(Path.Combine(sandbox.Root, "videos")).FullName;
        File.WriteAllText(Path.Combine(videos, "a.mp4"), "");
        File.WriteAllText(Path.Combine(videos, "b.mp4"), "");
        // The stale playlist must be replaced, not appended to, and must not list itself.
        File.WriteAllText(Path.Combine(videos, "playlist.txt"), "old");
        var settings = sandbox.Settings.Settings.Item();
        settings.LocalSurfaceSettings.MPVPath = sandbox.Script(Path.Combine("player", "mpv"), RecordArgs);
        settings.LocalSurfaceSettings.MPVPlaylistPath = videos;
        settings.LocalSurfaceSettings.MPVstandartArguments = "--fs";
        sandbox.Settings.UpdateSettings(settings);
        var surface = new LocalVideoSurface(sandbox.Settings, sandbox.NewProcessesService());

        Assert.Equal("Started", await surface.Init());

        var playlist = Path.Combine(videos, "playlist.txt");
        // Order sorts the lines, so the result does not depend on directory listing order.
        Assert.Equal(new[] { Path.Combine(videos, "a.mp4"), Path.Combine(videos, "b.mp4") }, File.ReadAllLines(playlist).Order());
        var args = Path.Combine(sandbox.Root, "player", "args");
        Assert.True(Sandbox.Eventually(() => File.Exists(args) && File.ReadAllText(args) != ""));
        // The expected order is the playlist file, endless looping, shuffle, then the standard
        // arguments.
        Assert.Equal($"-playlist={playlist} -loop-playlist=inf -shuffle --fs\n", File.ReadAllText(args));
        Assert.Equal("Mpv was closed", await surface.StopPlaylist());
        Assert.True(Sandbox.Eventually(() => Process.GetProcessesByName("mpv").Length == 0));
    }
}
