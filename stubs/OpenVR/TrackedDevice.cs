// Stand-in for the OpenVR runtime's (SteamVR's) model of a tracked device; the runtime can't run here.
namespace Valve.VR.Model;

public class TrackedDevice
{
    public float BatteryValue { get; set; }
    public string DongleSerialNumber { get; set; }
    public uint Index { get; set; }
    public bool IsCharging { get; set; }
    public bool IsTracked { get; set; }
    public string SerialNumber { get; set; }
    public string Type { get; set; }
}
