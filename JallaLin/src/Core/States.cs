/*
 * Job states are shared German display strings, so the shown text is also the value compared.
 * IsFinal and IsActive split them; Ready and Offline fall in neither group.
 */
namespace JallaLin.Core;

public static class States
{
    public const string Ready = "Bereit";
    public const string Waiting = "Wartet";
    public const string Connecting = "Verbinde";
    public const string Measuring = "Messe";
    public const string Running = "Läuft";
    public const string CancelRequested = "Abbruch angefordert";
    public const string Done = "Fertig";
    public const string Analyzed = "Analysiert";
    public const string Cancelled = "Abgebrochen";
    public const string Error = "Fehler";
    public const string Offline = "Nicht erreichbar";

    public static bool IsFinal(string s) => s == Done || s == Error || s == Cancelled || s == Analyzed;

    public static bool IsActive(string s) => s == Waiting || s == Connecting || s == Measuring || s == Running || s == CancelRequested;
}
