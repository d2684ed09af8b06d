/*
 * Checks the maintenance rules offline, with no server, using LicenseCore states built in memory
 * relative to today. It covers date parsing, which release dates UpdateAllowed accepts, the
 * blocked-update message, and the warning shown before maintenance ends. Results come back as
 * report lines rather than a file or exit code.
 */
using System.Globalization;

namespace JallaLin.Core;

/// <summary>
/// Offline-Test der Wartungsregeln: welche Versionen mit laufender oder abgelaufener Wartung erlaubt sind
/// und wann der Hinweis vor dem Wartungsende erscheint.
/// </summary>
public static class MaintenanceSelfTest
{
    /// <summary>
    /// Builds a valid per-server license state; updDays sets the maintenance end relative to today,
    /// and null means the token had no "upd".
    /// </summary>
    public static LicenseCore.State Sample(int? updDays, DateTime? expires = null,
        LicenseCore.Kind kind = LicenseCore.Kind.License)
        => new()
        {
            Kind = kind, Valid = true, Customer = "Contoso AG", Email = "it@contoso.example",
            KeyHint = "ABCDE-…-VWXYZ", PerServer = true, MaxDevices = 10, MaxClients = 100,
            Expires = expires,
            UpdatesUntil = updDays == null ? null : DateTime.Now.Date.AddDays(updDays.Value)
        };

    /// <summary>
    /// Release dates are passed to UpdateAllowed as invariant yyyy-MM-dd strings.
    /// </summary>
    static string Iso(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static List<string> Run()
    {
        var lines = new List<string>();
        // Fixed to true here; the expectations below flip for a build without license checks.
        bool licenseRequired = true;
        var today = DateTime.Now.Date;
        void Case(string what, bool ok, string info = "")
        {
            // Unlike the online test, info is appended even on success, and failures are not
            // counted.
            lines.Add((ok ? "OK     " : "FEHLER ") + what + (info.Length > 0 ? " – " + info : ""));
        }

        Case("Datum lesen: 2027-11-02", LicenseCore.ParseDay("2027-11-02") == new DateTime(2027, 11, 2), "");
        Case("Datum lesen: mit Zeitanteil", LicenseCore.ParseDay("2027-11-02T10:00:00+00:00") == new DateTime(2027, 11, 2), "");
        // Empty input, null and a day.month.year string must all yield null.
        Case("Datum lesen: leer/unlesbar = null", LicenseCore.ParseDay("") == null
            && LicenseCore.ParseDay(null) == null && LicenseCore.ParseDay("02.11.2027") == null, "");

        // Maintenance ends 100 days from today, so release date r is allowed and r + 1 is blocked.
        var s = Sample(100);
        var r = s.UpdatesUntil!.Value;
        Case("Wartung läuft: Version von heute erlaubt", LicenseCore.UpdateAllowed(s, Iso(today)), "");
        Case("Wartung läuft: Version vom letzten Wartungstag erlaubt", LicenseCore.UpdateAllowed(s, Iso(r)), "");
        Case("Wartung läuft: Version nach dem Wartungsende " + (licenseRequired ? "gesperrt" : "erlaubt (ohne Lizenz)"),
            LicenseCore.UpdateAllowed(s, Iso(r.AddDays(1))) == !licenseRequired, "");
        // An empty release date counts as today.
        Case("Wartung läuft: ohne Datum (= heute) erlaubt", LicenseCore.UpdateAllowed(s, ""), "");
        Case("Text nennt „Updates bis“", !licenseRequired || s.Text.Contains(Fmt.Date(r)), s.Text);

        // Maintenance ended 30 days ago. A release 31 days old predates the end and stays allowed,
        // while one dated today or undated is blocked.
        var e = Sample(-30);
        Case("Wartung abgelaufen: ältere Version (vor Ablauf veröffentlicht) erlaubt", LicenseCore.UpdateAllowed(e, Iso(today.AddDays(-31))), "");
        Case("Wartung abgelaufen: neue Version " + (licenseRequired ? "gesperrt" : "erlaubt (ohne Lizenz)"), LicenseCore.UpdateAllowed(e, Iso(today)) == !licenseRequired, "");
        Case("Wartung abgelaufen: ohne Datum " + (licenseRequired ? "gesperrt" : "erlaubt (ohne Lizenz)"), LicenseCore.UpdateAllowed(e, null) == !licenseRequired, "");
        var msg = LicenseCore.UpdateBlockedText(e, "9.9.9");
        Case("Hinweis nennt Version, Ablaufdatum und 20 %",
            msg.Contains("9.9.9") && msg.Contains(Fmt.Date(e.UpdatesUntil!.Value)) && msg.Contains("20 %"), msg);
        Case("Abgelaufen: Wartung als abgelaufen markiert", e.MaintenanceExpired && (!licenseRequired || e.Text.Length > 0), e.Text);
        Case("Links gesetzt (IT SB) bzw. leer (ohne Lizenz)",
            licenseRequired ? LicenseCore.MaintenanceUrl.StartsWith("https://") && LicenseCore.BuyUrl.Contains("app=alnolia-cleaner")
                : LicenseCore.MaintenanceUrl.Length == 0, LicenseCore.MaintenanceUrl + " " + LicenseCore.BuyUrl);
        int? old = null;
        // Without an end date nothing is limited, even a release five years ahead, and no "Updates
        // bis" text appears.
        Case("Ohne upd (älterer Lizenzserver): alles erlaubt wie bisher",
            LicenseCore.UpdateAllowed(Sample(old), Iso(today.AddYears(5)))
            && Sample(old).UpdatesText.Length == 0, "");
        Case("Testversion: keine Wartungsgrenze",
            LicenseCore.UpdateAllowed(Sample(-10, today.AddDays(-10), LicenseCore.Kind.Trial), Iso(today)), "");
        // When the license expires, the expiry governs instead of maintenance: a release 40 days
        // ahead is allowed and no updates text is shown.
        Case("Lizenz mit Laufzeit (upd = Ablauf): wie bisher",
            LicenseCore.UpdateAllowed(Sample(20, today.AddDays(20)), Iso(today.AddDays(40)))
            && Sample(20, today.AddDays(20)).UpdatesText.Length == 0, "");

        // The hint window is probed at 20, 31, 0 and -1 days. Only 20 and 0 should produce a hint,
        // and the 20-day text must name the day count.
        var h20 = LicenseCore.MaintenanceHintFor(Sample(20));
        var h31 = LicenseCore.MaintenanceHintFor(Sample(31));
        var h0 = LicenseCore.MaintenanceHintFor(Sample(0));
        var hx = LicenseCore.MaintenanceHintFor(Sample(-1));
        Case("Hinweis 30 Tage vorher: bei 20 Tagen " + (licenseRequired ? "ja" : "nein (ohne Lizenz)"),
            (h20.Length > 0) == licenseRequired && (!licenseRequired || h20.Contains("20")), h20);
        Case("Kein Hinweis bei 31 Tagen", h31.Length == 0, h31);
        Case("Hinweis am letzten Tag, keiner nach Ablauf", h0.Length > 0 == licenseRequired && hx.Length == 0, h0 + " | " + hx);
        return lines;
    }
}
