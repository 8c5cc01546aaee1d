/*
 * Checks that installer state saved under a client folder can be restored into a newly built
 * component tree, and that the log collector zips the game log together with the install log. Each
 * test creates a temporary client folder and calls the static services directly. In `finally`,
 * each test deletes the saved state before deleting the folder, so a failed assertion still cleans
 * up.
 */
using System.IO.Compression;
using ZalvaVel.Models;
using ZalvaVel.Services;
using static ZalvaVel.Tests.TestTree;

namespace ZalvaVel.Tests;

public class MemoryAndLogTests
{
    [Fact]
    public void SavedState_RestoresTheSameLeavesAndFunctions_NoStateGivesFalse()
    {
        var client = new WotClient { Path = NewTempDir(), Version = "1.0.0.0" };
        try
        {
            var roots = ComponentsConfig.Build();
            var options = new[] { "zoomX", "noDynamic" }.Select(id => new PmodFunctionOption { Id = id }).ToList();
            // No state has been saved for this new folder yet, so restoring must report false and
            // change nothing.
            Assert.False(InstallerMemoryService.RestoreInstalledComponents(client, roots));

            PresetService.ApplyPreset(roots, options, PresetService.BuildPresets().Single(p => p.Name == "BravoTanker"));
            var selected = Flatten(roots).Where(c => c.IsSelected).ToList();
            // Only `noDynamic` is saved as a selected function id, so after the restore `zoomX` is
            // expected unselected and `noDynamic` selected.
            InstallerMemoryService.SaveState(client, selected, "BravoTanker", false, false, false, false, false,
                selectedPmodFunctionIds: ["noDynamic"]);

            var fresh = ComponentsConfig.Build();
            // This component is selected before the restore. The leaf comparison below therefore
            // also requires the restore to leave no selection that the saved state lacks.
            Find(fresh, "MAIN\\sights\\taipan").IsSelected = true;
            var freshOptions = new[] { "zoomX", "noDynamic" }.Select(id => new PmodFunctionOption { Id = id }).ToList();
            Assert.True(InstallerMemoryService.RestoreInstalledComponents(client, fresh));
            InstallerMemoryService.RestoreInstalledPmodFunctions(client, freshOptions);

            Assert.Equal(LeafIds(roots), LeafIds(fresh));
            Assert.Equal(new[] { false, true }, freshOptions.Select(o => o.IsSelected));
        }
        finally
        {
            InstallerMemoryService.DeleteState(client);
            Directory.Delete(client.Path, true);
        }
    }

    /// <summary>
    /// Compares only selected leaves, meaning components without children, so the selection states
    /// of parents don't affect the check.
    /// </summary>
    private static List<string> LeafIds(IEnumerable<ModComponent> roots)
        => Flatten(roots).Where(c => c.IsSelected && !c.HasChildren).Select(c => c.Id).ToList();

    [Fact]
    public async Task CreateArchive_HoldsTheGameLogAndTheInstallLog()
    {
        var client = new WotClient { Path = NewTempDir(), Version = "1.0.0.0" };
        try
        {
            var packFolder = InstallerMemoryService.GetMemoryFolder(client);
            // The archive is requested before any game log or install log exists, and that is
            // expected to throw `FileNotFoundException`.
            await Assert.ThrowsAsync<FileNotFoundException>(() => LogCollectorService.CreateArchiveAsync(packFolder));

            // The game log is written straight into the client root.
            File.WriteAllText(Path.Combine(client.Path, "game.log"), "game");
            var roots = ComponentsConfig.Build();
            Find(roots, "MAIN\\stats\\WN8").IsSelected = true;
            InstallerMemoryService.AppendInstallLog(client, Flatten(roots).Where(c => c.IsSelected), "Preset");

            var result = await LogCollectorService.CreateArchiveAsync(packFolder);

            using var zip = ZipFile.OpenRead(result.ArchivePath);
            // Both the entry order and the bare file names are asserted: `game.log` first, then
            // `WELNEVEX.log`.
            Assert.Equal(new[] { "game.log", "WELNEVEX.log" }, zip.Entries.Select(e => e.Name));
            using var log = new StreamReader(zip.GetEntry("WELNEVEX.log")!.Open());
            // The install log must contain the display name of the component passed to
            // `AppendInstallLog`.
            Assert.Contains(Find(roots, "MAIN\\stats\\WN8").DisplayName, log.ReadToEnd());
        }
        finally
        {
            InstallerMemoryService.DeleteState(client);
            Directory.Delete(client.Path, true);
        }
    }
}
