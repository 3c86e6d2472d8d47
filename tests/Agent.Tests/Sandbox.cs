/*
 * Gives each test a fresh temp folder with a config folder and one build root, saved in settings
 * and set as the service's build roots. Script writes runnable shell scripts, and Run starts them
 * and remembers them. Eventually polls a condition, and Dispose kills the remembered processes and
 * deletes the folder.
 */
using System.Diagnostics;
using Agent.Modules;
using Agent.Modules.Settings;
using Agent.Modules.SteamVR;

namespace Agent.Tests;

/// <summary>
/// A temporary folder with a settings file whose one build root lies inside it.
/// </summary>
public sealed class Sandbox : IDisposable
{
    private readonly List<Process> _started = new();

    public Sandbox(string name = "sandbox")
    {
        Root = Directory.CreateTempSubdirectory("agent-").FullName;
        Builds = Path.Combine(Root, name);
        Settings = new SettingsService { ConfigRoot = Path.Combine(Root, "config") };
        var settings = Settings.Settings.Item();
        settings.BuildsPaths = new List<string> { Builds };
        Settings.UpdateSettings(settings);
        // Per SettingsTests this setter creates missing folders, so the build root exists from
        // here on.
        Settings.BuildsRoot = settings.BuildsPaths;
    }

    public string Root { get; }
    public string Builds { get; }
    public SettingsService Settings { get; }

    public ProcessesService NewProcessesService() => new(Settings, new SteamVRService(), new SteamVRProcessInfo());

    /// <summary>Writes an executable shell script; its file name is its process name.</summary>
    public string Script(string path, string body)
    {
        var full = Path.Combine(Root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full));
        File.WriteAllText(full, "#!/bin/sh\n" + body + "\n");
        // Only the owner can read, write and run the file; without the execute bit, Process.Start
        // cannot run it.
        File.SetUnixFileMode(full, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return full;
    }

    public Process Run(string script)
    {
        var process = Process.Start(script);
        _started.Add(process);
        return process;
    }

    /// <summary>
    /// Checks at once, then every 100 ms until the condition holds or time runs out; a timeout
    /// returns false instead of throwing, so callers wrap it in Assert.True.
    /// </summary>
    public static bool Eventually(Func<bool> condition, int seconds = 10)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > until) return false;
            Thread.Sleep(100);
        }
        return true;
    }

    public void Dispose()
    {
        // Only processes started through Run are killed; processes started by the services under
        // test are not tracked here.
        foreach (var process in _started) process.Kill();
        Directory.Delete(Root, true);
    }
}
