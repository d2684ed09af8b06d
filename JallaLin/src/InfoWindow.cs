/*
 * The "Info & Update" window, built in code like LicenseWindow. It shows the program (version,
 * contact, program and data folders), the language choice with a restart, the licence state with
 * the maintenance hint, the update source with the check for a new version and its installation,
 * and the error-report setting. The check saves the source, reads version.json through Updater,
 * asks LicenseCore whether the maintenance covers a newer version and writes every outcome into
 * one result line; the install button appears only for an offer that may be installed. Installing
 * (refused while the main window has running jobs) downloads and verifies the setup through
 * Updater.FetchAsync, starts it and ends the program.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using JallaLin.Core;

namespace JallaLin;

public sealed class InfoWindow : Window
{
    private readonly StackPanel _panel = new() { Margin = new Thickness(26, 20, 26, 18) };
    private readonly TextBlock _lic, _maint, _result;
    private readonly TextBox _source;
    private readonly Button _check, _install;
    /// <summary>
    /// The offer that the install button installs; set only when the check found a newer version
    /// that the maintenance covers.
    /// </summary>
    private UpdateOffer? _offer;

    /// <summary>Text der Ergebniszeile (für die Demo).</summary>
    internal string ResultText { get; private set; } = "";
    /// <summary>True, wenn „Herunterladen und installieren“ sichtbar ist (für die Demo).</summary>
    internal bool InstallVisible => _install.Visibility == Visibility.Visible;

    public InfoWindow()
    {
        Title = Lang.T("Info & Update – IT SB Cleaner");
        Width = 620; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        MaxHeight = SystemParameters.WorkArea.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        FontFamily = new FontFamily(TextQuality.Font);
        FontSize = 13; UseLayoutRounding = true;
        SetResourceReference(StyleProperty, typeof(Window));
        try { Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/dkg_cleaner.ico")); } catch { }

        // — Programm ————————————————————————————————————————————————
        Head(Lang.T("Programm"), 0);
        Add(new TextBlock { Text = "IT SB Cleaner  ·  Version " + App.Version, FontSize = 15, FontWeight = FontWeights.SemiBold });
        Add(new TextBlock { Text = App.Copyright, Opacity = .8 });
        var contact = new TextBlock { Margin = new Thickness(0, 2, 0, 6) };
        App.AddContact(contact.Inlines, false);
        Add(contact);
        // installed.json is written by the setup; without it the program runs from a build folder.
        var inst = Updater.Installed();
        var at = inst?.S("InstalledAt") ?? "";
        Add(Hint(Updater.InstallRoot + "  " + (inst == null ? Lang.T("(Entwicklungsstand, nicht installiert)")
            : Lang.F("(installiert {0})", LicenseCore.ParseDay(at) is { } d ? Fmt.Date(d) : at)), 2));
        var data = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = .8 };
        data.Inlines.Add(new Run(Lang.T("Einstellungen und Protokoll") + ": "));
        data.Inlines.Add(App.Link(Paths.DataDir, new Uri(Paths.DataDir).AbsoluteUri));
        Add(data);

        // — Sprache ——————————————————————————————————————————————————
        Head(Lang.T("Sprache"));
        string[] codes = { "auto", "de", "en" };
        var lang = new ComboBox { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var t in new[] { "Automatisch (Systemsprache)", "Deutsch", "English" }) lang.Items.Add(Lang.T(t));
        lang.SelectedIndex = Math.Max(0, Array.IndexOf(codes, App.Settings.Language));
        // Attached after the start value, so opening the window saves nothing.
        lang.SelectionChanged += (_, _) => { App.Settings.Language = codes[lang.SelectedIndex]; App.Settings.Save(); };
        Add(lang);
        var restart = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        var restartBtn = Btn(Lang.T("Jetzt neu starten"), false, Restart);
        DockPanel.SetDock(restartBtn, Dock.Right);
        restart.Children.Add(restartBtn);
        restart.Children.Add(Hint(Lang.T("Die Sprache wechselt nach einem Neustart des Programms."), 0));
        Add(restart);

        // — Lizenz ———————————————————————————————————————————————————
        Head(Lang.T("Lizenz"));
        var licRow = new DockPanel();
        var licBtn = Btn(Lang.T("Lizenz …"), false, () => { new LicenseWindow(false) { Owner = this }.ShowDialog(); ShowLicense(); });
        DockPanel.SetDock(licBtn, Dock.Right);
        licRow.Children.Add(licBtn);
        licRow.Children.Add(_lic = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        Add(licRow);
        Add(_maint = Hint("", 0));
        _maint.Opacity = 1;
        _maint.Foreground = new SolidColorBrush(Color.FromRgb(0xd0, 0x8a, 0x00));

        // — Update-Quelle ———————————————————————————————————————————
        Head(Lang.T("Update-Quelle"));
        var srcRow = new DockPanel();
        _check = Btn(Lang.T("Nach Updates suchen"), true, async () => await Check());
        _check.ToolTip = Lang.T("Update-Quelle speichern und sofort nach einer neuen Version fragen");
        DockPanel.SetDock(_check, Dock.Right);
        srcRow.Children.Add(_check);
        // The official source is shown as an empty box, matching the hint below.
        var src = Updater.Source;
        srcRow.Children.Add(_source = new TextBox { Text = src == AppBrand.UpdateSource ? "" : src, Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 0, 8, 6) });
        Add(srcRow);
        Add(Hint(Lang.F("Leer = offizielle Updates von {0} (signiert).", new Uri(AppBrand.UpdateSource).Host), 6));
        var resRow = new DockPanel();
        _install = Btn(Lang.T("Herunterladen und installieren"), true, async () => await Install());
        _install.Visibility = Visibility.Collapsed;
        DockPanel.SetDock(_install, Dock.Right);
        resRow.Children.Add(_install);
        resRow.Children.Add(_result = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed });
        Add(resRow);

        // — Fehlerberichte ——————————————————————————————————————————
        var reports = new CheckBox
        {
            Content = Lang.F("Fehlerberichte anonym an {0} senden", new Uri(AppBrand.ErrorReportUrl).Host),
            IsChecked = App.Settings.SendErrorReports, Margin = new Thickness(0, 16, 0, 0)
        };
        reports.Click += (_, _) => { App.Settings.SendErrorReports = reports.IsChecked == true; App.Settings.Save(); };
        Add(reports);
        Add(Hint(Lang.T("Bei einem Programmfehler gehen Fehlertyp, Meldung und Programmstelle an den Hersteller – ohne Namen, Server, Pfade, Adressen und Gerätekennung."), 0));

        var close = Btn(Lang.T("Schliessen"), false, Close);
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Margin = new Thickness(0, 18, 0, 0);
        Add(close);
        Content = new ScrollViewer { Content = _panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        ShowLicense();
    }

    private void Add(UIElement e) => _panel.Children.Add(e);

    private void Head(string text, double top = 16) =>
        Add(new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, FontSize = 14, Margin = new Thickness(0, top, 0, 6) });

    private static TextBlock Hint(string t, double bottom) =>
        new() { Text = t, Opacity = .65, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, bottom) };

    /// <summary>
    /// The primary style is bound by resource key, as in LicenseWindow.
    /// </summary>
    private Button Btn(string text, bool primary, Action click)
    {
        var b = new Button { Content = text, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 0, 6), MinWidth = 90, VerticalAlignment = VerticalAlignment.Top };
        if (primary) b.SetResourceReference(StyleProperty, "AccentButtonStyle");
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Links to extending the maintenance and buying a new licence; left out when the brand has no
    /// maintenance page.
    /// </summary>
    private static void AddMaintLinks(InlineCollection inl)
    {
        if (LicenseCore.MaintenanceUrl.Length == 0) return;
        inl.Add(new LineBreak());
        inl.Add(App.Link(Lang.T("Wartung verlängern"), LicenseCore.MaintenanceUrl));
        inl.Add(new Run("  ·  "));
        inl.Add(App.Link(Lang.T("Neue Lizenz kaufen"), LicenseCore.BuyUrl));
    }

    /// <summary>Liest den Lizenzstand neu – nach dem Lizenz-Dialog.</summary>
    private void ShowLicense()
    {
        _lic.Text = LicenseCore.Current.Text;
        var hint = LicenseCore.MaintenanceHint;
        _maint.Inlines.Clear();
        _maint.Inlines.Add(new Run(hint));
        AddMaintLinks(_maint.Inlines);
        _maint.Visibility = hint.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Writes the result line. Only an offer passed here shows the install button, so every other
    /// outcome hides it again.
    /// </summary>
    private void Result(string text, UpdateOffer? offer = null, bool error = false, bool links = false)
    {
        _offer = offer;
        ResultText = text;
        _result.Inlines.Clear();
        _result.Inlines.Add(new Run(text));
        if (links) AddMaintLinks(_result.Inlines);
        if (error) _result.Foreground = Brushes.IndianRed; else _result.ClearValue(TextBlock.ForegroundProperty);
        _result.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _install.Visibility = offer != null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Neuere Version, die die Wartung nicht abdeckt: Hinweis statt Installieren.</summary>
    private void Blocked(string version) => Result(LicenseCore.UpdateBlockedText(version), links: true);

    /// <summary>Nur Demo: zeigt das Ergebnis für eine gesperrte Version wie die echte Prüfung.</summary>
    internal void DemoBlocked(string version) => Blocked(version);

    private async Task Check()
    {
        _check.IsEnabled = false;
        Result(Lang.T("Prüfe …"));
        try
        {
            Updater.SaveSource(_source.Text);
            var o = await Updater.CheckAsync(Updater.Source);
            if (o == null || o.Version.Length == 0) Result(Lang.T("Keine Angaben gefunden."));
            else if (!Updater.IsNewer(o.Version, App.Version)) Result(Lang.F("Aktuell – in der Update-Quelle liegt Version {0}.", o.Version));
            // Refreshes the licence online once when the cached state blocks, so an extended
            // maintenance counts; the licence text may have changed with it.
            else if (!await LicenseCore.UpdateAllowedAsync(o.Date)) { ShowLicense(); Blocked(o.Version); }
            else Result(Lang.F("Neue Version {0} verfügbar{1}.", o.Version,
                o.Date.Length == 0 ? "" : " (" + (LicenseCore.ParseDay(o.Date) is { } d ? Fmt.Date(d) : o.Date) + ")"), o);
        }
        catch (Exception ex)
        {
            Log.Write("Update-Prüfung: " + ex.Message);
            // A missing version.json or a broken one is "not readable"; no answer from the
            // server or share is "not reachable".
            bool unreachable = ex is System.Net.Http.HttpRequestException or TaskCanceledException
                || (ex is IOException && ex is not FileNotFoundException);
            Result(Lang.T(unreachable ? "Update-Quelle nicht erreichbar: " : "Update-Quelle nicht lesbar: ") + ex.Message, error: true);
        }
        finally { _check.IsEnabled = true; }
    }

    private async Task Install()
    {
        if (_offer is not { } o || (Owner is MainWindow main && main.UpdateRefused(this))) return;
        if (!Dialog.Show(this, Lang.F("Version {0} installieren?", o.Version),
            Lang.T("IT SB Cleaner wird dafür beendet und danach neu gestartet. Einstellungen bleiben erhalten."),
            Dialog.Kind.Question, Lang.T("Jetzt aktualisieren"), Lang.T("Abbrechen"))) return;
        _check.IsEnabled = _install.IsEnabled = false;
        try
        {
            // FetchAsync checks maintenance, checksum and signature and deletes a refused copy.
            var setup = await Updater.FetchAsync(o, new Progress<string>(t => Result(t, o)));
            Updater.StartInstaller(setup, o);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            Log.Write("Update: " + ex.Message);
            Result(ex.Message, error: true);
        }
        finally { _check.IsEnabled = _install.IsEnabled = true; }
    }

    /// <summary>Startet das Programm neu, damit die gewählte Sprache gilt.</summary>
    private void Restart()
    {
        try
        {
            Process.Start(Environment.ProcessPath!);
            Application.Current.Shutdown();
        }
        catch (Exception ex) { Log.Write("Neustart: " + ex.Message); Result(ex.Message, error: true); }
    }
}
