/*
 * Unpacks an embedded zip payload into a temporary folder, either in stages or one entry at a
 * time. The stages are interface files first, then the entries a component selection needs, or
 * everything. It also decodes preview images straight from the payload into a cache. EnsureDir
 * creates the folder once, the two flags stop repeated bulk extraction, and Dir throws until an
 * extraction call has created the folder. Files already on disk are never rewritten, and each
 * destination path is checked to stay inside the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using ZalvaVel.Models;

namespace ZalvaVel.Services;

public static partial class ResourceExtractor
{
    private static string? _dir;
    private static bool _uiExtracted;
    private static bool _allExtracted;
    /// <summary>
    /// Keyed by normalized entry path ignoring case and guarded by locking the dictionary itself.
    /// It holds frozen frames, so any thread may use them.
    /// </summary>
    private static readonly Dictionary<string, BitmapSource> ImageCache = new(StringComparer.OrdinalIgnoreCase);

    public static string Dir => _dir ?? throw new InvalidOperationException("Call ExtractUiAssets first");

    public static string ExtractUiAssets(IProgress<(int pct, string msg)>? progress = null)
    {
        EnsureDir();
        if (_uiExtracted) return Dir;

        // Everything outside the AppFiles, ImgBox and Sounds top-level folders counts as an
        // interface asset.
        ExtractEntries(e => !e.FullName.StartsWith("AppFiles/", StringComparison.OrdinalIgnoreCase)
                         && !e.FullName.StartsWith("ImgBox/", StringComparison.OrdinalIgnoreCase)
                         && !e.FullName.StartsWith("Sounds/", StringComparison.OrdinalIgnoreCase),
                      progress, LanguageService.T("Підготовка інтерфейсу...", "Preparing interface..."));
        _uiExtracted = true;
        return Dir;
    }

    public static BitmapSource? LoadPreviewImage(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        string entryName = "ImgBox/" + fileName.Replace('\\', '/').TrimStart('/');
        // The lock spans the whole read and decode, so concurrent requests for uncached images run
        // one after another. A missing entry returns null and is not cached, so it is searched for
        // again next time.
        lock (ImageCache)
        {
            if (ImageCache.TryGetValue(entryName, out var cached)) return cached;
            using var payload = OpenPayloadStream();
            using var zip = new ZipArchive(payload, ZipArchiveMode.Read);
            var entry = zip.Entries.FirstOrDefault(item => item.FullName.Equals(entryName, StringComparison.OrdinalIgnoreCase));
            if (entry is null) return null;
            using var entryStream = entry.Open();
            using var memory = new MemoryStream((int)Math.Min(entry.Length, int.MaxValue));
            entryStream.CopyTo(memory); memory.Position = 0;
            // Supply a concrete decoder so previews are read straight from the payload.
            var bytes = memory.GetBuffer();
            BitmapDecoder decoder;
            // GetBuffer may be longer than the data, but it starts at the file start. The PNG
            // signature or the JPEG start-of-image marker picks the decoder, and any other format
            // throws.
            if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
                decoder = new PngBitmapDecoder(memory, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            else if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
                decoder = new JpegBitmapDecoder(memory, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            else throw new NotSupportedException("Unsupported preview format: " + fileName);
            // OnLoad decodes all pixels up front so the memory stream can be disposed, and
            // freezing makes the frame usable across threads.
            var frame = decoder.Frames[0];
            frame.Freeze();
            ImageCache[entryName] = frame;
            return frame;
        }
    }

    public static string? ExtractAssetOnDemand(string entryName)
    {
        EnsureDir();
        entryName = entryName.Replace('\\', '/').TrimStart('/');
        using var payload = OpenPayloadStream();
        using var zip = new ZipArchive(payload, ZipArchiveMode.Read);
        var entry = zip.Entries.FirstOrDefault(item => item.FullName.Equals(entryName, StringComparison.OrdinalIgnoreCase));
        // An empty Name marks a directory entry, which cannot be written as a file.
        if (entry == null || string.IsNullOrEmpty(entry.Name)) return null;
        string destination = GetDestinationPath(entry);
        if (File.Exists(destination)) return destination;
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        using var source = entry.Open();
        using var output = File.Create(destination);
        source.CopyTo(output);
        return destination;
    }

    /// <summary>
    /// Extracts only the payload entries matched by the copy rules of the selected components.
    /// </summary>
    public static string ExtractForComponents(IEnumerable<ModComponent> selected,
        IProgress<(int pct, string msg)>? progress = null)
    {
        EnsureDir();
        if (_allExtracted) return Dir;

        // Rules come from every selected component's FilesToCopy, and no rules means nothing to
        // extract. No flag is set afterwards, so each call rescans the payload but skips files
        // already written.
        var rules = selected.SelectMany(c => c.FilesToCopy).ToList();
        if (rules.Count == 0) return Dir;

        ExtractEntries(entry => rules.Any(rule => MatchesRule(entry.FullName, rule)), progress,
            LanguageService.T("Підготовка файлів модпаку...", "Preparing modpack files..."));
        return Dir;
    }

    public static string ExtractAll(IProgress<(int pct, string msg)>? progress = null)
    {
        EnsureDir();
        if (_allExtracted) return Dir;

        ExtractEntries(_ => true, progress, LanguageService.T("Підготовка файлів...", "Preparing files..."));
        // A full extraction covers the interface assets too, so both flags stop later staged calls
        // from rescanning.
        _uiExtracted = true;
        _allExtracted = true;
        return Dir;
    }

    public static void Cleanup()
    {
        lock (ImageCache) ImageCache.Clear();
        try { if (_dir != null && Directory.Exists(_dir)) Directory.Delete(_dir, true); } catch { }
    }

    private static void EnsureDir()
    {
        if (_dir != null) return;
        _dir = Path.Combine(Path.GetTempPath(), "DALRENIX_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(_dir);
    }

    private static void ExtractEntries(Func<ZipArchiveEntry, bool> shouldExtract,
        IProgress<(int pct, string msg)>? progress, string message)
    {
        using var payload = OpenPayloadStream();
        progress?.Report((2, message));
        using var zip = new ZipArchive(payload, ZipArchiveMode.Read);

        // Drops directory entries, then applies the caller's filter, then drops entries whose file
        // already exists, so a rerun only copies what is missing.
        var entries = zip.Entries.Where(x => !string.IsNullOrEmpty(x.Name))
            .Where(shouldExtract).Where(x => !File.Exists(GetDestinationPath(x))).ToList();
        int done = 0;
        long totalBytes = entries.Sum(x => x.Length);
        long copiedBytes = 0;
        long lastReportedBytes = 0;
        var buffer = new byte[128 * 1024];
        // One payload stream is reused for every requested entry.
        foreach (var entry in entries)
        {
            done++;
            // Entry-count progress spans 2 to 98 and is reported every 20th entry; with 40
            // entries, the 20th gives 2 + 20*96/40 = 50.
            int pct = 2 + (done * 96 / Math.Max(entries.Count, 1));
            if (done % 20 == 0) progress?.Report((pct, message));
            string destination = GetDestinationPath(entry);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using var source = entry.Open();
            using var output = File.Create(destination);
            while (true)
            {
                int read = source.Read(buffer, 0, buffer.Length);
                if (read == 0) break;
                output.Write(buffer, 0, read);
                copiedBytes += read;
                // Reports at most once per 512 KiB copied, plus once when the last byte arrives.
                if (copiedBytes - lastReportedBytes < 512 * 1024 && copiedBytes != totalBytes) continue;
                lastReportedBytes = copiedBytes;
                // Byte progress keeps the bar moving while large entries are copied.
                int barPct = totalBytes > 0 ? 2 + (int)(copiedBytes * 96 / totalBytes) : pct;
                // With 10 MiB in total, 5 MiB copied gives 2 + 5*96/10 = 50. The clamp keeps byte
                // progress below the final 100.
                progress?.Report((Math.Clamp(barPct, 2, 98),
                    $"{message} {FormatBytes(copiedBytes)} / {FormatBytes(totalBytes)}"));
            }
        }

        // Reported even when nothing was copied, so the bar always finishes.
        progress?.Report((100, LanguageService.T("Готово!", "Done!")));
    }

    private static Stream OpenPayloadStream() =>
        Assembly.GetExecutingAssembly().GetManifestResourceStream("ZalvaVel.Resources.payload.zip")
        ?? throw new Exception("Embedded resource 'ZalvaVel.Resources.payload.zip' not found!");

    private static string GetDestinationPath(ZipArchiveEntry entry)
    {
        // GetFullPath resolves any .. segments, so an entry named ../x.txt lands beside the folder
        // and fails the prefix check. The separator appended to the root stops a sibling folder
        // whose name starts with the same text from passing.
        string destination = Path.GetFullPath(Path.Combine(Dir, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
        string root = Path.GetFullPath(Dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!destination.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Archive entry points outside target folder: " + entry.FullName);
        return destination;
    }

    private static string FormatBytes(long bytes)
    {
        // Uses binary units with one decimal, or two for gigabytes, in the current culture's
        // number format; for example, 1536 bytes gives 1.5 KB.
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / 1024.0 / 1024 / 1024:F2} GB";
        if (bytes >= 1024L * 1024) return $"{bytes / 1024.0 / 1024:F1} MB";
        if (bytes >= 1024L) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes} B";
    }
}
