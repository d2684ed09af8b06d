/*
 * Tests of the Intune path through IntuneClient against the Graph stand-in (stubs/GraphStub):
 * devices become rows and join the AD rows, a remediation run uploads the scripts of its run ID and
 * starts each device once, "Auto" falls back to the platform script when remediations are not
 * licensed, a device's status line ends up in its row, and a run left open is polled again by the
 * next session. Then IntuneScripts' own rules.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using JallaLin.Core;
using JallaLin.Stubs;
using Xunit;

namespace JallaLin.Tests;

/// <summary>
/// Shares the "env" collection, so these tests do not run in parallel with other tests in that
/// collection that change DKGCLEANER_DATADIR or other process-wide state. xUnit builds a new
/// instance for each test, so each test gets its own temp folder and its own stub.
/// </summary>
[Collection("env")]
public sealed class IntuneTests : IDisposable
{
    /// <summary>
    /// Becomes the data folder in the constructor. StartAsync saves runs here, and the last test
    /// reads them back with IntuneRun.Open.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("intune-tests").FullName;
    /// <summary>
    /// The stub's collections (HealthScripts, Remediations, Groups, Members, Scripts, Syncs,
    /// RunStates) hold what the client sent, and they are what the assertions inspect.
    /// </summary>
    private readonly GraphStub _graph = new();
    private readonly IntuneClient _client;
    /// <summary>
    /// The en dash and umlauts are deliberate. They let the builder test check that the packed
    /// script is pure ASCII and that the worker survives gzip and base64 intact as UTF-8.
    /// </summary>
    private const string Worker = "# Worker – Bereinigung für Größe ü\nWrite-Output 'ok'\n";
    /// <summary>
    /// Its ToJsonString output is the exact text the tests expect to find embedded in the built
    /// scripts.
    /// </summary>
    private static readonly JsonObject Config = new() { ["Dism"] = true, ["TempDays"] = 7 };

    public IntuneTests()
    {
        Environment.SetEnvironmentVariable("DKGCLEANER_DATADIR", _dir);
        // The token callback ignores its argument and always returns the same token.
        _client = new IntuneClient(_graph.Base, _ => Task.FromResult("test-token"));
        // Device i gets id md{i}, Entra id aad{i}, i GB free and a last sync i hours ago. So PC-1
        // has 1,000,000,000 bytes free and OS version 10.0.22621, and PC-2 last synced 2 h ago,
        // which the status test reads back.
        for (int i = 1; i <= 3; i++)
        {
            _graph.ManagedDevices.Add(new JsonObject
            {
                ["id"] = "md" + i, ["deviceName"] = "PC-" + i, ["operatingSystem"] = "Windows", ["osVersion"] = "10.0.2262" + i,
                ["azureADDeviceId"] = "aad" + i, ["userPrincipalName"] = $"user{i}@contoso.ch", ["userDisplayName"] = "User " + i,
                ["lastSyncDateTime"] = DateTime.UtcNow.AddHours(-i).ToString("o"), ["model"] = "EliteBook",
                ["freeStorageSpaceInBytes"] = i * 1_000_000_000L, ["totalStorageSpaceInBytes"] = 256_000_000_000L,
            });
            // Only aad1 and aad2 resolve to Entra objects. The Auto test expects PC-3 to become an
            // error row and to be left out of the run.
            if (i < 3) _graph.EntraDevices["aad" + i] = "obj" + i;   // PC-3 fehlt in Entra ID
        }
        // An iOS entry with no other fields. The device test expects only the three PCs back.
        _graph.ManagedDevices.Add(new JsonObject { ["id"] = "ios", ["deviceName"] = "iPhone", ["operatingSystem"] = "iOS" });
    }

    public void Dispose()
    {
        _graph.Dispose();
        // Clears the variable so a later test in the collection does not point at a deleted
        // folder. The folder delete after it is best-effort.
        Environment.SetEnvironmentVariable("DKGCLEANER_DATADIR", null);
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>
    /// Turns base64 script content from the stub's JSON back into UTF-8 text.
    /// </summary>
    private static string Decode(JsonNode? b64) => Encoding.UTF8.GetString(Convert.FromBase64String((string)b64!));

    /// <summary>
    /// Returns the single-quoted value of a PowerShell assignment: for "$TargetB64 = 'UEMt'" it
    /// gives "UEMt". It returns "" when there is no match.
    /// </summary>
    private static string Var(string script, string name) => Regex.Match(script, "\\$" + name + @"\s*=\s*'([^']*)'").Groups[1].Value;

    [Fact]
    public async Task Devices_become_rows_across_pages_and_merge_into_AD_rows()
    {
        var rows = await _client.DevicesAsync();   // PageSize 2 → zwei Seiten

        // The iPhone entry, which came through the same pages, does not appear among the rows.
        Assert.Equal(["PC-1", "PC-2", "PC-3"], rows.Select(r => r.Name));
        var r1 = rows[0];
        Assert.True(r1.IsIntune && r1.IsClient && !r1.InAd);
        // OS is operatingSystem and osVersion joined by a space.
        Assert.Equal(("md1", "aad1", "user1@contoso.ch", "Windows 10.0.22621"), (r1.IntuneId, r1.AzureAdDeviceId, r1.UserName, r1.OS));
        Assert.Equal(1_000_000_000L, r1.FreeBeforeBytes);
        Assert.Equal(256_000_000_000L, r1.Drives![0].Size);

        var ad = new ServerItem { Name = "pc-2", Role = "client", DnsName = "pc-2.contoso.local" };
        // The AD row "pc-2" matches the Intune row "PC-2" despite the different case. The AD row
        // stays first and takes over the Intune ids while keeping Via = WinRM, and the separate
        // PC-2 Intune row is dropped.
        var all = IntuneClient.Merge([ad], rows);
        Assert.Equal(["pc-2", "PC-1", "PC-3"], all.Select(r => r.Name));
        Assert.Equal(("md2", "aad2", "WinRM"), (ad.IntuneId, ad.AzureAdDeviceId, ad.Via));
        Assert.NotNull(ad.LastSync);
        // The free-space step for the merged row uses PC-2's Intune figures, 2,000,000,000 of
        // 256,000,000,000 bytes.
        Assert.Equal(Lang.F("Frei laut Intune: {0} von {1}", Fmt.Bytes(2_000_000_000L), Fmt.Bytes(256_000_000_000L)),
                     IntuneClient.MeasureMsg(ad)["set"]!.S("Step"));

        // Zwei Einträge eines Geräts nur in Intune: eine Zeile, der jüngste Eintrag ersetzt sie ganz.
        var older = new ServerItem { Name = "pc-1", Role = "client", InAd = false, Via = "Intune", IntuneId = "old", OS = "Windows 10.0.19045",
                                     LastSync = DateTime.UtcNow.AddDays(-30), LastLogonDate = DateTime.Now.AddDays(-30) };
        // The older entry is named "pc-1" in lower case, so this also shows that rows are grouped
        // by name regardless of case.
        var one = Assert.Single(IntuneClient.Merge([], [older, rows[0]]));
        Assert.Equal(("md1", rows[0].LastSync, rows[0].OS, rows[0].LastLogonDate), (one.IntuneId, one.LastSync, one.OS, one.LastLogonDate));
    }

    [Fact]
    public async Task Remediation_run_uploads_the_scripts_of_its_run_and_starts_each_device_once()
    {
        var rows = await _client.DevicesAsync();
        var applied = new List<JsonObject>();

        // Two runs on the same two rows. The first run is only there to show that the second gets
        // a new RunId and reuses the same health script.
        var first = await _client.StartAsync(rows.Take(2).ToList(), Config, "Remediation", Worker, applied.Add);
        var run = await _client.StartAsync(rows.Take(2).ToList(), Config, "Remediation", Worker, applied.Add);

        Assert.Equal("Remediation", run.Method);
        Assert.NotEqual(first.RunId, run.RunId);
        var script = Assert.Single(_graph.HealthScripts);   // zweiter Lauf überschreibt dieselbe Remediation
        Assert.Equal(run.ScriptId, (string?)script["id"]);
        // The targets are each device's name followed by its Intune id, in row order.
        string[] targets = ["PC-1", "md1", "PC-2", "md2"];
        Assert.Equal(IntuneScripts.Detection(run.RunId, targets), Decode(script["detectionScriptContent"]));
        Assert.Equal(IntuneScripts.Remediation(run.RunId, Config.ToJsonString(), Worker, targets), Decode(script["remediationScriptContent"]));
        // Skip(2) skips the first run's two starts. The second run then starts md1 and md2 exactly
        // once each.
        Assert.Equal([("md1", run.ScriptId), ("md2", run.ScriptId)], _graph.Remediations.Skip(2));
        Assert.Equal(["md1", "md2"], run.Devices.Keys.Order());
        // The last two collected messages belong to the second run and set both rows to Waiting.
        Assert.All(applied.TakeLast(2), m => Assert.Equal(States.Waiting, m["set"]!.S("State")));
    }

    [Fact]
    public async Task Auto_falls_back_to_a_platform_script_when_remediations_are_not_licensed()
    {
        // With remediations reported as unavailable, "Auto" must take the platform-script path,
        // which reports its method as "Skript".
        _graph.RemediationsEnabled = false;
        var rows = await _client.DevicesAsync();
        var applied = new List<JsonObject>();

        var run = await _client.StartAsync(rows, Config, "Auto", Worker, applied.Add);

        Assert.Equal("Skript", run.Method);
        Assert.Empty(_graph.Remediations);
        // The platform path creates one security group, not mail-enabled, holding the Entra object
        // ids of the devices in the run. The script is assigned to that group.
        var group = Assert.Single(_graph.Groups);
        Assert.Equal(run.GroupId, (string?)group["id"]);
        Assert.True((bool)group["securityEnabled"]! && !(bool)group["mailEnabled"]!);
        Assert.Equal(["obj1", "obj2"], _graph.Members[run.GroupId]);
        var script = Assert.Single(_graph.Scripts);
        Assert.Equal(IntuneScripts.Platform(run.RunId, Config.ToJsonString(), Worker), Decode(script["scriptContent"]));
        Assert.Equal(run.GroupId, script["assignments"]![0]!["target"]!.S("groupId"));
        // A sync is requested for md1 and md2 only, not for PC-3.
        Assert.Equal(["md1", "md2"], _graph.Syncs);
        // PC-3 ist nicht in Entra ID: Fehler auf seiner Zeile, nicht Teil des Laufs
        var pc3 = applied.Last(m => m.S("name") == "PC-3");
        Assert.Equal(States.Error, pc3["set"]!.S("State"));
        Assert.Contains("Entra ID", pc3["set"]!.S("Detail"));
        Assert.Equal(["md1", "md2"], run.Devices.Keys.Order());
    }

    [Fact]
    public async Task Status_line_of_the_run_is_applied_to_its_row()
    {
        var rows = await _client.DevicesAsync();
        var run = await _client.StartAsync(rows.Take(2).ToList(), Config, "Skript", Worker, _ => { });
        // The result message holds an older line from run R0 before the current run's line. Poll
        // must use the line whose run matches RunId, so the row ends Done rather than Error.
        string old = """{"run":"R0","state":"error","err":"alt","at":"2030-01-01T00:00:00Z"}""";
        // before 1000 plus freed 500 gives after 1500. The step with "u":1 is expected to come
        // back as a sub-step.
        string line = $$"""{"run":"{{run.RunId}}","state":"done","step":"Fertig","detail":"","pct":100,"freed":500,"before":1000,"after":1500,"steps":[{"n":"cleanmgr","s":"OK","f":400},{"n":"Temp","s":"OK","f":100,"u":1}],"reboot":true,"err":"","at":"2026-01-01T10:00:00Z"}""";
        // Only md1 has a run state; md2 has not reported yet.
        _graph.RunStates[run.ScriptId] =
        [
            new() { ["id"] = run.ScriptId + ":md1", ["runState"] = "success", ["resultMessage"] = old + "\n" + line,
                    ["managedDevice"] = new JsonObject { ["id"] = "md1", ["lastSyncDateTime"] = DateTime.UtcNow.ToString("o") } },
        ];
        var byName = rows.ToDictionary(r => r.Name);
        bool ended = false;

        // The |= keeps ended true once Apply has returned true for PC-1. PollAsync returns true
        // while any device of the run is still open, here PC-2.
        bool open = await _client.PollAsync(run, m => ended |= Jobs.Apply(byName[m.S("name")], m) && m.S("name") == "PC-1");

        var pc1 = byName["PC-1"];
        Assert.True(ended);
        Assert.Equal((States.Done, 1000L, 1500L, 500L, true), (pc1.State, pc1.FreeBeforeBytes, pc1.FreeAfterBytes, pc1.FreedBytes, pc1.Reboot == true));
        Assert.Equal([("cleanmgr", 400L, false), ("Temp", 100L, true)], pc1.Steps!.Select(s => (s.Name!, s.FreedBytes, s.Sub)));
        // PC-2 hat noch nichts gemeldet
        Assert.True(open);
        Assert.Equal((States.Waiting, "Wartet auf Gerät"), (byName["PC-2"].State, byName["PC-2"].Step));
        // The "2 h" comes from PC-2's lastSyncDateTime, set two hours back in the constructor.
        Assert.Contains("letzter Kontakt vor 2 h", byName["PC-2"].Detail);
    }

    [Fact]
    public async Task Open_run_is_read_back_from_the_data_folder_and_polled_to_its_end_by_a_new_client()
    {
        var rows = await _client.DevicesAsync();
        var run = await _client.StartAsync(rows.Take(1).ToList(), Config, "Skript", Worker, _ => { });
        _graph.RunStates[run.ScriptId] =
        [
            new() { ["id"] = run.ScriptId + ":md1", ["runState"] = "success", ["managedDevice"] = new JsonObject { ["id"] = "md1" },
                    ["resultMessage"] = $$"""{"run":"{{run.RunId}}","state":"done","step":"Fertig","at":"2026-01-01T10:00:00Z"}""" },
        ];

        // StartAsync left the run in the data folder as an open run, and Open reads it back.
        var saved = Assert.Single(IntuneRun.Open());
        var applied = new List<JsonObject>();
        // A new client that never started the run can finish it from the saved record alone.
        bool open = await new IntuneClient(_graph.Base, _ => Task.FromResult("test-token")).PollAsync(saved, applied.Add);

        Assert.Equal((run.RunId, "Skript", run.ScriptId, "PC-1"), (saved.RunId, saved.Method, saved.ScriptId, saved.Devices["md1"]));
        Assert.False(open);
        Assert.Equal(("PC-1", States.Done), (applied.Single().S("name"), applied.Single()["set"]!.S("State")));
        // Once every device has reported, the run is no longer listed as open.
        Assert.Empty(IntuneRun.Open());
    }

    [Fact]
    public void Script_builder_refuses_bad_run_ids_and_packs_targets_and_worker()
    {
        // A run id containing a quote and a semicolon is refused, as is a 41-character id.
        Assert.Throws<ArgumentException>(() => IntuneScripts.Detection("R1'; rm", ["PC"]));
        Assert.Throws<ArgumentException>(() => IntuneScripts.Platform(new string('a', 41), "{}", Worker));

        // The targets come out trimmed, deduplicated regardless of case with the first spelling
        // kept, and with blanks dropped: " PC-1 ", "pc-1", "", "PC-2" becomes "PC-1\nPC-2".
        string s = IntuneScripts.Remediation("R20260101-ab_1", """{"Lang":"de","Größe":1}""", Worker, [" PC-1 ", "pc-1", "", "PC-2"]);

        Assert.Equal("PC-1\nPC-2", Encoding.UTF8.GetString(Convert.FromBase64String(Var(s, "TargetB64"))));
        // The script stays pure ASCII even though the config and the worker contain umlauts, so
        // both must be carried in encoded form.
        Assert.All(s, c => Assert.True(c < 128));
        // The worker is gzip-compressed, then base64-encoded.
        using var gz = new GZipStream(new MemoryStream(Convert.FromBase64String(Var(s, "WorkerB64"))), CompressionMode.Decompress);
        Assert.Equal(Worker, new StreamReader(gz, Encoding.UTF8).ReadToEnd());
        // .ci/run parses the built script with the PowerShell parser.
        if (Environment.GetEnvironmentVariable("DKGCLEANER_SCRIPT_DUMP") is { Length: > 0 } dump) File.WriteAllText(dump, s);
    }
}
