/*
 * The interactive install and update window, built in code with plain WPF (no theme). The header
 * shows product, tagline, description, version and copyright; a status line tells from the target
 * folder's installed.json whether this is a new install, a reinstall, an update or a downgrade.
 * The options edit the Options object directly. Installing first checks for running instances of
 * the program or its engine in the target folder and offers to close them (forced after a
 * question), then runs SetupCore.Install on a worker thread with a progress bar. Closing the
 * window ends the application with exit code 0 (installed), 1 (error) or 2 (cancelled). Render
 * lays the window out off screen and writes it to a PNG.
 */
#nullable enable
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ElreZo;

/// <summary>Fenster für Installation und Aktualisierung.</summary>
public sealed class SetupWindow : Window
{
    private readonly Options _o;
    private readonly TextBlock _status, _message;
    private readonly TextBox _dir;
    private readonly StackPanel _options = new();
    private readonly Button _main, _cancel, _close, _start, _done;
    private readonly ProgressBar _bar = new() { Height = 6, Maximum = 1, Margin = new Thickness(0, 10, 0, 4), Visibility = Visibility.Collapsed };
    private readonly TextBlock _barText = new() { Opacity = .7, FontSize = 12, Visibility = Visibility.Collapsed };
    /// <summary>Während Schliessen oder Installieren läuft, bleibt das Fenster offen.</summary>
    private bool _busy;
    /// <summary>Rückgabe von Application.Run: 0 installiert, 1 Fehler, 2 abgebrochen.</summary>
    private int _exit = 2;

