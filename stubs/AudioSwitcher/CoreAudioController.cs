// Stand-in for the Windows audio-device library's CoreAudioController and the sound devices it controls:
// two playback devices and one capture device, all active, held in memory.
using AudioSwitcher.AudioApi;

namespace AudioSwitcher.AudioApi.CoreAudio;

public class CoreAudioController
{
    private readonly List<CoreAudioDevice> _devices;

    public CoreAudioController()
    {
        _devices = new List<CoreAudioDevice>
        {
            new(this, new Guid("5a1b6f1e-0000-4000-8000-000000000001"), "Speakers (Stand-in Audio)", DeviceType.Playback),
            new(this, new Guid("5a1b6f1e-0000-4000-8000-000000000002"), "Headphones (Stand-in Audio)", DeviceType.Playback),
            new(this, new Guid("5a1b6f1e-0000-4000-8000-000000000003"), "Microphone (Stand-in Audio)", DeviceType.Capture)
        };
        DefaultPlaybackDevice = _devices[0];
        DefaultCaptureDevice = _devices[2];
    }

    public CoreAudioDevice DefaultPlaybackDevice { get; internal set; }

    public CoreAudioDevice DefaultCaptureDevice { get; internal set; }

    public IEnumerable<CoreAudioDevice> GetDevices(DeviceType type, DeviceState state) =>
        _devices.Where(d => d.DeviceType == type);

    public CoreAudioDevice GetDevice(Guid id) => _devices.FirstOrDefault(d => d.Id == id);
}
