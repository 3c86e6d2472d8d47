/*
 * Checks that AudioService fills CurrentMediaInfo on its own. One call must then set volume, mute
 * and default on a non-default playback device and save that device to settings.json.
 */
using Agent.Modules;

namespace Agent.Tests;

public class AudioServiceTests
{
    [Fact]
    public void VolumeMuteAndDefaultDeviceAreChangedAndSaved()
    {
        using var sandbox = new Sandbox();
        var agentInfo = new AgentInfoService();
        var audio = new AudioService(sandbox.Settings, agentInfo);
        // The info is filled in the background, so the test polls for up to ten seconds.
        Assert.True(Sandbox.Eventually(() => agentInfo.CurrentMediaInfo != null));
        // Single needs exactly one non-default playback device.
        var other = agentInfo.CurrentMediaInfo.PlaybackDevices.Single(d => !d.IsDefaultDevice);
        other.Volume = 30;
        other.IsMuted = true;
        other.IsDefaultDevice = true;

        Assert.True(audio.UpdateAudioProperties(other, true));

        var media = agentInfo.CurrentMediaInfo;
        Assert.Equal(other.Id, media.CurrentPlaybackDevice.Id);
        Assert.Equal(30, media.CurrentPlaybackDevice.Volume);
        Assert.True(media.CurrentPlaybackDevice.IsMuted);
        Assert.Single(media.PlaybackDevices, d => d.IsDefaultDevice);
        Assert.Equal(other.Id, media.DefaultPlaybackDevice.Id);
        Assert.Contains(other.Id.ToString(), File.ReadAllText(Path.Combine(sandbox.Settings.ConfigRoot, "settings.json")));
    }
}
