/*
 * Formats byte counts, dates, durations and ages for display in the session culture from Lang.
 * Also checks, before any remote access, whether a host can be reached for WinRM. The check
 * resolves the name, then tries a TCP connect to the WinRM port on the first address. Only when
 * that neither succeeds nor is refused does it fall back to a ping, to tell a switched-off host
 * from a blocked port. It returns null on success or a localized reason.
 */
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace JallaLin.Core;

/// <summary>Größen- und Zeitdarstellung.</summary>
public static class Fmt
{
    private static CultureInfo Culture => Lang.Culture;
    public static string Date(DateTime d) => d.ToString(Lang.IsEn ? "yyyy-MM-dd" : "dd.MM.yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Units step by 1024 and are picked by magnitude, with the sign applied separately. Example:
    /// -3145728 gives v 3145728, which is at least 1048576, so the result is 3.0 MB with a leading
    /// minus. Positive values get a plus only when signed is set.
    /// </summary>
    public static string Bytes(long b, bool signed = false)
    {
        double v = Math.Abs((double)b);
        string sign = b < 0 ? "−" : signed && b > 0 ? "+" : "";
        string num =
            v >= 1099511627776 ? (v / 1099511627776).ToString("N2", Culture) + " TB"
            : v >= 1073741824 ? (v / 1073741824).ToString("N2", Culture) + " GB"
            : v >= 1048576 ? (v / 1048576).ToString("N1", Culture) + " MB"
            : v >= 1024 ? (v / 1024).ToString("N0", Culture) + " KB"
            : v.ToString("N0", Culture) + " B";
        return sign + num;
    }

    public static string Seconds(int s)
    {
        // Zero or negative durations show nothing; 3725 gives 1:02:05 and 125 gives 2:05.
        if (s <= 0) return "";
        var t = TimeSpan.FromSeconds(s);
        return t.TotalHours >= 1 ? (int)t.TotalHours + t.ToString(@"\:mm\:ss") : t.ToString(@"m\:ss");
    }
    public static string Gb(long b) => (b / 1073741824.0).ToString("N2", Culture);

    public static string Ago(DateTime t)
    {
        // UTC times are converted to local time before subtracting, and a time in the future gives
        // a negative span that falls into the first case. Example: 90 minutes ago is under 48
        // hours, so it reads as 1 h.
        var d = DateTime.Now - (t.Kind == DateTimeKind.Utc ? t.ToLocalTime() : t);
        if (d.TotalMinutes < 1) return Lang.T("gerade eben");
        if (d.TotalMinutes < 60) return Lang.F("vor {0} Min.", (int)d.TotalMinutes);
        if (d.TotalHours < 48) return Lang.F("vor {0} h", (int)d.TotalHours);
        return Lang.F("vor {0} Tagen", (int)d.TotalDays);
    }
}

/// <summary>
/// Vorprüfung eines Servers vor dem WinRM-Zugriff. Zwei Stufen: (1) löst der Name per DNS auf,
/// (2) antwortet WinRM (TCP 5985) – plus die Ping-Probe, damit die Diagnoseanzeige zwischen
/// "Host aus" und "WinRM aus" unterscheiden kann.
/// </summary>
public static class Reachability
{
    private const int WinRmPort = 5985;

    /// <summary>Gibt null zurück wenn erreichbar, sonst der Grund.</summary>
    public static async Task<string?> Check(string host, int timeoutMs = 2500)
    {
        // DNS and the TCP probe get separate token sources, so each stage has the full timeoutMs.
        // With the default, the worst case is about 2.5 s + 2.5 s, plus 1 s for the ping.
        using var cts = new CancellationTokenSource(timeoutMs);
        IPAddress[] ips;
        try { ips = await Dns.GetHostAddressesAsync(host, cts.Token); }
        catch (OperationCanceledException) { return Lang.T("DNS-Abfrage ohne Antwort"); }
        catch (SocketException) { return Lang.F("DNS-Name {0} nicht auflösbar – Server vermutlich abgebaut", host); }
        if (ips.Length == 0) return Lang.F("DNS-Name {0} ohne Adresse", host);

        using var cts2 = new CancellationTokenSource(timeoutMs);
        try
        {
            using var tcp = new TcpClient(ips[0].AddressFamily);
            // Only the first resolved address is tried.
            await tcp.ConnectAsync(ips[0], WinRmPort, cts2.Token);
            return null; // WinRM antwortet
        }
        catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionRefused)
        {
            // Host lebt, WinRM ist aber nicht aktiv
            return Lang.F("Server antwortet, WinRM (Port {0}) ist aber nicht aktiv", WinRmPort);
        }
        catch (OperationCanceledException) { }
        catch (SocketException) { }

        // Diagnose: lebt der Host überhaupt?
        try
        {
            // Timeouts and other socket errors end up here; a ping exception or a non-success
            // reply falls through to the generic message.
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(ips[0], 1000);
            if (reply.Status == IPStatus.Success)
                return Lang.F("Server antwortet auf Ping, WinRM (Port {0}) aber nicht – Firewall?", WinRmPort);
        }
        catch (PingException) { }
        return Lang.F("Keine Antwort von {0} – Server ausgeschaltet oder nicht im Netz", ips[0]);
    }
}
