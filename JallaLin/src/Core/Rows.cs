/*
 * Row models for the result views. DriveRow turns one drive's size and its free space before and,
 * once known, after a run into text, percentages and three star widths for a used/gained/free bar.
 * StepRow formats one run step with its colour kind and indent, and CategoryOption is a switchable
 * cleanup category with a tooltip. Sizes and durations go through Fmt and texts through Lang.
 */
namespace JallaLin.Core;

public sealed class DriveRow
{
    public string? Drive { get; init; }
    public long Size { get; init; }
    public long FreeBeforeBytes { get; init; }
    public long? FreeAfterBytes { get; init; }

    /// <summary>
    /// Current free space is the after value once a run has measured it, otherwise the before
    /// value.
    /// </summary>
    private long FreeNow => FreeAfterBytes ?? FreeBeforeBytes;
    /// <summary>
    /// Gain is clamped at zero, so a drive that lost free space shows no gain segment, while Diff
    /// below still prints the signed change.
    /// </summary>
    private long Gain => FreeAfterBytes is long a ? Math.Max(0, a - FreeBeforeBytes) : 0;

    public string SizeText => Fmt.Bytes(Size);
    public string FreeBefore => $"{Fmt.Bytes(FreeBeforeBytes)} ({Pct(FreeBeforeBytes):0} %)";
    public string FreeAfter =>
        FreeAfterBytes is long a ? $"{Fmt.Bytes(a)} ({Pct(a):0} %)" : "–";
    public string Diff =>
        FreeAfterBytes is long a ? Fmt.Bytes(a - FreeBeforeBytes, true) : "";

    public bool HasGain => Gain > 0;

    public double FreePercent => Pct(FreeNow);

    /// <summary>
    /// A zero Size makes Pct return 0, so such a drive counts as low.
    /// </summary>
    public bool IsLow => FreePercent < 10;

    private double Pct(long v) => Size > 0 ? 100.0 * v / Size : 0;

    /// <summary>
    /// The three segments share the bar by ratio: Size 100 GB, before 20 GB and after 30 GB give
    /// used 70, gain 10 and free 20, so the widths are 70:10:20.
    /// </summary>
    public System.Windows.GridLength UsedStar => new(Math.Max(0, Size - FreeNow), System.Windows.GridUnitType.Star);
    public System.Windows.GridLength GainStar => new(Gain, System.Windows.GridUnitType.Star);
    public System.Windows.GridLength FreeStar => new(Math.Max(0, FreeNow - Gain), System.Windows.GridUnitType.Star);

    public string Summary => FreeAfterBytes is long a
        ? Lang.F("{0} von {1} frei", Fmt.Bytes(a), Fmt.Bytes(Size))
        : Lang.F("{0} von {1} frei", Fmt.Bytes(FreeBeforeBytes), Fmt.Bytes(Size));
}

/// <summary>Einzelschritt des Laufs – Zeile in der Übersicht nach Abschluss (Detailansicht).</summary>
public sealed class StepRow
{
    public string? Name { get; init; }

    public string? Status { get; init; }

    public bool Sub { get; init; }

    public long FreedBytes { get; init; }
    public int Seconds { get; init; }
    public string? Message { get; init; }

    /// <summary>Status in der Sitzungssprache.</summary>
    public string StatusText => Lang.T(Status);

    /// <summary>
    /// A running step has no final figure yet, so its freed column stays blank.
    /// </summary>
    public string Freed => Status == "Läuft" ? "" : Fmt.Bytes(FreedBytes, true);
    public string Duration => Fmt.Seconds(Seconds);

    /// <summary>Statustyp für die Färbung in der Detailansicht: ok/busy/error/warn/idle (wie StateKind).</summary>
    public string Kind => Status switch
    {
        "OK" => "ok",
        "Läuft" => "busy",
        "Fehler" => "error",
        "Hängt" or "Teilweise" or "Zeitüberschreitung" or "Abgebrochen" => "warn",
        _ => "idle",
    };

    /// <summary>
    /// Sub-steps are shifted 22 units to the right under their parent step.
    /// </summary>
    public System.Windows.Thickness Indent => Sub ? new System.Windows.Thickness(22, 0, 0, 0) : new System.Windows.Thickness(0);
}

/// <summary>Bereinigungs-Kategorie für die Auswahl-Liste.</summary>
public sealed class CategoryOption : Notify
{
    private bool _on;
    public string? Key { get; init; }

    public string? Name { get; init; }
    public bool Default { get; init; }

    /// <summary>Destruktiv (löscht Dateien).</summary>
    public bool Danger { get; init; }

    public bool IsOn { get => _on; set => Set(ref _on, value); }

    /// <summary>
    /// Destructive categories show a fixed warning; the others show their registry key.
    /// </summary>
    public string Tip => Danger ? Lang.T("Löscht den kompletten Download-Ordner aller Benutzer!") : Lang.F("Registry-Schlüssel: {0}", Key!);
}
