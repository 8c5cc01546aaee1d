/*
 * Describes one client install by root path, version and realm, and builds its mods and res_mods
 * folders from those values.
 */
namespace ZalvaVel.Models;

public class WotClient
{
    public string Display => $"{Version} [{Realm}] - {Path}";
    public override string ToString() => Display;
    public string Path          { get; set; } = "";
    public string Version       { get; set; } = "";
    public string Realm         { get; set; } = "";
    public string ModsRoot      => System.IO.Path.Combine(Path, "mods");
    public string ResModsRoot   => System.IO.Path.Combine(Path, "res_mods");
    /// <summary>
    /// With Path C:\Game and Version 1.0 this gives C:\Game\mods\1.0.
    /// </summary>
    public string ModsFolder    => System.IO.Path.Combine(ModsRoot, Version);
    public string ResModsFolder => System.IO.Path.Combine(ResModsRoot, Version);
    public List<string> AvailableVersions { get; set; } = new();
}
