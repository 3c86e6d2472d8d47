/*
 * Drives ProcessesService with shell scripts under the sandbox's build root. It covers a full
 * start, restart and stop cycle with its YAML log, a process that ends by itself, and reading game
 * clients from a build's newest log. The scripts sleep so that each process stays up while the
 * test checks it.
 */
using System.Diagnostics;
using Agent.Models;
using Agent.Modules;

namespace Agent.Tests;

public class ProcessesTests
{
    [Fact]
    public void AProgramUnderABuildRootIsStartedRegisteredLoggedStoppedAndRestarted()
    {
        using var sandbox = new Sandbox();
        // Points the user data folder at the sandbox, so the dated process log is written there
        // and found below.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", sandbox.Root);
        sandbox.Script(Path.Combine(sandbox.Builds, "Game", "agtgame"), "sleep 30");
        var service = sandbox.NewProcessesService();

        // The Path is relative, so it resolves against the build root; Name is what ByName later
        // finds.
        var started = service.Start(new ProcessDescriptor { Name = "Game", AppName = "Game", Path = Path.Combine("Game", "agtgame") });

        Assert.Equal(StartProcessError.None, started.Error);
        var pd = started.ProcessDescriptor;
        Assert.True(pd.IsRun);
        Assert.Equal("agtgame", Process.GetProcessById(pd.PID).ProcessName);
        // Same: the registry holds the very descriptor that was returned, not a copy.
        Assert.Same(pd, service.ByName("Game"));
        var log = Directory.GetFiles(sandbox.Root, "*_processes.yaml", SearchOption.AllDirectories).Single();
        // The log is named by today's date in yyyy.MM.dd form.
        Assert.EndsWith(DateTime.Now.ToString("yyyy.MM.dd") + "_processes.yaml", log);
        Assert.Contains(pd.GUID.ToString(), File.ReadAllText(log));

        // Acts like a descriptor that came back over HTTP: a new object with only GUID, name, path
        // and PID, so Restart must work from these alone.
        var sentBack = new ProcessDescriptor { GUID = pd.GUID, Name = pd.Name, Path = pd.Path, PID = pd.PID };
        var restarted = service.Restart(sentBack);
        Assert.Equal(StartProcessError.None, restarted.Error);
        // The old process must end, and the new one gets another PID while keeping the GUID as the
        // registry's only entry.
        Assert.True(Sandbox.Eventually(() => !CommonProcessBehaviour.IsRunning(pd.PID)));
        Assert.NotEqual(pd.PID, restarted.ProcessDescriptor.PID);
        Assert.Equal(pd.GUID, Assert.Single(service.Processes.Values).GUID);

        var stopped = service.Stop(restarted.ProcessDescriptor);
        // Stopping marks the descriptor not running and removes it from the registry.
        Assert.False(stopped.ProcessDescriptor.IsRun);
        Assert.Empty(service.Processes);
        Assert.True(Sandbox.Eventually(() => !CommonProcessBehaviour.IsRunning(restarted.ProcessDescriptor.PID)));
        Assert.Contains("Restart", File.ReadAllText(log));

        // A path that leads to no file gives FileNotFound rather than an exception.
        var missing = service.Start(new ProcessDescriptor { Name = "Missing", Path = "nowhere" });
        Assert.Equal(StartProcessError.FileNotFound, missing.Error);
    }

    [Fact]
    public void AProcessThatExitsByItselfIsMarkedNotRunning()
    {
        using var sandbox = new Sandbox();
        var script = sandbox.Script(Path.Combine(sandbox.Builds, "agtquick"), "sleep 2");
        var service = sandbox.NewProcessesService();

        var pd = service.Start(new ProcessDescriptor { Name = "Quick", Path = script }).ProcessDescriptor;

        Assert.True(pd.IsRun);
        // Reads by GUID from the registry: the exit watcher must update the stored descriptor once
        // the two-second sleep ends.
        Assert.True(Sandbox.Eventually(() => !service.Processes[pd.GUID].IsRun));
    }

    [Fact]
    public void GameClientsAreReadFromTheNewestServerLog()
    {
        using var sandbox = new Sandbox();
        var game = Path.Combine(sandbox.Builds, "Arena", "1.0", "WindowsNoEditor", "Arena");
        var logs = Directory.CreateDirectory(Path.Combine(game, "Saved", "Logs")).FullName;
        // old.log names another IP and is dated an hour back, so only the newer Arena.log must
        // count.
        File.WriteAllText(Path.Combine(logs, "old.log"), Connect("10.0.0.9"));
        File.SetLastWriteTime(Path.Combine(logs, "old.log"), DateTime.Now.AddHours(-1));
        File.WriteAllText(Path.Combine(logs, "Arena.log"), Connect("10.0.0.5") +
            "[2024.05.01-18.30.13:000][113]LogGame: | IP 10.0.0.5 | Name Bob | ID bob-7\n" +
            "[2024.05.01-18.30.14:000][114]LogGame: Login clienttype=Spectator id=bob-7\n");

        var settings = sandbox.Settings.Settings.Item();
        // A second build root in the settings must not stop the lookup.
        settings.BuildsPaths.Add(Path.Combine(sandbox.Root, "more"));
        sandbox.Settings.UpdateSettings(settings);
        var service = sandbox.NewProcessesService();
        // The server executable's path inside the build, from which the game's Saved/Logs folder
        // is reached.
        var server = Path.Combine("Arena", "1.0", "WindowsNoEditor", "Arena", "Binaries", "Win64", "ArenaServer.exe");

        // The same build is looked up once by a path relative to the build root and once by a full
        // path.
        foreach (var appPath in new[] { server, Path.Combine(sandbox.Builds, server) })
        {
            var result = service.GetGameClientInfos(appPath, "1.0");

            Assert.True(result.Success);
            var client = Assert.Single(result.Result);
            Assert.Equal("10.0.0.5", client.IP);
            Assert.Equal(new[] { "bob-7" }, client.IDs);
            Assert.Equal(new[] { HTTPProtocol.Models.Role.Spectator }, client.Roles);
            // The last line is a login, not a cleanup, so the client counts as connected.
            Assert.False(client.Disconnected);
        }
    }

    private static string Connect(string ip) =>
        $"[2024.05.01-18.30.12:345][112]LogNet: AddClientConnection: Added client connection: [UNetConnection] RemoteAddr: {ip}:7777, Name: IpConnection_1\n";

}
