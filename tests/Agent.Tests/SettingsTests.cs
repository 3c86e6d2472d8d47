/*
 * Covers SettingsService: settings survive a reread by a new service, BuildsRoot filters and
 * creates folders, and global settings are written with every member intact.
 */
using Agent.Modules.Settings;
using HTTPProtocol.Models.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Agent.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsAreSavedAndReadBackByANewService()
    {
        using var sandbox = new Sandbox();
        var settings = sandbox.Settings.Settings.Item();
        settings.ObsPath = "/opt/obs";
        settings.LocalSurfaceSettings.MPVPath = "/usr/bin/mpv";
        sandbox.Settings.UpdateSettings(settings);

        // A second service on the same ConfigRoot must read from disk, not from the first
        // service's memory.
        var reread = new SettingsService { ConfigRoot = sandbox.Settings.ConfigRoot }.Settings.Item();

        Assert.Equal("/opt/obs", reread.ObsPath);
        Assert.Equal("/usr/bin/mpv", reread.LocalSurfaceSettings.MPVPath);
        // The build root that Sandbox saved comes back as well.
        Assert.Equal(new[] { sandbox.Builds }, reread.BuildsPaths);
    }

    [Fact]
    public void BuildRootsAreValidatedAndMissingOnesCreated()
    {
        using var sandbox = new Sandbox();
        var missing = Path.Combine(sandbox.Root, "more", "builds");

        // The empty entry is dropped and the missing folder is created.
        sandbox.Settings.BuildsRoot = new List<string> { "", missing };
        Assert.Equal(new[] { missing }, sandbox.Settings.BuildsRoot);
        Assert.True(Directory.Exists(missing));

        // A list that is empty after filtering leaves the previous roots in place.
        sandbox.Settings.BuildsRoot = new List<string> { "" };
        Assert.Equal(new[] { missing }, sandbox.Settings.BuildsRoot);
    }

    [Fact]
    public void GlobalSettingsAreSavedWithEveryMemberSent()
    {
        using var sandbox = new Sandbox();
        var path = Path.Combine(sandbox.Root, "global.json");
        var settings = sandbox.Settings.Settings.Item();
        settings.TalmetiaGlobalSettingsPath = path;
        sandbox.Settings.UpdateSettings(settings);
        // Nested arrays and objects must survive the round trip through the extension-data
        // dictionary.
        var sent = "{\"VenueName\":\"Hall A\",\"Games\":[{\"Name\":\"Quest\",\"Players\":4}]}";

        Assert.True(sandbox.Settings.SaveTalmetiaGlobalSettings(JsonConvert.DeserializeObject<TalmetiaGlobalSettings>(sent)));

        // DeepEquals compares parsed tokens, so indentation in the written file does not matter.
        Assert.True(JToken.DeepEquals(JObject.Parse(sent), JObject.Parse(File.ReadAllText(path))));
    }
}
