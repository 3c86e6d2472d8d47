/*
 * A thread-safe map from GUID to descriptor. Add replaces any entry with the same GUID, Update
 * changes only an entry that already exists, and Remove ignores a GUID that is absent. ByName
 * returns the first name match in no set order.
 */
using System.Collections.Concurrent;
using Agent.Models;

namespace Agent.Modules;

/// <summary>
/// The processes started by the agent, by GUID.
/// </summary>
public class ProcessRegistry
{
    public ConcurrentDictionary<Guid, ProcessDescriptor> Processes { get; } = new();

    public void Add(ProcessDescriptor pd) => Processes[pd.GUID] = pd;

    public void Remove(ProcessDescriptor pd) => Processes.TryRemove(pd.GUID, out _);

    public void Update(ProcessDescriptor pd)
    {
        if (Processes.TryGetValue(pd.GUID, out var old)) Processes.TryUpdate(pd.GUID, pd, old);
    }

    public ProcessDescriptor ByName(string name) => Processes.Values.FirstOrDefault(pd => pd.Name == name);
}
