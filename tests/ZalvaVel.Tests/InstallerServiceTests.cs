/*
 * Integration tests that run InstallerService end to end: each one builds a temporary client
 * folder and a temporary folder of extracted assets, and may start a local HTTP server that
 * answers the installer's downloads. The Install helper builds a fresh component tree, picks
 * components by id and returns the summary of the run. The tests then check the files on disk, the
 * summary and what InstallerMemoryService recorded, and Cleanup removes the recorded state and
 * every temporary folder in finally blocks, so a failed assertion leaves nothing behind.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using ZalvaVel.Models;
using ZalvaVel.Services;
using static ZalvaVel.Tests.TestTree;

namespace ZalvaVel.Tests;

// One class, so xunit runs these tests one after another: they set process-wide environment
// variables (the download base, PATH for tar, XDG_CONFIG_HOME for the roaming AppData).
public class InstallerServiceTests
{
    /// <summary>
    /// No test writes a bundled copy of this component, so with no server entry for it, it is the
    /// one component whose failure reaches the skip-or-stop prompt.
    /// </summary>
    private const string Crosshair = "MAIN\\sights\\welnevexCrosshaire";

    /// <summary>
    /// One install covers bundled files, a download found through a mod page, a plain download, a
    /// zip unpacked into the mods folder and two PMOD config edits.
    /// </summary>
    [Fact]
    public async Task Install_PlacesFilesEditsConfigsAndWritesStateLogAndSummary()
    {
        var client = NewClient();
        var extracted = NewTempDir();
        try
        {
            Write(extracted, "AppFiles/_FIX/izeberg.modssettingsapi_1.7.1.wotmod", "api-new");
            Write(extracted, "AppFiles/Gunconstraints/gc.wotmod", "gc");
            // The config keeps its line comment and layout; the assertion on zoomX.json expects
            // only the enable value to change, so the edit must not rewrite the whole JSON.
            Write(extracted, "AppFiles/PMOD/_configs/pmod/zoomX.json", "{\n  \"enable\": false, // on/off\n  \"steps\": [2, 4]\n}");
            // Choosing MAIN\PMOD\teamHealth\locastan is expected to switch enable and teamHealth
            // on, set the skin to locastan and turn playersHealth off.
            Write(extracted, "AppFiles/PMOD/_configs/pmod/battleGui.json",
                "{ \"enable\": false, \"teamHealth\": { \"enable\": false, \"skin\": \"default\" }, \"playersHealth\": { \"enable\": true } }");
            // A different file already in the client makes MAIN count as updated.
            Write(client.ModsFolder, "izeberg.modssettingsapi_1.7.1.wotmod", "api-old");
            // These archives are served as .wotmod files and compared byte for byte, so their
            // content only has to be distinct.
            var menu = Zip(("menu.txt", "2.1.07"));
            var wn8 = Zip(("wn8.txt", "wn8"));
            // Keys are "/host/path"; the direct link for the menu is left out, so it returns 404
            // and the installer has to follow the href on the releases page.
            using var server = new Server
            {
                // The menu's direct link fails; its mod page names the current one.
                ["/author-one.example/modmenu/releases"] = "<a href=\"/modmenu/releases/download/v2.1.07/aslain.modmenu_2.1.07.wotmod\">menu</a>"u8.ToArray(),
                ["/author-one.example/modmenu/releases/download/v2.1.07/aslain.modmenu_2.1.07.wotmod"] = menu,
                ["/pack-releases.example/MODSINQ/releases/download/WN8/me.under_pressure.welnevex.wnxstat_1.2.4.wotmod"] = wn8,
                ["/modp.wgcdn.co/media/mod_files/PMOD_ver_81-15_fS1hbVh.zip"] = Zip(("mods/1.0.0.0/me.poliroid.pmod_81.wotmod", "pmod")),
            };

            var summary = await Install(client, extracted,
                ["MAIN", "MAIN\\PMOD", "MAIN\\PMOD\\teamHealth\\locastan", "MAIN\\sights\\gunconstraints", "MAIN\\stats\\WN8"],
                functions: ["zoomX"]);

            Assert.Equal("api-new", File.ReadAllText(Path.Combine(client.ModsFolder, "izeberg.modssettingsapi_1.7.1.wotmod")));
            Assert.Equal("gc", File.ReadAllText(Path.Combine(client.ModsFolder, "gc.wotmod")));
            // The menu downloaded as 2.1.07 is expected under the 2.1.06 file name.
            Assert.Equal(menu, File.ReadAllBytes(Path.Combine(client.ModsFolder, "aslain.modmenu_2.1.06.wotmod")));
            Assert.Equal(wn8, File.ReadAllBytes(Path.Combine(client.ModsFolder, "me.under_pressure.welnevex.wnxstat_1.2.4.wotmod")));
            Assert.True(File.Exists(Path.Combine(client.ModsFolder, "me.poliroid.pmod_81.wotmod")));
            var pmod = Path.Combine(client.Path, "mods", "configs", "pmod");
            Assert.Equal("{\n  \"enable\": true, // on/off\n  \"steps\": [2, 4]\n}", File.ReadAllText(Path.Combine(pmod, "zoomX.json")));
            Assert.Equal("{ \"enable\": true, \"teamHealth\": { \"enable\": true, \"skin\": \"locastan\" }, \"playersHealth\": { \"enable\": false } }",
                File.ReadAllText(Path.Combine(pmod, "battleGui.json")));

            // Each of the five chosen ids counts as installed; only MAIN counts as updated,
            // because a different file with its name was already there.
            Assert.Equal(5, summary.InstalledModNames.Count);
            Assert.Equal(["WELNEVEX PACK"], summary.UpdatedModNames);
            Assert.Empty(summary.SkippedModNames);
            var recorded = InstallerMemoryService.GetInstalledFilePaths(client);
            Assert.Contains(Path.Combine("mods", "1.0.0.0", "gc.wotmod"), recorded);
            Assert.Contains(Path.Combine("mods", "configs", "pmod", "zoomX.json"), recorded);
            Assert.True(File.Exists(InstallerMemoryService.GetLogFile(client)));
            var packFolder = InstallerMemoryService.GetMemoryFolder(client);
            Assert.True(File.Exists(Path.Combine(packFolder, "Uninstall_DalreNix.exe")));
            Assert.True(File.Exists(Path.Combine(packFolder, "Create WELNEVEX Logs.exe")));
        }
        finally
        {
            Cleanup(client, extracted);
        }
    }

    /// <summary>
    /// With every download returning 404, a bundled copy in the extracted folder is used without
    /// asking; only a component with no bundled copy reaches ConfirmSkipModAsync.
    /// </summary>
    [Fact]
    public async Task FailedDownload_UsesTheBundledCopyWithoutPrompt_ElseAsksToSkipOrStop()
    {
        var client = NewClient();
        var extracted = NewTempDir();
        try
        {
            Write(extracted, "AppFiles/_FIX/aslain.modmenu_2.1.06.wotmod", "bundled-menu");
            Write(extracted, "AppFiles/WN8/me.under_pressure.welnevex.wnxstat_1.2.4.wotmod", "bundled-wn8");
            // An empty server answers 404 to every path.
            using var server = new Server();
            var asked = new List<InstallerService.InstallErrorContext>();

            // The callback returns true, which means skip: the install goes on and lists the
            // component as skipped.
            var summary = await Install(client, extracted, ["MAIN", "MAIN\\stats\\WN8", Crosshair],
                context => { asked.Add(context); return Task.FromResult(true); });

            Assert.Equal(Crosshair, Assert.Single(asked).ComponentId);
            Assert.Equal(["Приціл WELNEVEX"], summary.SkippedModNames);
            Assert.Equal("bundled-menu", File.ReadAllText(Path.Combine(client.ModsFolder, "aslain.modmenu_2.1.06.wotmod")));
            Assert.Equal("bundled-wn8", File.ReadAllText(Path.Combine(client.ModsFolder, "me.under_pressure.welnevex.wnxstat_1.2.4.wotmod")));

            // When the callback returns false, the install stops with ComponentInstallException,
            // which carries the component's display name.
            var error = await Assert.ThrowsAsync<InstallerService.ComponentInstallException>(
                () => Install(client, extracted, [Crosshair], _ => Task.FromResult(false)));
            Assert.Equal("Приціл WELNEVEX", error.ComponentName);
        }
        finally
        {
            Cleanup(client, extracted);
        }
    }

    /// <summary>
    /// Uninstall removes only what the install recorded, and reports false when nothing is recorded
    /// for the folder.
    /// </summary>
    [Fact]
    public async Task Uninstall_RemovesTheRecordedFilesAndState_NoInstallGivesFalse()
    {
        var client = NewClient();
        var extracted = NewTempDir();
        try
        {
            Write(extracted, "AppFiles/SixthSense/_mods/sense.wotmod", "sense");
            Write(extracted, "AppFiles/SixthSense/Static/configs/sixthSense/lamp.xml", "<lamp/>");
            // This file is not written by the install, so it must survive the uninstall.
            var foreign = Write(client.ModsFolder, "foreign.wotmod", "not ours");
            await Install(client, extracted, ["MAIN\\sense\\static"]);
            Assert.True(File.Exists(Path.Combine(client.Path, "mods", "configs", "sixthSense", "lamp.xml")));

            Assert.True(InstallerService.UninstallByPath(client.Path, new Progress<(int, string)>()));

            Assert.False(File.Exists(Path.Combine(client.ModsFolder, "sense.wotmod")));
            // The asserts expect the configs folder itself to be gone once the recorded files in
            // it are deleted.
            Assert.False(Directory.Exists(Path.Combine(client.Path, "mods", "configs")));
            Assert.True(File.Exists(foreign));
            Assert.Empty(InstallerMemoryService.GetInstalledFilePaths(client));
            // The first uninstall deleted the state, so a second one finds no install.
            Assert.False(InstallerService.UninstallByPath(client.Path, new Progress<(int, string)>()));
        }
        finally
        {
            Cleanup(client, extracted);
        }
    }

    /// <summary>
    /// One install with all five cleanup flags on, then a second one with only resetSettings, so
    /// that the preferences file can be checked both before and after the reset.
    /// </summary>
    [Fact]
    public async Task CleanupFlags_EachClearsItsTarget()
    {
        var client = NewClient();
        var extracted = NewTempDir();
        var config = NewTempDir();
        // Saved so finally can restore it for the tests that follow.
        var oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        try
        {
            // On Linux the roaming AppData folder is XDG_CONFIG_HOME.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            var settings = Path.Combine(config, "Wargaming.net", "WorldOfTanks");
            var preferences = Write(settings, "preferences.xml", "<prefs/>");
            Write(settings, "web_cache/page.bin", "cache");
            var kept = Write(client.Path, "mods/2.0.0.0/new.wotmod", "newer version");
            Write(client.ModsFolder, "old.wotmod", "m");
            Write(client.ResModsFolder, "gui/x.xml", "r");
            Write(client.Path, "mods/0.9.0.0/a.wotmod", "a");
            Write(client.Path, "res_mods/0.9.0.0/b.xml", "b");
            Write(client.Path, "updates/u.bin", "u");
            Write(client.Path, "replays/temp/r.wotreplay", "r");
            Write(client.Path, "game.log", "log");

            // No components are chosen, so only the cleanup work touches the client.
            await Install(client, extracted, [], clean: true);

            Assert.Empty(Directory.EnumerateFileSystemEntries(client.ModsFolder));
            Assert.Empty(Directory.EnumerateFileSystemEntries(client.ResModsFolder));
            Assert.False(Directory.Exists(Path.Combine(client.Path, "mods", "0.9.0.0")));
            Assert.False(Directory.Exists(Path.Combine(client.Path, "res_mods", "0.9.0.0")));
            Assert.True(File.Exists(kept));
            Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(client.Path, "updates")));
            // Replay files must be deleted; the folders under replays may stay.
            Assert.Empty(Directory.EnumerateFiles(Path.Combine(client.Path, "replays"), "*", SearchOption.AllDirectories));
            Assert.False(File.Exists(Path.Combine(client.Path, "game.log")));
            Assert.False(Directory.Exists(Path.Combine(settings, "web_cache")));
            // Clearing the cache removes web_cache only; preferences.xml is kept until
            // resetSettings.
            Assert.True(File.Exists(preferences));

            await Install(client, extracted, [], resetSettings: true);
            Assert.False(File.Exists(preferences));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
            Cleanup(client, extracted, config);
        }
    }

    /// <summary>
    /// Archives run through two extractors, tar for .7z and the installer's own code for .zip; an
    /// entry whose path leads outside the target must make the component fail, and nothing from
    /// that archive may be written.
    /// </summary>
    [Fact]
    public async Task Archives_UnpackInsideTheTarget_AnEntryPointingOutsideIsRefused()
    {
        var client = NewClient();
        var extracted = NewTempDir();
        var bin = NewTempDir();
        var oldPath = Environment.GetEnvironmentVariable("PATH") ?? "";
        // A random name keeps a leftover from another run from passing the existence checks.
        var outside = "evil_" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            // Debian's bsdtar stands in for Windows' tar, which reads zip, 7z and rar.
            var bsdtar = oldPath.Split(':').Select(dir => Path.Combine(dir, "bsdtar")).First(File.Exists);
            File.CreateSymbolicLink(Path.Combine(bin, "tar"), bsdtar);
            Environment.SetEnvironmentVariable("PATH", bin + ":" + oldPath);
            // Zip bytes behind a .7z name: tar detects the format from the content, not the
            // extension.
            const string sense = "/author-one.example/WoT/CustomSixthSense_2.3.1.1.7z";
            const string lamps = "mods/configs/Aslain/customsixthsense/";
            using var server = new Server
            {
                [sense] = Zip((lamps + "lamp.png", "lamp")),
                ["/modp.wgcdn.co/media/mod_files/cleantanks.sd.910.zip"] = Zip(("ok.dds", "ok"), ("../../../" + outside, "x")),
            };

            await Install(client, extracted, ["MAIN\\sense\\wotboosters"]);
            Assert.Equal("lamp", File.ReadAllText(Path.Combine(client.Path, lamps, "lamp.png")));

            // The 7z goes through tar, the zip through the installer's own extraction.
            server[sense] = Zip((lamps + "lamp2.png", "lamp"), ("../../" + outside, "x"));
            await Assert.ThrowsAsync<InstallerService.ComponentInstallException>(
                () => Install(client, extracted, ["MAIN\\sense\\wotboosters"]));
            await Assert.ThrowsAsync<InstallerService.ComponentInstallException>(
                () => Install(client, extracted, ["MAIN\\gfx\\cleanCamoSd"]));

            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), outside)));
            Assert.False(File.Exists(Path.Combine(client.Path, outside)));
            // The valid entry beside the bad one must not be written either, so the archive is
            // refused before anything is extracted.
            Assert.False(File.Exists(Path.Combine(client.Path, lamps, "lamp2.png")));
            Assert.False(File.Exists(Path.Combine(client.ModsFolder, "cleantanks", "ok.dds")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", oldPath);
            Cleanup(client, extracted, bin);
        }
    }

    /// <summary>
    /// Every cleanup flag gets the same clean value, and PMOD functions are passed as options that
    /// carry only an id.
    /// </summary>
    private static async Task<InstallerService.InstallSummary> Install(
        WotClient client, string extracted, string[] ids,
        Func<InstallerService.InstallErrorContext, Task<bool>>? confirm = null, string[]? functions = null,
        bool clean = false, bool resetSettings = false)
    {
        // A fresh tree on each call keeps selection state from one install out of the next.
        var roots = ComponentsConfig.Build();
        var service = new InstallerService(extracted, new Progress<(int, string)>()) { ConfirmSkipModAsync = confirm };
        await service.InstallAsync(client, ids.Select(id => Find(roots, id)).ToList(),
            (functions ?? []).Select(id => new PmodFunctionOption { Id = id }).ToList(),
            clean, clean, clean, clean, clean, resetSettings, false, "Preset", CancellationToken.None);
        return service.LastInstallSummary!;
    }

    private static WotClient NewClient()
    {
        // The Version value matches the folder that paths.xml names for the mods.
        var client = new WotClient { Path = NewTempDir(), Version = "1.0.0.0" };
        Directory.CreateDirectory(client.ModsFolder);
        Directory.CreateDirectory(client.ResModsFolder);
        File.WriteAllText(Path.Combine(client.Path, "paths.xml"), "<root><Paths><Path>./mods/1.0.0.0</Path></Paths></root>");
        return client;
    }

    private static string Write(string root, string relative, string content)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// The archive is disposed before ToArray, because disposing it writes the zip's directory;
    /// leaveOpen keeps the stream readable afterwards.
    /// </summary>
    private static byte[] Zip(params (string Name, string Content)[] entries)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
        {
            foreach (var (name, content) in entries)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(content);
            }
        }
        return memory.ToArray();
    }

    private static void Cleanup(WotClient client, params string[] folders)
    {
        // The recorded state is deleted through the service before the folders, since it is found
        // through the client rather than inside the temporary folders.
        InstallerMemoryService.DeleteState(client);
        foreach (var folder in folders.Append(client.Path))
            Directory.Delete(folder, true);
    }

    /// <summary>
    /// Serves the given paths ("/host/path") on 127.0.0.1 and points the installer's downloads at
    /// it through its download setting; any other path gets 404.
    /// </summary>
    private sealed class Server : Dictionary<string, byte[]>, IDisposable
    {
        private readonly HttpListener _listener = new();

        public Server()
        {
            // Binding port 0 lets the system choose a free port, which the listener then takes.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            // The installer reads this variable to send its downloads to the local server.
            Environment.SetEnvironmentVariable(InstallerService.DownloadBaseVariable, $"http://127.0.0.1:{port}/");
            // The loop is not awaited; it keeps serving until Dispose closes the listener.
            _ = ServeAsync();
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is closed, which ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                byte[]? body;
                // The "/host/path" form of AbsolutePath is the dictionary key; a missing key
                // leaves body null and the answer is 404.
                TryGetValue(context.Request.Url!.AbsolutePath, out body);
                context.Response.StatusCode = body is null ? 404 : 200;
                if (body is not null) await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            // Clearing the variable keeps later tests from sending downloads to a closed port.
            Environment.SetEnvironmentVariable(InstallerService.DownloadBaseVariable, null);
            _listener.Close();
        }
    }
}
