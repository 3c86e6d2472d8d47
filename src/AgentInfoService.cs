/*
 * Shared state for the audio device snapshot that GET /audio returns, and a flag.
 */
using HTTPProtocol.Models;

namespace Agent.Modules;

public class AgentInfoService
{
    public MediaInfo CurrentMediaInfo { get; set; }
    public bool UpdatingAudio { get; set; }
}
