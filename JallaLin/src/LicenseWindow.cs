/*
 * Builds the whole licence dialog in code and keeps it in step with LicenseCore.Current. The
 * constructor creates every section once: the terms box, key entry, trial by e-mail, manage
 * buttons, error line and closing buttons. Refresh then shows or hides these sections and fills
 * the status text from the current state. Every licence action goes through Run, which locks the
 * window, awaits the LicenseCore call and shows any exception in the red error line. Run always
 * ends with Refresh, so the screen is rebuilt from LicenseCore and never from the action's own
 * result. The static Gate and EnsureForClean decide whether the dialog opens at all and read
 * Proceed or LicenseCore.Restricted once it has closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using JallaLin.Core;

namespace JallaLin;

public sealed class LicenseWindow : Window
{
    /// <summary>
    /// Fixed for the window's lifetime. In gate mode the exit button returns false, and the
    /// measure-only button can appear.
    /// </summary>
    private readonly bool _gate;
    private readonly TextBlock _state, _details, _err;
    private readonly TextBox _key, _mail;
    /// <summary>
    /// Created up front so that Refresh can switch each section's Visibility as a whole.
    /// </summary>
    private readonly StackPanel _activate = new(), _manage = new(), _trial = new();
    private readonly Button _btnRelease, _btnContinue, _btnView, _btnExit, _btnActivate, _btnTrial;
    /// <summary>
    /// Exists even when terms are not required, because Refresh and DemoTerms read it in every
    /// case. It is then never added to the panel, and Refresh keeps it collapsed.
    /// </summary>
    private readonly CheckBox _terms = new() { Margin = new Thickness(0, 0, 0, 14), VerticalContentAlignment = VerticalAlignment.Center };

    /// <summary>True, wenn der Start nach dem Fenster weiterlaufen soll.</summary>
    public bool Proceed { get; private set; }

    /// <summary>
    /// Lizenz-Dialog. Mit <paramref name="gate"/> vor dem Start gezeigt (Beenden statt Schliessen,
    /// ohne Lizenz nur „Nur messen“); sonst aus dem laufenden Programm heraus.
    /// </summary>
    public LicenseWindow(bool gate)
    {
        _gate = gate;
        Title = Lang.T("Lizenz") + " – IT SB Cleaner";
        Width = 640; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        // Gate sets no Owner, so a gate window centres on the screen and shows in the taskbar.
        // EnsureForClean sets Owner, so CenterOwner has a window to centre on.
        WindowStartupLocation = gate ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        ShowInTaskbar = gate;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13; UseLayoutRounding = true;
        // Implicit styles apply only to the exact type, so this subclass would not get the app's
        // Window style unless it is pulled in here by reference.
        SetResourceReference(StyleProperty, typeof(Window));
        // If the icon cannot be loaded, the window keeps its default icon. The logo below has no
        // such guard.
        try { Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/dkg_cleaner.ico")); } catch { }
        var panel = new StackPanel { Margin = new Thickness(26, 22, 26, 20) };

        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        var logo = new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/dkg_cleaner.png")), Width = 56, Height = 56, Margin = new Thickness(0, 0, 16, 0) };
        RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
        head.Children.Add(logo);
        var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titleStack.Children.Add(new TextBlock { Text = Lang.T("Lizenz"), FontSize = 22, FontWeight = FontWeights.SemiBold });
        titleStack.Children.Add(new TextBlock { Text = "IT SB Cleaner  ·  Version " + App.Version, Opacity = .7 });
        head.Children.Add(titleStack);
        panel.Children.Add(head);
        panel.Children.Add(_state = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        panel.Children.Add(_details = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = .8, Margin = new Thickness(0, 0, 0, 14) });

        // — AGB zustimmen ————————————————————————————————————————————
        if (LicenseCore.TermsRequired)
        {
            var parts = Lang.T("Ich akzeptiere die {0} von {1}.").Replace("{1}", "Nordwerk Informatik").Split("{0}");
            var terms = new TextBlock { TextWrapping = TextWrapping.Wrap };
            terms.Inlines.Add(new Run(parts[0]));
            terms.Inlines.Add(App.Link(Lang.T("AGB"), LicenseCore.TermsUrl));
            if (parts.Length > 1) terms.Inlines.Add(new Run(parts[1]));
            _terms.Content = terms;
            // The box is set before the handlers are attached, so the start value does not call
            // SetTermsAccepted or Refresh.
            _terms.IsChecked = LicenseCore.TermsAccepted;
            // Every toggle saves the choice and runs Refresh, which enables or disables Activate
            // and Trial.
            _terms.Checked += (_, _) => { LicenseCore.SetTermsAccepted(true); Refresh(); };
            _terms.Unchecked += (_, _) => { LicenseCore.SetTermsAccepted(false); Refresh(); };
            panel.Children.Add(_terms);
        }

        // — Schlüssel eingeben —————————————————————————————————————————
        _activate.Children.Add(new TextBlock { Text = Lang.T("Lizenzschlüssel"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        var keyRow = new DockPanel();
        // The lambda reads _key only when clicked, after the constructor has assigned it further
        // down.
        _btnActivate = Btn(Lang.T("Aktivieren"), true, async () => await Run(() => LicenseCore.ActivateAsync(_key.Text)));
        _btnActivate.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(_btnActivate, Dock.Right);
        keyRow.Children.Add(_btnActivate);
        // The documented key format has 29 characters (five groups of five plus four dashes), so
        // MaxLength 40 leaves spare room. Input is forced to upper case as it is typed.
        _key = new TextBox
        {
            FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 15,
            Padding = new Thickness(8, 6, 8, 6), MaxLength = 40, CharacterCasing = CharacterCasing.Upper
        };
        keyRow.Children.Add(_key);
        _activate.Children.Add(keyRow);
        _activate.Children.Add(Hint(Lang.T(
            "Format XXXXX-XXXXX-XXXXX-XXXXX-XXXXX. " +
            "Lizenziert wird je Server, der bereinigt wird – unbefristet, auf beliebig vielen Arbeitsplätzen. " +
            "Die Aktivierung braucht einmal eine Internetverbindung, ebenso das Binden neuer Server (bei ihrer ersten Bereinigung, danach fest). " +
            "Übertragen werden der Schlüssel, eine anonyme Gerätekennung, der Gerätename und die Namen der gebundenen Server."), 16));
        panel.Children.Add(_activate);

        // — Testversion ———————————————————————————————————————————
        _trial.Children.Add(new TextBlock { Text = Lang.T("Noch keine Lizenz? 30 Tage kostenlos testen – mit einem Server"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        var mailRow = new DockPanel();
        _btnTrial = Btn(Lang.T("30 Tage testen"), false, async () => await Run(() => LicenseCore.StartTrialAsync(_mail.Text)));
        _btnTrial.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(_btnTrial, Dock.Right);
        mailRow.Children.Add(_btnTrial);
        _mail = new TextBox { Padding = new Thickness(8, 5, 8, 5) };
        mailRow.Children.Add(_mail);
        _trial.Children.Add(mailRow);
        _trial.Children.Add(Hint(Lang.T("Ihre E-Mail-Adresse eingeben. Einmal je Gerät und je E-Mail-Adresse, voller Funktionsumfang für einen Server (wird bei der ersten Bereinigung festgelegt)."), 0));
        panel.Children.Add(_trial);

        // — Verwalten (nach Aktivierung) ——————————————————————————
        var manage = new WrapPanel();
        // RefreshAsync is passed directly, because it already has the Func<Task<State>> shape that
        // Run expects.
        var refreshBtn = Btn(Lang.T("Online prüfen"), false, async () => await Run(LicenseCore.RefreshAsync));
        refreshBtn.ToolTip = Lang.T("Aktivierung neu vom Lizenzserver holen – z. B. nach einer Verlängerung.");
        _btnRelease = Btn(Lang.T("Lizenz hier entfernen …"), false, async () =>
        {
            // Cancelling the confirmation returns before Run, so the error line and the state stay
            // as they were.
            if (!Dialog.Show(this, Lang.T("Lizenz auf diesem Arbeitsplatz entfernen?"),
                Lang.T("Hier ist die Bereinigung danach bis zur erneuten Aktivierung gesperrt. Die gebundenen Server bleiben an die Lizenz gebunden."),
                Dialog.Kind.Question, Lang.T("Freigeben"), Lang.T("Abbrechen"))) return;
            // The lambda returns LicenseCore.Current after the release so that it matches Run's
            // Func<Task<LicenseCore.State>> parameter.
            await Run(async () => { await LicenseCore.ReleaseAsync(); return LicenseCore.Current; });
        });
        manage.Children.Add(refreshBtn);
        manage.Children.Add(_btnRelease);
        _manage.Children.Add(manage);
        panel.Children.Add(_manage);

        // Stays collapsed until SetErr receives non-empty text.
        panel.Children.Add(_err = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.IndianRed, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed });

        panel.Children.Add(new TextBlock { Text = Lang.T("Lizenz kaufen bzw. Fragen: ") + "www.nordwerk.example/kaufen · info@nordwerk.example", Opacity = .7, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18, 0, 10), FontSize = 12 });
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        // Setting DialogResult closes the modal window. Refresh shows this button only in gate
        // mode without a valid state.
        _btnView = Btn(Lang.T("Ohne Lizenz weiter (nur messen)"), false, delegate { Proceed = true; DialogResult = true; });
        _btnView.ToolTip = Lang.T("„Nur messen“ ist ohne Lizenz möglich – die Bereinigung ist gesperrt.");
        // In gate mode this returns Proceed false, so Gate stops the start. Otherwise it is a
        // plain close with Proceed true.
        _btnExit = Btn(Lang.T(gate ? "Beenden" : "Schliessen"), false, delegate { Proceed = !gate; DialogResult = !gate; });
        // Refresh shows this button only while the state is valid.
        _btnContinue = Btn(Lang.T(gate ? "Weiter" : "Schliessen"), true, delegate { Proceed = true; DialogResult = true; });
        actions.Children.Add(_btnView);
        actions.Children.Add(_btnExit);
        actions.Children.Add(_btnContinue);
        panel.Children.Add(actions);
        Content = panel;

        // Pressing Enter bypasses the disabled Activate button, so the same terms check is
        // repeated here.
        _key.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter && LicenseCore.TermsAccepted)
                await Run(() => LicenseCore.ActivateAsync(_key.Text));
        };
        // Section visibilities are first set here, so the key box gets focus only if Refresh left
        // the activation section visible.
        Loaded += (_, _) =>
        {
            Refresh();
            if (_activate.Visibility == Visibility.Visible) _key.Focus();
        };
    }

    private static TextBlock Hint(string t, double bottom) =>
        new() { Text = t, Opacity = .65, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, bottom) };

    /// <summary>
    /// The primary style is bound by resource key, so if that resource is missing the button keeps
    /// its default look.
    /// </summary>
    private Button Btn(string text, bool primary, Action click)
    {
        var b = new Button { Content = text, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 6), MinWidth = 90 };
        if (primary) b.SetResourceReference(StyleProperty, "AccentButtonStyle");
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Disabling the whole window blocks further clicks and Enter presses while the call runs. The
    /// value f returns is ignored.
    /// </summary>
    private async Task Run(Func<Task<LicenseCore.State>> f)
    {
        SetErr(null);
        IsEnabled = false;
        Cursor = Cursors.Wait;
        // Any exception is shown and logged by its message only. The finally block unlocks the
        // window and redraws it even after a failure.
        try { await f(); }
        catch (Exception ex) { SetErr(ex.Message); Log.Write("Lizenz: " + ex.Message); }
        finally { IsEnabled = true; Cursor = null; Refresh(); }
    }

    /// <summary>
    /// Null or empty text hides the error line, and other text shows it.
    /// </summary>
    private void SetErr(string? t) { _err.Text = t ?? ""; _err.Visibility = string.IsNullOrEmpty(t) ? Visibility.Collapsed : Visibility.Visible; }

    private void Refresh()
    {
        var s = LicenseCore.Current;
        _state.Text = s.Text;
        // A valid state is coloured blue-grey. The None state uses the theme text brush, or black
        // if that resource is missing. Any other invalid state is red.
        _state.Foreground = s.Valid
            ? new SolidColorBrush(Color.FromRgb(0x4f, 0x7f, 0xa0))
            : (s.Kind == LicenseCore.Kind.None ? (Brush?)TryFindResource("TextFillColorPrimaryBrush") ?? Brushes.Black : new SolidColorBrush(Color.FromRgb(0xc6, 0x28, 0x28)));
        var lines = new List<string>();
        if (s.Kind == LicenseCore.Kind.License && s.Customer.Length > 0) lines.Add(Lang.T("Kunde: ") + s.Customer + (s.Email.Length > 0 ? " (" + s.Email + ")" : ""));
        if (s.KeyHint.Length > 0) lines.Add(Lang.T("Schlüssel: ") + s.KeyHint);
        // With unlimited servers, the free count and the "cannot switch" sentence are left out.
        // Otherwise it reads "Server: {ServerText}, {FreeServers} free", followed by the bound
        // names.
        if (s.PerServer && s.Kind != LicenseCore.Kind.None)
            lines.Add((s.Unlimited ? Lang.F("Server: {0}", s.ServerText) : Lang.F("Server: {0}, {1} frei", s.ServerText, s.FreeServers)) +
                (s.ServerNames.Count > 0 ? " – " + string.Join(", ", s.ServerNames) : "") +
                (s.Unlimited ? "." : ". " + Lang.T("Gebundene Server lassen sich nicht wechseln.")));
        // The client line appears only when a limit exists or clients are bound, and it lists at
        // most 30 names. For example, 45 names show the first 30 followed by "… (+15)". The device
        // line is the else branch, so it appears only when there is no client line.
        if (s.PerServer && s.Kind != LicenseCore.Kind.None && (s.MaxClients != 0 || s.Clients.Count > 0))
            lines.Add(Lang.F("Clients: {0}", s.ClientText) +
                (s.ClientsUnlimited ? "" : Lang.F(", {0} frei", s.FreeClients)) +
                (s.ClientNames.Count > 0
                    ? " – " + string.Join(", ", s.ClientNames.Take(30)) + (s.ClientNames.Count > 30 ? $" … (+{s.ClientNames.Count - 30})" : "")
                    : "") + ".");
        else if (s.MaxDevices > 0 && s.Kind == LicenseCore.Kind.License) lines.Add(Lang.F("Geräte: bis {0}", s.MaxDevices));
        lines.Add(Lang.T("Dieses Gerät: ") + LicenseCore.DeviceName);
        if (!s.Valid) lines.Add(Lang.T("Ohne gültige Lizenz ist die Bereinigung gesperrt; „Nur messen“ ist möglich."));
        _details.Text = string.Join("\n", lines);

        // For example, a valid state whose Kind is neither None nor License keeps activation
        // visible. It hides the trial and release controls, shows manage and Continue, and shows
        // Exit only in gate mode.
        bool licensed = s.Kind == LicenseCore.Kind.License && s.Valid;
        _activate.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        _trial.Visibility = s.Kind == LicenseCore.Kind.None ? Visibility.Visible : Visibility.Collapsed;
        _manage.Visibility = s.Kind == LicenseCore.Kind.None ? Visibility.Collapsed : Visibility.Visible;
        _btnRelease.Visibility = s.Kind == LicenseCore.Kind.License ? Visibility.Visible : Visibility.Collapsed;
        _btnContinue.Visibility = s.Valid ? Visibility.Visible : Visibility.Collapsed;
        _btnView.Visibility = !s.Valid && _gate ? Visibility.Visible : Visibility.Collapsed;
        _btnExit.Visibility = s.Valid && !_gate ? Visibility.Collapsed : Visibility.Visible;
        // The terms box is visible only while key entry or trial is offered, because only those
        // actions depend on it.
        _terms.Visibility = LicenseCore.TermsRequired && (_activate.Visibility == Visibility.Visible || _trial.Visibility == Visibility.Visible)
            ? Visibility.Visible : Visibility.Collapsed;
        _btnActivate.IsEnabled = _btnTrial.IsEnabled = LicenseCore.TermsAccepted;
    }

    /// <summary>Nur Demo: Zustimmung setzen und den Zustand der Eingabezeile liefern (Sichtbar,
    /// Haken, Aktivieren, Testen). Kein Einfluss auf den normalen Weg.</summary>
    internal (bool, bool, bool, bool) DemoTerms(bool? check = null)
    {
        // Setting IsChecked raises the same Checked and Unchecked handlers as a click, so the
        // value is saved and Refresh runs, but only if it actually changes.
        if (check != null) _terms.IsChecked = (bool)check;
        return (_terms.Visibility == Visibility.Visible, _terms.IsChecked == true,
            _btnActivate.IsEnabled, _btnTrial.IsEnabled);
    }

    /// <summary>Vor dem Start: gibt es eine gültige Lizenz bzw. Testversion?</summary>
    public static bool Gate()
    {
        // With a valid state no window opens. Closing the gate window with the title-bar button
        // leaves Proceed at its default of false.
        if (LicenseCore.Current.Valid) return true;
        var w = new LicenseWindow(true);
        w.ShowDialog();
        return w.Proceed;
    }

    /// <summary>Vor der Bereinigung. True, wenn sie laufen darf; sonst Hinweis + Angebot zur Aktivierung.</summary>
    public static bool EnsureForClean(Window owner)
    {
        // This returns true at once unless LicenseCore.Restricted is set.
        if (!LicenseCore.Restricted) return true;
        if (!Dialog.Show(owner, Lang.T("Lizenz erforderlich"),
            LicenseCore.Current.Text + " " + Lang.T("Die Bereinigung braucht eine gültige Lizenz oder Testversion – „Nur messen“ geht auch ohne."),
            Dialog.Kind.Warning, Lang.T("Lizenz …"), Lang.T("Abbrechen"))) return false;
        // Whichever button closes the window, the answer is read afresh from
        // LicenseCore.Restricted.
        new LicenseWindow(false) { Owner = owner }.ShowDialog();
        return !LicenseCore.Restricted;
    }
}
