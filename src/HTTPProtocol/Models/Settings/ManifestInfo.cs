/*
 * An upload request: a build's app path and its manifest JSON text.
 */
namespace HTTPProtocol.Models.Settings;

public class ManifestInfo
{
    public string AppPath { get; set; }
    public string ArtifactManifest { get; set; }
}
