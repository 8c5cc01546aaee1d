/*
 * Shared test helpers for walking a component tree, finding one component by id, and creating a
 * uniquely named temporary folder.
 */
using ZalvaVel.Models;

namespace ZalvaVel.Tests;

internal static class TestTree
{
    public static IEnumerable<ModComponent> Flatten(IEnumerable<ModComponent> roots)
        => roots.SelectMany(r => new[] { r }.Concat(Flatten(r.Children)));

    public static ModComponent Find(IEnumerable<ModComponent> roots, string id)
        => Flatten(roots).Single(c => c.Id == id);

    public static string NewTempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "zv_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
