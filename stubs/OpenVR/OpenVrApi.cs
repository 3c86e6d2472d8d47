// Stand-in for the OpenVR runtime (SteamVR), which can't run here: a headset and two controllers in one universe.
using Valve.VR.Model;

namespace Valve.VR;

public class OpenVrApi
{
    private readonly DateTime _multiverseLastUpdate = DateTime.Now;

    public List<TrackedDevice> TrackedDevices { get; } = new()
    {
        new TrackedDevice { Index = 0, Type = "HMD", SerialNumber = "HMD-0", BatteryValue = 1f, IsTracked = true },
        new TrackedDevice { Index = 1, Type = "Controller", SerialNumber = "CTRL-1", DongleSerialNumber = "DONGLE-1", BatteryValue = 0.8f, IsTracked = true },
        new TrackedDevice { Index = 2, Type = "Controller", SerialNumber = "CTRL-2", DongleSerialNumber = "DONGLE-2", BatteryValue = 0.6f, IsCharging = true, IsTracked = true }
    };

    public ulong CurrentUniverseId { get; } = 1;

    public DateTime GetMultiverseLastUpdate() => _multiverseLastUpdate;
}
