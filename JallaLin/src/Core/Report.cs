/*
 * The CSV report of the results: one line per system that has a result (a final state, i.e. done,
 * analysed, cancelled or failed), semicolon-separated for Excel, with header and values in the
 * session language. Sizes are in GB with two decimals in the session culture; a value holding a
 * semicolon, a quote or a line break is quoted. The caller writes the text as UTF-8 with BOM.
 */
using System.Text;

namespace JallaLin.Core;

public static class Report
{
    /// <summary>Hat die Zeile ein Ergebnis für den Bericht (Auftrag abgeschlossen)?</summary>
    public static bool HasResult(ServerItem r) => States.IsFinal(r.State);

    /// <summary>CSV-Text (Semikolon, CRLF) mit Kopfzeile für die angegebenen Zeilen.</summary>
    public static string Csv(IEnumerable<ServerItem> rows)
    {
        var sb = new StringBuilder();
        Line(sb, "Name", "Art", "Betriebssystem", "OU", "Status", "Frei vorher (GB)", "Frei nachher (GB)", "Freigegeben (GB)", "Neustart ausstehend", "Meldung");
        foreach (var r in rows)
            sb.Append(string.Join(";", new[]
            {
                r.Name, Lang.T(r.IsClient ? "Client" : "Server"), r.OS ?? "", r.OU ?? "", r.StateText,
                r.FreeBeforeBytes >= 0 ? Fmt.Gb(r.FreeBeforeBytes) : "", r.FreeAfterBytes >= 0 ? Fmt.Gb(r.FreeAfterBytes) : "",
                r.Freed.Length > 0 ? Fmt.Gb(r.FreedBytes) : "", r.Reboot is bool b ? Lang.T(b ? "Ja" : "Nein") : "",
                r.Detail.Length > 0 ? r.Detail : r.Step,
            }.Select(Quote))).Append("\r\n");
        return sb.ToString();
    }

    private static void Line(StringBuilder sb, params string[] header) => sb.Append(string.Join(";", header.Select(h => Quote(Lang.T(h))))).Append("\r\n");

    private static string Quote(string v) =>
        v.IndexOfAny([';', '"', '\r', '\n']) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
}
