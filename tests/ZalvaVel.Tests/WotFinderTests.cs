/*
 * Checks client detection against a temporary folder laid out like a game install. It covers which
 * folders and marker files are required, how the version is chosen, and how a path inside the
 * client maps back to its root. Each test deletes its folder in `finally`.
 */
using ZalvaVel.Services;

namespace ZalvaVel.Tests;

public class WotFinderTests
{
    [Fact]
    public void DetectClient_FindsTheClientWithItsVersions_AlsoFromAPathInsideIt()
    {
        var root = TestTree.NewTempDir();
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "mods", "1.9.0.0"));
            Directory.CreateDirectory(Path.Combine(root, "mods", "1.10.0.2"));
            Directory.CreateDirectory(Path.Combine(root, "res_mods", "1.10.0.2"));
            File.WriteAllText(Path.Combine(root, "paths.xml"),
                "<root><Paths><Path>./res_mods/1.10.0.2</Path><Path>./mods/1.10.0.2</Path></Paths></root>");

            // Detection starts from a version folder inside the client and must resolve back to
            // the root.
            var client = WotFinder.DetectClient(Path.Combine(root, "mods", "1.10.0.2"));

            Assert.NotNull(client);
            Assert.Equal(root, client!.Path);
            Assert.Equal("1.10.0.2", client.Version);
            // Numeric order, newest first: 1.10 sorts above 1.9.
            Assert.Equal(new[] { "1.10.0.2", "1.9.0.0" }, client.AvailableVersions);
            // A file path inside the client also normalizes to the client root.
            Assert.Equal(root, WotFinder.NormalizeClientRoot(Path.Combine(root, "paths.xml")));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void DetectClient_NeedsModsResModsAndAMarker()
    {
        var root = TestTree.NewTempDir();
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "mods"));
            Directory.CreateDirectory(Path.Combine(root, "res_mods"));
            // Having `mods` and `res_mods` is not enough; without a marker file, detection returns
            // null.
            Assert.Null(WotFinder.DetectClient(root));

            File.WriteAllText(Path.Combine(root, "WorldOfTanks.exe"), "");
            var client = WotFinder.DetectClient(root);
            // Without paths.xml, version.xml or a version folder the fixed default version is used.
            Assert.Equal("2.2.1.3", client!.Version);

            // Once `res_mods` is removed, detection fails even though the executable is present.
            Directory.Delete(Path.Combine(root, "res_mods"));
            Assert.Null(WotFinder.DetectClient(root));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
