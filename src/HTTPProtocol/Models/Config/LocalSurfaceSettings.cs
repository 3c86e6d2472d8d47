/*
 * The mpv player's path, its standard arguments and its videos folder.
 */
namespace HTTPProtocol.Models.Config;

public class LocalSurfaceSettings
{
    public string MPVPath { get; set; }
    public string MPVstandartArguments { get; set; }
    public string MPVPlaylistPath { get; set; }
}
