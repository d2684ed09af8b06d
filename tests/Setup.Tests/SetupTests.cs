/*
 * Tests of the setup's logic under Mono, called the way Program.Main calls it: Options.Parse with
 * /noregistry and a /shortcutdir= in a temp folder, then SetupCore and Localizer. The run must get
 * its own HOME and XDG_DATA_HOME (Options.DefaultData is fixed when the type loads), so the data
 * folder that install creates and purge deletes lies in a temp folder. Tests run one after the
 * other because Localizer's language and the data folder are shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ElreZo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElreZo.Tests;

/// <summary>
/// No collection is needed, because the assembly attribute above turns off parallel runs entirely.
/// </summary>
public sealed class SetupTests : IDisposable
{
    private readonly string _tmp = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));

    public SetupTests()
    {
        // Schutz: ohne eigenes XDG_DATA_HOME würde Purge den echten Datenordner löschen.
        string xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME") ?? "";
        // StartsWith is a plain prefix check on the path. The check throws before any test can
        // create or delete data.
        if (xdg.Length == 0 || !Options.DefaultData.StartsWith(xdg)) throw new InvalidOperationException("Run with HOME and XDG_DATA_HOME set to a temp folder.");
        Directory.CreateDirectory(_tmp);
        // Each test starts in German; the language test changes it.
        Localizer.Init(new[] { "/lang=de" });
    }

    public void Dispose()
    {
        try { Directory.Delete(_tmp, true); } catch { }
        // Install and the language test create the data folder, so it is removed after every test.
        try { Directory.Delete(Options.DefaultData, true); } catch { }
    }

    /// <summary>
    /// Arguments added by a test come after the defaults, so a later /dir= replaces the temp
    /// install folder; the foreign-folder case relies on this.
    /// </summary>
    private Options Opts(params string[] args) =>
        Options.Parse(new[] { "/noregistry", "/shortcutdir=" + Path.Combine(_tmp, "links"), "/dir=" + Path.Combine(_tmp, "inst") }.Concat(args).ToArray(), out _);

    private static Dictionary<string, object> Installed(Options o) => SetupCore.ReadInstalled(o.Dir);

    [Fact]
    public void PayloadHoldsProgramScriptsAndIcon()
    {
        // Entry names are normalised to forward slashes before the checks.
        Assert.True(SetupCore.HasPayload);
        using var s = typeof(SetupCore).Assembly.GetManifestResourceStream("payload.zip");
        using var zip = new ZipArchive(s, ZipArchiveMode.Read);
        var names = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
        Assert.Contains("app/JallaLin.exe", names);
        Assert.Contains("CleanerEngine.ps1", names);
        Assert.Contains("DiskCleanupWorker.ps1", names);
        Assert.Contains("alvarel_cleaner.ico", names);
    }

    [Fact]
    public void InstallThenUpdateRecordsVersionAndKeepsSource()
    {
        var o = Opts();
        double last = 0;
        SetupCore.Install(o, (p, t) => last = p);
        // The last progress report is the full fraction, 1.0.
        Assert.Equal(1.0, last);
        foreach (var f in new[] { "app/JallaLin.exe", "CleanerEngine.ps1", "DiskCleanupWorker.ps1", "alvarel_cleaner.ico", "uninstall.exe" })
            Assert.True(File.Exists(Path.Combine(o.Dir, f)), f);
        var info = Installed(o);
        Assert.Equal(SetupCore.Version, info["Version"]);
        Assert.Equal("", info["UpdateSource"]);
        Assert.Equal("", info["PreviousVersion"]);
        Assert.True(Directory.Exists(Options.DefaultData));

        // Update mit Quelle: alter Stand wird ersetzt, Vorversion festgehalten.
        File.WriteAllText(Path.Combine(o.Dir, "stale.txt"), "x");
        // Same setup version again, so PreviousVersion becomes the current version. The stale file
        // must be gone, and no folder with a .new or .old suffix may remain.
        SetupCore.Install(Opts("/update", "/source=" + Path.Combine(_tmp, "src")), (p, t) => { });
        info = Installed(o);
        Assert.Equal(SetupCore.Version, info["PreviousVersion"]);
        Assert.Equal(Path.Combine(_tmp, "src"), info["UpdateSource"]);
        Assert.False(File.Exists(Path.Combine(o.Dir, "stale.txt")));
        Assert.False(Directory.Exists(o.Dir + ".new") || Directory.Exists(o.Dir + ".old"));

        // Ohne /source= bleibt die bisherige Quelle.
        SetupCore.Install(Opts(), (p, t) => { });
        Assert.Equal(Path.Combine(_tmp, "src"), Installed(o)["UpdateSource"]);
    }

    [Fact]
    public void UninstallKeepsOrPurgesDataAndRefusesForeignFolder()
    {
        // Builds the smallest folder Uninstall accepts (app exe plus installed.json) and puts a
        // settings file into the data folder.
        Func<Options> fake = () =>
        {
            var o = Opts();
            Directory.CreateDirectory(Path.Combine(o.Dir, "app"));
            File.WriteAllText(Path.Combine(o.Dir, "app", "JallaLin.exe"), "");
            File.WriteAllText(Path.Combine(o.Dir, "installed.json"), "{\"Version\":\"1.0.0\"}");
            Directory.CreateDirectory(Options.DefaultData);
            File.WriteAllText(Path.Combine(Options.DefaultData, "settings.json"), "{}");
            return o;
        };
        var keep = fake();
        SetupCore.Uninstall(keep, (p, t) => { });
        Assert.False(Directory.Exists(keep.Dir));
        // Without /purge, the data folder survives the uninstall.
        Assert.True(File.Exists(Path.Combine(Options.DefaultData, "settings.json")));

        fake();
        var purge = Opts("/uninstall", "/purge");
        SetupCore.Uninstall(purge, (p, t) => { });
        Assert.False(Directory.Exists(purge.Dir));
        Assert.False(Directory.Exists(Options.DefaultData));

        // This folder has no installed.json, so Uninstall refuses it and leaves its contents
        // untouched.
        var foreign = Opts("/dir=" + Path.Combine(_tmp, "other"));
        Directory.CreateDirectory(foreign.Dir);
        File.WriteAllText(Path.Combine(foreign.Dir, "keep.txt"), "x");
        var ex = Assert.Throws<InvalidOperationException>(() => SetupCore.Uninstall(foreign, (p, t) => { }));
        Assert.Contains("installed.json", ex.Message);
        Assert.True(File.Exists(Path.Combine(foreign.Dir, "keep.txt")));
    }

    [Fact]
    public void ParseReturnsUnknownAndAppliesSwitches()
    {
        // Unknown arguments come back in order, while /lang and /render are taken as known.
        // /update also sets Silent, an empty /wait= gives 0, and /nolaunch clears Launch.
        var o = Options.Parse(new[] { "/update", "/wait=", "/nolaunch", "/bogus", "x=1", "/lang=en", "/render=a.png" }, out var unknown);
        Assert.Equal(new[] { "/bogus", "x=1" }, unknown);
        Assert.True(o.Update && o.Silent);
        Assert.Equal(0, o.WaitSeconds);
        Assert.False(o.Launch);
        // Switch names ignore case, and /s is accepted.
        Assert.Equal(5, Options.Parse(new[] { "/WAIT=5", "/s" }, out _).WaitSeconds);
        // An empty /dir= is rejected.
        Assert.ThrowsAny<ArgumentException>(() => Options.Parse(new[] { "/dir=" }, out _));
    }

    [Fact]
    public void LocalizerPicksLanguageFromArgumentOrSettings()
    {
        // The last /lang wins, and its value ignores case.
        Localizer.Init(new[] { "/lang=de", "/lang=EN" });
        Assert.True(Localizer.IsEn);
        Assert.Equal("Extracting 3 of 10 files …", Localizer.FormatText("Entpacke {0} von {1} Dateien …", 3, 10));
        Assert.Equal("Install", Localizer.Translate("Installieren"));

        Directory.CreateDirectory(Options.DefaultData);
        File.WriteAllText(Path.Combine(Options.DefaultData, "settings.json"), "{ \"language\" : \"de\" }");
        // fr is not used; the language falls back to the one in settings.json.
        Localizer.Init(new[] { "/lang=fr" });
        Assert.Equal("de", Localizer.Code);
        Assert.Equal("Installieren", Localizer.Translate("Installieren"));
        // The key "Language" with a capital L is read too, and with no arguments the settings file
        // decides.
        File.WriteAllText(Path.Combine(Options.DefaultData, "settings.json"), "{\"Language\":\"en\"}");
        Localizer.Init(new string[0]);
        Assert.Equal("en", Localizer.Code);
    }
}
