// Stand-in for the Windows audio-device library's DeviceType, which is not served on this platform.
namespace AudioSwitcher.AudioApi;

public enum DeviceType
{
    Playback,
    Capture
}
