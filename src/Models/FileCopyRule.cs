namespace ZalvaVel.Models;

public class FileCopyRule
{
    public string SourceFolder    { get; set; } = "";
    public string DestSubfolder   { get; set; } = "";
    public bool   Recurse         { get; set; } = true;
    /// <summary>
    /// No line in these files reads FallbackOnly, so what setting it changes is decided elsewhere.
    /// </summary>
    public bool   FallbackOnly    { get; set; } = false;
}
