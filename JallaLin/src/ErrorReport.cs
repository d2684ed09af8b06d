/*
 * Logs unhandled exceptions from the dispatcher, the app domain and unobserved tasks and, when the
 * user allows it (Settings.SendErrorReports), posts one anonymous report per session as JSON to
 * AppBrand.ErrorReportUrl. Build makes that report: app, version, language, error type, message
 * and code location, with every value remembered through AddSensitive, the machine and user names,
 * paths, e-mail and network addresses, host names and long device identifiers replaced. A failed
 * send is only logged.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using JallaLin.Core;

namespace JallaLin;

public static class ErrorReport
{
    /// <summary>Zu verbergende Werte (Anmeldename, Domänen, Benutzer).</summary>
    private static readonly ConcurrentDictionary<string, byte> _sensitive = new(StringComparer.OrdinalIgnoreCase);
    private static int _sent;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Paths (drive, UNC, Unix home), e-mail addresses, IPv4/IPv6 addresses (IPv6 also shortened
    /// with :: and with a zone index), host names with a dot and hex identifiers of 16 or more
    /// digits, in that order.
    /// </summary>
    private static readonly Regex Private = new(
        @"[A-Za-z]:\\[^\s""'<>|]*|\\\\[^\s""'<>|]+|(?<![\w.])/(?:home|Users|root|tmp|var)/[^\s""'<>|]*|[\w.+-]+@[\w-]+(?:\.[\w-]+)+|\b\d{1,3}(?:\.\d{1,3}){3}\b|(?<!\w)(?:(?:[0-9A-Fa-f]{1,4}:){2,7}[0-9A-Fa-f]{1,4}|(?:[0-9A-Fa-f]{1,4}:){1,7}:(?:[0-9A-Fa-f]{1,4}(?::[0-9A-Fa-f]{1,4}){0,6})?|::[0-9A-Fa-f]{1,4}(?::[0-9A-Fa-f]{1,4}){0,6})(?:%[\w.]+)?(?!\w)|\b[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)+\.[A-Za-z]{2,}\b|\b[0-9A-Fa-f-]{16,}\b",
        RegexOptions.CultureInvariant);

    /// <summary>Merkt sich Namen, die in Fehlerberichten nie erscheinen dürfen; DOMÄNE\benutzer und benutzer@domäne auch in Teilen.</summary>
    public static void AddSensitive(params string?[] values)
    {
        foreach (var v in values)
            foreach (var part in (v ?? "").Split('\\', '@').Append(v ?? ""))
                if (part.Trim().Length > 1) _sensitive[part.Trim()] = 0;
    }

    public static void Register(Application app)
    {
        app.DispatcherUnhandledException += (_, e) => Handle(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Handle(e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) => Handle(e.Exception);
    }

    private static void Handle(Exception? ex)
    {
        if (ex == null) return;
        Log.Write("Unbehandelter Fehler: " + ex);
        if (App.Settings?.SendErrorReports != true || Interlocked.Exchange(ref _sent, 1) == 1) return;
        try
        {
            using var content = new StringContent(Build(ex).ToJsonString(), Encoding.UTF8, "application/json");
            // Waited for, because the process may end right after an unhandled exception.
            using var r = Http.PostAsync(AppBrand.ErrorReportUrl, content).GetAwaiter().GetResult();
            Log.Write($"Fehlerbericht gesendet (HTTP {(int)r.StatusCode}).");
        }
        catch (Exception e) { Log.Write("Fehlerbericht nicht gesendet: " + e.Message); }
    }

    /// <summary>Bericht ohne Namen, Server, Pfade, Adressen und Gerätekennung.</summary>
    internal static JsonObject Build(Exception ex)
    {
        var e = ex is AggregateException { InnerExceptions.Count: 1 } a ? a.InnerException! : ex;
        // The first frame of this program's own code, as type.method:line without a file path.
        var frame = new StackTrace(e, true).GetFrames().FirstOrDefault(f => f.GetMethod()?.DeclaringType?.Assembly == typeof(ErrorReport).Assembly)
                    ?? new StackTrace(e, true).GetFrames().FirstOrDefault();
        var m = frame?.GetMethod();
        var location = m == null ? "" : $"{m.DeclaringType?.FullName}.{m.Name}" + (frame!.GetFileLineNumber() > 0 ? ":" + frame.GetFileLineNumber() : "");
        return new JsonObject
        {
            ["app"] = AppBrand.ErrorReportApp, ["version"] = App.Version, ["lang"] = Lang.Code,
            ["type"] = e.GetType().FullName, ["message"] = Scrub(e.Message), ["location"] = location,
        };
    }

    private static string Scrub(string text)
    {
        var s = Private.Replace(text, "…");
        foreach (var v in _sensitive.Keys.Concat([Environment.MachineName, Environment.UserName, Environment.UserDomainName])
                                     .Where(v => v.Length > 1).OrderByDescending(v => v.Length))
            s = Regex.Replace(s, @"(?<!\w)" + Regex.Escape(v) + @"(?!\w)", "…", RegexOptions.IgnoreCase);
        return s;
    }
}
