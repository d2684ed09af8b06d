/*
 * Runs the sign-in dialog: it fills its fields from the saved settings, asks the engine for a
 * "hello" answer once the window has rendered, and only then enables the Windows sign-in option. A
 * login sends the domain with either the SSO flag or the user name and password to the engine's
 * "login" call, saves the choices, and closes with DialogResult true. The Intune-only button
 * closes it the same way without calling the engine. The caller reads Display, Domain and
 * IntuneOnly afterwards.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using JallaLin.Core;

namespace JallaLin;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Set only just before DialogResult becomes true, so callers should read these only after a
    /// successful close.
    /// </summary>
    public string? Display { get; private set; }
    public string? Domain { get; private set; }
    public bool IntuneOnly { get; private set; }
    /// <summary>
    /// Written only by LoadHello; it stays false if the engine is missing or the hello call fails.
    /// </summary>
    private bool _partOfDomain;

    public LoginWindow()
    {
        InitializeComponent();
        SetResourceReference(StyleProperty, typeof(Window));
        LblVersion.Text = $"Version {App.Version}  ·  {App.Copyright}\n{App.Developer}";
        App.AddContact(LblContact.Inlines, true);
        var s = App.Settings;
        TxtDomain.Text = s.Domain;
        TxtUser.Text = s.User;
        ChkSso.Content = Lang.T("Aktuelle Windows-Anmeldung verwenden");
        // Stays disabled until LoadHello confirms domain membership.
        ChkSso.IsEnabled = false;
        ChkSso.Click += (_, _) => UpdateSso();
        BtnLogin.Click += async (_, _) => await DoLogin();
        BtnIntuneOnly.Click += (_, _) =>
        {
            IntuneOnly = true;
            Display = Lang.T("Ohne Active Directory");
            // An empty Domain together with IntuneOnly true marks a start without the domain
            // directory.
            Domain = "";
            App.Settings.IntuneOnly = true;
            App.Settings.Save();
            Log.Write("Start ohne Active Directory – nur Intune");
            DialogResult = true;
        };
        // Highlights this button when the previous start was Intune-only.
        if (s.IntuneOnly)
            BtnIntuneOnly.SetResourceReference(StyleProperty, "AccentButtonStyle");
        ContentRendered += async (_, _) =>
        {
            FocusFirst();
            // Without an engine, LoadHello is skipped and the SSO box stays disabled.
            if (App.Engine != null) await LoadHello();
        };
    }

    private void FocusFirst()
    {
        // Focuses the first field still needed. For example, with a saved domain and user and SSO
        // unchecked, the password box gets focus.
        if (TxtDomain.Text.Length == 0) TxtDomain.Focus();
        else if (!(ChkSso.IsChecked ?? false) && TxtUser.Text.Length == 0) TxtUser.Focus();
        else if (!(ChkSso.IsChecked ?? false)) TxtPass.Focus();
        else BtnLogin.Focus();
    }

    private void UpdateSso() => PanelCred.IsEnabled = !(ChkSso.IsChecked ?? false);

    private async Task LoadHello()
    {
        LblInfo.Text = Lang.T("Wird vorbereitet …");
        try
        {
            await App.Engine!.Ready;
            var r = await App.Engine.Call("hello");
            _partOfDomain = J.B(r, "partOfDomain");
            // A saved domain takes precedence over the engine's default.
            if (TxtDomain.Text.Length == 0) TxtDomain.Text = J.S(r, "defaultDomain");
            ChkSso.Content = Lang.F("Aktuelle Windows-Anmeldung verwenden ({0})", J.S(r, "windowsUser"));
            ChkSso.IsEnabled = _partOfDomain;
            // SSO is pre-checked only on a domain member whose saved preference was SSO.
            ChkSso.IsChecked = _partOfDomain && App.Settings.UseSso;
            if (!_partOfDomain)
                ChkSso.ToolTip = Lang.T("Dieser PC ist kein Mitglied einer Domäne – bitte Benutzer und Kennwort angeben.");
            // Credentials are editable exactly when SSO is unchecked.
            UpdateSso();
            LblInfo.Text = _partOfDomain ? "" : Lang.T("Dieser PC ist kein Domänenmitglied – Anmeldung mit Benutzer und Kennwort (Kerberos).");
            FocusFirst();
        }
        catch (Exception ex)
        {
            ShowError(Lang.T("Die Engine (Windows PowerShell) läuft nicht: ") + ex.Message);
            LblInfo.Text = "";
        }
    }

    private void ShowError(string? text)
    {
        LblError.Text = text ?? "";
        ErrBox.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task DoLogin()
    {
        ShowError(null);
        var domain = TxtDomain.Text.Trim();
        bool sso = ChkSso.IsChecked ?? false;
        if (domain.Length == 0) { ShowError(Lang.T("Bitte eine Domäne angeben.")); TxtDomain.Focus(); return; }
        if (!sso && (TxtUser.Text.Trim().Length == 0 || TxtPass.Password.Length == 0))
        {
            ShowError(Lang.T("Bitte Benutzername und Kennwort eingeben.")); return;
        }

        BtnLogin.IsEnabled = false;
        Busy.Visibility = Visibility.Visible;
        Cursor = Cursors.Wait;
        try
        {
            // With SSO, user and password are sent as empty strings.
            var p = new System.Text.Json.Nodes.JsonObject { ["domain"] = domain, ["sso"] = sso, ["user"] = sso ? "" : TxtUser.Text.Trim(), ["password"] = sso ? "" : TxtPass.Password };
            var r = await App.Engine!.Call("login", p);
            // The password is cleared only after the engine accepts it; after a failure it stays
            // in the box for correction.
            TxtPass.Clear();
            Display = J.S(r, "display");
            // This is the domain the engine returns, which can differ from the typed text saved
            // below.
            Domain = J.S(r, "domain");
            // Passes both the typed and the returned names.
            ErrorReport.AddSensitive(Display, Domain, domain, TxtUser.Text.Trim());
            App.Settings.Domain = domain; App.Settings.UseSso = sso;
            // An SSO login leaves the previously saved user name in place.
            if (!sso) App.Settings.User = TxtUser.Text.Trim();
            // Resets the flag so the next start no longer highlights the Intune-only button.
            App.Settings.IntuneOnly = false;
            App.Settings.Save();
            Log.Write($"Angemeldet als {Display} (Domäne {Domain})");
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            TxtPass.Focus();
        }
        finally
        {
            // Also runs after a successful close, restoring the busy state either way.
            BtnLogin.IsEnabled = true;
            Busy.Visibility = Visibility.Collapsed;
            Cursor = null;
        }
    }

    /// <summary>Zeigt den angegebenen Fehlertext an und leert den Hinweis.</summary>
    internal void DemoError(string text)
    {
        ShowError(text);
        LblInfo.Text = "";
    }
}
