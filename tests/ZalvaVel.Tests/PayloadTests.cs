using ZalvaVel.Services;
using static ZalvaVel.Tests.TestTree;

namespace ZalvaVel.Tests;

public class PayloadTests
{
    [Fact]
    public void EveryCopyRule_FindsAFileInThePayloadFolder()
    {
        // The repo root is the folder above the test's output that holds src/ZalvaVel.csproj.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "src", "ZalvaVel.csproj"))) dir = dir.Parent!;
        var payload = Path.Combine(dir.FullName, "src", "Resources", "payload");
        // Entry names as the build's zip holds them: relative to the folder, with '/'.
        var entries = Directory.GetFiles(payload, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(payload, f).Replace('\\', '/')).ToList();

        var unmatched = Flatten(ComponentsConfig.Build())
            .SelectMany(c => c.FilesToCopy.Select(rule => (c.Id, rule)))
            .Where(x => !entries.Any(e => ResourceExtractor.MatchesRule(e, x.rule)))
            .Select(x => $"{x.Id}: {x.rule.SourceFolder}").ToList();

        Assert.True(unmatched.Count == 0, "Rules with no payload file:\n" + string.Join("\n", unmatched));
    }
}
