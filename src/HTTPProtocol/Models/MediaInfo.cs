/*
 * A snapshot of audio devices: for playback and for capture, the current device, the default
 * device and the full list.
 */
namespace HTTPProtocol.Models;

public class MediaInfo
{
    public AudioDeviceInfo CurrentPlaybackDevice { get; set; }
    public AudioDeviceInfo DefaultPlaybackDevice { get; set; }
    public List<AudioDeviceInfo> PlaybackDevices { get; set; }
    public AudioDeviceInfo CurrentCaptureDevice { get; set; }
    public AudioDeviceInfo DefaultCaptureDevice { get; set; }
    public List<AudioDeviceInfo> CaptureDevices { get; set; }
}
