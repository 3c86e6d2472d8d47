namespace Agent.Models;

/// <summary>
/// A process started for the control server; two descriptors are the same process when their GUIDs are equal.
/// </summary>
public class ProcessDescriptor
{
    public string Name { get; set; }
    public string AppName { get; set; }
    public string Path { get; set; }
    public string Args { get; set; }
    public bool UseShellExecute { get; set; }
    public int PID { get; set; }
    public bool IsRun { get; set; }
    public Guid GUID { get; set; }

    public override bool Equals(object obj) => obj is ProcessDescriptor other && GUID.Equals(other.GUID);

    public override int GetHashCode() => GUID.GetHashCode();
}
