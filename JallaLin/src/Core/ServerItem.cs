/*
 * Holds one machine's row in the cleanup list and raises change notifications so bound views
 * follow it. Setters that feed derived text (user display, via text, state kind, sizes) re-raise
 * those derived names when their backing value changes. State drives most of the row: it holds a
 * German status code, and the localized text, colour kind, busy flag and offline flag all come
 * from it, and going offline also clears the selection. Result fields use -1 or a separate flag to
 * mean unknown. ResetResult puts them back to that before a new run but keeps the before value,
 * and the log is appended line by line and read back as one string.
 */
using System.Windows;

namespace JallaLin.Core;

/// <summary>Ein Server oder Client in der Bereinigungsliste.</summary>
public sealed class ServerItem : Notify
{
    private bool _isSelected;

    public bool IsSelected
    {
        get => _isSelected;
        // Selection is forced to false while the host is offline, so an offline row can never
        // become selected.
        set => Set(ref _isSelected, value && !IsOffline);
    }

    public string Name { get; init; } = "";

    /// <summary>vollständiger DNS-Name</summary>
    public string? DnsName { get; init; }

    private string? _os;

    public string? OS
    {
        get => _os;
        set => Set(ref _os, value);
    }

    public string? OU { get; init; }

    public string? Description { get; init; }

    public DateTime LastLogonDate { get; set; }

    /// <summary>
    /// DateTime.MinValue stands for no recorded logon and shows as a dash.
    /// </summary>
    public string LastLogon =>
        LastLogonDate == DateTime.MinValue ? "–" : Fmt.Date(LastLogonDate);

    public string Role { get; init; } = "server";

    /// <summary>
    /// Any Role other than the exact string client, including the server default, counts as a
    /// server.
    /// </summary>
    public bool IsClient => Role == "client";

    private string _via = "WinRM";

    public string Via
    {
        get => _via;
        set
        {
            // Dependent names are raised only when Set reports a change, so assigning the same
            // value stays silent.
            if (Set(ref _via, value))
            {
                Raise(nameof(ViaText));
                Raise(nameof(IsIntune));
            }
        }
    }

    public bool IsIntune => _via == "Intune";

    public bool InAd { get; set; } = true;

    public string? IntuneId { get; set; }
    public string? AzureAdDeviceId { get; set; }

    private string _user = "";

    public string UserName
    {
        get => _user;
        set
        {
            // Null is stored as an empty string so UserDisplay and SubText can test Length without
            // null checks.
            if (Set(ref _user, value ?? ""))
            {
                Raise(nameof(SubText));
                Raise(nameof(UserDisplay));
            }
        }
    }

    private string _userDisplayName = "";

    public string UserDisplayName
    {
        get => _userDisplayName;
        set { if (Set(ref _userDisplayName, value ?? "")) Raise(nameof(UserDisplay)); }
    }

    /// <summary>
    /// Prefers the display name, then the account name, then a dash; display name "" and user
    /// "user1" gives "user1".
    /// </summary>
    public string UserDisplay => _userDisplayName.Length > 0 ? _userDisplayName : _user.Length > 0 ? _user : "–";

    /// <summary>
    /// A description wins; otherwise clients show nothing and servers show the user. Description
    /// and Role are init-only, so only UserName changes need to re-raise this.
    /// </summary>
    public string SubText =>
        !string.IsNullOrEmpty(Description) ? Description! : IsClient ? "" : _user;

    private DateTime? _lastSync;

    public DateTime? LastSync
    {
        get => _lastSync;
        set { if (Set(ref _lastSync, value)) Raise(nameof(ViaText)); }
    }

    /// <summary>
    /// Any Via other than Intune takes the default branch. The sync age is computed when the text
    /// is read, so it changes on screen only when Via or LastSync raise ViaText.
    /// </summary>
    public string ViaText =>
        _via switch
        {
            "Intune" => "Intune" + (_lastSync is { } t ? " · " + Fmt.Ago(t) : ""),
            _ => InAd ? "WinRM" : "–",
        };

    private string _state = "Bereit";

    public string State
    {
        get => _state;
        set
        {
            if (Set(ref _state, value))
            {
                Raise(nameof(StateText));
                Raise(nameof(IsBusy));
                Raise(nameof(StateKind));
                Raise(nameof(IsOffline));
                Raise(nameof(CanSelect));
                // Deselects a host that has just become unreachable; the raises above already let
                // bound checkboxes disable themselves through CanSelect.
                if (IsOffline) IsSelected = false;
            }
        }
    }

    /// <summary>Angezeigter Status in der Sitzungssprache – State hält den deutschen Code.</summary>
    public string StateText => Lang.T(_state);