    public SetupWindow(Options o)
    {
        _o = o;
        Title = SetupCore.Product + " – Setup";
        Width = 580; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var panel = new StackPanel { Margin = new Thickness(26, 22, 26, 20) };

        panel.Children.Add(new TextBlock { Text = SetupCore.Product, FontSize = 22, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = SetupCore.Tagline, Opacity = .7, Margin = new Thickness(0, 0, 0, 10) });
        panel.Children.Add(Wrap(Localizer.Translate("Datenträgerbereinigung (cleanmgr, DISM, Temp-Dateien) für Windows-Server und -Clients aus dem Active Directory und Intune – mit Status und Vorher/Nachher-Vergleich."), 1, 10));
        panel.Children.Add(new TextBlock { Text = "Version " + SetupCore.Version, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(Wrap(SetupCore.CopyrightLines(SetupCore.Copyright), .6, 14, 12));
        panel.Children.Add(_status = Wrap("", 1, 12));
        _status.FontWeight = FontWeights.SemiBold;

        // — Optionen (schreiben direkt in das Options-Objekt) ——————————————
        _options.Children.Add(Check("Symbol auf dem Desktop", o.Desktop, v => o.Desktop = v));
        _options.Children.Add(Check("Eintrag im Startmenü (Ordner „IT SB“)", o.StartMenu, v => o.StartMenu = v));
        _options.Children.Add(Check("Nach der Installation starten", o.Launch, v => o.Launch = v));
        _options.Children.Add(new TextBlock { Text = Localizer.Translate("Installationsordner"), Margin = new Thickness(0, 8, 0, 4) });
        var dirRow = new DockPanel();
        var browse = new Button { Content = "…", Width = 36, Margin = new Thickness(6, 0, 0, 0), ToolTip = Localizer.Translate("Ordner für das Programm wählen") };
        browse.Click += delegate { Browse(); };
        DockPanel.SetDock(browse, Dock.Right);
        dirRow.Children.Add(browse);
        dirRow.Children.Add(_dir = new TextBox { Text = o.Dir, Padding = new Thickness(4, 3, 4, 3) });
        // Jede gültige Eingabe wird sofort übernommen, damit Status und Hauptknopf zum Ordner passen.
        _dir.TextChanged += delegate { if (TryDir(out string d)) { o.Dir = d; ShowState(); } };
        _options.Children.Add(dirRow);
        _options.Children.Add(Wrap(Localizer.FormatText("Nur für Ihr Benutzerkonto, keine Administratorrechte nötig. Einstellungen und Protokoll liegen getrennt in {0} und bleiben bei Updates und Deinstallation erhalten.", Options.DefaultData), .65, 10, 12));
        var terms = Localizer.Translate("Mit der Installation akzeptieren Sie die {0} von {1}.").Replace("{1}", SetupCore.Publisher).Split(new[] { "{0}" }, StringSplitOptions.None);
        var termsText = Wrap(terms[0], .8, 0, 12);
        var link = new Hyperlink(new Run(Localizer.Translate("AGB")));
        link.Click += delegate { Open(SetupCore.TermsUrl); };
        termsText.Inlines.Add(link);
        if (terms.Length > 1) termsText.Inlines.Add(new Run(terms[1]));
        _options.Children.Add(termsText);
        panel.Children.Add(_options);

        // — Laufendes Programm, Fortschritt, Meldungen ————————————————————
        _close = Btn("Programm schliessen", CloseProgram);
        _close.HorizontalAlignment = HorizontalAlignment.Left;
        _close.Visibility = Visibility.Collapsed;
        panel.Children.Add(_message = Wrap("", 1, 6));
        _message.Margin = new Thickness(0, 12, 0, 6);
        panel.Children.Add(_close);
        panel.Children.Add(_bar);
        panel.Children.Add(_barText);

        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        actions.Children.Add(_start = Btn("Starten", () => { Start(); Finish(); }));
        actions.Children.Add(_done = Btn("Fertig", Finish));
        actions.Children.Add(_main = Btn("Installieren", Install));
        actions.Children.Add(_cancel = Btn("Abbrechen", Finish));
        _start.Visibility = _done.Visibility = Visibility.Collapsed;
        _main.IsDefault = true;
        panel.Children.Add(actions);
        // Hintergrund und Schrift am Inhalt selbst, damit Render ihn auch ohne Fenster gleich zeichnet.
        var root = new Border { Background = SystemColors.WindowBrush, Child = panel, UseLayoutRounding = true };
        TextElement.SetFontFamily(root, new FontFamily("Segoe UI"));
        TextElement.SetFontSize(root, 13.0);
        Content = root;

        ShowState();
        if (!SetupCore.HasPayload)
        {
            _status.Text = Localizer.Translate("Dieses Setup enthält kein Programmpaket.");
            _status.Visibility = Visibility.Visible;
            _options.IsEnabled = _main.IsEnabled = false;
            _cancel.Content = Localizer.Translate("Schliessen");
        }
        else Loaded += delegate { Running(); };
    }

    private static TextBlock Wrap(string t, double opacity, double bottom, double size = 13) =>
        new() { Text = t, Opacity = opacity, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, bottom) };

    private static CheckBox Check(string de, bool value, Action<bool> set)
    {
        var c = new CheckBox { Content = Localizer.Translate(de), IsChecked = value, Margin = new Thickness(0, 0, 0, 6) };
        c.Checked += delegate { set(true); };
        c.Unchecked += delegate { set(false); };
        return c;
    }

    private static Button Btn(string de, Action click)
    {
        var b = new Button { Content = Localizer.Translate(de), MinWidth = 100, Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(8, 0, 0, 0) };
        b.Click += delegate { click(); };
        return b;
    }

    private static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Write("Link: " + ex.Message); }
    }

    private bool IsUpdate => SetupCore.ReadInstalled(_o.Dir) != null;
    private string MainText => Localizer.Translate(IsUpdate ? "Aktualisieren" : "Installieren");

    /// <summary>Text über die bevorstehende Aktion und Beschriftung des Hauptknopfs aus installed.json.</summary>
    private void ShowState()
    {
        var old = SetupCore.ReadInstalled(_o.Dir);
        string oldV = old != null && old.TryGetValue("Version", out object? v) ? Convert.ToString(v) ?? "" : "";
        string text = "";
        if (old != null)
        {
            Version.TryParse(oldV, out Version? a);
            Version.TryParse(SetupCore.Version, out Version? b);
            int cmp = a == null || b == null ? string.CompareOrdinal(oldV, SetupCore.Version) : a.CompareTo(b);
            text = cmp == 0 ? Localizer.FormatText("Version {0} ist bereits installiert – wird neu installiert (Einstellungen bleiben erhalten).", oldV)
                : cmp < 0 ? Localizer.FormatText("Installiert ist Version {0} – wird auf {1} aktualisiert (Einstellungen bleiben erhalten).", oldV, SetupCore.Version)
                : Localizer.FormatText("Installiert ist die neuere Version {0} – sie wird durch die ältere Version {1} ersetzt (Einstellungen bleiben erhalten).", oldV, SetupCore.Version);
        }
        _status.Text = text;
        _status.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _main.Content = MainText;
    }

    /// <summary>Ordner aus dem Eingabefeld wie Options.Parse normalisieren; falsch bei unbrauchbarer Eingabe.</summary>
    private bool TryDir(out string dir)
    {
        dir = "";
        try
        {
            dir = Path.GetFullPath(Environment.ExpandEnvironmentVariables(_dir.Text.Trim().Trim('"'))).TrimEnd('\\');
            return Path.IsPathRooted(dir) && !File.Exists(dir) && Path.GetDirectoryName(dir) != null;
        }
        catch { return false; }
    }

    private void Browse()
    {
        using var d = new System.Windows.Forms.FolderBrowserDialog { Description = Localizer.Translate("Ordner für das Programm wählen"), SelectedPath = Directory.Exists(_o.Dir) ? _o.Dir : "" };
        if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK) _dir.Text = d.SelectedPath;
    }

    /// <summary>Zeigt, ob Programm oder Engine aus dem Zielordner laufen; wahr, wenn ja.</summary>
    private bool Running()
    {
        var running = SetupCore.RunningInstances(_o.Dir);
        _close.Visibility = running.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (running.Count == 0) return false;
        bool upd = IsUpdate, engineOnly = running.All(r => r.StartsWith("Engine"));
        _message.Text = engineOnly
            ? Localizer.FormatText(upd ? "Die Engine von {0} läuft noch (ohne Programmfenster). Sie wird für das Aktualisieren beendet." : "Die Engine von {0} läuft noch (ohne Programmfenster). Sie wird für die Installation beendet.", SetupCore.Product)
            : Localizer.FormatText(upd ? "{0} ist geöffnet. Zum Aktualisieren muss das Programm geschlossen werden – Einstellungen bleiben erhalten." : "{0} ist geöffnet. Für die Installation muss das Programm geschlossen werden – Einstellungen bleiben erhalten.", SetupCore.Product);
        return true;
    }

    private void Lock(bool busy)
    {
        _busy = busy;
        _options.IsEnabled = _main.IsEnabled = _cancel.IsEnabled = _close.IsEnabled = !busy;
    }

    /// <summary>Schliesst das laufende Programm (auf Nachfrage erzwungen) und installiert dann.</summary>
    private async void CloseProgram()
    {
        Lock(true);
        _message.Text = Localizer.Translate("Programm wird geschlossen …");
        Action<string> status = t => Dispatcher.BeginInvoke(new Action(() => _message.Text = t));
        var still = await Task.Run(() => SetupCore.CloseRunning(_o.Dir, 20, false, status));
        if (still.Count > 0 && MessageBox.Show(this,
                Localizer.FormatText("{0} hat sich nicht geschlossen – vermutlich ist dort noch ein Dialog offen oder es laufen noch Aufträge.", SetupCore.Product) + "\n\n" +
                Localizer.Translate("Beenden erzwingen? Bereinigungen auf den Servern laufen als geplanter Task weiter, nur die Überwachung endet; Einstellungen bleiben erhalten."),
                Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
            still = await Task.Run(() => SetupCore.CloseRunning(_o.Dir, 10, true, status));
        Lock(false);
        if (still.Count > 0)
        {
            _message.Text = Localizer.Translate("Noch aktiv: ") + string.Join(", ", still) + "\n" + Localizer.FormatText("Bitte das Programm schliessen und dann erneut auf „{0}“ klicken.", MainText);
            return;
        }
        _close.Visibility = Visibility.Collapsed;
        _message.Text = Localizer.Translate("Programm geschlossen.");
        Install();
    }

    private async void Install()
    {
        if (!TryDir(out string dir)) { _message.Text = Localizer.Translate("Ungültiger Ordner: ") + _dir.Text; return; }
        _o.Dir = dir;
        if (Running()) return;
        Lock(true);
        _message.Text = "";
        _bar.Visibility = _barText.Visibility = Visibility.Visible;
        try
        {
            await Task.Run(() => SetupCore.Install(_o, (p, t) => Dispatcher.BeginInvoke(new Action(() => { _bar.Value = p; _barText.Text = t; }))));
            _exit = 0;
            _message.Text = Localizer.Translate("Installation abgeschlossen.") + (_o.Desktop ? Localizer.Translate(" Das Symbol liegt auf dem Desktop.") : "");
            _main.Visibility = _cancel.Visibility = _options.Visibility = _bar.Visibility = _barText.Visibility = Visibility.Collapsed;
            _start.Visibility = _done.Visibility = Visibility.Visible;
            _done.IsDefault = true;
            if (_o.Launch) Start();
        }
        catch (Exception ex)
        {
            Log.Write("FEHLER Installation: " + ex);
            _exit = 1;
            _bar.Visibility = _barText.Visibility = Visibility.Collapsed;
            _message.Text = Localizer.FormatText("Fehler: {0}  (Protokoll: {1})", ex.Message, Log.FilePath);
            _cancel.Content = Localizer.Translate("Schliessen");
            ShowState();
        }
        finally { Lock(false); }
    }

    private void Start()
    {
        try { SetupCore.LaunchApp(_o); }
        catch (Exception ex) { Log.Write("FEHLER Start: " + ex.Message); }
    }

    private void Finish() => Close();

    /// <summary>Schliessen ist gesperrt, solange gearbeitet wird; sonst endet die Anwendung mit dem Exitcode.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (_busy) { e.Cancel = true; return; }
        base.OnClosing(e);
        if (!e.Cancel) Application.Current?.Shutdown(_exit);
    }

    /// <summary>Legt das Fenster ohne Anzeige in seiner Grösse an und speichert es als PNG; 0 bei Erfolg, sonst 1.</summary>
    public static int Render(SetupWindow w, string path)
    {
        try
        {
            // Vom Fenster gelöst, damit das Layout ohne Fenster-Handle für sich allein läuft.
            var root = (FrameworkElement)w.Content;
            w.Content = null;
            root.Measure(new Size(w.Width, double.PositiveInfinity));
            root.Arrange(new Rect(0, 0, w.Width, root.DesiredSize.Height));
            root.UpdateLayout();
            var bmp = new RenderTargetBitmap((int)Math.Ceiling(w.Width), (int)Math.Ceiling(root.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            bmp.Render(root);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            using (var f = File.Create(path)) png.Save(f);
            Log.Write("Bild gespeichert: " + path);
            return 0;
        }
        catch (Exception ex)
        {
            Log.Write("FEHLER Render: " + ex);
            return 1;
        }
    }
}
