namespace ZalvaVel.Models;

public class FileCopyRule
{
    public string SourceFolder    { get; set; } = "";
    public string DestSubfolder   { get; set; } = "";
    public bool   Recurse         { get; set; } = true;
    /// <summary>
    /// The file comes from the installer's bundled copy only when the component's download failed
    /// and fell back to it; otherwise InstallerService skips this rule (extraction still takes it).
    /// </summary>
    public bool   FallbackOnly    { get; set; } = false;
}