    /// <summary>Statustyp für die Färbung: ok/warn/error/info/idle/busy.</summary>
    public string StateKind => _state switch
    {
        "Fertig" => "ok",
        "Fehler" => "error",
        "Abgebrochen" or "Abbruch angefordert" => "warn",
        "Analysiert" => "info",
        "Bereit" or "Nicht erreichbar" => "idle",
        _ => "busy",
    };

    public bool IsBusy => States.IsActive(_state);

    /// <summary>Host nicht per WinRM erreichbar.</summary>
    public bool IsOffline => _state == "Nicht erreichbar";

    public bool CanSelect => !IsOffline;

    private string _step = "";

    public string Step { get => _step; set => Set(ref _step, value); }

    private string _detail = "";

    public string Detail { get => _detail; set => Set(ref _detail, value); }

    private double _percent;

    public double Percent { get => _percent; set => Set(ref _percent, value); }

    private bool _indeterminate;

    public bool IsIndeterminate { get => _indeterminate; set => Set(ref _indeterminate, value); }

    private string _progressText = "";

    public string ProgressText { get => _progressText; set => Set(ref _progressText, value); }

    /// <summary>
    /// -1 marks the value as unknown, and FreeBefore then shows an empty string instead of a size.
    /// </summary>
    private long _freeBefore = -1;

    /// <summary>Freier Speicher vor dem Lauf. -1 = noch nicht ermittelt.</summary>
    public long FreeBeforeBytes
    {
        get => _freeBefore;
        set { if (Set(ref _freeBefore, value)) Raise(nameof(FreeBefore)); }
    }

    private long _freeAfter = -1;

    /// <summary>Freier Speicher nach dem Lauf. -1 = unbekannt.</summary>
    public long FreeAfterBytes
    {
        get => _freeAfter;
        set { if (Set(ref _freeAfter, value)) Raise(nameof(FreeAfter)); }
    }

    private long _freed;

    /// <summary>
    /// The flag is set and Freed/HasFreed are raised on every assignment, even one equal to the
    /// current value. So writing 0 after ResetResult still turns Freed from empty into "0 B", while
    /// HasFreed stays false because nothing was freed.
    /// </summary>
    public long FreedBytes { get => _freed; set { _hasFreed=true;Set(ref _freed, value); Raise(nameof(Freed));Raise(nameof(HasFreed)); } }

    public string FreeBefore => _freeBefore >= 0 ? Fmt.Bytes(_freeBefore) : "";
    public string FreeAfter => _freeAfter >= 0 ? Fmt.Bytes(_freeAfter) : "";

    public string Freed => _hasFreed ? Fmt.Bytes(_freed, true) : "";

    public bool HasFreed => _hasFreed && _freed > 0;
    private bool _hasFreed;

    /// <summary>
    /// Clears the freed figure and the after value before a new run but leaves FreeBeforeBytes and
    /// the log alone. _freed is written directly, skipping FreedBytes so the flag is not set again,
    /// which is why Freed and HasFreed are raised by hand.
    /// </summary>
    public void ResetResult() {
      _hasFreed = false; _freed = 0; FreeAfterBytes = -1;
      Raise(nameof(Freed));Raise(nameof(HasFreed));Steps=null;
    }

    private bool? _reboot;

    public bool? Reboot { get => _reboot; set => Set(ref _reboot, value); }

    private IReadOnlyList<DriveRow>? _drives;

    public IReadOnlyList<DriveRow>? Drives { get => _drives; set => Set(ref _drives, value); }

    private IReadOnlyList<StepRow>? _steps;

    public IReadOnlyList<StepRow>? Steps { get => _steps; set => Set(ref _steps, value); }

    private readonly System.Text.StringBuilder _log = new();

    /// <summary>
    /// Rebuilt from the buffer on every read.
    /// </summary>
    public string LogText => _log.ToString();

    /// <summary>
    /// Each line ends with CRLF, and LogText is raised per line so a bound log view refreshes after
    /// every append.
    /// </summary>
    public void AppendLog(string line) { _log.Append(line).Append("\r\n"); Raise(nameof(LogText)); }

    public void ClearLog() { _log.Clear(); Raise(nameof(LogText)); }

    /// <summary>
    /// Case-insensitive substring match across the listed fields, with null fields skipped. State
    /// and StateText are both searched, so a filter typed as the German code or in the session
    /// language finds the same row. An empty t matches every item, since any string contains the
    /// empty string.
    /// </summary>
    public bool Matches(string t) =>
        Contains(Name, t) || Contains(DnsName, t) || Contains(OS, t) || Contains(OU, t)
        || Contains(Description, t) || Contains(State, t) || Contains(StateText, t)
        || Contains(UserName, t) || Contains(UserDisplayName, t) || Contains(Via, t);

    private static bool Contains(string? s, string t) => s != null && s.Contains(t, StringComparison.OrdinalIgnoreCase);
}
