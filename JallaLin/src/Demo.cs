/*
 * Drives the application's windows off-screen to make screenshots in both themes, and runs
 * self-checks of the terms-of-use and maintenance license states, the script engine and the update
 * flow, each reporting through an exit code. Run loops over Light and Dark, fills each window with
 * sample data through its Demo* hooks, waits in Settle for layout and rendering, and rasterises
 * the window in Save. Check results collect in the static TermsResults and MaintResults lists and
 * are written to text files after the loop, so a second Run in the same process would add to the
 * first run's lines. SelfTest and UpdateTest are separate entry points with their own log or
 * protocol.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using JallaLin.Core;
using Media = System.Windows.Media;

namespace JallaLin;

/// <summary>
/// Demo / Screenshots (intern):
///   DKGCLEANER_DEMOSIZE=1600x960 → Hauptfenster-Größe für die Screenshots
///   DKGCLEANER_SHOT_SCALE=2    → Screenshots mit höherer Auflösung (Rendering bleibt gleich, nur die Pixelzahl wächst)
/// </summary>
static class Demo
{
    /// <summary>
    /// Screenshot size of the main window from DKGCLEANER_DEMOSIZE as WIDTHxHEIGHT. A missing
    /// variable or a value without exactly two 'x'-separated parts gives 1600 by 960. A non-numeric
    /// part falls back only for that part, so "1920xabc" gives 1920 by 960.
    /// </summary>
    static readonly int DemoW = Size(0, 1600), DemoH = Size(1, 960);
    /// <summary>
    /// i picks the part to parse: 0 is the width and 1 is the height.
    /// </summary>
    static int Size(int i, int def)
    {
        var p = Environment.GetEnvironmentVariable("DKGCLEANER_DEMOSIZE")?.Split('x');
        return p != null && p.Length == 2 && int.TryParse(p[i], out var v) ? v : def;
    }
    /// <summary>
    /// Writes PNG shots and result files into dir. Returns 5 if a terms check failed, 6 if a
    /// maintenance check failed, 4 if English is active and translation keys are missing, and 0
    /// otherwise. The terms result is tested first, so a 5 returns before maintenance.txt is
    /// written.
    /// </summary>
    public static async Task<int> Run(string dir)
    {
        Directory.CreateDirectory(dir);
        foreach (var theme in new[] { "Light", "Dark" })
        {
            App.ApplyTheme(theme);

            // A manual position at Left -30000 without activation lets each window render normally
            // while it stays far off-screen and takes no focus.
            var login = new LoginWindow { ShowActivated = false, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, Left = -30000, Top = 0 };
            login.TxtDomain.Text = "contoso.local";
            login.TxtUser.Text = "admin.muster";
            login.Show();
            // Settle comes before every Save so the bitmap shows the finished layout and not a
            // half-arranged one.
            await Settle();
            Save(login, Path.Combine(dir, $"login_{theme}.png"));
            // The second login shot shows this error text in the window.
            login.DemoError(Lang.T("Anmeldung fehlgeschlagen: Kontoeinschränkung – z. B. Mitglied von „Protected Users“ bzw. Authentifizierungsrichtlinie (nur Kerberos erlaubt)."));
            await Settle();
            Save(login, Path.Combine(dir, $"login_error_{theme}.png"));
            login.Close();

            // Set before the main window is built, so the window starts from the server tab
            // setting.
            App.Settings.Tab = "server";
            var w = new MainWindow("admin.muster@contoso.local", "contoso.local", "worker.ps1")
            { ShowActivated = false, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, Left = -30000, Top = 0, Width = DemoW, Height = DemoH };
            // Items are set before Show, while Fill and DemoRefresh come after Show, when the grid
            // holds the items. SRV-FS-01 is selected because Fill gives it drives, sub-steps and
            // log lines. First throws if no item has that name, and Sample always adds it.
            w.SetItems(Sample());
            w.Show();
            Fill(w);
            w.DemoRefresh();
            w.GridServers.SelectedItem = w.GridServers.Items.Cast<ServerItem>().First(i => i.Name == "SRV-FS-01");
            await Settle();
            Save(w, Path.Combine(dir, $"main_{theme}.png"));

            var info = new InfoWindow { ShowActivated = false, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, Left = -30000, Top = 0 };
            info.Show();
            await Settle();
            Save(info, Path.Combine(dir, $"info_{theme}.png"));
            info.Close();

            var iw = new IntuneSetupWindow { ShowActivated = false, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, Left = -30000, Top = 0 };
            iw.Show();
            await Settle();
            Save(iw, Path.Combine(dir, $"intune_setup_{theme}.png"));
            iw.Close();

            // Nutzungsbedingungen: Dialog vor und nach dem Anklicken des Häkchens
            LicenseCore.SetTermsAccepted(false);
            var lic = new LicenseWindow(true) { ShowActivated = false, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, Left = -30000, Top = 0 };
            lic.Show();
            await Settle();
            Save(lic, Path.Combine(dir, $"license_{theme}.png"));
            // DemoTerms is called with null, true and false. It returns a tuple that the result
            // line reports as Item1 = checkbox visible, Item3 = activate button and Item4 = test
            // button; t0 is the starting state and t1 the state after checking the box.
            var t0 = lic.DemoTerms(null);
            var t1 = lic.DemoTerms(true);
            await Settle();
            Save(lic, Path.Combine(dir, $"license_agb_{theme}.png"));

            // Read after checking the box and before clearing it. The acceptance must be set in
            // LicenseCore and also saved as a non-empty TermsAccepted string in the reloaded
            // settings.
            bool stored = LicenseCore.TermsAccepted && Settings.Load().TermsAccepted.Length > 0;
            var t2 = lic.DemoTerms(false);
            // When terms are required, the box must be visible and Item2 must go from false to
            // true. Both buttons must be off before checking and on after it, the acceptance must
            // be stored, and unchecking must turn activation off again and clear
            // LicenseCore.TermsAccepted. When terms are not required, the box must be hidden and
            // both buttons on from the start.
            bool termsOk = LicenseCore.TermsRequired
                ? t0.Item1 && !t0.Item2 && !t0.Item3 && !t0.Item4 && t1.Item2 && t1.Item3 && t1.Item4 && stored && !t2.Item3 && !LicenseCore.TermsAccepted
                : !t0.Item1 && t0.Item3 && t0.Item4;
            // Lines beginning with "FEHLER" make Run return 5.
            TermsResults.Add($"{(termsOk ? "OK    " : "FEHLER ")}{theme}: AGB-Häkchen sichtbar={t0.Item1}, vorher Aktivieren={t0.Item3}/Testen={t0.Item4}, nachher {t1.Item3}/{t1.Item4}, gemerkt={stored}, wieder entfernt {t2.Item3}/{t2.Item4}");
            lic.Close();

            // Wartung: Hinweis vor dem Ablauf und Zustand nach dem Ablauf
            LicenseCore.SetForTest(MaintenanceSelfTest.Sample(20, null, LicenseCore.Kind.License));
            var mi = new InfoWindow { ShowActivated = false, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, Left = -30000, Top = 0 };
            mi.Show();
            await Settle();
            Save(mi, Path.Combine(dir, $"info_wartung_hinweis_{theme}.png"));
            mi.Close();
            var ml = new LicenseWindow(false) { ShowActivated = false, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, Left = -30000, Top = 0 };
            ml.Show();
            await Settle();
            Save(ml, Path.Combine(dir, $"license_wartung_{theme}.png"));
            ml.Close();

            LicenseCore.SetForTest(MaintenanceSelfTest.Sample(-30, null, LicenseCore.Kind.License));
            var mb = new InfoWindow { ShowActivated = false, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, Left = -30000, Top = 0 };
            mb.Show();
            // DemoBlocked is called after Show, on the visible window. The check needs the result
            // text to contain the version passed here and the install button to be hidden.
            mb.DemoBlocked("1.7.0");
            await Settle();
            Save(mb, Path.Combine(dir, $"info_wartung_abgelaufen_{theme}.png"));
            // MaintResults lines beginning with "FEHLER" make Run return 6.
            MaintResults.Add(Line(mb.ResultText.Contains("1.7.0") && !mb.InstallVisible, $"{theme}: Info – Hinweis statt „Jetzt aktualisieren“", mb.ResultText));
            mb.Close();

            // Shows the update notice with today's date as yyyy-MM-dd. DemoNotice gives the text
            // in Item1 and two flags. Under the expired sample license both flags must be false,
            // which the label records as a notice bar without an update button.
            w.DemoOffer(true, DateTime.Now.ToString("yyyy-MM-dd"));
            await Settle();
            Save(w, Path.Combine(dir, $"main_wartung_{theme}.png"));
            var n = w.DemoNotice;
            MaintResults.Add(Line(n.Item1.Contains("9.9.9") && !n.Item2 && !n.Item3, $"{theme}: Hauptfenster – Hinweisleiste ohne Update-Knopf", n.Item1));
            // Hides the notice again before the license is swapped.
            w.DemoOffer(false, "2026-11-02");

            // With this sample license both flags must be true, so the update is offered.
            LicenseCore.SetForTest(MaintenanceSelfTest.Sample(null, null, LicenseCore.Kind.License));
            w.DemoOffer(true, DateTime.Now.ToString("yyyy-MM-dd"));
            n = w.DemoNotice;
            MaintResults.Add(Line(n.Item2 && n.Item3, $"{theme}: ohne upd – Update angeboten wie bisher", n.Item1));
            w.DemoOffer(false, "2026-11-02");

            // Clearing the test license here keeps the later client, collapsed and update shots on
            // the normal license state.
            LicenseCore.SetForTest(null);

            w.TabClients.IsChecked = true;       // Clients
            FillClients(w);
            await Settle();
            Save(w, Path.Combine(dir, $"main_clients_{theme}.png"));

            w.TabServers.IsChecked = true;       // eingeklappte Details
            // Collapses the details for one shot and restores them right after it, so the later
            // shots show them expanded.
            w.DemoDetails(true);
            await Settle();
            Save(w, Path.Combine(dir, $"main_collapsed_{theme}.png"));
            w.DemoDetails(false);

            w.DemoOffer(true, "2026-11-02");     // Hinweisleiste
            await Settle();
            Save(w, Path.Combine(dir, $"main_update_{theme}.png"));
            w.DemoOffer(false, "2026-11-02");

            // Umschalten auf das andere Farbschema (im Fenster selbst)
            var other = theme == "Light" ? "Dark" : "Light";
            // The theme changes under the open window, and a single Background-priority yield
            // replaces Settle, so this shot is taken after a much shorter wait than the others.
            App.ApplyTheme(other);
            await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            Save(w, Path.Combine(dir, $"main_switch_to_{other}.png"));
            // The pass ends in its own theme, so the dialog shot and the next iteration start from
            // a known state.
            App.ApplyTheme(theme);               // im eigenen Durchgang den Ausgangszustand lassen
            await Settle();

            // The confirmation dialog is captured only in the Light pass. Dialog.Show blocks while
            // the dialog runs, so the capture is queued first at ApplicationIdle and runs inside
            // the dialog's message loop. It looks for a visible window owned by w, saves it, and
            // closes it by setting DialogResult to false, which works only because the dialog is
            // modal.
            if (theme == "Light")
            {
                // Bestätigungsdialog aufnehmen und wieder schließen
                w.Dispatcher.BeginInvoke(new Action(async () =>
                {
                    await Settle();
                    var dlg = System.Windows.Application.Current.Windows.OfType<Window>()
                        .FirstOrDefault(x => !ReferenceEquals(x, w) && x.IsVisible && ReferenceEquals(x.Owner, w));
                    if (dlg != null) { Save(dlg, Path.Combine(dir, "dialog.png")); dlg.DialogResult = false; }
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                // The six names match the servers Fill marks as selected.
                Dialog.Show(w, Lang.F("Bereinigung auf {0} Servern starten?", 6),
                    "SRV-APP-01, SRV-DC-01, SRV-FS-01, SRV-RDS-01, SRV-RDS-02, SRV-SQL-01",
                    Dialog.Kind.Question, Lang.T("Starten"), Lang.T("Abbrechen"),
                    $"•  {Lang.F("Temp-Dateien älter als {0} Tage", 7)}", $"•  {Lang.F("Datenträgerbereinigung ({0} Kategorien)", 31)}", "•  DISM StartComponentCleanup");
            }

            // Clears the busy state that Fill's DemoBusy calls set before the window is closed.
            w.DemoClearBusy();
            w.Close();
        }
        // The missing translation keys collected while all windows rendered, sorted ordinally so
        // the file order stays the same from run to run.
        File.WriteAllLines(Path.Combine(dir, "lang_missing.txt"), Lang.Missing.Keys.OrderBy(k => k, StringComparer.Ordinal));

        // AGB-Verhalten als eigene Datei
        if (TermsResults.Count > 0)
            File.WriteAllLines(Path.Combine(dir, "license_terms.txt"), TermsResults);
        if (TermsResults.Any(r => r.StartsWith("FEHLER")))
            return 5;

        // Wartung: weitere Prüfungen und gemeinsame Datei
        MaintResults.InsertRange(0, MaintenanceSelfTest.Run());
        File.WriteAllLines(Path.Combine(dir, "maintenance.txt"), MaintResults);
        if (MaintResults.Any(r => r.StartsWith("FEHLER")))
            return 6;

        // 4 only flags missing translations when English is active. In the source language a
        // non-empty list still gives 0.
        return Lang.IsEn && !Lang.Missing.IsEmpty ? 4 : 0;
    }
    /// <summary>
    /// Formats one check result. Carriage returns and line feeds become spaces, so each result
    /// stays on one line of the file, and the "FEHLER" prefix is what the StartsWith tests look
    /// for.
    /// </summary>
    static string Line(bool ok, string what, string info) => (ok ? "OK     " : "FEHLER ") + what + " – " + info.Replace("\r", " ").Replace("\n", " ");
    static readonly List<string> TermsResults = new();
    static readonly List<string> MaintResults = new();

    /// <summary>
    /// Checks the engine without a real sign-in. The scripts must be found, hello must report
    /// PowerShell 5.1, and login to an unreachable domain and loadAD without a session must both
    /// fail with the localized message. With DKGCLEANER_TESTAUTH=1 it also runs an analysis against
    /// two hosts in the reserved .invalid domain. Returns 0 if every check passed and 1 otherwise,
    /// and writes selftest.txt even after an exception.
    /// </summary>
    public static async Task<int> SelfTest(string dir)
    {
        Directory.CreateDirectory(dir);
        var log = new List<string>();
        bool ok = true;
        // Logs each check and latches ok to false on the first failure, so later passes cannot
        // reset it.
        void chk(bool cond, string what) { log.Add((cond ? "OK    " : "FEHLER ") + what); if (!cond) ok = false; }
        try
        {
            var engine = Paths.Find("CleanerEngine.ps1")!;
            var worker = Paths.Find("DiskCleanupWorker.ps1")!;
            chk(engine != null && worker != null, "Engine/Worker gefunden: " + engine + " | " + worker);

            var eng = new EngineClient();
            // The engine is registered and started, and Ready is awaited before the first Call.
            App.SetEngine(eng);
            eng.Start(engine);
            await eng.Ready;
            var hello = await eng.Call("hello");
            chk(hello.S("ps").StartsWith("5.1"), "hello: PowerShell " + hello.S("ps") + ", Domänenmitglied " + hello.B("partOfDomain"));
            try
            {
                // This call must throw EngineException. Reaching the next line records a failure,
                // and any other exception type ends in the outer catch as a failure.
                await eng.Call("login", new JsonObject { ["domain"] = "nichtvorhanden.invalid", ["user"] = "x", ["password"] = "y" });
                chk(false, "Anmeldung an ungültiger Domäne darf nicht klappen");
            }
            catch (EngineException ex) { chk(ex.Message.StartsWith(Lang.IsEn ? "Sign-in failed" : "Anmeldung fehlgeschlagen"), "Anmeldung ungültig: " + ex.Message); }

            bool testAuth = Environment.GetEnvironmentVariable("DKGCLEANER_TESTAUTH") == "1";
            // If loadAD succeeds, a failure is recorded even with DKGCLEANER_TESTAUTH set.
            try { await eng.Call("loadAD"); chk(false, "loadAD ohne Domäne darf nicht klappen"); }
            catch (EngineException ex)
            {
                // With DKGCLEANER_TESTAUTH set, any EngineException passes and its message is not
                // checked.
                chk(testAuth || ex.Message.Contains(Lang.IsEn ? "sign in" : "anmelden"), "loadAD ohne Anmeldung/Domäne: " + ex.Message);
            }

            if (testAuth)
            {
                // The static flag stays set for the rest of the process, and it is set before the
                // window is built.
                MainWindow.NoAutoLoad = true;
                var w = new MainWindow("Selbsttest", "-", worker) { ShowActivated = false, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, Left = -30000, Top = 0 };
                w.SetItems([
                    new ServerItem { Name = "TEST-A", DnsName = "test-a.invalid", OS = "?", LastLogonDate = DateTime.Now, IsSelected = true },
                    new ServerItem { Name = "TEST-B", DnsName = "test-b.invalid", OS = "?", LastLogonDate = DateTime.Now, IsSelected = true }]);
                w.Show();
                // Polls BusyCount every 500 ms for up to 120 seconds. The count is checked
                // afterwards, so a timeout shows up as a failed check and not as an exception.
                await w.DemoAnalyze();
                // bis zu 120 s warten
                var sw = Stopwatch.StartNew();
                while (w.BusyCount > 0 && sw.Elapsed.TotalSeconds < 120) await Task.Delay(500);
                await Settle();
                chk(w.BusyCount == 0, $"Aufträge beendet nach {sw.Elapsed.TotalSeconds:0} s");
                // Neither .invalid host can resolve, so every server must end in the "Fehler"
                // state with a detail text and a log containing the localized error word.
                foreach (ServerItem s in w.GridServers.Items.Cast<ServerItem>())
                    chk(s.State == "Fehler" && s.Detail.Length > 0 && s.LogText.Contains(Lang.IsEn ? "ERROR" : "FEHLER"), $"{s.Name}: {s.State} – {s.Detail}");
                Save(w, Path.Combine(dir, "selftest_main.png"));
                w.Close();
            }
            eng.Dispose();
        }
        catch (Exception ex) { chk(false, "Ausnahme: " + ex); }
        log.Add("Sprache: " + Lang.Code);
        log.Add(ok ? "BESTANDEN" : "NICHT BESTANDEN");
        File.WriteAllLines(Path.Combine(dir, "selftest.txt"), log);
        return ok ? 0 : 1;
    }

    /// <summary>Selbsttest des Aktualisieren-Ablaufs: 0 = bestanden, 3 = nicht bestanden, 1 = Ausnahme
    /// (Einzelheiten im Protokoll).</summary>
    public static async Task<int> UpdateTest()
    {
        try
        {
            // Logs the version, install state and update source so the protocol shows the
            // conditions of the test.
            Log.Write($"Update-Test: Version {App.Version}, installiert {Updater.IsInstalled}, Quelle {Updater.Source}");
            // The window is created only to run its UpdateTest and is never shown. A true result
            // maps to 0 and a false one to 3.
            var w = new MainWindow("Test", "-", "worker.ps1");
            return await w.UpdateTest() ? 0 : 3;
        }
        catch (Exception ex) { Log.Write("Update-Test: " + ex); return 1; }
    }

    /// <summary>Lässt Layout und Rendering abschließen, bevor ein Bild aufgenommen wird.</summary>
    static async Task Settle()
    {
        // Four ApplicationIdle yields let queued layout and binding work drain. The 400 ms delay
        // plus a final idle yield gives pending rendering time to finish, so each call waits a
        // little over 400 ms.
        for (int i = 0; i < 4; i++) await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        await Task.Delay(400);
        await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Rasterises the window's Content, not its frame, into a PNG. The size is the content's actual
    /// size plus its margins, rounded up: for example 1584.4 + 8 + 8 = 1600.4 becomes 1601. The
    /// cast throws if Content is not a FrameworkElement.
    /// </summary>
    static void Save(Window w, string path)
    {
        var root = (System.Windows.FrameworkElement)w.Content;
        int width = (int)Math.Ceiling(root.ActualWidth + root.Margin.Left + root.Margin.Right);
        int height = (int)Math.Ceiling(root.ActualHeight + root.Margin.Top + root.Margin.Bottom);
        // Hintergrund in der Fensterfarbe, ohne Transparenz
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // Takes the application background resource first, then the window's own background,
            // then white.
            Media.Brush bg = Application.Current.TryFindResource("ApplicationBackgroundBrush") as Media.Brush
                             ?? w.Background ?? Media.Brushes.White;
            // A translucent background brush is replaced by the same colour at full alpha, so the
            // PNG has no transparent pixels.
            if (bg is Media.SolidColorBrush sb && sb.Color.A < 255)
                bg = new Media.SolidColorBrush(Media.Color.FromRgb(sb.Color.R, sb.Color.G, sb.Color.B));
            dc.DrawRectangle(bg, null, new System.Windows.Rect(0, 0, width, height));
        }

        // Auflösung für Screenshots (Umgebungsvariable, sonst 1)
        double scale = double.TryParse(Environment.GetEnvironmentVariable("DKGCLEANER_SHOT_SCALE"),
            System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s >= 1 && s <= 4 ? s : 1;
        var bmp = new Media.Imaging.RenderTargetBitmap(
            (int)Math.Ceiling(width * scale), (int)Math.Ceiling(height * scale), 96 * scale, 96 * scale,
            Media.PixelFormats.Pbgra32);
        // The opaque background is drawn first and the content over it, in the same bitmap.
        bmp.Render(dv);
        bmp.Render(root);
        var enc = new Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(Media.Imaging.BitmapFrame.Create(bmp));
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    /// <summary>
    /// Builds 12 servers and 10 clients. Server OS names cycle through four entries, the first six
    /// servers go in the Infrastructure OU, and LastLogonDate goes back i days.
    /// </summary>
    static List<ServerItem> Sample()
    {
        var list = new List<ServerItem>();
        string[] win = { "Windows Server 2022 Standard", "Windows Server 2019 Standard", "Windows Server 2025 Datacenter", "Windows Server 2016 Standard" };
        string[] names = { "SRV-APP-01", "SRV-FS-01", "SRV-SQL-01", "SRV-RDS-01", "SRV-RDS-02", "SRV-DC-01", "SRV-EX-01", "SRV-PRINT-01", "SRV-VEEAM-01", "SRV-WSUS-01", "SRV-CA-01", "SRV-WEB-01" };
        string[] desc = { Lang.T("Anwendungsserver"), Lang.T("Dateiserver"), "SQL Server", Lang.T("Remotedesktop"), Lang.T("Remotedesktop"), Lang.T("Domänencontroller"), "Exchange", Lang.T("Druckserver"), Lang.T("Sicherung"), "Updates", Lang.T(""), "Intranet" };
        for (int i = 0; i < names.Length; i++)
            list.Add(new ServerItem
            {
                Name = names[i], DnsName = names[i].ToLower() + ".contoso.local", OS = win[i % win.Length],
                OU = "contoso.local/Server/" + (i < 6 ? "Infrastructure" : "Applications"),
                Description = desc[i], LastLogonDate = DateTime.Now.AddDays(-i),
            });

        // Clients: Windows-Geräte, teils per WinRM, teils über Intune
        string[] users = { "anna.meier", "beat.keller", "carla.huber", "daniel.frei", "eva.brunner",
                           "fabio.rossi", "gina.weber", "hans.moser", "iris.graf", "jonas.baumann" };
        // Clients alternate NB- for even and PC- for odd indices, numbered 1040 + 7i, so i = 3
        // gives PC-1061. Indices 0, 3, 6 and 9 are not enrolled. Indices 7 to 9 have no DNS name
        // and no AD OU. Via is Intune only for enrolled indices above 3, which are 4, 5, 7 and 8.
        for (int i = 0; i < users.Length; i++)
        {
            bool inIntune = i % 3 != 0;  // zwei Drittel sind in Intune angemeldet
            bool inAd = i < 7;           // die letzten sind nur in Intune – ohne AD-Konto
            list.Add(new ServerItem
            {
                Name = (i % 2 == 0 ? "NB-" : "PC-") + (1040 + i * 7),
                DnsName = inAd ? (i % 2 == 0 ? "nb-" : "pc-") + (1040 + i * 7) + ".contoso.local" : "",
                OS = i % 4 == 0 ? "Windows 10 Enterprise" : "Windows 11 Enterprise",
                OU = inAd ? "contoso.local/Clients/" + (i % 2 == 0 ? "Notebooks" : "Desktops")
                          : "Intune (Entra ID)",
                Role = "client", InAd = inAd,
                IntuneId = inIntune ? Guid.NewGuid().ToString() : null,
                Via = inIntune && i > 3 ? "Intune" : "WinRM",
                UserName = users[i] + "@contoso.ch",
                UserDisplayName = string.Join(" ", users[i].Split('.').Select(p => char.ToUpper(p[0]) + p[1..])),
                Description = i % 2 == 0 ? (i % 4 == 0 ? "Lenovo ThinkPad T14" : "HP EliteBook 840") : "HP EliteDesk 800",
                LastSync = inIntune ? DateTime.Now.AddMinutes(-(i * 47 + 5)) : null,
                LastLogonDate = DateTime.Now.AddDays(-i),
            });
        }
        return list;
    }

    /// <summary>
    /// Builds an engine-style message with t = "msg", the server name and the fields to set. The
    /// drive and step arrays are added only when given.
    /// </summary>
    static JsonObject Msg(string name, JsonObject set, JsonArray? drives = null, JsonArray? steps = null)
    {
        var o = new JsonObject { ["t"] = "msg", ["name"] = name, ["set"] = set };
        if (drives != null) o["drives"] = drives;
        if (steps != null) o["steps"] = steps;
        return o;
    }
    /// <summary>
    /// Gigabytes become bytes with 1024^3 and are truncated to long, so 8.1 gives 8697308774, the
    /// same FreeBeforeBytes that SRV-FS-01 gets in Fill. A null afterGb becomes a JSON null.
    /// </summary>
    static JsonObject Drive(string d, double sizeGb, double beforeGb, double? afterGb) =>
        new() { ["Drive"] = d, ["Size"] = (long)(sizeGb * 1024 * 1024 * 1024), ["FreeBefore"] = (long)(beforeGb * 1024 * 1024 * 1024),
                ["FreeAfter"] = afterGb is double a ? (long)(a * 1024 * 1024 * 1024) : null };
    /// <summary>
    /// Megabytes become bytes with 1024^2. sub marks a step shown indented under the step before
    /// it.
    /// </summary>
    static JsonObject Step(string n, string st, double mb, int s, string msg, bool sub = false) =>
        new() { ["Name"] = n, ["Status"] = st, ["FreedBytes"] = (long)(mb * 1024 * 1024), ["Seconds"] = s, ["Message"] = msg, ["Sub"] = sub };

    static void FillClients(MainWindow w)
    {
        w.DemoIntune("admin.muster@contoso.ch");
        var cl = w.GridServers.Items.Cast<ServerItem>().ToList();
        // Indexes the grid items in their current order and skips indexes beyond the count. before
        // = -1 sends -1 as FreeBeforeBytes, and a NaN freed leaves the item's FreedBytes
        // unchanged. Any other freed value is written to the item after DemoApply. ProgressText is
        // empty for 0 % and otherwise reads like "46 %".
        void set(int i, string state, string step, string detail, double pct = 0, double before = -1, double freed = double.NaN)
        {
            if (i >= cl.Count) return;
            var s = cl[i];
            s.IsSelected = true;
            w.DemoApply(Msg(s.Name, new JsonObject {
                ["State"] = state, ["Step"] = step, ["Detail"] = detail, ["Percent"] = pct,
                ["ProgressText"] = pct > 0 ? $"{pct:0} %" : "",
                ["FreeBeforeBytes"] = before >= 0 ? (long)(before * 1024.0 * 1024 * 1024) : -1 }));
            if (!double.IsNaN(freed)) s.FreedBytes = (long)(freed * 1024.0 * 1024 * 1024);
        }
        // Zustände: fertig, läuft, wartet auf das Gerät
        set(0, "Fertig", Lang.T("Abgeschlossen"), Lang.F("Vorher {0} frei → nachher {1} frei", Fmt.Bytes(19542101196), Fmt.Bytes(28722593792)), 100, 18.2, 8.55);
        set(1, "Läuft", Lang.T("Datenträgerbereinigung"), "[9/28] " + Lang.T("Übermittlungsoptimierungsdateien"), 46, 9.4, 2.1);
        set(4, "Läuft", Lang.T("Komponentenspeicher (DISM)"), "Remediation · " + Lang.F("Meldung {0}", Lang.F("vor {0} Min.", 4)), 72, 11.8, 3.4);
        set(5, "Wartet", Lang.T("Wartet auf Gerät"), Lang.T("Remediation auf Abruf") + " · " + Lang.F("letzter Kontakt vor {0} h", 3), 0, 23.5, double.NaN);
        set(7, "Fertig", Lang.T("Abgeschlossen"), Lang.F("Vorher {0} frei → nachher {1} frei", Fmt.Bytes(36399847833), Fmt.Bytes(44238163148)) + " · Remediation", 100, 33.9, 7.3);
    }

    /// <summary>
    /// Marks six servers and gives each a different state. The finished, running, connecting,
    /// failed and analysed states go through DemoApply, and SRV-CA-01's unreachable state is set
    /// directly on the item. Running servers get DemoBusy before their message, and SRV-FS-01 also
    /// gets drives, sub-steps and log lines for the selected-server shot.
    /// </summary>
    static void Fill(MainWindow w)
    {
        // mehrere Server markieren
        foreach (var name in new[] { "SRV-APP-01", "SRV-FS-01", "SRV-SQL-01", "SRV-RDS-01", "SRV-RDS-02", "SRV-DC-01" })
            w.GridServers.Items.Cast<ServerItem>().First(i => i.Name == name).IsSelected = true;

        w.DemoApply(Msg("SRV-APP-01", new JsonObject { ["State"] = "Fertig", ["Step"] = Lang.T("Abgeschlossen"),
            ["Detail"] = Lang.F("Vorher {0} frei → nachher {1} frei", Fmt.Bytes(13314398617), Fmt.Bytes(21313775206)), ["Percent"] = 100, ["ProgressText"] = "100 %",
            ["FreeBeforeBytes"] = 13314398617L, ["FreeAfterBytes"] = 21313775206L, ["FreedBytes"] = 7999376588L, ["Reboot"] = false }));
        // This state is written to the item directly and not through a message, so only these
        // three properties change.
        var off = w.GridServers.Items.Cast<ServerItem>().First(i => i.Name == "SRV-CA-01");
        off.State = "Nicht erreichbar"; off.Step = Lang.T("Nicht erreichbar");
        off.Detail = Lang.F("Keine Antwort von {0} – Server ausgeschaltet oder nicht im Netz", "10.0.20.14");

        // Server, der sich gerade bereinigt – mit Unterschritten (eingerückt)
        w.DemoBusy("SRV-FS-01");
        w.DemoApply(Msg("SRV-FS-01", new JsonObject {
            ["State"] = "Läuft", ["Step"] = Lang.T("Datenträgerbereinigung"),
            ["Detail"] = Lang.F("{0} – läuft seit {1}", "[14/31] " + Lang.T("Windows-Fehlerberichterstattung"), "01:12") + " · " + Lang.F("{0} – {1} MB gefunden", @"C:\", 182.4.ToString("N1", Lang.Culture)),
            ["Percent"] = 58, ["ProgressText"] = Lang.F("Schritt {0}/{1} · {2} %", 2, 3, 58),
            ["FreeBeforeBytes"] = 8697308774L, ["FreedBytes"] = 3435973836L, ["Reboot"] = true }, new JsonArray {
                Drive(@"C:", 120, 8.1, 11.3), Drive(@"D:", 500, 61.5, 61.5) }, new JsonArray {
                Step(Lang.F("Temp-Dateien älter als {0} Tage", 7), "OK", 1840, 95, Lang.F("{0} Dateien in {1} Ordnern gelöscht", 12840, 23)),
                Step(Lang.T("Datenträgerbereinigung (cleanmgr-Handler)"), "Läuft", 0, 0, ""),
                Step(Lang.T("Temporäre Dateien"), "OK", 712, 41, Lang.F("{0} MB gefunden", 735.2.ToString("N1", Lang.Culture)), true),
                Step(Lang.T("Temporäre Setupdateien"), "OK", 0, 3, Lang.T("nichts zu bereinigen"), true),
                Step(Lang.T("Übermittlungsoptimierungsdateien"), "OK", 512, 12, Lang.F("{0} MB gefunden", 520.0.ToString("N1", Lang.Culture)), true),
                Step(Lang.T("Alte Gerätetreiberpakete"), "Hängt", 0, 300, Lang.F("seit {0} Min. keine Aktivität – beendet", 5), true),
                Step(Lang.T("Windows-Fehlerberichterstattung"), "Läuft", 0, 72, "", true) }));

        w.DemoBusy("SRV-SQL-01");
        w.DemoApply(Msg("SRV-SQL-01", new JsonObject {
            ["State"] = "Läuft", ["Step"] = Lang.T("Komponentenspeicher (DISM)"),
            ["Detail"] = Lang.F("{0} – läuft seit {1}", 45.3.ToString("N1", Lang.Culture) + " %", "07:41"),
            ["Percent"] = 81, ["ProgressText"] = Lang.F("Schritt {0}/{1} · {2} %", 3, 3, 81),
            ["FreeBeforeBytes"] = 23300197580L, ["FreedBytes"] = 5261334937L, ["Reboot"] = false }));

        w.DemoBusy("SRV-RDS-01");
        w.DemoApply(Msg("SRV-RDS-01", new JsonObject { ["State"] = "Verbinde", ["Step"] = Lang.T("Verbindung wird aufgebaut"),
            ["Detail"] = "WinRM → srv-rds-01.contoso.local", ["IsIndeterminate"] = true }));

        w.DemoApply(Msg("SRV-RDS-02", new JsonObject {
            // Zugriff verweigert
            ["State"] = "Fehler", ["Step"] = Lang.T("Fehler"),
            ["Detail"] = Lang.F("Zugriff verweigert: Das Konto {0} wurde angemeldet, hat auf {1} aber keine Rechte für WinRM. Es muss Mitglied der lokalen Gruppe 'Administratoren' sein (z. B. über eine Domänengruppe).", "admin.muster@contoso.local", "srv-rds-02.contoso.local") }));

        w.DemoApply(Msg("SRV-DC-01", new JsonObject { ["State"] = "Analysiert", ["Step"] = Lang.F("Frei: {0}", Fmt.Bytes(33307471380)),
            ["Detail"] = "Windows Server 2022 Standard · " + Lang.F("{0} cleanmgr-Handler", 27), ["FreeBeforeBytes"] = 33307471380L, ["Reboot"] = false }));

        // Log lines go to SRV-FS-01, the server that Run selects before the main shot.
        w.DemoLog("SRV-FS-01", Lang.F("Verbunden mit {0} (WinRM, Authentifizierung {1}).", "srv-fs-01.contoso.local", "Kerberos"));
        w.DemoLog("SRV-FS-01", Lang.F("Worker-Version {0} bereitgestellt und gestartet (geplanter Task \"JallaLin\", Konto SYSTEM).", "3F9A21C0"));
        w.DemoLog("SRV-FS-01", "› 14:02:11  " + Lang.F("Temp-Dateien: {0} Dateien / {1} MB gelöscht ({2} Ordner)", 12840, 1840.0.ToString("N1", Lang.Culture), 23));
    }
}
