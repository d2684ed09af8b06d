/*
 * Tests of the update path as the Info & Update window calls it: a temp folder stands in for the
 * update source, with a version.json written by each test. Covered are the check (newer, current,
 * unreadable), the precedence of the saved source, the refusal of a setup with a wrong checksum or
 * without a valid signature (the downloaded copy is deleted each time) and the maintenance block.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using JallaLin.Core;
using Xunit;

namespace JallaLin.Tests;

[Collection("env")]
public sealed class UpdateTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("jl-data").FullName;
    private readonly string _src = Directory.CreateTempSubdirectory("jl-src").FullName;
    private static string Today(int days = 0) => DateTime.Now.Date.AddDays(days).ToString("yyyy-MM-dd");

    public UpdateTests()
    {
        Environment.SetEnvironmentVariable("DKGCLEANER_DATADIR", _data);
        Lang.Init("de");
        LicenseCore.SetForTest(new LicenseCore.State());
    }

    public void Dispose()
    {
        LicenseCore.SetForTest(null!);
        Environment.SetEnvironmentVariable("DKGCLEANER_DATADIR", null);
        Directory.Delete(_data, true);
        Directory.Delete(_src, true);
    }

    private void VersionJson(string text) => File.WriteAllText(Path.Combine(_src, "version.json"), text);

    /// <summary>Writes a setup file into the source and returns an offer for it, read through CheckAsync.</summary>
    private async Task<(UpdateOffer offer, string copy)> Offer(bool rightHash, string sig, string date)
    {
        var name = $"Setup-{Guid.NewGuid():N}.exe";
        var bytes = RandomNumberGenerator.GetBytes(64);
        File.WriteAllBytes(Path.Combine(_src, name), bytes);
        var sha = rightHash ? Convert.ToHexString(SHA256.HashData(bytes)) : new string('0', 64);
        VersionJson(new JsonObject { ["version"] = "99.0.0", ["setup"] = name, ["sha256"] = sha, ["sig"] = sig, ["date"] = date }.ToJsonString());
        return ((await Updater.CheckAsync(_src))!, Path.Combine(Path.GetTempPath(), "JallaLinUpdate", name));
    }

    [Fact]
    public async Task Check_ReadsNewerCurrentAndRejectsUnreadable()
    {
        VersionJson("""{"version":"99.1.0","setup":"Setup.exe","date":"2030-01-02","notes":"x"}""");
        var o = (await Updater.CheckAsync(_src))!;
        Assert.Equal(("99.1.0", "Setup.exe", "2030-01-02", _src), (o.Version, o.Setup, o.Date, o.Source));
        Assert.True(Updater.IsNewer(o.Version, App.Version));

        VersionJson($$"""{"version":"{{App.Version}}"}""");
        Assert.False(Updater.IsNewer((await Updater.CheckAsync(_src))!.Version, App.Version));

        VersionJson("{ kein json");
        await Assert.ThrowsAnyAsync<System.Text.Json.JsonException>(() => Updater.CheckAsync(_src));
        Assert.Null(await Updater.CheckAsync("  "));
    }

    [Fact]
    public void Source_SavedWinsEmptyFallsBack()
    {
        // installed.json in the repo would dirty it; the test relies on its absence there.
        Assert.False(Updater.IsInstalled, "installed.json liegt in " + Updater.InstallRoot);
        Updater.SaveSource("  " + _src + " ");
        Assert.Equal(_src, Updater.Source);
        Updater.SaveSource("");
        Assert.Equal(AppBrand.UpdateSource, Updater.Source);
    }

    [Fact]
    public async Task Fetch_RefusesWrongChecksum()
    {
        var (o, copy) = await Offer(false, "", Today());
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Updater.FetchAsync(o, null));
        Assert.Contains("Prüfsumme", ex.Message);
        Assert.False(File.Exists(copy));
    }

    [Theory]
    [InlineData("")]
    [InlineData("MAYCAQECAQE=")]
    public async Task Fetch_RefusesSetupWithoutValidSignature(string sig)
    {
        var (o, copy) = await Offer(true, sig, Today());
        var steps = new List<string>();
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Updater.FetchAsync(o, new SyncProgress(steps.Add)));
        Assert.Contains("nicht vom Hersteller signiert", ex.Message);
        Assert.Contains("Prüfe Prüfsumme …", steps);   // the checksum passed, the signature did not
        Assert.False(File.Exists(copy));
    }

    [Fact]
    public async Task Maintenance_BlocksReleaseAfterItsEnd()
    {
        var ended = MaintenanceSelfTest.Sample(-30);
        Assert.False(LicenseCore.UpdateAllowed(ended, Today()));
        Assert.True(LicenseCore.UpdateAllowed(ended, Today(-31)));

        var (o, copy) = await Offer(true, "", Today());
        LicenseCore.SetForTest(ended);
        Assert.False(LicenseCore.UpdateAllowed(o.Date));
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Updater.FetchAsync(o, null));
        Assert.Equal(LicenseCore.UpdateBlockedText("99.0.0"), ex.Message);
        Assert.False(File.Exists(copy));
    }

    /// <summary>Reports at once, unlike Progress&lt;T&gt;, which posts to the thread pool.</summary>
    private sealed class SyncProgress(Action<string> a) : IProgress<string> { public void Report(string v) => a(v); }
}
