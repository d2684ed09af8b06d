/*
 * Runs the licensing flow end to end against a live license server through LicenseCore, covering
 * activation, terms consent, trial, and binding servers and clients. Steps run in a fixed order
 * because each one relies on the license state left by the previous one: activate, bind, release,
 * then start the trial. Each outcome becomes an OK or FEHLER line in license_selftest.txt inside
 * dir. The method returns 1 if any case failed, including an unexpected exception, and 0
 * otherwise.
 */
using System.IO;
using System.Text.Json.Nodes;

namespace JallaLin.Core;

/// <summary>
/// Selbsttest der Lizenzierung gegen einen Prüfserver: Aktivieren, Testversion, AGB-Zustimmung,
/// Bindung von Servern und Clients. Schreibt license_selftest.txt und liefert 1, wenn ein Fall fehlschlägt.
/// </summary>
public static class LicenseSelfTest
{
    public static async Task<int> Run(string dir)
    {
        Directory.CreateDirectory(dir);
        var lines = new List<string>();
        int fail = 0;
        // Records one line per check and counts failures; info is appended only for failed cases
        // that have non-empty text.
        void Case(string what, bool ok, string info = "")
        {
            lines.Add((ok ? "OK     " : "FEHLER ") + what + (ok || info.Length == 0 ? "" : " – " + info));
            if (!ok) fail++;
        }

        // An unexpected exception skips every remaining case and is logged as the failed case
        // "Ablauf"; the report file is still written below.
        try
        {
            Case("Lizenzpflichtige Fassung", true, "");
            Case("Ohne Lizenz: Bereinigung gesperrt", LicenseCore.Restricted && LicenseCore.Current.Kind == LicenseCore.Kind.None,
                LicenseCore.Current.Text);
            // The consent checks run only when the build requires terms. Consent is revoked and
            // LastRequest cleared first, so a null action afterwards proves no request reached the
            // server.
            if (LicenseCore.TermsRequired)
            {
                LicenseCore.SetTermsAccepted(false);
                LicenseCore.LastRequest = default;
                try
                {
                    await LicenseCore.ActivateAsync(Env(""));
                    // Reached only if the call did not throw, so the refusal case fails.
                    Case("Ohne AGB-Zustimmung: Aktivieren abgelehnt", false, "wurde angenommen");
                }
                catch (InvalidOperationException e)
                {
                    // Passes only if the message names the terms in the current UI language and no
                    // request was recorded.
                    Case("Ohne AGB-Zustimmung: Aktivieren abgelehnt, keine Anfrage",
                        e.Message.Contains(Lang.IsEn ? "terms and conditions" : "AGB") && LicenseCore.LastRequest.Item1 == null, e.Message);
                }
                try
                {
                    await LicenseCore.StartTrialAsync(Env(""));
                    Case("Ohne AGB-Zustimmung: Testversion abgelehnt", false, "wurde angenommen");
                }
                catch (InvalidOperationException e)
                {
                    Case("Ohne AGB-Zustimmung: Testversion abgelehnt, keine Anfrage",
                        e.Message.Contains(Lang.IsEn ? "terms and conditions" : "AGB") && LicenseCore.LastRequest.Item1 == null, e.Message);
                }
                // Consent must be given again here, or every later activation and trial would be
                // refused.
                LicenseCore.SetTermsAccepted(true);
                // Reloads settings from disk to prove consent was persisted, not just held in
                // memory.
                Case("AGB-Zustimmung gemerkt (settings.json)",
                    LicenseCore.TermsAccepted && Settings.Load().TermsAccepted.Length > 0
                    && Settings.Load().TermsAcceptedUrl == "https://www.vendor.example/agb.html", "");
            }
            try
            {
                await LicenseCore.ActivateAsync(Env(""));
                Case("Schlüssel eines anderen Produkts abgelehnt", false, "wurde angenommen");
            }
            catch (InvalidOperationException e)
            {
                Case("Schlüssel eines anderen Produkts abgelehnt", e.Message.Contains(Lang.IsEn ? "is for" : "gilt für"), e.Message);
            }
            // From here on an exception aborts the run; this activation is expected to succeed and
            // its state feeds the checks below.
            var s = await LicenseCore.ActivateAsync(Env(""));
            Case("Aktiviert: gültig, nicht mehr gesperrt", s.Valid && s.Kind == LicenseCore.Kind.License && !LicenseCore.Restricted, s.Text);
            if (LicenseCore.TermsRequired)
            {
                Case("Aktivieren: Anfrage mit agb: true (Server nimmt sie an)", TermsSent("activate"), LicenseCore.LastRequest.Item2);
            }
            // The saved license file is read again below to inspect the token and to verify it
            // offline.
            Case("Lizenzdatei gespeichert", File.Exists(Path.Combine(Paths.DataDir, "license.json")), "");
            // Nutzdaten des Tokens lesen: "upd" ist das Ende der Wartung (ab Schema 21).
            string payload = (JsonNode.Parse(File.ReadAllText(Path.Combine(Paths.DataDir, "license.json")))?["token"]?.GetValue<string>() ?? "")
                .Split('.')[0].Replace('-', '+').Replace('_', '/');
            // Pads with '=' to a multiple of four, for example length 10 gets (4 - 2) % 4 = 2
            // characters and length 12 gets none; any parse error lands in the outer catch.
            string upd = JsonNode.Parse(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=')))?["upd"]?.GetValue<string>() ?? "";
            if (upd.Length == 0)
            {
                // An INFO line is not a failure because Case is not called.
                lines.Add("INFO   Token ohne upd (Lizenzserver vor Schema 21) – keine Wartungsgrenze");
            }
            else
            {
                // Expects UpdatesUntil to match the token date, and Maintained to be true exactly
                // when the license has no expiry. A non-expiring license must show that date in
                // its text.
                Case("Token upd gelesen (Updates bis " + upd + "), Text nennt es",
                    s.UpdatesUntil == LicenseCore.ParseDay(upd) && s.Maintained == (s.Expires == null)
                    && (s.Expires != null || s.Text.Contains(Fmt.Date(s.UpdatesUntil!.Value))), s.Text);
            }
            s = await LicenseCore.RefreshAsync();
            Case("Online prüfen", s.Valid, s.Text);
            // A fresh activation is expected to be per-server with room for two servers and none
            // bound yet.
            Case("Lizenz je Server, noch keiner gebunden", s.PerServer && s.Servers.Count == 0 && s.MaxDevices == 2, s.Text);
            string[] pick = { "srv-a.contoso.local", "srv-b.contoso.local", "srv-c.contoso.local" };
            Case("Ungebunden: alle drei", LicenseCore.Unbound(pick, x => x).Count == 3, "");
            // A two-element tuple is a host and display name for a server claim.
            s = await LicenseCore.ClaimAsync(new[] { (pick[0], "SRV-A") });
            // The ID is built from an upper-case name with a trailing dot, yet must match the
            // claimed lower-case host.
            Case("Server A gebunden", s.Servers.Contains(LicenseCore.ServerId("SRV-A.contoso.local."))
                && s.ServerNames.SequenceEqual(new[] { "SRV-A" }), s.Text);
            Case("Ungebunden danach: B und C", LicenseCore.Unbound(pick, x => x).SequenceEqual(new[] { pick[1], pick[2] }), "");
            try
            {
                // Asks for two servers while only one is free; the claim must fail as a whole, so
                // Current still lists one server.
                await LicenseCore.ClaimAsync(new[] { (pick[1], "SRV-B"), (pick[2], "SRV-C") });
                Case("Über der Grenze abgelehnt", false, "wurde angenommen");
            }
            catch (InvalidOperationException e)
            {
                Case("Über der Grenze abgelehnt (alles oder nichts)",
                    e.Message.Contains(Lang.IsEn ? "1 assigned, 1 free" : "1 gebunden, 1 frei") && LicenseCore.Current.Servers.Count == 1, e.Message);
            }
            s = await LicenseCore.ClaimAsync(new[] { (pick[1], "SRV-B") });
            // Binding B alone fits, leaving FreeServers at 0.
            Case("Server B gebunden: 2 von 2", s.Servers.Count == 2 && s.FreeServers == 0, s.Text);
            s = await LicenseCore.RefreshAsync();
            Case("Nach Online prüfen: gebundene Server und Namen erhalten", s.Servers.Count == 2 && s.ServerNames.Count == 2, s.Text);
            Case("Lizenz ohne Clients: maxc 0", s.MaxClients == 0 && s.FreeClients == 0, s.ClientText);
            try
            {
                // A third tuple element of true claims the device as a client, which this license
                // does not cover.
                await LicenseCore.ClaimAsync(new[] { ("NB-1001", "NB-1001", true) });
                Case("Client ohne Client-Lizenz abgelehnt", false, "wurde angenommen");
            }
            catch (InvalidOperationException e)
            {
                Case("Client ohne Client-Lizenz abgelehnt", e.Message.Contains(Lang.IsEn ? "not include" : "keine Clients"), e.Message);
            }
            // Releasing the device makes the next activation or trial start from an unlicensed
            // state.
            await LicenseCore.ReleaseAsync();
            // The unlimited block runs only when Env returns a non-empty key. Otherwise the
            // release above already leaves the device unlicensed for the check after the block.
            if (Env("").Length > 0)
            {
                s = await LicenseCore.ActivateAsync(Env(""));
                // int.MaxValue in FreeServers marks an unlimited server count.
                Case("Unbegrenzt: Lizenz je Server ohne Grenze", s.Unlimited && s.FreeServers == int.MaxValue, s.Text);
                s = await LicenseCore.ClaimAsync(Enumerable.Range(1, 8).Select(i => ($"srv-{i}.konzern.local", $"SRV-{i}")));
                Case("Unbegrenzt: 8 Server gebunden", s.Servers.Count == 8 && s.Text.Contains(Lang.IsEn ? "unlimited" : "unbegrenzt"), s.Text);
                // Clients are counted apart from servers, so 30 client claims leave the server
                // count at 8.
                s = await LicenseCore.ClaimAsync(Enumerable.Range(1, 30).Select(i => ($"PC-{i}", $"PC-{i}", true)));
                Case("Unbegrenzt viele Clients: 30 Clients gebunden, getrennt gezählt",
                    s.ClientsUnlimited && s.Clients.Count == 30 && s.Servers.Count == 8 && s.ClientNames.Count == 30, s.ClientText);
                // With the role predicate, PC-1, bound as a client above, counts as bound and only
                // PC-99 remains.
                Case("Ungebunden nach Rolle",
                    LicenseCore.Unbound(new[] { "PC-1", "PC-99" }, x => x, _ => true).SequenceEqual(new[] { "PC-99" }), "");
                await LicenseCore.ReleaseAsync();
            }
            Case("Gerät freigegeben: wieder gesperrt", LicenseCore.Restricted && LicenseCore.Current.Kind == LicenseCore.Kind.None, "");
            s = await LicenseCore.StartTrialAsync(Env(""));
            // A new trial must report at least 29 remaining days.
            Case("Testversion: gültig, Resttage", s.Valid && s.Kind == LicenseCore.Kind.Trial && !(s.DaysLeft < 29), s.Text);
            if (LicenseCore.TermsRequired)
            {
                Case("Testversion: Anfrage mit agb: true (Server nimmt sie an)", TermsSent("trial"), LicenseCore.LastRequest.Item2);
            }
            Case("Testversion: für 1 Server", s.PerServer && s.MaxDevices == 1 && s.Servers.Count == 0, s.Text);
            s = await LicenseCore.ClaimAsync(new[] { ("srv-x.contoso.local", "SRV-X") });
            Case("Testversion: ein Server gebunden", s.Servers.Count == 1, s.Text);
            try
            {
                await LicenseCore.ClaimAsync(new[] { ("srv-y.contoso.local", "SRV-Y") });
                Case("Testversion: zweiter Server abgelehnt", false, "wurde angenommen");
            }
            catch (InvalidOperationException e)
            {
                Case("Testversion: zweiter Server abgelehnt",
                    e.Message.Contains(Lang.IsEn ? "trial covers 1 server" : "Testversion gilt für 1 Server"), e.Message);
            }
            // Unlike the full license above, the trial allows exactly one client.
            s = await LicenseCore.ClaimAsync(new[] { ("NB-T1", "NB-T1", true) });
            Case("Testversion: ein Client gebunden", s.Clients.Count == 1 && s.MaxClients == 1, s.ClientText);
            try
            {
                await LicenseCore.ClaimAsync(new[] { ("NB-T2", "NB-T2", true) });
                Case("Testversion: zweiter Client abgelehnt", false, "wurde angenommen");
            }
            catch (InvalidOperationException e)
            {
                Case("Testversion: zweiter Client abgelehnt", e.Message.Contains(Lang.IsEn ? "1 client" : "1 Client"), e.Message);
            }
            // Rereads the token from disk and checks it with Verify alone, with no server call.
            Case("Token-Prüfung offline (neu geladen)",
                LicenseCore.Verify(JsonNode.Parse(File.ReadAllText(Path.Combine(Paths.DataDir, "license.json")))?["token"]?.GetValue<string>()).Valid, "");
        }
        catch (Exception ex)
        {
            Case("Ablauf", false, ex.Message);
        }
        File.WriteAllLines(Path.Combine(dir, "license_selftest.txt"), lines);
        return fail != 0 ? 1 : 0;
    }

    /// <summary>
    /// A missing variable yields an empty string instead of null.
    /// </summary>
    internal static string Env(string name) => Environment.GetEnvironmentVariable(name) ?? "";

    /// <summary>
    /// True only if the last request was for this action and its JSON body has "agb" set to true; a
    /// missing field counts as false.
    /// </summary>
    internal static bool TermsSent(string action)
    {
        if (LicenseCore.LastRequest.Item1 == action)
            return JsonNode.Parse(LicenseCore.LastRequest.Item2)?["agb"]?.GetValue<bool>() ?? false;
        return false;
    }
}
