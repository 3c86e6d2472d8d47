/*
 * Feeds a two-line log: a connect, then a cleanup of the same address. It expects one client whose
 * timestamps each come from their own line's bracket, marked disconnected because the close is the
 * last line.
 */
using Agent.Modules.LogParser;

namespace Agent.Tests;

public class GameLogParserTests
{
    [Fact]
    public void EachLineGivesItsOwnTimestampAndADisconnectOnTheLastLineCounts()
    {
        var log = Path.GetTempFileName();
        File.WriteAllText(log,
            "[2024.05.01-18.30.12:345][112]LogNet: AddClientConnection: Added client connection: [UNetConnection] RemoteAddr: 10.0.0.5:7777, Name: IpConnection_1\n" +
            "[2024.05.01-18.31.00:000][200]LogNet: UNetConnection::Cleanup: Closing open connection. [UNetConnection] RemoteAddr: 10.0.0.5:7777, Name: IpConnection_1");

        // The log ends without a newline, so the last line must still be parsed.
        var client = Assert.Single(GameLogParser.GetGameClientInfo(log));
        File.Delete(log);

        Assert.Equal("2024.05.01-18.30.12:345", client.LastConnectTimestamp);
        Assert.Equal("2024.05.01-18.31.00:000", client.LastDisconnectTimestamp);
        Assert.True(client.Disconnected);
    }
}
