/*
 * Cleans Windows clients through Microsoft Intune with the scripts that IntuneScripts builds. The
 * program signs in through MSAL (public client, system browser, http://localhost, token cache
 * encrypted in the data folder); tests hand in the Graph stand-in's address and a fixed token. It
 * reads the Windows devices into rows and joins them with the AD clients. A run either uploads the
 * one remediation of this program and starts it on demand per device, or (method "Skript", or "Auto"
 * when remediations fail before any device was triggered) creates a group of the devices and a
 * platform script assigned to it and triggers a sync. Polling reads the device run states, takes the
 * newest JSON line of the run that the script printed and turns it into a msg for Jobs.Apply.
 * Runs whose polling is still open are kept in intune-runs.json in the data folder, so that the
 * next session polls them again.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Identity.Client;

namespace JallaLin.Core;

/// <summary>Ein Bereinigungslauf über Intune: Lauf-ID, Weg („Remediation“ bzw. „Skript“), Skript, Gruppe und Geräte (Intune-ID → Zeilenname).</summary>
public sealed class IntuneRun
{
    public string RunId = "", Method = "", ScriptId = "", GroupId = ""; public Dictionary<string, string> Devices = new();

    private static readonly JsonSerializerOptions Opt = new() { IncludeFields = true };
    private static string OpenFile => Path.Combine(Paths.DataDir, "intune-runs.json");

    /// <summary>Übergebene Läufe, deren Statusabfrage noch offen ist – auch die der letzten Sitzung.</summary>
    public static List<IntuneRun> Open()
    {
        try { if (File.Exists(OpenFile)) return JsonSerializer.Deserialize<List<IntuneRun>>(File.ReadAllText(OpenFile), Opt) ?? []; }
        catch (Exception ex) { Log.Write("Offene Intune-Läufe unlesbar: " + ex.Message); }
        return [];
    }

    /// <summary>Merkt den Lauf als offen bzw. entfernt ihn, wenn seine Statusabfrage endet.</summary>
    internal static void SetOpen(IntuneRun run, bool open)
    {
        var list = Open().Where(r => r.RunId != run.RunId).ToList();
        if (open) list.Add(run);
        try
        {
            Directory.CreateDirectory(Paths.DataDir);
            File.WriteAllText(OpenFile, JsonSerializer.Serialize(list, Opt));
        }
        catch (Exception ex) { Log.Write("Offene Intune-Läufe nicht gespeichert: " + ex.Message); }
    }
}

/// <summary>Zugriff auf Intune über Microsoft Graph: Anmeldung, Geräte, Start der Bereinigung und Statusabfrage.</summary>
public sealed class IntuneClient
{
    public const string GraphBase = "https://graph.microsoft.com/beta/";
    /// <summary>Name der App-Registrierung, die der Einrichtungsassistent (IntuneSetup) anlegt.</summary>
    public const string AppName = "IT SB Cleaner Intune";
    /// <summary>Die eine Remediation dieses Programms; sie wird je Lauf überschrieben und über den Namen gefunden.</summary>
    public const string RemediationName = "IT SB Cleaner – Datenträgerbereinigung";
    private const string Product = "IT SB Cleaner";
    /// <summary>Delegierte Graph-Berechtigungen der Aufrufe unten (Geräte lesen, Remediation/Sync starten, Skripte, Gruppe und Mitglieder).</summary>
    public static readonly string[] Scopes =
    [
        "DeviceManagementManagedDevices.Read.All", "DeviceManagementManagedDevices.PrivilegedOperations.All",
        "DeviceManagementConfiguration.ReadWrite.All", "Group.ReadWrite.All", "Device.Read.All",
    ];
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private readonly string _base;
    private readonly Func<CancellationToken, Task<string>> _token;
    private IPublicClientApplication? _pca;
    /// <summary>Remediation: letzte Statusabfrage je Gerät (erneutes Auslösen höchstens alle 10 Minuten).</summary>
    private readonly Dictionary<string, DateTime> _asked = new();

    public IntuneClient(string graphBase, Func<CancellationToken, Task<string>> token)
    {
        _base = graphBase.EndsWith('/') ? graphBase : graphBase + "/";
        _token = token;
    }

    /// <summary>Angemeldetes Konto (UPN).</summary>
    public string Account { get; private set; } = "";

    // ---- Anmeldung --------------------------------------------------------------------------------

    /// <summary>Anmeldung über MSAL: erst still aus dem Cache, sonst im Browser. Fehler → InvalidOperationException mit erklärendem Text.</summary>
    public static async Task<IntuneClient> SignInAsync(string clientId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(clientId)) clientId = AppBrand.IntuneClientId;
        string tenant = App.Settings?.IntuneTenantId is { Length: > 0 } t ? t : "organizations";
        var pca = PublicClientApplicationBuilder.Create(clientId)
            .WithAuthority("https://login.microsoftonline.com/" + tenant)
            .WithRedirectUri("http://localhost")
            .Build();
        PersistCache(pca.UserTokenCache);
        var scopes = Scopes.Select(s => "https://graph.microsoft.com/" + s).ToArray();

        async Task<AuthenticationResult> Acquire(CancellationToken c)
        {
            try
            {
                var acc = (await pca.GetAccountsAsync()).FirstOrDefault();
                if (acc != null)
                    try { return await pca.AcquireTokenSilent(scopes, acc).ExecuteAsync(c); }
                    catch (MsalUiRequiredException) { }
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(c);
                limit.CancelAfter(TimeSpan.FromMinutes(5));
                return await pca.AcquireTokenInteractive(scopes)
                    .WithUseEmbeddedWebView(false)
                    .WithSystemWebViewOptions(new SystemWebViewOptions { HtmlMessageSuccess = DonePage() })
                    .ExecuteAsync(limit.Token);
            }
            catch (Exception ex) when (!c.IsCancellationRequested && (ex is MsalException or OperationCanceledException))
            {
                Log.Write("Intune-Anmeldung: " + ex.Message);
                throw new InvalidOperationException(SignInError(ex, clientId, tenant), ex);
            }
        }

        var auth = await Acquire(ct);
        var client = new IntuneClient(GraphBase, async c => (await Acquire(c)).AccessToken) { _pca = pca, Account = auth.Account?.Username ?? "" };
        Log.Write("Intune: angemeldet als " + client.Account);
        return client;
    }

    /// <summary>Entfernt die gespeicherte Anmeldung (alle Konten im Cache).</summary>
    public async Task SignOutAsync()
    {
        if (_pca != null)
            foreach (var a in await _pca.GetAccountsAsync()) await _pca.RemoveAsync(a);
        try { File.Delete(CacheFile); } catch (Exception ex) { Log.Write("Intune-Anmeldung nicht gelöscht: " + ex.Message); }
        Account = "";
    }

    private static string CacheFile => Path.Combine(Paths.DataDir, "intune.msal");

    /// <summary>Token-Cache als Datei im Datenordner, mit DPAPI (aktueller Benutzer) verschlüsselt.</summary>
    private static void PersistCache(ITokenCache cache)
    {
        cache.SetBeforeAccess(a =>
        {
            try { if (File.Exists(CacheFile)) a.TokenCache.DeserializeMsalV3(ProtectedData.Unprotect(File.ReadAllBytes(CacheFile), null, DataProtectionScope.CurrentUser)); }
            catch (Exception ex) { Log.Write("Intune-Anmeldecache unlesbar: " + ex.Message); }
        });
        cache.SetAfterAccess(a =>
        {
            if (!a.HasStateChanged) return;
            try
            {
                Directory.CreateDirectory(Paths.DataDir);
                File.WriteAllBytes(CacheFile, ProtectedData.Protect(a.TokenCache.SerializeMsalV3(), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex) { Log.Write("Intune-Anmeldecache nicht gespeichert: " + ex.Message); }
        });
    }

    private static string DonePage() =>
        "<html><head><meta charset=\"utf-8\"><title>IT SB Cleaner</title></head><body style=\"font-family:Segoe UI,sans-serif;margin:3em\"><h2>" +
        WebUtility.HtmlEncode(Lang.T("Anmeldung erfolgreich")) + "</h2><p>" +
        WebUtility.HtmlEncode(Lang.F("Sie können dieses Fenster schliessen und zu {0} zurückkehren.", Product)) + "</p></body></html>";

    /// <summary>Anmeldefehler (MSAL-Code bzw. AADSTS-Nummer in der Meldung) → Text für den Benutzer.</summary>
    internal static string SignInError(Exception ex, string clientId, string tenant)
    {
        string m = ex.Message;
        bool Has(params string[] codes) => codes.Any(c => m.Contains(c, StringComparison.OrdinalIgnoreCase));
        if (ex is OperationCanceledException || (ex as MsalException)?.ErrorCode == MsalError.AuthenticationCanceledError)
            return Lang.T("Die Anmeldung wurde abgebrochen bzw. nicht innerhalb von 5 Minuten abgeschlossen.");
        if (Has("AADSTS65001", "consent_required"))
            return Lang.F("Für die App „{0}“ fehlt in diesem Tenant die Zustimmung eines Administrators. Ein Globaler Administrator öffnet dazu einmalig:", AppName)
                   + "\n" + ConsentUrl(clientId, tenant);
        if (Has("AADSTS700016")) return Lang.F("Die App-Registrierung (Client-ID {0}) gibt es nicht bzw. nicht in diesem Tenant – Client-ID prüfen bzw. den Einrichtungsassistenten erneut ausführen.", clientId);
        if (Has("AADSTS50011")) return Lang.T("In der App-Registrierung fehlt die Umleitungs-URI http://localhost (Plattform „Mobile und Desktop“) – den Einrichtungsassistenten erneut ausführen.");
        if (Has("AADSTS7000218")) return Lang.T("Die App-Registrierung erlaubt keine öffentlichen Clients („Öffentliche Clientflows zulassen“) – den Einrichtungsassistenten erneut ausführen.");
        if (Has("AADSTS50105")) return Lang.F("Das Konto ist der App „{0}“ in diesem Tenant nicht zugewiesen (Unternehmensanwendungen → Benutzer und Gruppen).", AppName);
        if (Has("AADSTS53003")) return Lang.T("Bedingter Zugriff verhindert die Anmeldung (z. B. konformes Gerät oder bestimmter Standort erforderlich).");
        if (Has("AADSTS50020", "AADSTS50034")) return Lang.T("Das Konto gibt es in diesem Tenant nicht – bitte mit einem Konto des Tenants anmelden, dessen Geräte bereinigt werden sollen.");
        return Lang.T("Anmeldung bei Microsoft fehlgeschlagen: ") + m;
    }

    /// <summary>Zustimmungs-Link (v2) für genau die Berechtigungen dieses Programms.</summary>
    internal static string ConsentUrl(string clientId, string tenant) =>
        $"https://login.microsoftonline.com/{tenant}/v2.0/adminconsent?client_id={clientId}&redirect_uri=http://localhost&scope="
        + Uri.EscapeDataString(string.Join(' ', Scopes.Select(s => "https://graph.microsoft.com/" + s)));

    // ---- Geräte -----------------------------------------------------------------------------------

    /// <summary>Windows-Geräte aus Intune (alle Seiten) als Zeilen.</summary>
    public async Task<List<ServerItem>> DevicesAsync(CancellationToken ct = default)
    {
        var list = await Pages("deviceManagement/managedDevices?$filter=operatingSystem eq 'Windows'&$select=id,deviceName,operatingSystem,osVersion,model,"
                               + "userPrincipalName,userDisplayName,lastSyncDateTime,azureADDeviceId,freeStorageSpaceInBytes,totalStorageSpaceInBytes", ct);
        return list.Where(d => d.S("deviceName").Length > 0).Select(d =>
        {
            DateTime? sync = Time(d.S("lastSyncDateTime"));
            long free = d.L("freeStorageSpaceInBytes"), total = d.L("totalStorageSpaceInBytes");
            return new ServerItem
            {
                Name = d.S("deviceName"), DnsName = "", Role = "client", InAd = false, Via = "Intune", OU = "Intune (Entra ID)",
                OS = d.S("osVersion").Length > 0 ? "Windows " + d.S("osVersion") : d.S("operatingSystem"),
                Description = d.S("model"), IntuneId = d.S("id"), AzureAdDeviceId = d.S("azureADDeviceId"),
                LastSync = sync, UserName = d.S("userPrincipalName"), UserDisplayName = d.S("userDisplayName"),
                FreeBeforeBytes = total > 0 ? free : -1,
                Drives = total > 0 ? [new DriveRow { Drive = "C:", Size = total, FreeBeforeBytes = free }] : null,
                LastLogonDate = sync?.ToLocalTime() ?? DateTime.MinValue,
            };
        }).ToList();
    }

    /// <summary>AD-Clients und Intune-Geräte zusammenführen: gleicher Name → in die AD-Zeile übernommen (Speicher nur, wenn
    /// sie noch keine Messung hat), sonst eigene Zeile; bei doppelten Intune-Einträgen ersetzt der jüngste die Zeile ganz.</summary>
    public static List<ServerItem> Merge(IEnumerable<ServerItem> adClients, IEnumerable<ServerItem> devices)
    {
        var list = adClients.ToList();
        var byName = list.GroupBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var d in devices)
        {
            if (!byName.TryGetValue(d.Name, out var ad)) { list.Add(d); byName[d.Name] = d; continue; }
            // Doppelte Intune-Einträge: der mit dem jüngsten Kontakt gewinnt.
            if (ad.IntuneId != null && ad.LastSync >= d.LastSync) continue;
            if (!ad.InAd) { list[list.IndexOf(ad)] = d; byName[d.Name] = d; continue; }
            if (ad.FreeBeforeBytes < 0) { ad.FreeBeforeBytes = d.FreeBeforeBytes; ad.Drives = d.Drives; }
            ad.IntuneId = d.IntuneId; ad.AzureAdDeviceId = d.AzureAdDeviceId; ad.LastSync = d.LastSync;
            if (d.UserName.Length > 0) ad.UserName = d.UserName;
            if (d.UserDisplayName.Length > 0) ad.UserDisplayName = d.UserDisplayName;
        }
        return list;
    }

    /// <summary>„Nur messen“ auf einer Intune-Zeile: zeigt, was Intune meldet – auf dem Gerät läuft nichts.</summary>
    public static JsonObject MeasureMsg(ServerItem row)
    {
        long size = row.Drives?.FirstOrDefault()?.Size ?? 0;
        string step = row.FreeBeforeBytes < 0 ? Lang.T("Speicher laut Intune unbekannt")
            : size > 0 ? Lang.F("Frei laut Intune: {0} von {1}", Fmt.Bytes(row.FreeBeforeBytes), Fmt.Bytes(size))
            : Lang.F("Frei laut Intune: {0}", Fmt.Bytes(row.FreeBeforeBytes));
        string when = row.LastSync is { } t ? Fmt.Date(t.ToLocalTime()) + " " + t.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture) : "–";
        return Msg(row.Name, new() { ["State"] = States.Analyzed, ["Step"] = step, ["Percent"] = 100,
                                     ["Detail"] = Lang.F("Stand: {0} – über Intune wird nur gemessen, was das Gerät meldet", when) });
    }

    // ---- Start ------------------------------------------------------------------------------------

    /// <summary>Lädt die Skripte des Laufs hoch und stößt die Geräte an (Remediation auf Abruf bzw. Plattformskript).</summary>
    public async Task<IntuneRun> StartAsync(IReadOnlyList<ServerItem> rows, JsonObject config, string method, string workerCode,
                                            Action<JsonObject> apply, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var devs = rows.Where(r => !string.IsNullOrEmpty(r.IntuneId)).ToList();
        if (devs.Count == 0) throw new InvalidOperationException(Lang.T("Es ist kein Intune-Gerät ausgewählt."));
        var run = new IntuneRun { RunId = "R" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + Convert.ToHexString(RandomNumberGenerator.GetBytes(2)) };
        foreach (var r in devs)
        {
            run.Devices[r.IntuneId!] = r.Name;
            apply(Msg(r.Name, new() { ["State"] = States.Waiting, ["Step"] = Lang.T("wird an Intune übergeben …"), ["Detail"] = "", ["Percent"] = 0 }));
        }
        string cfg = config.ToJsonString();
        Log.Write($"Intune: Lauf {run.RunId} ({method}) für {devs.Count} Geräte");

        if (method != "Skript")
        {
            int sent = 0;
            Exception? last = null;
            try
            {
                progress?.Report(Lang.T("Remediation-Skript in Intune wird vorbereitet …"));
                var targets = devs.SelectMany(r => new[] { r.Name, r.IntuneId! });
                var body = new JsonObject
                {
                    ["displayName"] = RemediationName, ["publisher"] = Product,
                    ["description"] = Lang.F("Verwaltet von {0} – Datenträgerbereinigung auf Abruf (nicht zuweisen). Inhalt wechselt je Lauf, zuletzt Lauf {1} am {2}.", Product, run.RunId, Fmt.Date(DateTime.Now)),
                    ["runAsAccount"] = "system", ["runAs32Bit"] = false, ["enforceSignatureCheck"] = false,
                    ["detectionScriptContent"] = IntuneScripts.ToBase64(IntuneScripts.Detection(run.RunId, targets)),
                    ["remediationScriptContent"] = IntuneScripts.ToBase64(IntuneScripts.Remediation(run.RunId, cfg, workerCode, targets)),
                };
                var found = (await Pages("deviceManagement/deviceHealthScripts?$select=id,displayName", ct)).FirstOrDefault(s => s.S("displayName") == RemediationName);
                if (found != null)
                {
                    await Call(HttpMethod.Patch, "deviceManagement/deviceHealthScripts/" + found.S("id"), body, ct);
                    run.ScriptId = found.S("id");
                }
                else
                    run.ScriptId = (await Call(HttpMethod.Post, "deviceManagement/deviceHealthScripts", body, ct)).S("id");
                if (run.ScriptId.Length == 0) throw new InvalidOperationException(Lang.T("Intune hat das Remediation-Skript ohne ID angelegt."));

                foreach (var r in devs)
                {
                    progress?.Report(Lang.F("Remediation auf Abruf: {0} ({1}/{2}) …", r.Name, devs.IndexOf(r) + 1, devs.Count));
                    try
                    {
                        await Call(HttpMethod.Post, $"deviceManagement/managedDevices/{r.IntuneId}/initiateOnDemandProactiveRemediation",
                                   new JsonObject { ["scriptPolicyId"] = run.ScriptId }, ct);
                        sent++;
                        _asked[r.IntuneId!] = DateTime.UtcNow;
                        apply(Msg(r.Name, new() { ["State"] = States.Waiting, ["Step"] = Lang.T("An Intune übergeben"),
                                                  ["Detail"] = Lang.T("Remediation auf Abruf an Intune übergeben – startet, sobald das Gerät online ist") }));
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException && !(sent == 0 && method == "Auto"))
                    {
                        last = ex;
                        run.Devices.Remove(r.IntuneId!);
                        apply(Msg(r.Name, new() { ["State"] = States.Error, ["Step"] = Lang.T("Nicht übergeben"), ["Detail"] = ex.Message }));
                    }
                }
                if (sent == 0) throw last!;
                run.Method = "Remediation";
                IntuneRun.SetOpen(run, true);
                return run;
            }
            catch (Exception ex) when (method == "Auto" && sent == 0 && ex is not OperationCanceledException)
            {
                // Rückfall: Remediations nicht verfügbar bzw. nicht lizenziert, noch kein Gerät angestoßen.
                Log.Write("Intune: Remediation nicht möglich, Rückfall auf Plattformskript – " + ex.Message);
                progress?.Report(Lang.T(run.ScriptId.Length == 0 ? "Remediations sind im Tenant nicht verfügbar – Rückfall auf Plattformskript …"
                                                                  : "Remediation auf Abruf ist nicht lizenziert – Rückfall auf Plattformskript …"));
                run.ScriptId = "";
            }
        }
        await PlatformAsync(run, devs, cfg, workerCode, apply, progress, ct);
        IntuneRun.SetOpen(run, true);
        return run;
    }

    /// <summary>Plattformskript: Gruppe des Laufs mit den Geräten (Entra-Objekte), Skript zuweisen, Synchronisierung anstoßen.</summary>
    private async Task PlatformAsync(IntuneRun run, List<ServerItem> devs, string cfg, string worker, Action<JsonObject> apply, IProgress<string>? progress, CancellationToken ct)
    {
        run.Method = "Skript";
        progress?.Report(Lang.T("Gruppe für das Plattformskript wird angelegt …"));
        run.GroupId = (await Call(HttpMethod.Post, "groups", new JsonObject
        {
            ["displayName"] = Product + " " + run.RunId, ["mailEnabled"] = false, ["securityEnabled"] = true,
            ["mailNickname"] = "itsbcleaner-" + run.RunId,
            ["description"] = Lang.F("{0}: Geräte des Laufs {1} (Plattformskript).", Product, run.RunId),
        }, ct)).S("id");
        var members = new List<ServerItem>();
        foreach (var r in devs)
        {
            string id = string.IsNullOrEmpty(r.AzureAdDeviceId) ? ""
                : (await Call(HttpMethod.Get, $"devices?$filter=deviceId eq '{r.AzureAdDeviceId}'&$select=id", null, ct)).A("value").FirstOrDefault()?.S("id") ?? "";
            if (id.Length == 0)
            {
                run.Devices.Remove(r.IntuneId!);
                apply(Msg(r.Name, new() { ["State"] = States.Error, ["Step"] = Lang.T("Nicht übergeben"),
                                          ["Detail"] = Lang.T("Gerät in Entra ID nicht gefunden – das Plattformskript lässt sich ihm nicht zuweisen.") }));
                continue;
            }
            await Call(HttpMethod.Post, $"groups/{run.GroupId}/members/$ref", new JsonObject { ["@odata.id"] = _base + "directoryObjects/" + id }, ct);
            members.Add(r);
        }
        if (members.Count == 0) throw new InvalidOperationException(Lang.T("Gerät in Entra ID nicht gefunden – das Plattformskript lässt sich ihm nicht zuweisen."));

        progress?.Report(Lang.T("Plattformskript wird angelegt und zugewiesen …"));
        run.ScriptId = (await Call(HttpMethod.Post, "deviceManagement/deviceManagementScripts", new JsonObject
        {
            ["displayName"] = Product + " " + run.RunId,
            ["description"] = Lang.F("{0}: Datenträgerbereinigung, Lauf {1} ({2}).", Product, run.RunId, Fmt.Date(DateTime.Now)),
            ["scriptContent"] = IntuneScripts.ToBase64(IntuneScripts.Platform(run.RunId, cfg, worker)),
            ["runAsAccount"] = "system", ["enforceSignatureCheck"] = false, ["runAs32Bit"] = false, ["fileName"] = "JallaLin-" + run.RunId + ".ps1",
        }, ct)).S("id");
        await Call(HttpMethod.Post, $"deviceManagement/deviceManagementScripts/{run.ScriptId}/assign", new JsonObject
        {
            ["deviceManagementScriptAssignments"] = new JsonArray(new JsonObject
            {
                ["@odata.type"] = "#microsoft.graph.deviceManagementScriptAssignment",
                ["target"] = new JsonObject { ["@odata.type"] = "#microsoft.graph.groupAssignmentTarget", ["groupId"] = run.GroupId },
            }),
        }, ct);
        foreach (var r in members)
        {
            string detail = Lang.T("Plattformskript zugewiesen – läuft beim nächsten Intune-Sync des Geräts (bis ca. 8 h)");
            try { await Call(HttpMethod.Post, $"deviceManagement/managedDevices/{r.IntuneId}/syncDevice", null, ct); detail += Lang.T(", Synchronisierung angestossen"); }
            catch (Exception ex) when (ex is not OperationCanceledException) { Log.Write($"Intune: Sync {r.Name} nicht angestossen – {ex.Message}"); }
            apply(Msg(r.Name, new() { ["State"] = States.Waiting, ["Step"] = Lang.T("An Intune übergeben"), ["Detail"] = detail }));
        }
    }

    // ---- Status -----------------------------------------------------------------------------------

    /// <summary>Eine Statusrunde; true, solange ein Gerät des Laufs nicht abgeschlossen ist (sonst endet die Abfrage und der Lauf ist nicht mehr offen).</summary>
    public async Task<bool> PollAsync(IntuneRun run, Action<JsonObject> apply, CancellationToken ct = default)
    {
        bool rem = run.Method == "Remediation";
        var states = await Pages($"deviceManagement/{(rem ? "deviceHealthScripts" : "deviceManagementScripts")}/{run.ScriptId}/deviceRunStates?$expand=managedDevice", ct);
        DateTime start = DateTime.TryParseExact(run.RunId.Length >= 15 ? run.RunId[1..15] : "", "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
                                                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var s0) ? s0 : DateTime.MinValue;
        bool open = false;
        foreach (var (id, name) in run.Devices.ToList())
        {
            var st = states.FirstOrDefault(s => s["managedDevice"]?.S("id") == id || s.S("id").EndsWith(id, StringComparison.OrdinalIgnoreCase));
            var msg = st == null ? null : rem
                ? FromOutput(name, run.RunId, st.S("preRemediationDetectionScriptOutput"), st.S("remediationScriptOutput"), st.S("postRemediationDetectionScriptOutput"))
                : FromOutput(name, run.RunId, st.S("resultMessage"));
            bool fresh = st != null && Time(st.S("lastStateUpdateDateTime")) >= start;
            if (msg == null && fresh && (rem ? st!.S("remediationState") is "scriptError" or "remediationFailed" : st!.S("runState") is "fail" or "scriptError"))
            {
                string err = rem ? Lang.T("Das Remediation-Skript ist auf dem Gerät fehlgeschlagen (Intune meldet einen Skriptfehler).")
                                 : Lang.T("Das Plattformskript ist fehlgeschlagen.") + (st!.L("errorCode") != 0 ? " " + Lang.F("Fehlercode {0}", st!.L("errorCode")) : "");
                msg = Msg(name, new() { ["State"] = States.Error, ["Step"] = Lang.T("Fehler"), ["Detail"] = err });
            }
            if (msg == null)
            {
                DateTime? sync = Time(st?["managedDevice"]?.S("lastSyncDateTime") ?? "");
                if (sync == null)
                    try { sync = Time((await Call(HttpMethod.Get, $"deviceManagement/managedDevices/{id}?$select=id,lastSyncDateTime", null, ct)).S("lastSyncDateTime")); }
                    catch (Exception ex) when (ex is not OperationCanceledException) { Log.Write("Intune: letzter Kontakt nicht gelesen – " + ex.Message); }
                msg = Msg(name, new() { ["State"] = States.Waiting, ["Step"] = Lang.T("Wartet auf Gerät"),
                    ["Detail"] = Contact(sync) + " – " + Lang.T(rem ? "startet, sobald das Gerät online ist" : "läuft beim nächsten Intune-Sync des Geräts (bis ca. 8 h)") });
            }
            string state = msg["set"]!.S("State");
            if (!States.IsFinal(state))
            {
                if (!rem && state == States.Running)
                    msg["set"]!["Detail"] = Lang.T("Zwischenstand – das Plattformskript meldet nur einmal (nach höchstens 25 min); die Bereinigung läuft auf dem Gerät weiter");
                else open = true;
                // Remediation: die Erkennung meldet nur beim Ausführen – läuft die Bereinigung, den Stand erneut abfragen.
                if (rem && state == States.Running && (!_asked.TryGetValue(id, out var t) || DateTime.UtcNow - t > TimeSpan.FromMinutes(10)))
                {
                    try
                    {
                        await Call(HttpMethod.Post, $"deviceManagement/managedDevices/{id}/initiateOnDemandProactiveRemediation", new JsonObject { ["scriptPolicyId"] = run.ScriptId }, ct);
                        _asked[id] = DateTime.UtcNow;
                        Log.Write($"Intune: {name} – Statusabfrage an Intune übergeben");
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException) { Log.Write($"Intune: Statusabfrage {name} – {ex.Message}"); }
                }
            }
            apply(msg);
        }
        if (!open) IntuneRun.SetOpen(run, false);
        return open;
    }

    /// <summary>Neueste Statuszeile dieses Laufs aus den Skriptausgaben als msg; null, wenn keine da ist.</summary>
    internal static JsonObject? FromOutput(string name, string runId, params string[] outputs)
    {
        JsonNode? best = null;
        foreach (var line in outputs.SelectMany(o => o.Split('\n')).Select(l => l.Trim()).Where(l => l.StartsWith('{')))
        {
            JsonNode? j;
            try { j = JsonNode.Parse(line); } catch { continue; }
            if (j is JsonObject && j.S("run") == runId && (best == null || string.CompareOrdinal(j.S("at"), best.S("at")) >= 0)) best = j;
        }
        return best == null ? null : LineMsg(name, best);
    }

    /// <summary>Eine Statuszeile des Geräteskripts ({run, state, step, detail, pct, freed, before, after, steps, reboot, err, at}) → msg für Jobs.Apply.</summary>
    internal static JsonObject LineMsg(string name, JsonNode l)
    {
        string state = l.S("state") switch
        {
            "running" => States.Running, "done" => States.Done, "error" => States.Error, "cancelled" => States.Cancelled, _ => States.Waiting,
        };
        long before = l.L("before"), after = l.L("after");
        string detail = state == States.Error ? l.S("err")
            : state == States.Done && before > 0 ? Lang.F("Vorher {0} frei → nachher {1} frei", Fmt.Bytes(before), Fmt.Bytes(after))
            : l.S("detail");
        var set = new JsonObject
        {
            ["State"] = state, ["Step"] = l.S("step"), ["Detail"] = detail, ["Percent"] = l.D("pct"), ["IsIndeterminate"] = false, ["Reboot"] = l.B("reboot"),
        };
        if (before > 0) { set["FreeBeforeBytes"] = before; set["FreeAfterBytes"] = after; set["FreedBytes"] = l.L("freed"); }
        var msg = Msg(name, set);
        msg["steps"] = new JsonArray(l.A("steps").Select(s => (JsonNode)new JsonObject
        {
            ["Name"] = s.S("n"), ["Status"] = s.S("s"), ["FreedBytes"] = s.L("f"), ["Sub"] = s.D("u") != 0,
        }).ToArray());
        return msg;
    }

    // ---- Hilfen -----------------------------------------------------------------------------------

    private static JsonObject Msg(string name, JsonObject set) => new() { ["t"] = "msg", ["name"] = name, ["set"] = set };

    /// <summary>Graph-Zeit (UTC) → DateTime; leer bzw. „0001-01-01“ (nie) → null.</summary>
    private static DateTime? Time(string s) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) && t.Year > 2000 ? t : null;

    private static string Contact(DateTime? t)
    {
        if (t is not { } v) return Lang.T("letzter Kontakt unbekannt");
        var d = DateTime.UtcNow - v;
        return d.TotalMinutes < 1 ? Lang.T("letzter Kontakt gerade eben")
            : d.TotalMinutes < 60 ? Lang.F("letzter Kontakt vor {0} min", (int)d.TotalMinutes)
            : d.TotalHours < 48 ? Lang.F("letzter Kontakt vor {0} h", (int)d.TotalHours)
            : Lang.F("letzter Kontakt vor {0} Tagen", (int)d.TotalDays);
    }

    /// <summary>Alle Seiten einer Liste (@odata.nextLink folgen).</summary>
    private async Task<List<JsonNode>> Pages(string path, CancellationToken ct)
    {
        var all = new List<JsonNode>();
        for (string? next = path; next != null;)
        {
            var page = await Call(HttpMethod.Get, next, null, ct);
            all.AddRange(page.A("value"));
            next = page?["@odata.nextLink"]?.GetValue<string>();
        }
        return all;
    }

    /// <summary>Ein Graph-Aufruf; Fehler → InvalidOperationException wie bei IntuneSetup („Microsoft Graph: HTTP {0} bei {1}“ + Hinweis).</summary>
    private async Task<JsonNode> Call(HttpMethod method, string path, JsonNode? body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, path.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? path : _base + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _token(ct));
        if (body != null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        HttpResponseMessage resp;
        try { resp = await _http.SendAsync(req, ct); }
        catch (HttpRequestException ex) { throw new InvalidOperationException(Lang.F("Microsoft Graph ist nicht erreichbar ({0}). Internetverbindung bzw. Proxy prüfen.", ex.Message), ex); }
        using (resp)
        {
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (resp.IsSuccessStatusCode) return (text.Length > 0 ? JsonNode.Parse(text) : null)!;   // leer (204) → null; die J-Leser vertragen null
            string msg = "";
            try { msg = JsonNode.Parse(text)?["error"]?.S("message") ?? ""; } catch { }
            string hint = resp.StatusCode switch
            {
                HttpStatusCode.Unauthorized => Lang.T(" – Anmeldung ungültig oder abgelaufen, bitte neu anmelden."),
                HttpStatusCode.Forbidden => Lang.T(" – keine Berechtigung: Das Konto braucht die Entra-Rolle „Intune-Administrator“ (für die Gruppe des Plattformskripts zusätzlich Gruppen anlegen dürfen), die App die Administratorzustimmung zu den Graph-Berechtigungen."),
                _ => "",
            };
            string where = (path.StartsWith(_base, StringComparison.OrdinalIgnoreCase) ? path[_base.Length..] : path).Split('?')[0];
            throw new InvalidOperationException(Lang.F("Microsoft Graph: HTTP {0} bei {1}", (int)resp.StatusCode, method + " " + where) + (msg.Length > 0 ? " – " + msg : "") + hint);
        }
    }
}
