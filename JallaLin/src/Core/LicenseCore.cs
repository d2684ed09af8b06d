/*
 * Manages this program's online license on the client: it keeps one cached license state, verifies
 * signed tokens, talks to the license server and translates its messages. A stored token file is
 * loaded lazily into a State through Verify, and the result is cached. Server calls (activate,
 * trial, refresh, claim, release) all go through Post. Each successful reply is passed to Set,
 * which verifies the new token before saving it and replacing the cached state. Changed fires
 * whenever that state is replaced, so the UI and other callers should read Current again after any
 * of these calls.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace JallaLin.Core;

/// <summary>Online licensing against the license server: signed tokens (ES256), activations, trials and claiming license units (servers/clients) for cleanups.</summary>
public static class LicenseCore
{
    /// <summary>
    /// None means no token or nothing readable, Trial and License come from the token's "typ"
    /// field; Kind is set even when the token later fails verification.
    /// </summary>
    public enum Kind { None, Trial, License }

    #region Current state

    /// <summary>
    /// Plain holder for one verified token plus the locally cached system names; all derived
    /// properties below recompute from these fields on every access.
    /// </summary>
    public sealed class State
    {
        public Kind Kind;
        public bool Valid;
        public bool Expired;
        public string Customer = "", Email = "", KeyHint = "";
        public DateTime? Expires;
        public int MaxDevices;          // server cap; 0 = unlimited (or not per-server)
        public bool PerServer;
        public int MaxClients;          // client cap; -1 = unlimited; meaningful if PerServer
        public DateTime? UpdatesUntil;  // aktive Wartung: Patches für neue Versionen bis (null = ohne Wartung)
        public string Message = "";
        public HashSet<string> Servers = new(StringComparer.OrdinalIgnoreCase);             // claimed server IDs
        public List<string> ServerNames = new();                                             // claimed servers by name (local cache)
        public HashSet<string> Clients = new(StringComparer.OrdinalIgnoreCase);             // claimed client IDs (only with PerServer)
        public List<string> ClientNames = new();

        /// <summary>
        /// Unlimited servers only for a per-server license whose cap is zero or negative; a
        /// non-per-server license with cap 0 is not counted as unlimited here.
        /// </summary>
        public bool Unlimited => PerServer && MaxDevices <= 0;
        /// <summary>
        /// Example: MaxDevices 5 with 3 claimed gives 2 free; 7 claimed (cap lowered later) clamps
        /// to 0 rather than going negative.
        /// </summary>
        public int FreeServers => Unlimited ? int.MaxValue : Math.Max(0, MaxDevices - Servers.Count);
        /// <summary>
        /// Singular vs. plural German source text is chosen only for a cap of exactly 1; Lang.F
        /// receives the claimed count and the cap as its arguments.
        /// </summary>
        public string ServerText => Unlimited ? Lang.F("unbegrenzt viele Server, {0} bereinigt", Servers.Count) : Lang.F(MaxDevices == 1 ? "{0} von {1} Server gebunden" : "{0} von {1} Servern gebunden", Servers.Count, MaxDevices);
        public bool ClientsUnlimited => PerServer && MaxClients < 0;
        /// <summary>
        /// Same clamping as FreeServers, but unlimited is signalled by a negative MaxClients, while
        /// 0 means no clients at all.
        /// </summary>
        public int FreeClients => ClientsUnlimited ? int.MaxValue : Math.Max(0, MaxClients - Clients.Count);
        public string ClientText => ClientsUnlimited ? Lang.F("unbegrenzt viele Clients, {0} bereinigt", Clients.Count)
            : MaxClients == 0 ? Lang.T("keine Clients") : Lang.F(MaxClients == 1 ? "{0} von {1} Client gebunden" : "{0} von {1} Clients gebunden", Clients.Count, MaxClients);

        /// <summary>
        /// Counts through the end of the expiry day and rounds up: if expiry is tomorrow and it is
        /// now noon, the span is 1.5 days and the result is 2; past expiry clamps to 0, and with no
        /// expiry the value is int.MaxValue.
        /// </summary>
        public int DaysLeft => Expires is { } e ? Math.Max(0, (int)Math.Ceiling((e.Date.AddDays(1) - DateTime.Now).TotalDays)) : int.MaxValue;
        /// <summary>Patches/Updates only for a license with active maintenance (UpdatesUntil); a trial can NEVER install newer versions.</summary>
        public bool Maintained => Kind == Kind.License && Valid && Expires == null && UpdatesUntil != null;
        /// <summary>
        /// Compares whole days only, so the maintenance end day itself still counts as covered.
        /// </summary>
        public bool MaintenanceExpired => Maintained && DateTime.Now.Date > UpdatesUntil!.Value.Date;
        /// <summary>
        /// Whole days left until the maintenance end day; 0 on that day and also after it, which is
        /// why MaintenanceHintFor checks MaintenanceExpired separately.
        /// </summary>
        public int MaintenanceDaysLeft => !Maintained ? int.MaxValue : Math.Max(0, (UpdatesUntil!.Value.Date - DateTime.Now.Date).Days);
        public string UpdatesText => !Maintained ? "" : MaintenanceExpired
            ? Lang.F("Updates bis {0} (Wartung abgelaufen).", Day(UpdatesUntil))
            : Lang.F("Updates bis {0}.", Day(UpdatesUntil));
        /// <summary>
        /// Builds the status line from Kind, Valid and Expired in that priority; for an invalid
        /// license that is not expired, the raw Message from Verify or Load is appended.
        /// </summary>
        public string Text => Kind == Kind.None ? Lang.T("Keine Lizenz aktiviert.")
            : Kind == Kind.Trial
                ? (Valid ? Lang.F(DaysLeft == 1 ? "Testversion – noch {0} Tag (bis {1})" : "Testversion – noch {0} Tage (bis {1})", DaysLeft, Day(Expires))
                    + (PerServer ? Lang.N(MaxDevices, ", für {0} Server", MaxDevices) : "") + "."
                    : Lang.F("Testversion abgelaufen am {0}.", Day(Expires)))
                : (Valid ? Lang.F("Lizenziert für {0}", Customer)
                    + (Expires == null ? Lang.T(" – unbefristet") : Lang.F(" – gültig bis {0}", Day(Expires)))
                    + (PerServer ? ", " + ServerText + (MaxClients != 0 ? ", " + ClientText : "") : "") + "."
                    + (Maintained ? " " + UpdatesText : "")
                    : (Expired ? Lang.F("Lizenz für {0} abgelaufen am {1}.", Customer, Day(Expires)) : Lang.T("Lizenz ungültig: ") + Message));
    }

    /// <summary>
    /// A missing date formats as an empty string, so texts built with it never throw on null.
    /// </summary>
    static string Day(DateTime? d) => d is { } v ? Fmt.Date(v) : "";

    /// <summary>
    /// Cache of the current state; null until first read, then replaced only by Set, Clear or
    /// SetForTest.
    /// </summary>
    static State? _cur;
    /// <summary>
    /// The first access reads and verifies the license file, so it can touch the disk and, through
    /// Load, rewrite the file.
    /// </summary>
    public static State Current => _cur ??= Load();
    /// <summary>
    /// Anything not currently valid (no license, expired, bad signature, wrong device, clock set
    /// back) counts as restricted.
    /// </summary>
    public static bool Restricted => !Current.Valid;

    /// <summary>
    /// The English page is used only if one is configured; otherwise the German page is used for
    /// all languages.
    /// </summary>
    public static string TermsUrl => Lang.IsEn && TermsEn.Length > 0 ? TermsEn : TermsDe;

    /// <summary>
    /// Acceptance is stored as a non-empty timestamp string; missing settings count as not accepted
    /// unless terms are not required.
    /// </summary>
    public static bool TermsAccepted => !TermsRequired || (App.Settings?.TermsAccepted ?? "").Length > 0;

    public static void SetTermsAccepted(bool on)
    {
        // Returns early when there are no settings, no terms to accept, or the requested state
        // already matches, so no redundant save or log entry is made.
        if (App.Settings == null || !TermsRequired || on == (App.Settings.TermsAccepted ?? "").Length > 0) return;
        // An ISO 8601 round-trip UTC stamp marks acceptance; an empty string withdraws it, and the
        // accepted terms address is stored alongside.
        App.Settings.TermsAccepted = on ? DateTime.UtcNow.ToString("o") : "";
        App.Settings.TermsAcceptedUrl = on ? TermsDe : "";
        App.Settings.Save();
        Log.Write(on ? $"AGB akzeptiert ({TermsDe})." : "AGB-Zustimmung zurückgenommen.");
    }

    /// <summary>Adds agb=true to server requests once the terms were accepted.</summary>
    static void RequireTerms(JsonObject body)
    {
        // When no terms are configured, requests go out without the flag.
        if (!TermsRequired) return;
        // Throws before any network call, so activation or trial start cannot reach the server
        // without acceptance.
        if (!TermsAccepted) throw new InvalidOperationException(Lang.T("Bitte zuerst die AGB akzeptieren."));
        body["agb"] = true;
    }

    /// <summary>
    /// Raised after every replacement of the cached state; handlers run on the calling thread,
    /// which may be a continuation of an awaited server call.
    /// </summary>
    public static event Action? Changed;
    #endregion

    #region Token, state, device

    /// <summary>
    /// The token, the last-seen stamp and the claimed system list all live in this one JSON file
    /// under the data directory.
    /// </summary>
    static string FilePath => Path.Combine(Paths.DataDir, "license.json");
    /// <summary>
    /// Trailing slashes are removed so that the API path appended in Post never ends up with a
    /// double slash.
    /// </summary>
    static string Server => "https://license.vendor.example".TrimEnd('/');
    /// <summary>
    /// Only this embedded key is used to check token signatures; tokens signed with any other key
    /// fail Verify.
    /// </summary>
    static string PublicKeyPem => "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEBy22MguCWp3cn8J0c2k/BO18GJ5w\nTy4K72TFG9XilYDpOSZfr+jS1oFv3XQFi+tLnkEJkQ2QtVvwf9ooq254QA==\n-----END PUBLIC KEY-----";
    /// <summary>
    /// One shared client for all requests; the 25-second timeout surfaces in Post as the
    /// server-not-reachable error.
    /// </summary>
    static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(25) };
    /// <summary>
    /// Sent with every request, mixed into every hashed ID, and required to match the token's
    /// "prod" field.
    /// </summary>
    static string Product => "alnolia-cleaner";

    static string? _device;
    /// <summary>
    /// Computed once per process and then reused; it must stay stable, because Verify rejects
    /// tokens whose "dev" does not match it.
    /// </summary>
    public static string DeviceId => _device ??= ComputeDevice();

    static string ComputeDevice()
    {
        // Windows: MachineGuid (stable), fallback machine and domain name.
        string guid = "";
        try
        {
            // Opens the 64-bit registry view so that a 32-bit process reads the same machine value
            // as a 64-bit one.
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = k?.GetValue("MachineGuid") as string ?? "";
        }
        catch { }
        // Used when the registry value is missing or unreadable; this ID changes if the machine is
        // renamed or moves domain.
        if (guid.Length == 0) guid = Environment.MachineName + "|" + Environment.UserDomainName;
        // Lower-casing and trimming before hashing keep the ID independent of case and whitespace,
        // and the product prefix makes it differ per product.
        return Hex(Product + "|" + guid.Trim().ToLowerInvariant());
    }

    /// <summary>Display name of this device (shown in the activation list).</summary>
    public static string DeviceName => Environment.MachineName;

    /// <summary>Stable ID of a server by FQDN, hashed with the product.</summary>
    public static string ServerId(string fqdn) => Hex(Product + "|" + (fqdn ?? "").Trim().TrimEnd('.').ToLowerInvariant()).Substring(0, 32);

    /// <summary>
    /// SHA-256 of the UTF-8 text as 64 lower-case hex characters; ServerId keeps only the first 32.
    /// </summary>
    static string Hex(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    /// <summary>Direkter SMBIOS-Lesevorgang (GetSystemFirmwareTable, RSMB) statt wmic – funktioniert bei erzwungen deaktiviertem WMIC-Dienst.</summary>
    [DllImport("kernel32.dll")] static extern uint GetSystemFirmwareTable(uint provider, uint id, byte[]? buffer, uint size);

    /// <summary>
    /// Walks the raw SMBIOS buffer structure by structure, yielding tagged identifiers; any
    /// malformed length ends the walk quietly rather than throwing.
    /// </summary>
    static IEnumerable<string> SmbiosIds()
    {
        const uint RSMB = 0x52534D42;
        // The first call passes no buffer and only asks for the required size; 0 means the table
        // is unavailable.
        uint sz = GetSystemFirmwareTable(RSMB, 0, null, 0);
        if (sz == 0) yield break;
        var buf = new byte[sz];
        // A second read that returns a different size, for instance because the table changed, is
        // treated as unusable.
        if (GetSystemFirmwareTable(RSMB, 0, buf, sz) != sz) yield break;
        // The table length is read from offset 4, and structures start at offset 8; end is clamped
        // to the buffer so that a wrong length cannot overrun it.
        int len = (int)BitConverter.ToUInt32(buf, 4);
        int end = Math.Min(8 + len, buf.Length), i = 8;
        while (i + 4 <= end)
        {
            // Each structure starts with its type byte and the length of its formatted part.
            byte type = buf[i]; int sl = buf[i + 1];
            // A formatted length under 4, or one running past the end, means the data cannot be
            // parsed further, so the walk stops.
            if (sl < 4 || i + sl > end) yield break;
            // The string set follows the formatted part; mark is where the current string starts.
            int p = i + sl; var lst = new List<string>();
            int mark = p;
            // Scans until a double zero byte, which ends the string set; each single zero ends one
            // string.
            while (p + 1 < end && (buf[p] != 0 || buf[p + 1] != 0))
            {   // Strings: null-term., 0x00,0x00 beendet die Liste
                if (buf[p] == 0) { lst.Add(Encoding.ASCII.GetString(buf, mark, p - mark)); mark = p + 1; }
                p++;
            }
            // Keeps a final string that was not followed by its own terminator before the scan
            // stopped.
            if (p > mark) lst.Add(Encoding.ASCII.GetString(buf, mark, p - mark));
            // Fields hold 1-based string numbers; 0, an out-of-range number or an offset beyond
            // the formatted part yields an empty string.
            string Js(int off) => off < sl && buf[i + off] > 0 && buf[i + off] <= lst.Count ? lst[buf[i + off] - 1].Trim() : "";
            // System structures need at least 25 bytes so that the 16-byte UUID at offset 8 fits;
            // offset 7 holds the serial string number.
            if (type == 1 && sl >= 25)
            {
                var id = buf.Skip(i + 8).Take(16).ToArray();
                // A UUID that is all zero bytes or all 0xFF is rejected, as such values are
                // placeholders, not identifiers.
                if (id.Any(b => b != 0) && id.Any(b => b != 0xFF)) yield return "uuid|" + Convert.ToHexString(id);
                if (Usable(Js(7))) yield return "sysserial|" + Js(7);
            }
            // Board serials use the same offset 7 string number and the same placeholder filter.
            if (type == 2 && Usable(Js(7))) yield return "boardserial|" + Js(7);
            // Type 127 marks the end of the table.
            if (type == 127) yield break;
            // Skips the double zero that closes the string set, so i points at the next structure
            // header.
            i = p + 2;
        }
    }

    /// <summary>
    /// Rejects values under 4 characters and common vendor placeholders; the pattern is anchored
    /// only at the start, so any value beginning with such a phrase is dropped as well.
    /// </summary>
    static bool Usable(string v) => v.Length >= 4 && !Regex.IsMatch(v,
        "^(to be filled|default string|system serial|not specified|not applicable|none|0+|x+|1234567890|chassis serial|base board serial|n/?a)", RegexOptions.IgnoreCase);

    /// <summary>Hardware fingerprints for the trial device lock: SMBIOS ids (UUID, system/board serial) and active physical NICs by MAC (not Hyper-V/VPN etc.), all hashed with the product.</summary>
    public static List<string> HardwareIds()
    {
        // Collects raw tagged values first; hashing happens only at the end, so duplicates are
        // removed before hashing.
        var raw = new List<string>();
        // Firmware read failures are ignored, so the result may contain only MAC-based IDs or be
        // empty.
        try { raw.AddRange(SmbiosIds()); } catch { }
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only wired and Wi-Fi adapters are considered.
                if (nic.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Ethernet
                    && nic.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211) continue;
                // Adapters whose name or description looks virtual, tunnelled or similar are
                // skipped, so that software-created adapters do not change the fingerprint set.
                if (Regex.IsMatch(nic.Description + " " + nic.Name, "virtual|hyper-v|vmware|virtualbox|vpn|tap-|tunnel|loopback|bluetooth|wan miniport|docker|vethernet", RegexOptions.IgnoreCase)) continue;
                var mac = nic.GetPhysicalAddress().GetAddressBytes();
                // Requires a 6-byte MAC that is not locally administered (second-lowest bit of the
                // first byte clear) and not all zero.
                if (mac.Length == 6 && (mac[0] & 2) == 0 && !mac.All(b => b == 0)) raw.Add("mac|" + Convert.ToHexString(mac));
            }
        }
        catch { }
        // Duplicates are removed, the list is capped at the first 8 entries in discovery order,
        // and each entry is hashed with the product prefix.
        return raw.Distinct().Take(8).Select(r => Hex(Product + "|" + r.ToLowerInvariant())).ToList();
    }
    #endregion

    #region Terms

    /// <summary>
    /// The English variants are used only when non-empty; an empty German terms address would turn
    /// terms handling off through TermsRequired.
    /// </summary>
    const string TermsDe = "https://www.vendor.example/agb.html", TermsEn = "https://www.vendor.example/en/agb.html";
    const string MaintenanceDe = "https://www.vendor.example/wartung.html", MaintenanceEn = "https://www.vendor.example/en/wartung.html";
    const string BuyDe = "https://www.vendor.example/kaufen.html?app=alnolia-cleaner", BuyEn = "https://www.vendor.example/en/kaufen.html?app=alnolia-cleaner";

    /// <summary>
    /// Terms handling is enabled solely by a non-empty German terms address.
    /// </summary>
    public static bool TermsRequired => TermsDe.Length > 0;

    /// <summary>
    /// Action name and JSON body of the most recent request, recorded before sending, so it holds
    /// the body even when the call later fails.
    /// </summary>
    internal static (string, string) LastRequest;

    #endregion

    #region Verify

    /// <summary>
    /// Base64url to bytes: maps '-' and '_' back and pads to a multiple of four, e.g. a 6-character
    /// input gets 2 '=' characters.
    /// </summary>
    static byte[] B64U(string s) { s = s.Replace('-', '+').Replace('_', '/'); return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=')); }

    /// <summary>Verifies a signed token (ES256 against the locally stored public key) and reads the payload.</summary>
    public static State Verify(string? token)
    {
        // Starts from an empty state, so any early return reports Kind None or an invalid state
        // rather than throwing.
        var s = new State();
        try
        {
            if (string.IsNullOrWhiteSpace(token)) return s;
            var parts = token.Trim().Split('.');
            // Tokens are "payload.signature"; any other shape is reported as an invalid license
            // with the message "Format".
            if (parts.Length != 2) { s.Kind = Kind.License; s.Message = "Format"; return s; }
            byte[] payload = B64U(parts[0]), sig = B64U(parts[1]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(PublicKeyPem);
            var p = JsonNode.Parse(payload) as JsonObject;
            // Kind is read from the payload before the signature check, so even a rejected token
            // is shown as trial or license.
            s.Kind = J.S(p, "typ") == "trial" ? Kind.Trial : Kind.License;
            // The signature covers the raw payload bytes and must be DER-encoded ES256 with
            // SHA-256 against the embedded key.
            if (!ecdsa.VerifyData(payload, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                { s.Message = Lang.T("Signatur ungültig"); return s; }
            // A correctly signed token for another product is still rejected.
            if (J.S(p, "prod") != Product) { s.Message = Lang.T("für ein anderes Produkt"); return s; }
            // Binds the token to this machine: the "dev" field must equal DeviceId, ignoring case.
            if (!string.Equals(J.S(p, "dev"), DeviceId, StringComparison.OrdinalIgnoreCase)) { s.Message = Lang.T("für ein anderes Gerät aktiviert"); return s; }
            s.Customer = J.S(p, "cust"); s.Email = J.S(p, "email"); s.KeyHint = J.S(p, "key");
            // Server cap; the field is read as a long and narrowed to int.
            s.MaxDevices = (int)J.L(p, "max");
            // Only the unit "server" enables per-server counting; any other value leaves PerServer
            // false.
            s.PerServer = J.S(p, "unit") == "server";
            var srv = p?["srv"] as JsonArray;
            // Claimed server IDs; null or non-string entries are skipped, and the set ignores case
            // and duplicates.
            if (srv != null) foreach (var x in srv) { var id = x?.GetValue<string>(); if (id != null) s.Servers.Add(id); }
            var cli = p?["cli"] as JsonArray;
            if (cli != null) foreach (var x in cli) { var id = x?.GetValue<string>(); if (id != null) s.Clients.Add(id); }
            // Client cap; by the State convention a negative value means unlimited and 0 means
            // none.
            s.MaxClients = (int)J.L(p, "maxc");
            var exp = J.S(p, "exp");
            // Only the date part is kept; an unparseable expiry leaves Expires null, which the
            // rest of the code treats as unlimited term.
            if (exp.Length > 0 && DateTime.TryParse(exp, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) s.Expires = d.Date;
            // Maintenance end; a missing or malformed value means no maintenance.
            s.UpdatesUntil = ParseDay(J.S(p, "upd"));
            // Expired only after the expiry day has fully passed by local date.
            s.Expired = s.Expires is { } date && DateTime.Now.Date > date;
            s.Valid = !s.Expired;
            if (s.Expired) s.Message = Lang.T("abgelaufen");
        }
        catch (Exception e) { s.Valid = false; s.Message = Lang.F("nicht lesbar ({0})", e.GetType().Name); }
        return s;
    }

    /// <summary>
    /// Accepts "yyyy-MM-dd" or a longer timestamp by cutting it to its first ten characters;
    /// anything else, including null or an empty string, yields null.
    /// </summary>
    internal static DateTime? ParseDay(string? s)
    {
        s = (s ?? "").Trim();
        if (s.Length > 10) s = s[..10];   // accepts a full date time / ISO timestamp as well
        return DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.Date : null;
    }
    #endregion

    #region Maintenance (Wartung)

    /// <summary>Whether the running version may be installed: always allowed if this version was released within the active maintenance period (or the license has no maintenance).</summary>
    public static bool UpdateAllowed(string releaseDate) => UpdateAllowed(Current, releaseDate);
    /// <summary>
    /// Allowed when there is no state, or when the state is not Maintained; otherwise the release
    /// day must not be after the maintenance end. An unparseable release date counts as today, so
    /// after maintenance ends it is blocked.
    /// </summary>
    internal static bool UpdateAllowed(State s, string releaseDate)
        => s == null || !s.Maintained || (ParseDay(releaseDate) ?? DateTime.Now.Date) <= s.UpdatesUntil!.Value.Date;

    /// <summary>
    /// Falls back to the German page when no English page is set, as with the terms and purchase
    /// pages.
    /// </summary>
    public static string MaintenanceUrl => Lang.IsEn && MaintenanceEn.Length > 0 ? MaintenanceEn : MaintenanceDe;
    public static string BuyUrl => Lang.IsEn && BuyEn.Length > 0 ? BuyEn : BuyDe;

    /// <summary>
    /// Ensures that at most one online refresh per process is spent on maintenance checks, even if
    /// the refresh failed.
    /// </summary>
    static bool _maintRefreshed;

    /// <summary>
    /// Like <see cref="UpdateAllowed(string)"/>, but before blocking refreshes the license once online,
    /// so that a maintenance extended on the server is taken into account.
    /// </summary>
    public static async Task<bool> UpdateAllowedAsync(string releaseDate)
    {
        // Returns early without network access when the cached state already allows the version.
        if (UpdateAllowed(releaseDate)) return true;
        // Only licenses are refreshed, because trials are never Maintained and a refresh cannot
        // change that.
        if (!_maintRefreshed && Current.Kind == Kind.License)
        {
            _maintRefreshed = true;
            // Failures are only logged; the final check then uses whatever state is current, which
            // may have been cleared by RefreshAsync.
            try { await RefreshAsync(); Log.Write("Wartung: Lizenz online geprüft – " + Current.UpdatesText); }
            catch (Exception e) { Log.Write("Wartung: Online prüfen: " + e.Message); }
        }
        // Rechecks against Current, which a successful refresh has replaced through Set.
        return UpdateAllowed(releaseDate);
    }

    public static string UpdateBlockedText(string version) => UpdateBlockedText(Current, version);
    /// <summary>
    /// Only meaningful for a Maintained state, since UpdatesUntil is formatted; chooses the expired
    /// or not-covered wording.
    /// </summary>
    internal static string UpdateBlockedText(State s, string version)
        => (s.MaintenanceExpired
            ? Lang.F("Version {0} ist verfügbar – Ihre Wartung ist am {1} abgelaufen.", version, Day(s.UpdatesUntil))
            : Lang.F("Version {0} ist verfügbar – sie ist in Ihrer Wartung (Updates bis {1}) nicht enthalten.", version, Day(s.UpdatesUntil)))
       + " " + Lang.T("Wartung verlängern (20 % des Kaufpreises pro Jahr, nur vor Ablauf möglich) bzw. neue Lizenz kaufen.");

    public static string MaintenanceHint => MaintenanceHintFor(Current);
    /// <summary>
    /// A hint shows only in the last 30 days of active maintenance; day 0 gets the "today" wording,
    /// and after expiry it returns an empty string.
    /// </summary>
    internal static string MaintenanceHintFor(State s)
        => s != null && s.Maintained && !s.MaintenanceExpired && s.MaintenanceDaysLeft <= 30
            ? s.MaintenanceDaysLeft == 0
                ? Lang.F("Ihre Wartung (Updates) läuft heute ab ({0}). Verlängern ist nur vor Ablauf möglich – 20 % des Kaufpreises pro Jahr.", Day(s.UpdatesUntil))
                : Lang.F(s.MaintenanceDaysLeft == 1
                    ? "Ihre Wartung (Updates) läuft in {0} Tag ab, am {1}. Verlängern ist nur vor Ablauf möglich – 20 % des Kaufpreises pro Jahr."
                    : "Ihre Wartung (Updates) läuft in {0} Tagen ab, am {1}. Verlängern ist nur vor Ablauf möglich – 20 % des Kaufpreises pro Jahr.",
                    s.MaintenanceDaysLeft, Day(s.UpdatesUntil))
            : "";
    #endregion

    #region Persistence

    /// <summary>
    /// Replaces the cached state without touching the file and notifies listeners.
    /// </summary>
    internal static void SetForTest(State s) { _cur = s; Changed?.Invoke(); }

    /// <summary>
    /// Never throws: a missing file gives an empty state, and a read or parse failure gives an
    /// invalid state with a message.
    /// </summary>
    static State Load()
    {
        try
        {
            // With no file, the state is Kind None, and no file is created.
            if (!File.Exists(FilePath)) return new State();
            var j = JsonNode.Parse(File.ReadAllText(FilePath));
            // Every load verifies the token again, so signature, device and expiry are checked
            // each time the program starts.
            var s = Verify(J.S(j, "token"));
            // Claimed systems by name (for the cleanup resource overview).
            s.ServerNames = Names(j?["servers"]);
            // Same list filtered to entries with role "client".
            s.ClientNames = Names(j?["servers"], clients: true);
            // Rollback guard for time-limited tokens only: if the saved last-use stamp is more
            // than two days later than now, the state is made invalid. Example: last seen on day
            // 10, clock now on day 7, so the guard triggers; on day 9 it does not.
            if (s.Valid && s.Expires != null && DateTime.TryParse(J.S(j, "seen"), null, DateTimeStyles.RoundtripKind, out var seen)
                && DateTime.UtcNow < seen.AddDays(-2))
            { s.Valid = false; s.Message = Lang.T("Systemzeit liegt vor der letzten Nutzung – bitte Datum/Uhrzeit prüfen"); }
            // Rewrites the file for a valid state so that "seen" moves forward to now.
            if (s.Valid) Save(J.S(j, "token"), j?["servers"]);
            return s;
        }
        catch (Exception e) { Log.Write("Lizenz lesen: " + e.Message); return new State { Message = "Lizenzdatei unlesbar" }; }
    }

    /// <summary>
    /// Entries with role "client" go to the client list and all others to the server list; empty
    /// names are dropped and the rest are sorted ignoring case.
    /// </summary>
    static List<string> Names(JsonNode? servers, bool clients = false) => servers is JsonArray a
        ? a.Where(x => J.S(x, "role") == "client" == clients).Select(x => J.S(x, "name")).Where(n => n.Length > 0).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList()
        : new();

    /// <summary>
    /// Writes the whole file at once, replacing the token, the last-seen stamp and optionally the
    /// system list.
    /// </summary>
    static void Save(string token, JsonNode? servers = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Starts from the current UTC time, replaced below by an older saved stamp that lies in
        // the future.
        var now = DateTime.UtcNow;
        // "seen" never goes backwards: if system time was set backwards, the old (high) stamp remains – otherwise the lock would kick in,
        // resetting the clock would unlock it and "seen" would drop again.
        try { if (File.Exists(FilePath) && DateTime.TryParse(J.S(JsonNode.Parse(File.ReadAllText(FilePath)), "seen"), null, DateTimeStyles.RoundtripKind, out var prev) && prev > now) now = prev; }
        catch { }
        // The "product" field is a fixed label and is not read back by this code.
        var o = new JsonObject { ["token"] = token, ["seen"] = now.ToString("o"), ["product"] = "IT SB Cleaner" };
        // The servers node still belongs to the server reply, and a JsonNode can have only one
        // parent, so a deep copy is stored; without servers the saved list is dropped.
        if (servers is JsonArray ja) o["servers"] = ja.DeepClone();
        File.WriteAllText(FilePath, o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Verifies before saving, so an invalid server reply never overwrites a working local license.
    /// </summary>
    static void Set(string token, JsonNode? servers = null)
    {
        var r = Verify(token);
        if (!r.Valid) throw new InvalidOperationException(Lang.T("Die Antwort des Lizenzservers ist ungültig: ") + r.Message);
        r.ServerNames = Names(servers);
        r.ClientNames = Names(servers, clients: true);
        Save(token, servers);
        _cur = r;
        Changed?.Invoke();
    }

    /// <summary>
    /// Deletion errors are only logged; the in-memory state is reset to empty in any case.
    /// </summary>
    static void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch (Exception e) { Log.Write("Lizenz löschen: " + e.Message); }
        _cur = new State();
        Changed?.Invoke();
    }

    /// <summary>
    /// Returns the raw stored token, without verifying it, or an empty string on any problem; used
    /// to prove the activation to the server.
    /// </summary>
    static string StoredToken()
    {
        try { return File.Exists(FilePath) ? J.S(JsonNode.Parse(File.ReadAllText(FilePath)), "token") : ""; } catch { return ""; }
    }
    #endregion

    #region Server interaction

    /// <summary>
    /// Pairs of a German sentence pattern and a builder for the English sentence, applied as
    /// replacements inside longer server messages.
    /// </summary>
    static readonly (string, Func<GroupCollection, string>)[] ServerSentences =
    {
        (@"Die Testversion gilt für (\d+) (Server|Client|Clients)(?: \(bereits gebunden: ([^)]*)\))? – für weitere (Server|Clients) bitte eine Lizenz erwerben\.",
            g => "The trial covers " + Unit(g[1].Value, g[2].Value) + (g[3].Success ? " (already assigned: " + g[3].Value + ")" : "") + " – please purchase a license for more " + Many(g[4].Value) + "."),
        (@"Die Lizenz gilt für (\d+) (Server|Client|Clients): (\d+) gebunden, (\d+) frei\. Für die Auswahl wären (\d+) neue (Server|Clients) nötig – bitte weniger (?:Server|Clients) wählen oder die Lizenz erweitern lassen\.",
            g => "The license covers " + Unit(g[1].Value, g[2].Value) + ": " + g[3].Value + " assigned, " + g[4].Value + " free. The selection would need " + g[5].Value + " new " + Many(g[6].Value) + " – please select fewer " + Many(g[6].Value) + " or have the license extended."),
        (@"Die Testversion enthält keine Clients – für Clients bitte eine Lizenz erwerben\.",
            g => "The trial does not include clients – please purchase a license for clients."),
        (@"Diese Lizenz enthält keine Clients – bitte die Lizenz um Clients erweitern lassen\.",
            g => "This license does not include clients – please have the license extended with clients."),
    };

    /// <summary>
    /// Anchored patterns matching a whole server message; the captured groups fill the placeholders
    /// of the English template in order.
    /// </summary>
    static readonly (string, string)[] ServerPatterns =
    {
        (@"^Bitte zuerst auf die neueste Version aktualisieren \(Info → Update, mindestens (.+?)\) – diese Version kennt die aktuelle Lizenzierung noch nicht\.$",
            "Please update to the latest version first (Info → Update, at least {0}) – this version does not support the current licensing yet."),
        (@"^Dieser Lizenzschlüssel gilt für „(.+)“, nicht für dieses Programm\.$",
            "This license key is for “{0}”, not for this program."),
        (@"^Die Lizenz ist am (.+) abgelaufen – bitte verlängern lassen\.$",
            "The license expired on {0} – please have it renewed."),
        (@"^Die Lizenz ist am (.+) abgelaufen\.$",
            "The license expired on {0}."),
        (@"^Alle (\d+) Gerät\(e\) dieser Lizenz sind belegt\. Auf einem anderen Gerät „Gerät freigeben“ wählen oder IT SB kontaktieren\.$",
            "All {0} device slots of this license are in use. Choose “Release device” on another device or contact IT SB."),
        (@"^Mit dieser E-Mail-Adresse wurde die Testversion bereits genutzt \(abgelaufen am (.+)\)\. Für die weitere Nutzung bitte eine Lizenz erwerben\.$",
            "The trial has already been used with this email address (expired on {0}). Please purchase a license to continue."),
        (@"^Die Testversion wurde auf diesem Gerät bereits genutzt \(abgelaufen am (.+)\)\. Für die weitere Nutzung bitte eine Lizenz erwerben\.$",
            "The trial has already been used on this device (expired on {0}). Please purchase a license to continue."),
        (@"^Mit dieser E-Mail-Adresse läuft bereits eine Testversion auf einem anderen Gerät \(bis (.+)\)\. Für mehrere Geräte bitte eine Lizenz anfragen\.$",
            "A trial with this email address is already running on another device (until {0}). For several devices, please request a license."),
        (@"^Die Testversion ist auf diesem Gerät bereits am (.+) abgelaufen – für die weitere Nutzung bitte eine Lizenz erwerben\.$",
            "The trial on this device already expired on {0} – please purchase a license to continue."),
        (@"^Die Testversion ist am (.+) abgelaufen – für die Bereinigung bitte eine Lizenz erwerben\.$",
            "The trial expired on {0} – please purchase a license to run cleanups."),
        (@"^Die Testversion ist am (.+) abgelaufen – für die weitere Nutzung bitte eine Lizenz erwerben\.$",
            "The trial expired on {0} – please purchase a license to continue."),
    };

    /// <summary>
    /// Keeps the untranslated German message in the exception's Data under "server", so that
    /// callers such as RefreshAsync can match it exactly.
    /// </summary>
    static InvalidOperationException ServerError(string m) => new InvalidOperationException(ServerText(m)) { Data = { ["server"] = m } };

    /// <summary>
    /// Server messages are German; English users get a translated text – known messages via Lang,
    /// whole messages via <see cref="ServerPatterns"/>, embedded sentences via <see cref="ServerSentences"/>.
    /// Anything not fully translated is reported as a rejection with the German text.
    /// </summary>
    internal static string ServerText(string m)
    {
        // German users and empty messages get the server text unchanged.
        if (!Lang.IsEn || string.IsNullOrEmpty(m)) return m;
        // Messages Lang already knows exactly are translated directly; a changed result means a
        // match.
        var k = Lang.Known(m, false); if (k != m) return k;   // exact server report of request validation
        foreach (var (pattern, eng) in ServerPatterns)
        {
            var mt = Regex.Match(m, pattern);
            // Group 0 is the whole match and is skipped, so {0} receives the first capture.
            if (mt.Success) return string.Format(eng, mt.Groups.Cast<Group>().Skip(1).Select(g => (object)g.Value).ToArray());
        }
        // constructed texts: embedded German sentences are translated the same way
        var out_ = m;
        // Each sentence pattern replaces every embedded occurrence, so several known sentences in
        // one message are all translated.
        foreach (var (pattern, eng) in ServerSentences)
            out_ = Regex.Replace(out_, pattern, x => eng(x.Groups));
        // A result counts as translated only if something changed and nothing German remains;
        // otherwise the German message is wrapped as a rejection.
        return out_ != m && !Lang.LooksGerman(out_) ? out_ : Lang.F("Der Lizenzserver hat die Anfrage abgelehnt: {0}", m);
    }

    /// <summary>
    /// Example: ("1", "Server") gives "1 server"; ("3", "Clients") gives "3 clients".
    /// </summary>
    static string Unit(string n, string role) => role.StartsWith("Client") ? n + (n == "1" ? " client" : " clients") : n + (n == "1" ? " server" : " servers");
    static string Many(string role) => role.StartsWith("Client") ? "clients" : "servers";

    /// <summary>
    /// Sends one API action with identity fields added, and returns the reply only when its "ok"
    /// flag is true; every failure becomes an InvalidOperationException.
    /// </summary>
    static async Task<JsonNode> Post(string action, JsonObject body)
    {
        var server = Server;
        // Checked on every call, so a configuration without a server fails before anything is
        // sent.
        if (server.Length == 0) throw new InvalidOperationException(Lang.T("Kein Lizenzserver konfiguriert."));
        if (!server.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(Lang.T("Der Lizenzserver muss über HTTPS erreichbar sein."));
        // These fields overwrite any keys of the same name in the caller's body.
        body["product"] = Product;
        body["device"] = DeviceId;
        body["deviceName"] = DeviceName;
        body["version"] = App.Version;
        body["lang"] = Lang.Code;   // server texts come back in the app's language
        // Recorded before sending, so it also holds the body of a failed request.
        LastRequest = (action, body.ToJsonString());
        using var req = new HttpRequestMessage(HttpMethod.Post, server + "/api/?a=" + action)
        { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
        req.Headers.UserAgent.ParseAdd("ALNOLIA-Cleaner/" + App.Version);
        HttpResponseMessage resp;
        // Network errors and timeouts are rethrown with a readable message and the original
        // exception message.
        try { resp = await _http.SendAsync(req); }
        catch (Exception e) { throw new InvalidOperationException(Lang.F("Der Lizenzserver ist nicht erreichbar ({0}). Internetverbindung bzw. Proxy prüfen.", e.Message)); }
        var text = await resp.Content.ReadAsStringAsync();
        JsonNode? r = null;
        // A non-JSON body, e.g. a proxy error page, becomes the unexpected-reply error that shows
        // the HTTP status.
        try { r = JsonNode.Parse(text); } catch { }
        if (r == null) throw new InvalidOperationException(Lang.F("Unerwartete Antwort des Lizenzservers (HTTP {0}).", (int)resp.StatusCode));
        // The server's message is preferred and goes through ServerError for translation; without
        // one, only the HTTP status is reported.
        if (!J.B(r, "ok")) throw J.S(r, "message").Length > 0 ? ServerError(J.S(r, "message")) : new InvalidOperationException(Lang.F("Abgelehnt (HTTP {0}).", (int)resp.StatusCode));
        return r!;
    }

    /// <summary>Activates a paid license key on this device.</summary>
    public static async Task<State> ActivateAsync(string key)
    {
        // Normalization allows keys typed with spaces, lower case or extra separators.
        key = NormalizeKey(key);
        if (key.Length == 0) throw new InvalidOperationException(Lang.T("Bitte den Lizenzschlüssel eingeben (5 Gruppen à 5 Zeichen)."));
        var b = new JsonObject { ["key"] = key };
        // Throws when the terms are required but not accepted, before any network call.
        RequireTerms(b);
        var r = await Post("activate", b);
        // Set verifies the returned token and stores it together with the server's list of claimed
        // systems.
        Set(J.S(r, "token"), r["servers"]);
        Log.Write($"Lizenz aktiviert: {Current.Customer}, bis {(Current.Expires is { } d ? d.ToString("dd.MM.yyyy") : "unbefristet")}.");
        return Current;
    }

    /// <summary>Starts the trial – the server allows it once per hardware and email address.</summary>
    public static async Task<State> StartTrialAsync(string email)
    {
        email = (email ?? "").Trim();
        if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            throw new InvalidOperationException(Lang.T("Bitte eine gültige E-Mail-Adresse angeben – die Testversion ist einmal je Gerät und je E-Mail-Adresse möglich."));
        // Hashed hardware IDs let the server limit trials per machine; the list may be empty if
        // none could be read.
        var hw = new JsonArray(); foreach (var h in HardwareIds()) hw.Add(h);
        var b = new JsonObject { ["email"] = email, ["hw"] = hw };
        RequireTerms(b);
        var r = await Post("trial", b);
        Set(J.S(r, "token"), r["servers"]);
        Log.Write($"Testversion gestartet, bis {Current.Expires:dd.MM.yyyy}.");
        return Current;
    }

    /// <summary>Checks the license with the server (validity, remaining devices).</summary>
    public static async Task<State> RefreshAsync()
    {
        // Uses the stored token even if it no longer verifies locally, so the server can still
        // renew it.
        var token = StoredToken();
        if (token.Length == 0) throw new InvalidOperationException(Lang.T("Auf diesem Gerät ist keine Lizenz aktiviert."));
        JsonNode r;
        try
        {
            r = await Post("refresh", new JsonObject { ["token"] = token });
            // On success, the renewed token and system list replace both the file and the cached
            // state.
            Set(J.S(r, "token"), r["servers"]);
        }
        // the server blocked the activation or no longer knows it: remove it locally
        catch (InvalidOperationException e) when (e.Data["server"] is string m &&
            (m.StartsWith("Gesperrt", StringComparison.Ordinal) || m.StartsWith("Aktivierung nicht gefunden", StringComparison.Ordinal)))
        { Clear(); throw; }
        return Current;
    }

    /// <summary>Claims (additional) servers with the license.</summary>
    public static Task<State> ClaimAsync(IEnumerable<(string fqdn, string name)> servers)
        => ClaimAsync(servers.Select(s => (s.fqdn, s.name, false)));
    /// <summary>Claims (additional) systems with the license – servers and/or clients (FQDN, name, isClient).</summary>
    public static async Task<State> ClaimAsync(IEnumerable<(string fqdn, string name, bool isClient)> systems)
    {
        // Claiming needs an activation on this device; no request is sent without a stored token.
        var token = StoredToken();
        if (token.Length == 0) throw new InvalidOperationException(Lang.T("Auf diesem Gerät ist keine Lizenz aktiviert."));
        var arr = new JsonArray();
        foreach (var (fqdn, name, isClient) in systems)
            arr.Add(new JsonObject { ["id"] = ServerId(fqdn), ["name"] = name, ["role"] = isClient ? "client" : "server" });
        var r = await Post("claim", new JsonObject { ["token"] = token, ["servers"] = arr });
        Set(J.S(r, "token"), r["servers"]);
        // The server reply reports the number of newly added systems in "added".
        Log.Write($"Lizenz: {J.L(r, "added")} System(e) gebunden – {Current.ServerText}, {Current.ClientText}.");
        return Current;
    }

    /// <summary>Returns the items whose system (FQDN) is not claimed yet; empty without a per-server license.</summary>
    public static List<T> Unbound<T>(IEnumerable<T> items, Func<T, string> fqdn) => Unbound(items, fqdn, _ => false);

    /// <summary>Like above, but client rows are checked against the claimed clients.</summary>
    public static List<T> Unbound<T>(IEnumerable<T> items, Func<T, string> key, Func<T, bool> isClient)
    {
        // Without per-server licensing nothing needs claiming, so the result is always empty.
        if (!Current.PerServer) return new List<T>();
        // Each item's key is hashed with ServerId and looked up in the claimed clients or servers
        // set, depending on its row type.
        return items.Where(i => !(isClient(i) ? Current.Clients : Current.Servers).Contains(ServerId(key(i)))).ToList();
    }

    /// <summary>Releases this device (frees the device slot and all claimed servers/clients) and removes the local file.</summary>
    public static async Task ReleaseAsync()
    {
        var token = StoredToken();
        // Only licenses are released on the server; for trials the local file is simply removed.
        if (token.Length > 0 && Current.Kind == Kind.License)
            await Post("release", new JsonObject { ["token"] = token });
        // Reached only if the release request succeeded or was skipped; a server error leaves the
        // local license in place.
        Clear();
        Log.Write("Lizenz auf diesem Gerät freigegeben.");
    }
    #endregion

    #region Helper

    /// <summary>Reduces a key to A–Z/0–9 in upper case, in groups of five joined by dashes.</summary>
    public static string NormalizeKey(string? key)
    {
        // Keeps only ASCII letters and digits after upper-casing.
        var raw = new string((key ?? "").ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
        // Splits into groups of five, with a shorter last group, e.g. "abcde fghij k" becomes
        // "ABCDE-FGHIJ-K"; no length check is done here.
        return raw.Length == 0 ? "" : string.Join("-", Enumerable.Range(0, (raw.Length + 4) / 5).Select(i => raw.Substring(i * 5, Math.Min(5, raw.Length - i * 5))));
    }
    #endregion
}
