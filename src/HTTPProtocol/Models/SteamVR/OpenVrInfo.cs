/*
 * The SteamVR state that /openvr returns: tracked devices, universe id, last multiverse update and
 * the vrserver process.
 */
using Agent.Models;

namespace HTTPProtocol.Models.SteamVR;

public class OpenVrInfo
{
    public List<TrackedDevice> TrackedDevices { get; set; }
    public ulong CurrentUniverseId { get; set; }
    public DateTime MultiverseLastUpdate { get; set; }
    public ProcessDescriptor SteamVrProcess { get; set; }
}
