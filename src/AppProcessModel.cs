/*
 * An executable's path and, while a matching process is seen, its id.
 */
namespace Agent.Modules;

public class AppProcessModel
{
    public string ExePath { get; set; }
    public uint? ProcessId { get; set; }
}
