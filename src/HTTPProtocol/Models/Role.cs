/*
 * Client roles, as a game log names them, for example clienttype=Spectator.
 */
namespace HTTPProtocol.Models;

public enum Role
{
    Player,
    Spectator,
    Operator
}
