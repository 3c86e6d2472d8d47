/*
 * One audio device as sent over HTTP: id, name, volume, mute and default flag.
 */
namespace HTTPProtocol.Models;

public class AudioDeviceInfo
{
    public Guid Id { get; set; }
    public string FullName { get; set; }
    public ushort Volume { get; set; }
    public bool IsMuted { get; set; }
    public bool IsDefaultDevice { get; set; }
}
