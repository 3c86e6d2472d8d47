/*
 * Has no members; it is only passed through to CommonProcessBehaviour.
 */
namespace Agent.Modules.SteamVR;

public class SteamVRService
{
}
