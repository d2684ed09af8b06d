/*
 * Entry point that turns the command-line arguments into an Options value, picks one of three
 * paths and returns a process exit code. Uninstall runs when /uninstall is given or when the
 * executable is named uninstall.exe. Silent runs call SetupCore directly without a window.
 * Otherwise a WPF SetupWindow is shown, or handed to SetupWindow.Render when /render= is present.
 * Log appends every start and failure to one file in the temp folder. The exit code is 0 on
 * success, 1 on errors, 2 when the user cancels and 3 when open instances block removal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;

namespace ElreZo
{
    /// <summary>Protokoll der Setup-Datei (Diagnose, wenn die Oberfläche nicht erscheint).</summary>
    public static class Log
    {
        /// <summary>
        /// The file name is fixed, so every run appends to the same file and the message boxes can
        /// point the user to it.
        /// </summary>
        public static readonly string FilePath = Path.Combine(Path.GetTempPath(), "DalraLin.log");
        public static void Write(string t)
        {
            // Each entry starts with a 'yyyy-MM-dd HH:mm:ss' timestamp and two spaces. Any I/O
            // error is swallowed, so logging can never abort setup or hide the error being logged.
            try { File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + t + Environment.NewLine, System.Text.Encoding.UTF8); } catch { }
        }
    }

    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            Localizer.Init(args);
            try { Directory.SetCurrentDirectory(Path.GetTempPath()); } catch { }
            // This is worked out from the raw arguments before parsing, because when Parse throws
            // there is no Options object to read Silent from. /update is not in this list, so a
            // bad command line that has only /update still shows the error box.
            bool silentRequested = args.Any(a => new[] { "/silent", "/s", "/quiet" }.Contains(a.ToLowerInvariant()));
            Options o;
            List<string> unknown;
            try { o = Options.Parse(args, out unknown); }
            catch (Exception ex)
            {
                Log.Write("FEHLER Optionen: " + string.Join(" ", args) + " – " + ex.Message);
                if (!silentRequested) MessageBox.Show(Localizer.Translate("Ungültige Befehlszeile: ") + ex.Message + "\n\n" + string.Join(" ", args), "IT SB Cleaner – Setup", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
            // Als uninstall.exe gestartet: deinstallieren
            string exe = Process.GetCurrentProcess().MainModule.FileName;
            // Naming the executable uninstall.exe forces uninstall mode even without /uninstall.
            // The target folder becomes the executable's own folder unless /dir= was given
            // explicitly.
            if (string.Equals(Path.GetFileName(exe), "uninstall.exe", StringComparison.OrdinalIgnoreCase))
            {
                o.Uninstall = true;
                if (!args.Any(a => a.StartsWith("/dir=", StringComparison.OrdinalIgnoreCase))) o.Dir = Path.GetDirectoryName(exe);
            }
            Log.Write("Start " + Path.GetFileName(exe) + " " + SetupCore.Version + " " + string.Join(" ", args));
            if (unknown.Count > 0) Log.Write("Unbekannte Optionen: " + string.Join(" ", unknown));
            try
            {
                if (o.Uninstall) return RunUninstall(o);
                if (o.Silent)
                {
                    // The progress callback does nothing because no window exists. Only update
                    // runs catch here. A failed plain silent install falls through to the outer
                    // handler, which logs it and shows nothing.
                    try { SetupCore.Install(o, (p, t) => { }); }
                    catch (Exception fex) when (o.Update)
                    {
                        Log.Write("FEHLER Update: " + fex);
                        // A warning box appears even though the run is silent. Afterwards the app
                        // is still launched if requested, and the method returns 1.
                        MessageBox.Show(Localizer.FormatText("Das Update auf Version {0} ist fehlgeschlagen. Die bisherige Version bleibt installiert.", SetupCore.Version) + "\n\n" + fex.Message + "\n\n" + Localizer.Translate("Protokoll: ") + Log.FilePath, "IT SB Cleaner – Update", MessageBoxButton.OK, MessageBoxImage.Warning);
                        if (o.Launch) SetupCore.LaunchApp(o);
                        return 1;
                    }
                    if (o.Launch) SetupCore.LaunchApp(o);
                    return 0;
                }
                // With OnMainWindowClose, app.Run returns once the setup window closes, and its
                // return value becomes the exit code.
                var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                var rp = args.FirstOrDefault(a => a.StartsWith("/render=", StringComparison.OrdinalIgnoreCase));
                // Substring(8) skips the eight characters of '/render=' and surrounding quotes are
                // trimmed, so /render="out.png" passes out.png. Options.Parse ignores this key.
                if (rp != null) return SetupWindow.Render(new SetupWindow(o), rp.Substring(8).Trim('"'));
                return app.Run(new SetupWindow(o));
            }
            catch (Exception ex)
            {
                // Every failure not handled above ends here with exit code 1. Silent runs only log
                // it.
                Log.Write("FEHLER: " + ex);
                if (!o.Silent) MessageBox.Show(ex.Message, "IT SB Cleaner – Setup", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }

        /// <summary>
        /// Returns 2 when the user declines or cancels, 3 when the program stays open, and 0 after
        /// removal. With Silent set, all prompts and the running-instance check are skipped, and
        /// KeepData keeps whatever /purge set.
        /// </summary>
        static int RunUninstall(Options o)
        {
            if (!o.Silent)
            {
                if (MessageBox.Show(Localizer.FormatText("{0} von diesem Computer entfernen?", "IT SB Cleaner") + "\n\n" + o.Dir, "IT SB Cleaner",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return 2;
                var keep = MessageBox.Show(Localizer.Translate("Einstellungen und Protokoll behalten?") + "\n\n"
                    + Localizer.Translate("Ja = behalten (empfohlen; bei einer späteren Installation wieder verfügbar)") + "\n"
                    + Localizer.Translate("Nein = ebenfalls löschen") + "\n\n"
                    + Localizer.Translate("Ordner: ") + Options.DefaultData,
                    "IT SB Cleaner", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (keep == MessageBoxResult.Cancel) return 2;
                // Yes keeps the data folder and No deletes it too. The answer replaces any /purge
                // given on the command line.
                o.KeepData = keep == MessageBoxResult.Yes;
                // This check runs only in interactive mode. It first calls CloseRunning with 20
                // and false. After a second confirmation, which defaults to No, it calls again
                // with 10 and true, which the message describes as forcing the exit.
                if (SetupCore.RunningInstances(o.Dir).Count > 0)
                {
                    if (MessageBox.Show(Localizer.FormatText("{0} ist geöffnet und muss für die Deinstallation geschlossen werden.", "IT SB Cleaner") + "\n\n" +
                            Localizer.Translate("Jetzt schliessen?"), "IT SB Cleaner", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return 3;
                    var still = SetupCore.CloseRunning(o.Dir, 20, false, null);
                    if (still.Count > 0)
                    {
                        if (MessageBox.Show(Localizer.Translate("Das Programm hat sich nicht geschlossen (offener Dialog oder laufende Aufträge).") + "\n\n" +
                                Localizer.Translate("Beenden erzwingen? Bereinigungen auf den Servern laufen als geplanter Task weiter."), "IT SB Cleaner",
                                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return 3;
                        still = SetupCore.CloseRunning(o.Dir, 10, true, null);
                    }
                    // Whatever is still running after both attempts is listed, and the method
                    // returns 3 before SetupCore.Uninstall runs.
                    if (still.Count > 0) { MessageBox.Show(Localizer.Translate("Noch aktiv:") + "\n" + string.Join("\n", still), "IT SB Cleaner", MessageBoxButton.OK, MessageBoxImage.Information); return 3; }
                }
            }
            // Progress is discarded. An exception here propagates to the outer handler in Main,
            // which logs it and returns 1.
            SetupCore.Uninstall(o, (p, t) => { });
            if (!o.Silent) MessageBox.Show(Localizer.FormatText("{0} wurde entfernt.", "IT SB Cleaner") + (o.KeepData ? "\n" + Localizer.Translate("Einstellungen und Protokoll sind erhalten geblieben.") : ""),
                "IT SB Cleaner", MessageBoxButton.OK, MessageBoxImage.Information);
            return 0;
        }
    }
}
