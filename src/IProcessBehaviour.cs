/*
 * The process control that ProcessesService hands its work to: start, stop, restart, and reading a
 * build's game clients. Start takes a flag, on by default, for watching the process.
 */
using Agent.Models;
using HTTPProtocol.Helpers;
using HTTPProtocol.Models;

namespace Agent.Modules;

public interface IProcessBehaviour
{
    StartProcessResult Start(ProcessDescriptor pd, bool startWatcher = true);
    StartProcessResult Stop(ProcessDescriptor pd);
    StartProcessResult Restart(ProcessDescriptor pd);
    TResult<List<GameClientInfo>> GetGameClientInfos(string appPath, string buildVersion);
}
