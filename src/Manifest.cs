using System;
using System.IO;
using System.Web.Script.Serialization;

/// <summary>
/// A signed release manifest from the update server: the file to fetch, relative to the
/// manifest's own folder, with its size and lowercase SHA-256 hex, and the Issued value that
/// serves as the rollback floor.
/// </summary>
internal class Manifest
{
    public string Version { get; set; }
    public string File { get; set; }
    public long Size { get; set; }
    public string Sha256 { get; set; }
    public long Issued { get; set; }

    public static Manifest Parse(string json)
    {
        Manifest manifest = null;
        try { manifest = new JavaScriptSerializer().Deserialize<Manifest>(json); }
        catch (Exception) { }
        return manifest ?? throw new IOException("Манифест обновления повреждён.");
    }
}
