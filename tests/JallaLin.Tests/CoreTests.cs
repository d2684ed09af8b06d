/*
 * Tests of the program's core rules that need no window: settings under DKGCLEANER_DATADIR, the
 * language layer, the WinRM reachability check, the row model, byte formatting, the scrubbed
 * error report, the job pieces (worker config, applying engine messages) and the maintenance
 * self-test. Also defines the "env" collection that every class touching statics joins.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using JallaLin.Core;
using Xunit;

namespace JallaLin.Tests;

/// <summary>Klassen, die Umgebung, App.Settings, Lang oder LicenseCore ändern, laufen nacheinander.</summary>
[CollectionDefinition("env", DisableParallelization = true)]
public class EnvCollection { }

static class TestData
{
    /// <summary>Frischer Datenordner für diesen Test; App.Settings daraus geladen.</summary>
    public static string Use()
    {
        // A new temporary folder per call keeps a settings.json written by one test from being
        // loaded by the next.
        var dir = Directory.CreateTempSubdirectory("jallalin-core-").FullName;
        // The variable is set before Settings.Load, because the save test below expects
        // settings.json to land in exactly this folder.
        Environment.SetEnvironmentVariable("DKGCLEANER_DATADIR", dir);
        App.Settings = Settings.Load();
        return dir;
    }
}

[Collection("env")]
public class SettingsTests
{
    [Fact]
    public void ChangedValuesSurviveSaveAndLoad()
    {
        var dir = TestData.Use();
        var s = Settings.Load();
        s.TempDays = 3; s.Theme = "Dark"; s.Categories = ["Recycle Bin"];
        s.Save();
        var r = Settings.Load();
        Assert.True(File.Exists(Path.Combine(dir, "settings.json")));
        // Comparing tuples checks both values in one assertion, and a failure shows both.
        Assert.Equal((3, "Dark"), (r.TempDays, r.Theme));
        Assert.Equal(["Recycle Bin"], r.Categories);
    }

    [Theory]
    [InlineData("{ kaputt")]
    [InlineData("null")]
    public void BrokenFileGivesDefaults(string content)
    {
        // Invalid JSON and the literal null both must fall back to the defaults checked below:
        // TempDays 7, Theme System, Cleanmgr true.
        File.WriteAllText(Path.Combine(TestData.Use(), "settings.json"), content);
        var s = Settings.Load();
        Assert.Equal((7, "System", true), (s.TempDays, s.Theme, s.Cleanmgr));
    }
}

[Collection("env")]
public class LangTests
{
    [Fact]
    public void EnglishTranslatesTextsFormatsPluralsAndPrefixedSymbols()
    {
        Lang.Init("en");
        try
        {
            Assert.Equal("Done", Lang.T("Fertig"));
            // F translates the format text first and then fills {0}, so 5 gives "5 min ago".
            Assert.Equal("5 min ago", Lang.F("vor {0} Min.", 5));
            // N picks the plural form for 3 and the singular form for 1 from the same German key.
            Assert.Equal(("Errors", "Error"), (Lang.N(3, "Fehler"), Lang.N(1, "Fehler")));
            // Known keeps a leading symbol and translates only the text after it.
            Assert.Equal("✔ Done", Lang.Known("✔ Fertig"));
        }
        finally { Lang.Init("de"); }
        Assert.Equal("Fertig", Lang.T("Fertig"));
    }

    [Fact]
    public void MissesAreRecordedOnlyForGermanLookingText()
    {
        // One text has umlauts and reads as German, and the other is a host name; Known must
        // return both unchanged.
        const string german = "Unbekannter Testtext für die Prüfung", name = "srv01.corp.local";
        Lang.Init("en");
        try
        {
            Assert.Equal(german, Lang.Known(german));
            Assert.Equal(name, Lang.Known(name));
        }
        finally { Lang.Init("de"); }
        // Missing is read after Init("de"), so the test relies on Init not clearing the recorded
        // misses.
        Assert.True(Lang.Missing.ContainsKey(german));
        Assert.False(Lang.Missing.ContainsKey(name));
    }
}

[Collection("env")]
public class ReachabilityTests
{
    [Fact]
    public async Task ListeningWinRmPortIsReachable()
    {
        // Port 5985 is bound on loopback so that Check finds a listener, and it reports success as
        // null; the test needs that port to be free on the machine.
        var l = new TcpListener(IPAddress.Loopback, 5985);
        l.Start();
        try { Assert.Null(await Reachability.Check("127.0.0.1")); }
        finally { l.Stop(); }
    }

    [Fact]
    public async Task ClosedWinRmPortSaysWinRmIsNotActive()
    {
        // German is set first because the assertions look for the German message, and this test
        // relies on nothing listening on 5985.
        Lang.Init("de");
        var r = await Reachability.Check("127.0.0.1");
        Assert.Contains("WinRM", r);
        Assert.Contains("nicht aktiv", r);
    }
}

[Collection("env")]
public class ServerItemTests
{
    [Fact]
    public void GoingOfflineDeselectsAndBlocksSelection()
    {
        var i = new ServerItem { Name = "SRV", IsSelected = true };
        // Going offline clears the selection, and setting IsSelected again is refused until the
        // state is back to Ready.
        i.State = States.Offline;
        Assert.False(i.IsSelected);
        i.IsSelected = true;
        Assert.False(i.IsSelected);
        i.State = States.Ready;
        i.IsSelected = true;
        Assert.True(i.IsSelected);
    }

    [Fact]
    public void ResetResultClearsResultButKeepsBeforeAndLog()
    {
        // Freed, before, after and step values are all filled in, so the reset shows which of them
        // are cleared and which are kept.
        var i = new ServerItem { Name = "SRV", FreeBeforeBytes = 1000, FreeAfterBytes = 2000, FreedBytes = 1000, Steps = [new StepRow()] };
        i.AppendLog("Zeile 1");
        i.ResetResult();
        // After the reset, FreeAfterBytes is -1 and the freed and after texts are empty, while
        // FreeBeforeBytes and the log below are kept.
        Assert.Equal((0L, "", false, -1L, ""), (i.FreedBytes, i.Freed, i.HasFreed, i.FreeAfterBytes, i.FreeAfter));
        Assert.Null(i.Steps);
        Assert.Equal(1000, i.FreeBeforeBytes);
        Assert.Contains("Zeile 1", i.LogText);
    }
}

[Collection("env")]
public class FmtTests
{
    /// <summary>
    /// The cases step through the units by powers of 1024: 2048 is 2 KB with no decimals, 3145728
    /// is 3 MB with one decimal, 1610612736 is 1.5 GB with two decimals, and 2199023255552 is 2 TB.
    /// German uses a decimal comma and English a point; signed adds a plus sign or a minus sign
    /// (U+2212).
    /// </summary>
    [Theory]
    [InlineData(500L, false, "500 B", "500 B")]
    [InlineData(2048L, true, "+2 KB", "+2 KB")]
    [InlineData(-3145728L, true, "−3,0 MB", "−3.0 MB")]
    [InlineData(1610612736L, false, "1,50 GB", "1.50 GB")]
    [InlineData(2199023255552L, false, "2,00 TB", "2.00 TB")]
    public void BytesPicksUnitSignAndCulture(long b, bool signed, string de, string en)
    {
        Lang.Init("de");
        Assert.Equal(de, Fmt.Bytes(b, signed));
        Lang.Init("en");
        try { Assert.Equal(en, Fmt.Bytes(b, signed)); }
        finally { Lang.Init("de"); }
    }
}

[Collection("env")]
public class ErrorReportTests
{
    [Fact]
    public void BuildHidesNamesPathsAndAddresses()
    {
        // Registering the account string also has to hide its domain part and its user part on
        // their own, which the list below checks separately, next to machine and user names, a
        // user path and IPv4, IPv6 and zoned link-local addresses.
        ErrorReport.AddSensitive("Anna Muster", "contoso.local", "CONTOSO\\admin.muster");
        string[] secret = ["Anna Muster", "contoso.local", "CONTOSO", "admin.muster", Environment.MachineName, Environment.UserName, @"C:\Users\x\file.txt", "10.1.2.3", "2001:db8::1", "fe80::1%12"];
        JsonObject r;
        try { throw new InvalidOperationException("Fehler beim Bereinigen: " + string.Join(" | ", secret)); }
        catch (Exception ex) { r = ErrorReport.Build(ex); }
        var m = r["message"]!.GetValue<string>();
        // The case-insensitive check also catches a value that differs from the original only in
        // case.
        foreach (var s in secret) Assert.DoesNotContain(s, m, StringComparison.OrdinalIgnoreCase);
        // Text that is not sensitive must survive the scrubbing unchanged.
        Assert.StartsWith("Fehler beim Bereinigen: ", m);
        Assert.Equal(typeof(InvalidOperationException).FullName, r["type"]!.GetValue<string>());
        Assert.Equal((AppBrand.ErrorReportApp, App.Version), (r["app"]!.GetValue<string>(), r["version"]!.GetValue<string>()));
        Assert.NotEmpty(r["location"]!.GetValue<string>());
    }

    [Fact]
    public void LocationIsTheProgramsOwnFrame()
    {
        JsonObject r;
        // Matches(null!) must throw from inside ServerItem; if it returns, the fallback throw
        // comes from the test itself and the location check fails.
        try { new ServerItem().Matches(null!); throw new Exception(); }
        catch (Exception ex) { r = ErrorReport.Build(ex); }
        Assert.StartsWith("JallaLin.Core.ServerItem.", r["location"]!.GetValue<string>());
    }
}

[Collection("env")]
public class JobsTests
{
    [Fact]
    public void ConfigCarriesSettingsUnderTheirNames()
    {
        Lang.Init("de");
        var s = new Settings { TempDays = 3, Dism = false, DismTimeoutMin = 10, Categories = ["Recycle Bin"] };
        var c = Jobs.Config(s);
        // Reflection pairs every key except Lang with the Settings property of the same name and
        // compares the JSON, so a renamed or reformatted key fails here.
        foreach (var (k, v) in c.Where(p => p.Key != "Lang"))
            Assert.Equal(JsonSerializer.Serialize(typeof(Settings).GetProperty(k)!.GetValue(s)), v!.ToJsonString());
        // Lang holds the current language rather than a Settings property.
        Assert.Equal("de", c["Lang"]!.GetValue<string>());
    }

    [Fact]
    public void ConfigWithoutCategoriesTakesCatalogDefaults()
    {
        // A Settings object without Categories must yield the catalog's default categories in
        // catalog order.
        var c = Jobs.Config(new Settings())["Categories"]!.AsArray().Select(n => n!.GetValue<string>());
        Assert.Equal(Catalog.Categories.Where(x => x.Default).Select(x => x.Id), c);
    }

    [Fact]
    public void ApplyPutsSetDrivesAndStepsOnTheRow()
    {
        var row = new ServerItem { Name = "SRV-A" };
        // The set block also carries Name "X", which must not overwrite the row's name, and
        // Percent 58 arrives as an integer but is read as 58.0.
        var msg = new JsonObject
        {
            ["name"] = "SRV-A",
            ["set"] = new JsonObject { ["State"] = "Läuft", ["Step"] = "DISM", ["Percent"] = 58, ["FreeBeforeBytes"] = 123L, ["Name"] = "X" },
            ["drives"] = new JsonArray(new JsonObject { ["Drive"] = "C:", ["Size"] = 100, ["FreeBefore"] = 10, ["FreeAfter"] = null },
                                       new JsonObject { ["Drive"] = "D:", ["Size"] = 100, ["FreeBefore"] = 10, ["FreeAfter"] = 50 }),
            ["steps"] = new JsonArray(new JsonObject { ["Name"] = "Temp", ["Status"] = "OK", ["FreedBytes"] = 5, ["Seconds"] = 2, ["Sub"] = true }),
        };
        // Apply returns false because the state "Läuft" does not end the job.
        Assert.False(Jobs.Apply(row, msg));
        Assert.Equal(("Läuft", "DISM", 58.0, 123L, "SRV-A"), (row.State, row.Step, row.Percent, row.FreeBeforeBytes, row.Name));
        // A null FreeAfter stays null on the drive row, while 50 becomes 50L.
        Assert.Equal([null, 50L], row.Drives!.Select(d => d.FreeAfterBytes));
        Assert.Equal(("C:", 10L), (row.Drives![0].Drive, row.Drives[0].FreeBeforeBytes));
        Assert.Equal(("Temp", 5L, true), (row.Steps![0].Name, row.Steps[0].FreedBytes, row.Steps[0].Sub));
    }

    /// <summary>
    /// Only end states such as "Fertig" and "Nicht erreichbar" make Apply return true.
    /// </summary>
    [Theory]
    [InlineData("Läuft", false)]
    [InlineData("Fertig", true)]
    [InlineData("Nicht erreichbar", true)]
    public void ApplyReportsTheEndOfTheJob(string state, bool ended)
        => Assert.Equal(ended, Jobs.Apply(new ServerItem(), new JsonObject { ["set"] = new JsonObject { ["State"] = state } }));
}

[Collection("env")]
public class MaintenanceTests
{
    [Fact]
    public void SelfTestReportsOnlyOk()
    {
        Lang.Init("de");
        var lines = MaintenanceSelfTest.Run();
        Assert.NotEmpty(lines);
        // An empty result would pass Assert.All, which is why NotEmpty is checked first.
        Assert.All(lines, l => Assert.StartsWith("OK", l));
    }
}
