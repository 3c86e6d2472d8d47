// Stand-in for the Windows audio-device library's CoreAudioDevice: one in-memory sound device of CoreAudioController.
using AudioSwitcher.AudioApi;

namespace AudioSwitcher.AudioApi.CoreAudio;

public class CoreAudioDevice
{
    private readonly CoreAudioController _controller;
    /// <summary>
    /// Every device starts at volume 50 in this stub, while the library reads each device's actual
    /// level.
    /// </summary>
    private double _volume = 50;

    internal CoreAudioDevice(CoreAudioController controller, Guid id, string fullName, DeviceType type)
    {
        _controller = controller;
        Id = id;
        FullName = fullName;
        DeviceType = type;
    }

    public Guid Id { get; }

    public string FullName { get; }

    internal DeviceType DeviceType { get; }

    /// <summary>0 to 100.</summary>
    public double Volume
    {
        get => _volume;
        set => _volume = Math.Clamp(value, 0, 100);
    }

    public bool IsMuted { get; private set; }

    public bool IsDefaultDevice =>
        this == (DeviceType == DeviceType.Playback ? _controller.DefaultPlaybackDevice : _controller.DefaultCaptureDevice);

    public Task<bool> MuteAsync(bool mute)
    {
        IsMuted = mute;
        return Task.FromResult(true);
    }

    public bool SetAsDefault()
    {
        if (DeviceType == DeviceType.Playback) _controller.DefaultPlaybackDevice = this;
        else _controller.DefaultCaptureDevice = this;
        return true;
    }
}
