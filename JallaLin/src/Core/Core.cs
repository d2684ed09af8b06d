/*
 * Persists the user's settings as JSON in the data folder, lists the selectable cleanup categories
 * with labels and default selection, and runs the update flow. For updates, CheckAsync reads
 * version.json from the resolved Source and IsNewer compares its version with the installed one.
 * FetchAsync then copies the setup into a temp folder and rejects it unless its SHA-256 and ECDSA
 * signature match. Finally StartInstaller launches it, and CleanupDownloads removes leftover
 * copies. AppBrand supplies the product constants that the update check and the signature rely on.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JallaLin.Core;

/// <summary>Alle Werte auf einen Blick.</summary>
public sealed class Settings
{
    // Anmeldung
    public string Domain { get; set; } = "";
    public string User { get; set; } = "";
    public bool UseSso { get; set; }

    // Server finden
    public bool ActiveOnly { get; set; } = true;
    /// <summary>
    /// Age limit in days, paired with ActiveOnly; the default keeps accounts seen within the last
    /// 90 days.
    /// </summary>
    public int ActiveDays { get; set; } = 90;
    /// <summary>
    /// Selects computer objects whose operating system contains "Server" and drops disabled
    /// accounts through the bitwise-AND matching rule on userAccountControl.
    /// </summary>
    public string LdapFilter { get; set; } = "(&(objectCategory=computer)(operatingSystem=*Server*)(!(userAccountControl:1.2.840.113556.1.4.803:=2)))";
    public bool IntuneOnly { get; set; }

    // Bereinigung
    public List<string> Categories { get; set; }
    public bool ResetBase { get; set; }
    public bool WuCache { get; set; }

    // Optional
    public bool Cleanmgr { get; set; } = true;
    public bool Dism { get; set; } = true;
    public bool Temp { get; set; } = true;
    public int TempDays { get; set; } = 7;
    public int Parallel { get; set; } = 5;
    public int CleanmgrTimeoutMin { get; set; } = 60;
    public int CleanmgrIdleMin { get; set; } = 5;
    public int DismTimeoutMin { get; set; } = 240;

    // Intune
    public string IntuneClientId { get; set; } = "";
    public string IntuneTenantId { get; set; } = "";
    public string IntuneMethod { get; set; } = "Auto";

    // Ansicht
    public string Language { get; set; } = "auto";
    public string Theme { get; set; } = "System";
    public bool DetailsCollapsed { get; set; }
    public bool HideClusterNames { get; set; } = true;
    /// <summary>
    /// Counterpart of LdapFilter for clients: the operating system starts with "Windows" but does
    /// not contain "Server", and disabled accounts are excluded the same way.
    /// </summary>
    public string ClientLdapFilter { get; set; } =
        "(&(objectCategory=computer)(operatingSystem=Windows*)(!(operatingSystem=*Server*))(!(userAccountControl:1.2.840.113556.1.4.803:=2)))";
    public bool LoadClients { get; set; } = true;
    public string Tab { get; set; } = "server";

    // Fehlerberichte und AGB
    public bool SendErrorReports { get; set; } = true;
    public string TermsAccepted { get; set; } = "";
    public string TermsAcceptedUrl { get; set; } = "";

    /// <summary>
    /// Recomputed on every access, so it always follows the current Paths.DataDir.
    /// </summary>
    private static string FilePath => System.IO.Path.Combine(Paths.DataDir, "settings.json");
    /// <summary>
    /// Only Save uses these options; Load reads with the defaults, and both sides use the same
    /// property names, so a saved file reads back unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions Opt = new() { WriteIndented = true };

    public static Settings Load()
    {
        // Properties absent from the file keep their initializer values, because the deserializer
        // starts from a new Settings. A file containing the JSON literal null deserializes to null
        // and falls back to defaults. Read or parse errors are logged, and the file is left
        // untouched until the next Save.
        try { if (System.IO.File.Exists(FilePath)) return JsonSerializer.Deserialize<Settings>(System.IO.File.ReadAllText(FilePath)) ?? new Settings(); }
        catch (Exception ex) { Log.Write("Einstellungen unlesbar: " + ex.Message); }
        return new Settings();
    }

    public void Save()
    {
        try
        {
            System.IO.Directory.CreateDirectory(Paths.DataDir);
            // Writing to a side file first means a failure during serialization or writing leaves
            // the previous settings.json intact.
            System.IO.File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(this, Opt));
            // Replaces the old file in one move with overwrite enabled. Any failure in these steps
            // is only logged, so callers cannot tell whether saving worked.
            System.IO.File.Move(FilePath + ".tmp", FilePath, true);
        }
        catch (Exception ex) { Log.Write("Einstellungen nicht gespeichert: " + ex.Message); }
    }
}

/// <summary>Die bereinigbaren Kategorien der Clean-Manager-Engine.</summary>
public static class Catalog
{
    // Id = Schlüssel unter HKLM:\...\VolumeCaches.
    public static readonly (string Id, string Label, bool Default)[] Categories =
    {
        ("Temporary Files",               "Temporäre Dateien",                        true),
        ("Temporary Setup Files",         "Temporäre Setupdateien",                   true),
        ("Setup Log Files",               "Setup-Protokolldateien",                   true),
        ("Windows Upgrade Log Files",     "Windows-Upgrade-Protokolldateien",         true),
        ("Old ChkDsk Files",              "Alte CHKDSK-Dateien",                      true),
        ("Active Setup Temp Folders",     "Temporäre Active-Setup-Ordner",            true),
        ("Downloaded Program Files",      "Heruntergeladene Programmdateien",         true),
        ("Internet Cache Files",          "Temporäre Internetdateien",                true),
        ("Offline Pages Files",           "Offlinewebseiten",                         true),
        ("Thumbnail Cache",               "Miniaturansichten",                        true),
        ("D3D Shader Cache",              "DirectX-Shadercache",                      true),
        ("Delivery Optimization Files",   "Übermittlungsoptimierungsdateien",         true),
        ("BranchCache",                   "BranchCache",                              true),
        ("Content Indexer Cleaner",       "Katalogdateien der Indexerstellung",       true),
        ("Windows Defender",              "Microsoft Defender (temporäre Dateien)",   true),
        ("Windows Error Reporting Files", "Windows-Fehlerberichterstattung",          true),
        ("Windows Error Reporting Archive Files", "Fehlerberichte – Archiv (Benutzer)", true),
        ("Windows Error Reporting Queue Files",   "Fehlerberichte – Warteschlange (Benutzer)", true),
        ("Windows Error Reporting System Archive Files", "Fehlerberichte – Archiv (System)", true),
        ("Windows Error Reporting System Queue Files",   "Fehlerberichte – Warteschlange (System)", true),
        ("Windows Error Reporting Temp Files",           "Fehlerberichte – temporäre Dateien", true),
        ("Feedback Hub Archive log files",      "Feedback-Hub-Archivprotokolle",        true),
        ("Diagnostic Data Viewer database files",   "Diagnosedatenanzeige-Datenbank",   true),
        ("System error minidump files",             "Systemfehler-Minidumps",           true),
        ("System error memory dump files",          "Systemfehler-Speicherabbild (MEMORY.DMP)", false),
        ("Device Driver Packages",          "Alte Gerätetreiberpakete",             true),
        ("Service Pack Cleanup",            "Service Pack-Sicherungsdateien",       true),
        ("Previous Installations",          "Vorherige Windows-Installation(en)",   true),
        ("Upgrade Discarded Files",         "Beim Upgrade verworfene Dateien",      true),
        ("Temporary Sync Files",            "Temporäre Synchronisierungsdateien",   true),
        ("RetailDemo Offline Content",      "RetailDemo-Offlineinhalte",            true),
        ("Update Cleanup",                  "Windows Update-Bereinigung",           true),
        ("Language Pack",                   "Nicht verwendete Sprachressourcen",    false),
        ("Windows ESD installation files",  "Windows-ESD-Installationsdateien",     false),
        ("User file versions",              "Dateiversionsverlauf",                 false),
        ("Recycle Bin",                     "Papierkorb",                           false),
        ("DownloadsFolder",                 "Download-Ordner der Benutzer (!)",     false),
    };
}

/// <summary>
/// One update offer as read from version.json, passed from CheckAsync through FetchAsync to
/// StartInstaller.
/// </summary>
public sealed class UpdateOffer
{
    /// <summary>
    /// Source holds the location that was queried, not a value from the file; Sha256 is hex text
    /// and Sig is the Base64 signature that SignatureValid checks.
    /// </summary>
    public string Version = "", Setup = "", Notes = "", Sha256 = "", Source = "", Date = "", Sig = "";
}

/// <summary>Prüft auf eine neue Version und startet das normale Setup.</summary>
public static class Updater
{
    /// <summary>
    /// One client reused for all update requests; each request gives up after 60 seconds.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>Ordner der Installation – dort liegen die Verwaltungsskripte.</summary>
    public static string InstallRoot =>
        System.IO.Path.GetDirectoryName(Paths.Find("CleanerEngine.ps1") ?? AppContext.BaseDirectory) ?? "";

    private static string InstalledFile => System.IO.Path.Combine(InstallRoot, "installed.json");
    /// <summary>
    /// The presence of installed.json next to the install root is what counts as installed.
    /// </summary>
    public static bool IsInstalled => System.IO.File.Exists(InstalledFile);

    public static JsonObject? Installed()
    {
        // A missing or unreadable file, invalid JSON or a root that is not an object all yield
        // null.
        try { return JsonNode.Parse(System.IO.File.ReadAllText(InstalledFile)) as JsonObject; }
        catch { return null; }
    }

    private static string UpdateFile => System.IO.Path.Combine(Paths.DataDir, "update.json");

    /// <summary>Quelle für Updates. Vorrang: update.json → installed.json → zentrale Update-Quelle.</summary>
    public static string Source
    {
        // Each level only wins with a non-empty value. An empty "source" in update.json falls
        // through to installed.json and then to the built-in source.
        get
        {
            try
            {
                if (System.IO.File.Exists(UpdateFile) &&
                    JsonNode.Parse(System.IO.File.ReadAllText(UpdateFile)) is { } c)
                {
                    // Errors while reading update.json are swallowed, so a damaged file behaves
                    // like a missing one.
                    var v = J.S(c, "source"); if (v.Length > 0) return v;
                }
            }
            catch { }
            var inst = J.S(Installed(), "UpdateSource");
            return inst.Length > 0 ? inst : AppBrand.UpdateSource;   // zentrale Update-Quelle
        }
    }

    public static void SaveSource(string source)
    {
        System.IO.Directory.CreateDirectory(Paths.DataDir);
        // Null becomes an empty string and whitespace is trimmed; saving an empty value makes
        // Source fall back to installed.json or the built-in source.
        var o = new JsonObject { ["source"] = (source ?? "").Trim() };
        // Written as UTF-8 without a byte order mark. Unlike Settings.Save, errors here reach the
        // caller.
        System.IO.File.WriteAllText(UpdateFile, o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
    }

    // HTTP- und UNC-Quelle gleich behandeln.
    private static bool IsHttp(string s) => s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                                         || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    private static string Combine(string src, string name) =>
        IsHttp(src) ? src.TrimEnd('/') + "/" + name
                    : System.IO.Path.Combine(src, name);

    /// <summary>Liest version.json von der Quelle. null = keine Quelle angegeben.</summary>
    public static async Task<UpdateOffer?> CheckAsync(string source)
    {
        // A blank source means no check and returns null. Network, file and JSON errors further
        // down are not caught here and reach the caller.
        if (string.IsNullOrWhiteSpace(source)) return null;
        var url = Combine(source, "version.json");
        string raw = IsHttp(url) ? await Http.GetStringAsync(url)
                                 : await System.IO.File.ReadAllTextAsync(url);
        // JsonNode.Parse throws on malformed JSON, so a broken version.json surfaces as an
        // exception rather than an empty offer.
        var j = JsonNode.Parse(raw)!;
        return new UpdateOffer {
            Version = J.S(j, "version"), Setup = J.S(j, "setup"),
            Notes = J.S(j, "notes"), Sha256 = J.S(j, "sha256"),
            Date  = J.S(j, "date"),  Sig = J.S(j, "sig"),
            Source = source };
    }

    /// <summary>Neuer als die installierte Version?</summary>
    public static bool IsNewer(string remote, string local)
    {
        // Compares numerically, so "1.2.10" beats "1.2.9". A remote value that Version cannot
        // parse, such as a single number like "2", never counts as newer.
        if (!Version.TryParse(remote, out var r)) return false;
        // An empty local version is treated as 0.0.0, so any parsable remote version wins. Unset
        // parts compare lower than zero, so remote "1.2.0" counts as newer than local "1.2".
        return Version.TryParse(string.IsNullOrEmpty(local) ? "0.0.0" : local, out var l) && r > l;
    }

    private const string UpdatePublicKeyPem =
        AppBrand.UpdatePublicKeyPem;

    /// <summary>
    /// Fixed folder under the user's temp path, shared by FetchAsync and CleanupDownloads.
    /// </summary>
    private static string DownloadDir => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "JallaLinUpdate");

    // Heruntergeladene Setup-Kopien im Temp-Ordner entfernen.
    public static void CleanupDownloads()
    {
        try
        {
            // Only files directly inside the folder are deleted. Every error is ignored, so a
            // locked file simply stays.
            if (!System.IO.Directory.Exists(DownloadDir)) return;
            foreach (var f in System.IO.Directory.GetFiles(DownloadDir))
                try { System.IO.File.Delete(f); } catch { }
        }
        catch { }
    }

    /// <summary>Lädt das Setup, prüft Prüfsumme und Signatur und gibt den lokalen Pfad zurück.</summary>
    public static async Task<string> FetchAsync(UpdateOffer u, IProgress<string>? progress)
    {
        // The checks run before anything is downloaded, so a missing setup name or a blocked
        // release leaves no file behind.
        if (string.IsNullOrEmpty(u.Setup))
            throw new InvalidOperationException(Lang.T("version.json nennt kein Setup."));
        // Sperrdatum prüfen.
        if (!Core.LicenseCore.UpdateAllowed(u.Date))
            throw new InvalidOperationException(Core.LicenseCore.UpdateBlockedText(u.Version));

        System.IO.Directory.CreateDirectory(DownloadDir);
        // Backslashes replace slashes so GetFileName also strips URL paths; for example
        // "builds/1.4/Setup.exe" is saved as "Setup.exe" directly in the download folder. An older
        // copy with the same name is overwritten.
        var local = System.IO.Path.Combine(DownloadDir, System.IO.Path.GetFileName(u.Setup.Replace('/', '\\')));
        progress?.Report(Lang.F("Lade Setup {0} …", u.Version));

        // A setup given as a full URL or rooted path is used as is; a relative name is resolved
        // against the source version.json came from.
        var src = IsHttp(u.Setup) || System.IO.Path.IsPathRooted(u.Setup)
                  ? u.Setup : Combine(u.Source, u.Setup);
        if (IsHttp(src))
        {
            using var s = await Http.GetStreamAsync(src);
            await using var f = System.IO.File.Create(local);
            await s.CopyToAsync(f);
        }
        else await Task.Run(() => System.IO.File.Copy(src, local, true));

        progress?.Report(Lang.T("Prüfe Prüfsumme …"));
        string hash;
        await using (var f = System.IO.File.OpenRead(local))
        {
            // ToHexString yields uppercase hex, which is why the comparison below ignores case.
            hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(f));
        }
        // An offer without any checksum is rejected just like a mismatch. The downloaded copy is
        // deleted before throwing so it cannot be started later.
        if (string.IsNullOrEmpty(u.Sha256) || !hash.Equals(u.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            try { System.IO.File.Delete(local); } catch { }
            throw new InvalidOperationException(Lang.T("Die Prüfsumme des Setups stimmt nicht mit version.json überein – Update abgebrochen."));
        }
        // Signatur prüfen – ohne sie ist das Setup verworfen.
        if (!string.IsNullOrEmpty(UpdatePublicKeyPem) && !SignatureValid(u))
        {
            // Same cleanup as for the checksum: a rejected setup is removed before the error is
            // raised.
            try { System.IO.File.Delete(local); } catch { }
            throw new InvalidOperationException(Lang.T("Das Setup ist nicht vom Hersteller signiert – Update abgebrochen."));
        }
        // Kein Start hier: das übernimmt der Aufrufer.
        return local;
    }

    /// <summary>Prüft die ECDSA-P-256-Signatur von version.json (Kernfelder
    /// product|version|setup|sha256) gegen den eingebetteten öffentlichen Schlüssel.</summary>
    public static bool SignatureValid(UpdateOffer u)
    {
        try
        {
            // Both fields are part of what was signed, so without either one there is nothing to
            // verify.
            if (string.IsNullOrEmpty(u.Sig) || string.IsNullOrEmpty(u.Sha256)) return false;
            // Only the last path segment is signed, so the same signature holds whether the setup
            // is named as a URL, a share path or a relative name.
            var setupFile = System.Linq.Enumerable.Last(u.Setup.Split('/', '\\'));
            // Canonical text is channel|version|file|SHA-256 in uppercase. For example, version
            // 1.4.0 with Setup.exe gives "alnolia-cleaner|1.4.0|Setup.exe|AB12…", so a signature
            // issued for another channel or version fails.
            var canon = Encoding.UTF8.GetBytes($"{AppBrand.UpdateChannel}|{u.Version}|{setupFile}|{u.Sha256.ToUpperInvariant()}");
            using var ec = System.Security.Cryptography.ECDsa.Create();
            ec.ImportFromPem(UpdatePublicKeyPem);
            // Expects a DER-encoded ECDSA signature over a SHA-256 hash. Bad Base64, an unreadable
            // key or any other exception returns false rather than throwing.
            return ec.VerifyData(canon, Convert.FromBase64String(u.Sig),
                                 System.Security.Cryptography.HashAlgorithmName.SHA256,
                                 System.Security.Cryptography.DSASignatureFormat.Rfc3279DerSequence);
        }
        catch { return false; }
    }

    /// <summary>Startet das Setup im Aktualisierungsmodus.</summary>
    public static void StartInstaller(string setup, UpdateOffer u)
    {
        // The install folder and the source are quoted because they may contain spaces; the
        // language code tells the setup which UI language to use.
        var args = $"/update \"/dir={InstallRoot}\" \"/source={u.Source}\" /lang={Lang.Code}";
        var extra = Environment.GetEnvironmentVariable("DKGCLEANER_UPDATE_SETUPARGS");
        // Extra setup arguments from the environment are appended verbatim after the fixed ones.
        if (!string.IsNullOrEmpty(extra)) args += " " + extra;   // Testweiterleitung
        Log.Write($"Update: starte {setup} {args}");
        // Started through the shell with the setup's own folder as working directory. The call
        // returns without waiting for the setup to finish.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(setup, args) {
            UseShellExecute = true, WorkingDirectory = System.IO.Path.GetDirectoryName(setup)!
        });
    }
}

// Alle programmspezifischen Einstellungen an einem Ort. Beim Anpassen des Programms zuerst hier eintragen.
public static class AppBrand
{
    public const string Id = "alnolia";
    public const string Product = "ALNOLIA Cleaner";
    public const string Company = "Beispiel Informatik GmbH";
    public const string Copyright = "© 2026 Beispiel Informatik GmbH";
    public const string Author = "Max Muster";
    public const string ContactMail = "kontakt@vendor.example";
    public const string Website = "https://www.vendor.example";
    /// <summary>Das Programm braucht eine Lizenz.</summary>
    public const bool LicenseRequired = true;
    public const string LicenseServer = "https://license.vendor.example";
    public const string LicenseProduct = "alnolia-cleaner";
    public const string LicensePublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEBy22MguCWp3cn8J0c2k/BO18GJ5w\nTy4K72TFG9XilYDpOSZfr+jS1oFv3XQFi+tLnkEJkQ2QtVvwf9ooq254QA==\n-----END PUBLIC KEY-----";
    public const string LicenseContact = "www.vendor.example/kaufen · " + ContactMail;
    public const string TermsUrl = Website + "/agb.html";
    public const string TermsUrlEn = Website + "/en/agb.html";
    public const string MaintenanceUrl = Website + "/wartung.html";
    public const string MaintenanceUrlEn = Website + "/en/wartung.html";
    /// <summary>
    /// The buy links carry the license product name as the app query value.
    /// </summary>
    public const string BuyUrl = Website + "/kaufen.html?app=" + LicenseProduct;
    public const string BuyUrlEn = Website + "/en/kaufen.html?app=" + LicenseProduct;
    public const string UpdateSource = "https://updates.vendor.example/alnolia-cleaner";
    /// <summary>
    /// First field of the signed text in SignatureValid; changing it invalidates all existing
    /// update signatures.
    /// </summary>
    public const string UpdateChannel = "alnolia-cleaner";                       // Signatur-Domäne
    public const string UpdatePublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE/Xsk2Q8LUMAYDJpc3b3t7bgZMwj3\nL5JsOopWBe30OShS937HR1yhy+ZFxVc5Zyo5E6a3BeD9wX8sHCZF8YoUbA==\n-----END PUBLIC KEY-----";  // = Updater.UpdatePublicKeyPem
    /// <summary>Öffentliche Client-ID für Intune; leer = keine.</summary>
    public const string IntuneClientId = "";
    public const string ErrorReportUrl = "https://license.vendor.example/api/report.php";
    public const string ErrorReportApp = "alnolia-cleaner";
}
