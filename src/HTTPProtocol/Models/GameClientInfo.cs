/*
 * One game client read from a server log: its IP, roles, ids, last connect and disconnect times,
 * and whether it is gone.
 */
namespace HTTPProtocol.Models;

public class GameClientInfo
{
    public string IP { get; set; }
    public List<Role> Roles { get; set; }
    public List<string> IDs { get; set; }
    public string LastConnectTimestamp { get; set; }
    public string LastDisconnectTimestamp { get; set; }
    public bool Disconnected { get; set; }
}
