// Stand-in for the Windows audio-device library's DeviceState, which is not served on this platform.
namespace AudioSwitcher.AudioApi;

public enum DeviceState
{
    Active
}
