/*
 * Tests of the CSV report: the header and the values of a server and a client row in the German
 * session culture (GB with two decimals, Ja/Nein, message from Detail or else Step), the quoting
 * of values with semicolons or quotes, and which rows count as having a result.
 */
using JallaLin.Core;
using Xunit;

namespace JallaLin.Tests;

[Collection("env")]
public class ReportTests
{
    private const long Gb = 1L << 30;

    public ReportTests() => Lang.Init("de");

    [Fact]
    public void Csv_WritesHeaderAndOneLinePerRow()
    {
        var server = new ServerItem { Name = "SRV-A", OS = "Windows Server 2022", OU = "contoso.local/Server", State = "Fertig",
                                      FreeBeforeBytes = 10 * Gb, FreeAfterBytes = 12 * Gb + Gb / 2, Reboot = true, Step = "Abgeschlossen", Detail = "ok" };
        server.FreedBytes = 2 * Gb + Gb / 2;
        var client = new ServerItem { Name = "PC-1", Role = "client", State = "Analysiert", FreeBeforeBytes = Gb, Reboot = false, Step = "Frei: 1,00 GB" };

        var lines = Report.Csv([server, client]).Split("\r\n");

        Assert.Equal("Name;Art;Betriebssystem;OU;Status;Frei vorher (GB);Frei nachher (GB);Freigegeben (GB);Neustart ausstehend;Meldung", lines[0]);
        Assert.Equal("SRV-A;Server;Windows Server 2022;contoso.local/Server;Fertig;10,00;12,50;2,50;Ja;ok", lines[1]);
        Assert.Equal("PC-1;Client;;;Analysiert;1,00;;;Nein;Frei: 1,00 GB", lines[2]);
        Assert.Equal("", lines[3]);
    }

    [Fact]
    public void Csv_QuotesSeparatorsAndOnlyFinishedRowsHaveResults()
    {
        var row = new ServerItem { Name = "SRV-B", State = "Fehler", Detail = "Zugriff verweigert; Konto \"admin\"" };

        Assert.EndsWith(";\"Zugriff verweigert; Konto \"\"admin\"\"\"", Report.Csv([row]).TrimEnd());
        Assert.Equal(new[] { false, false, false, true, true, true, true },
            new[] { "Bereit", "Läuft", "Nicht erreichbar", "Fertig", "Fehler", "Abgebrochen", "Analysiert" }
                .Select(s => Report.HasResult(new ServerItem { State = s })));
    }
}
