/*
 * Launches an external video player on a shuffled, endlessly looping playlist built from a folder
 * named in settings, and closes it on request. Init reads the player path, extra arguments and
 * playlist folder from settings. StartMPVPlayer then kills every process named mpv, rewrites
 * playlist.txt in that folder and starts the player with arguments that point at it. StopPlaylist
 * waits the configured delay and kills processes by the same name, so it stops any mpv instance on
 * the machine, not only one started here.
 */
using System.Diagnostics;
using Agent.Modules.Settings;
using Serilog;

namespace Agent.Modules.LocalMplayer;

public class LocalVideoSurface
{
    private readonly Serilog.ILogger log = Serilog.Log.ForContext(typeof(LocalVideoSurface));
    private readonly SettingsService _settingsService;
    private readonly ProcessesService _processesService;
    private string _path;
    private string _args;
    private string _playlistPath;
    /// <summary>
    /// Delay in seconds used by StopPlaylist. It is read once in the constructor, so a later
    /// settings change has no effect on an existing instance.
    /// </summary>
    private int _delay;
    public LocalVideoSurface(SettingsService settingsService, ProcessesService processesService)
    {
        _settingsService = settingsService;
        _processesService = processesService;
        _delay = settingsService.Settings.Item().DelayBeforeClosePlayer;
    }

    public async Task<string> Init()
    {
        InitMpv();
        return "Started";
    }

    private void InitMpv()
    {
        _path = _settingsService.Settings.Item().LocalSurfaceSettings.MPVPath;
        _args = _settingsService.Settings.Item().LocalSurfaceSettings.MPVstandartArguments;
        _playlistPath = _settingsService.Settings.Item().LocalSurfaceSettings.MPVPlaylistPath;
        StartMPVPlayer();
    }

    private void StartMPVPlayer()
    {
        // Killing old instances first means only one player reads the playlist file while it is
        // being rewritten below.
        CloseOpened();

        using var proc = new Process();
        proc.StartInfo.FileName = _path;
        proc.StartInfo.Arguments = MPVGetVideoArgs();
        proc.StartInfo.UseShellExecute = true;
        proc.StartInfo.RedirectStandardOutput = false;
        proc.Start();
        Serilog.Log.Information("MPV launched with " + proc.StartInfo.Arguments);
    }

    private void SetMPVPlaylist(string path)
    {
        var videos = Directory.GetFiles(path);

        var playlist = new List<string>();

        foreach (string videoPath in videos)
        {
            // Skips the playlist file itself, since it sits in the folder it lists. The test is a
            // substring test on the full path, so any file whose path contains playlist.txt is
            // also left out.
            if (videoPath.Contains("playlist.txt"))
            {
                continue;
            }
            playlist.Add(videoPath);
        }

        var rnd = new Random();
        // Each item is ordered by a fresh random key, which shuffles the list. The query is lazy
        // and only runs when WriteAllLines enumerates it.
        var  randomList = playlist.OrderBy(item => rnd.Next());
        File.WriteAllLines(Path.Combine(path, "playlist.txt"), randomList);
    }

    private string MPVGetVideoArgs()
    {
        SetMPVPlaylist(_playlistPath);
        // For a folder such as D:\Videos and extra arguments -fs, this yields
        // -playlist="D:\Videos\playlist.txt" -loop-playlist=inf -shuffle -fs.
        return $"-playlist=\"{Path.Combine(_playlistPath, "playlist.txt")}\" -loop-playlist=inf  -shuffle  {_args}";
    }

    public async Task<string> StopPlaylist()
    {
        // The delay is in seconds, so a setting of 5 waits 5000 ms before anything is killed.
        await Task.Delay(1000 * _delay);
        CloseOpened();
        return "Mpv was closed";
    }

    private void CloseOpened()
    {
        var procName = "mpv";
        var processes = Process.GetProcessesByName(procName);
        foreach (var p in processes)
        {
            _processesService.KillProcessById(p.Id);
            p.Dispose();
        }
    }
}
