using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HTTPProtocol.Models.Config;

/// <summary>
/// The control server's global settings: every member it sends is kept and written back.
/// </summary>
public class TalmetiaGlobalSettings
{
    [JsonExtensionData]
    public IDictionary<string, JToken> Members { get; set; } = new Dictionary<string, JToken>();
}
