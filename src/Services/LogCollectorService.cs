/*
 * Bundles the game log from the parent folder and the tool's own log from the given folder into a
 * timestamped zip inside that folder, returning the zip's path and how many logs went in. A
 * missing log is skipped, but if neither exists the method throws. Any failure while writing
 * removes the partial archive and then rethrows.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvaVel.Services;

public static class LogCollectorService
{
    public static async Task<Result> CreateArchiveAsync(string welnevexFolder, CancellationToken cancellationToken = default)
    {
        string welnevexFull = Path.GetFullPath(welnevexFolder);
        // The logs folder is taken as the parent of the given folder, so a root path has no parent
        // and throws.
        string? worldOfTanksFolder = Directory.GetParent(welnevexFull)?.FullName
            ?? throw new DirectoryNotFoundException("Не вдалося визначити папку World of Tanks.");

        Directory.CreateDirectory(welnevexFull);

        var files = new List<string>();
        AddIfExists(files, Path.Combine(worldOfTanksFolder, "game.log"));
        AddIfExists(files, Path.Combine(welnevexFull, "WELNEVEX.log"));

        if (files.Count == 0)
            throw new FileNotFoundException("Не знайдено game.log або WELNEVEX.log.");

        // The name carries local time to the second, so two runs within one second target the same
        // path and FileMode.Create overwrites the earlier zip.
        string archivePath = Path.Combine(
            welnevexFull,
            $"WELNEVEX_Logs_{System.DateTime.Now:yyyy-MM-dd_HH-mm-ss}.zip");

        try
        {
            await using var output = new FileStream(
                archivePath,
                FileMode.Create,
                FileAccess.ReadWrite,
                FileShare.None,
                65536,
                useAsync: true);
            using var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: false);

            foreach (string file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var entry = archive.CreateEntry(Path.GetFileName(file), CompressionLevel.Optimal);
                await using var entryStream = entry.Open();
                // Sharing read, write and delete lets a log that another process still holds open
                // be copied.
                await using var source = new FileStream(
                    file,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete,
                    65536,
                    useAsync: true);
                await source.CopyToAsync(entryStream, cancellationToken);
            }

            return new Result(archivePath, files.Count);
        }
        catch
        {
            // The streams are already disposed when this runs, so the file can be deleted. A
            // failed delete is ignored so that the original exception surfaces.
            try
            {
                if (File.Exists(archivePath))
                    File.Delete(archivePath);
            }
            catch
            {
            }

            throw;
        }
    }

    private static void AddIfExists(ICollection<string> files, string path)
    {
        if (File.Exists(path))
            files.Add(path);
    }

    public sealed record Result(string ArchivePath, int FileCount);
}
