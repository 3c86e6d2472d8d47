/*
 * Parses a game server log into one record per client IP, holding the IDs and roles seen for that
 * IP and whether it is currently disconnected. The whole file is read at once, and an IOException
 * gives an empty list. Connect lines create the records, so an IP that appears only in ID or
 * disconnect lines is ignored. ID lines then attach IDs, each ID drives a search for clienttype
 * values, and disconnect lines record the last disconnect time. A last pass compares the connect
 * and disconnect timestamps to set the Disconnected flag.
 */
using Serilog;
using System.Text.RegularExpressions;

namespace Agent.Modules.LogParser;

public class GameLogParser
{
    private readonly Serilog.ILogger log = Serilog.Log.ForContext(typeof(GameLogParser));

    public static List<HTTPProtocol.Models.GameClientInfo> GetGameClientInfo(string filePath)
    {
        var ipAddressRoles = new Dictionary<string, HTTPProtocol.Models.GameClientInfo>();

        var ipRegex = new Regex(@"LogNet: AddClientConnection: Added client connection: \[UNetConnection\] RemoteAddr: (\d+\.\d+\.\d+\.\d+):\d+");
        var disconnectedRegex = new Regex(@"LogNet: UNetConnection::Cleanup: Closing open connection. \[UNetConnection\] RemoteAddr: (\d+\.\d+\.\d+\.\d+):\d+");
        var ipRoleRegex = new Regex(@"\| IP (\d+\.\d+\.\d+\.\d+) \| Name [^|]+ \| ID ([^\s]+)");
        // Captures timestamps of the fixed-width form yyyy.MM.dd-HH.mm.ss:fff. The flag comparison
        // further down depends on that fixed width.
        var timestampRegex = new Regex(@"\[(\d{4}\.\d{2}\.\d{2}-\d{2}\.\d{2}\.\d{2}:\d{3})\]");


        string logContent;
        try
        {
            // FileShare.ReadWrite lets the log be read while the game still holds it open for
            // writing.
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                logContent = reader.ReadToEnd();
            }
        }
        catch (IOException ex)
        {
            Log.Error($"Error reading file: {ex.Message}");
            return new List<HTTPProtocol.Models.GameClientInfo>();
        }

        var connectMatches = ipRegex.Matches(logContent);
        foreach (Match match in connectMatches)
        {
            var ip = match.Groups[1].Value;

            if (!ipAddressRoles.ContainsKey(ip))
            {
                ipAddressRoles[ip] = new HTTPProtocol.Models.GameClientInfo
                {
                    IP = ip,
                    Roles = new List<HTTPProtocol.Models.Role>(),
                    IDs = new List<string>()
                };
            }

            // Matches come in file order, so each later connect overwrites the value and the field
            // ends up with the last connect.
            var timestamp = GetTimestamp(match.Index, logContent, timestampRegex);
            ipAddressRoles[ip].LastConnectTimestamp = timestamp;
        }

        var roleMatches = ipRoleRegex.Matches(logContent);
        foreach (Match match in roleMatches)
        {
            var ip = match.Groups[1].Value;
            var id = match.Groups[2].Value;

            // An ID line whose IP had no connect line is dropped. An ID is stored once per IP even
            // if it repeats.
            if (ipAddressRoles.ContainsKey(ip))
            {
                if (!ipAddressRoles[ip].IDs.Contains(id))
                {
                    ipAddressRoles[ip].IDs.Add(id);
                }
            }
        }

        foreach (var gameClient in ipAddressRoles.Values)
        {
            foreach (var id in gameClient.IDs)
            {
                // With no anchors, and with '.' not crossing newlines, this matches a clienttype=
                // word followed anywhere later on the same line by the escaped ID. A value is kept
                // only if it parses case-insensitively as a Role, and each role is kept once.
                var roleRegex = new Regex($@"clienttype=(\w+).*{Regex.Escape(id)}");
                var roleMatchesForId = roleRegex.Matches(logContent);
                foreach (Match roleMatch in roleMatchesForId)
                {
                    if (Enum.TryParse(roleMatch.Groups[1].Value, true, out HTTPProtocol.Models.Role role))
                    {
                        if (!gameClient.Roles.Contains(role))
                        {
                            gameClient.Roles.Add(role);
                        }
                    }
                }
            }
        }

        var disconnectedMatches = disconnectedRegex.Matches(logContent);
        foreach (Match match in disconnectedMatches)
        {
            var ip = match.Groups[1].Value;

            if (ipAddressRoles.ContainsKey(ip))
            {
                var timestamp = GetTimestamp(match.Index, logContent, timestampRegex);
                ipAddressRoles[ip].LastDisconnectTimestamp = timestamp;
            }
        }

        foreach (var client in ipAddressRoles.Values)
        {
            if (client.LastConnectTimestamp != null && client.LastDisconnectTimestamp != null)
            {
                // Because both strings have the same fixed width, string order follows time. For
                // example, a disconnect at 12.00.05:000 against a connect at 12.00.01:000 on the
                // same day gives true. Equal stamps give false.
                client.Disconnected = String.Compare(client.LastDisconnectTimestamp, client.LastConnectTimestamp) > 0;
            }
            else if (client.LastDisconnectTimestamp != null)
            {
                // Reached when the connect line had no readable timestamp but a disconnect was
                // logged.
                client.Disconnected = true;
            }
            else
            {
                // Reached when no disconnect was found, including when neither timestamp was
                // found.
                client.Disconnected = false;
            }
        }

        return ipAddressRoles.Values.ToList();
    }

    /// <summary>
    /// Walks back to the start of the match's line, then returns the first timestamp found from
    /// that point onward: the one the line begins with.
    /// </summary>
    private static string GetTimestamp(int index, string logContent, Regex timestampRegex)
    {
        // At the first line the loop stops at 0, so the search starts at the beginning of the
        // file. If the line holds no timestamp, the regex carries on and returns one from a later
        // line, or null if none remains.
        var lineStart = index;
        while (lineStart > 0)
        {
            lineStart--;
            if (logContent[lineStart] == '\n')
            {
                break;
            }
        }

        var match = timestampRegex.Match(logContent, lineStart);
        return match.Success ? match.Groups[1].Value : null;
    }
}
