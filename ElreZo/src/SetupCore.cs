/*
 * Installs, updates and removes the program folder from a zip embedded in the running executable,
 * and keeps the shortcuts, the per-user uninstall registry entry and an installed.json record in
 * step with it. Install first waits for instances and PowerShell engines running from the target
 * folder. It then unpacks into a sibling ".new" folder, writes installed.json and a copy of this
 * executable as uninstall.exe there, and swaps the new folder in by moving the old one to ".old".
 * Shortcuts and the registry entry are written only after the swap, so they point at files in the
 * final folder. Uninstall reverses this, touching only shortcuts that point into the installation,
 * and hands the last folder deletion to a delayed cmd.exe when it runs from inside that folder.
 * Instance lookups everywhere match by the full path prefix of the install folder, so copies
 * installed elsewhere are left alone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace ElreZo
{
    /// <summary>
    /// Holds no state apart from assembly metadata; every method takes the install folder or
    /// Options explicitly, so calls for different folders do not interfere.
    /// </summary>
    public static class SetupCore
    {
        public const string Product = "ALNOLIA Cleaner";
        /// <summary>
        /// Translated on every read, so the text follows the current UI language; it is also
        /// written into shortcut descriptions and the registry comment.
        /// </summary>
        public static string Tagline { get { return Localizer.Translate("Datenträgerbereinigung für Windows-Server und -Clients"); } }
        public const string Publisher = "IT Services Telvodex";
        public const string Author = "Max Muster";
        public const string Contact = "kontakt@vendor.example";
        public const string Url = "https://www.vendor.example";

        // Lieferbedingungen des Setups (DE/EN).
        private const string SetupTermsUrlDe = "https://www.vendor.example/agb.html";
        private const string SetupTermsUrlEn = "https://www.vendor.example/en/agb.html";

        /// <summary>
        /// English is chosen only when the UI is English and the English address is non-empty;
        /// every other case falls back to the German one.
        /// </summary>
        public static string TermsUrl { get { return Localizer.IsEn && SetupTermsUrlEn.Length > 0 ? SetupTermsUrlEn : SetupTermsUrlDe; } }
        // Kommt aus den Versionsinformationen (AssemblyCopyright), sonst fester Text.
        public static string Copyright
        {
            get
            {
                var a = (AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCopyrightAttribute));
                // The fallback is used both when the attribute is absent and when it is present
                // but empty, and its year comes from the local clock at each read.
                return a != null && a.Copyright.Length > 0
                    ? a.Copyright
                    : "© " + DateTime.Now.Year + " IT Services Telvodex, Max Muster · kontakt@vendor.example · https://www.vendor.example";
            }
        }
        public static string CopyrightLines(string c)
        {
            int i = c.IndexOf(", ", StringComparison.Ordinal);
            return (i > 0 ? c.Substring(0, i) + "\n" + c.Substring(i + 2) : c).Replace(" · ", "\n");
        }

        /// <summary>
        /// Relative to the install folder; used both for shortcut targets and by LaunchApp.
        /// </summary>
        public const string AppExeRel = @"app\JallaLin.exe";
        /// <summary>
        /// Subkey opened under HKEY_CURRENT_USER in WriteRegistry and Uninstall, so the removal
        /// entry exists per user.
        /// </summary>
        public const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\JallaLin";

        // Bevorzugt das Symbol mit dem längsten Namen, bei Gleichstand das zuletzt geänderte.
        private static string IconPath(string dir)
        {
            try
            {
                // Several matching icons can exist; the longest file name wins, and equal lengths
                // fall back to the newest write time. Any I/O error, such as a missing folder, is
                // swallowed.
                var f = new DirectoryInfo(dir).GetFiles("alvarel_cleaner*.ico")
                    .OrderByDescending(x => x.Name.Length).ThenByDescending(x => x.LastWriteTimeUtc).FirstOrDefault();
                if (f != null) return f.FullName;
            }
            catch { }
            // Returned even when the file does not exist; Shortcut checks File.Exists before using
            // it, while the registry DisplayIcon gets this path unchecked.
            return Path.Combine(dir, "alvarel_cleaner.ico");
        }

        // --------------------------------------------------------------------
        // Anzeige
        // --------------------------------------------------------------------
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern void SHChangeNotify(int eventId, uint flags, string item1, IntPtr item2);
        /// <summary>
        /// Shell change-event and flag codes passed to SHChangeNotify.
        /// </summary>
        private const int SHCNE_UPDATEITEM = 0x00002000, SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_IDLIST = 0x0000, SHCNF_PATHW = 0x0005;

        // Explorer über geänderte Verknüpfungen und Symbole benachrichtigen.
        private static void RefreshShell(IEnumerable<string> files)
        {
            try
            {
                // Each existing file is announced by path, then a global association-change event
                // follows so Explorer reloads cached icons; files that no longer exist are
                // skipped.
                foreach (string f in files)
                    if (File.Exists(f))
                        SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATHW, f, IntPtr.Zero);
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, null, IntPtr.Zero);
            }
            catch (Exception ex) { Log.Write("Explorer-Aktualisierung: " + ex.Message); }
        }
        public static string Version
        {
            get
            {
                // InformationalVersion (z.B. "1.5.0.0") hat Vorrang, sonst Assembly-Version.
                Assembly a = Assembly.GetExecutingAssembly();
                string v = ((AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(a, typeof(AssemblyInformationalVersionAttribute)))
                    ?.InformationalVersion ?? a.GetName().Version.ToString(3);
                // Build-Metadaten nach '+' werden abgeschnitten.
                int plus = v.IndexOf('+');
                // Example: "1.5.0+abc" becomes "1.5.0"; a '+' at index 0 is not cut, because plus
                // must be positive.
                return plus > 0 ? v.Substring(0, plus) : v;
            }
        }

        /// <summary>
        /// True only when the embedded manifest resource named payload.zip exists; Install refuses
        /// to run without it.
        /// </summary>
        public static bool HasPayload { get { return Assembly.GetExecutingAssembly().GetManifestResourceInfo("payload.zip") != null; } }

        // --------------------------------------------------------------------
        // installed.json
        // --------------------------------------------------------------------
        public static Dictionary<string, object> ReadInstalled(string dir)
        {
            string f = Path.Combine(dir, "installed.json");
            // Null means there is no installation record at all; Install uses this to tell a first
            // install from an update, and Uninstall refuses on it.
            if (!File.Exists(f)) return null;
            // A file that exists but cannot be read or parsed yields an empty dictionary instead
            // of null, so the folder still counts as installed and Get then returns "" for every
            // key.
            try { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(f)); }
            catch { return new Dictionary<string, object>(); }
        }
        /// <summary>
        /// Returns "" when the dictionary is null, the key is missing or its value is null, so
        /// callers can write the result into installed.json without null checks.
        /// </summary>
        private static string Get(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : ""; }

        // --------------------------------------------------------------------
        // Laufende Instanzen und Engines
        // --------------------------------------------------------------------
        public static List<string> RunningInstances(string dir)
        {
            var res = new List<string>();
            // The trailing backslash keeps a folder like C:\App from matching C:\App.old\ or
            // C:\Apps\.
            string prefix = dir.TrimEnd('\\') + @"\";
            foreach (Process p in Process.GetProcessesByName("JallaLin"))
            {
                // Reading MainModule can throw for some processes; those are skipped instead of
                // stopping the scan. Entries are display text, and CloseRunning tells engine
                // entries apart by their starting with "Engine".
                try { if (p.MainModule.FileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) res.Add(Localizer.FormatText("Programm (PID {0})", p.Id)); }
                catch { }
                finally { p.Dispose(); }
            }
            foreach (int pid in EnginePids(dir))
            {
                // Engine entries always follow the program entries.
                res.Add(Localizer.FormatText("Engine (PID {0})", pid));
            }
            return res;
        }

        private static List<int> EnginePids(string dir)
        {
            var res = new List<int>();
            // Any WMI failure leaves the list empty, so callers then see no engines rather than an
            // error.
            try
            {
                string engine = Path.Combine(dir, "CleanerEngine.ps1");
                // Only processes named powershell.exe are searched. A process counts as an engine
                // when its command line contains the full path of CleanerEngine.ps1 in this
                // folder, compared case-insensitively.
                using (var sr = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name='powershell.exe'"))
                    foreach (ManagementObject o in sr.Get())
                    {
                        // CommandLine can come back null; such processes are ignored.
                        string cmd = o["CommandLine"] as string;
                        if (cmd != null && cmd.IndexOf(engine, StringComparison.OrdinalIgnoreCase) >= 0)
                            res.Add(Convert.ToInt32(o["ProcessId"]));
                    }
            }
            catch { }
            return res;
        }

        /// <summary>
        /// Closes program instances from this folder and returns what still runs afterwards, in the
        /// format of RunningInstances. With force they are killed at once; otherwise each has its
        /// dialogs closed and then its main window closed, and the method waits up to seconds for
        /// them to exit. Engines are killed only once no program instance remains.
        /// </summary>
        public static List<string> CloseRunning(string dir, int seconds, bool force, Action<string> status)
        {
            string prefix = dir.TrimEnd('\\') + @"\";
            var procs = new List<Process>();
            foreach (Process p in Process.GetProcessesByName("JallaLin"))
            {
                try
                {
                    // Processes from other folders, or whose module cannot be read, are disposed
                    // here and never touched again.
                    if (p.MainModule.FileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) procs.Add(p);
                    else p.Dispose();
                }
                catch { p.Dispose(); }
            }
            foreach (Process p in procs)
            {
                try
                {
                    // The continue skips the window handling; killed processes still take part in
                    // the exit wait below.
                    if (force) { Log.Write("Programm beenden erzwungen (PID " + p.Id + ")"); p.Kill(); continue; }
                    Log.Write("Programm schliessen (PID " + p.Id + ")");
                    IntPtr main = p.MainWindowHandle;
                    // Übrige sichtbare Fenster des Prozesses (Dialoge) mit WM_CLOSE schließen.
                    List<IntPtr> wins = VisibleWindows(p.Id);
                    // 0x0010 is WM_CLOSE, posted asynchronously to every visible window of the
                    // process except the main one.
                    foreach (IntPtr w in wins.Where(h => h != main)) PostMessage(w, 0x0010, IntPtr.Zero, IntPtr.Zero);
                    // Polls every 250 ms for at most 20 rounds, about 5 seconds, until no visible
                    // non-main window is left; after that the main window is closed regardless.
                    for (int i = 0; i < 20 && VisibleWindows(p.Id).Any(h => h != main); i++) Thread.Sleep(250);
                    // Dialoge abgearbeitet, Hauptfenster schließen, wie der Benutzer es tun würde
                    p.CloseMainWindow();
                }
                catch (Exception ex) { Log.Write("Schliessen PID " + p.Id + ": " + ex.Message); }
            }
            // Nur auf Programme warten, deren Schließen gewünscht war.
            var sw = Stopwatch.StartNew();
            // Waits in 500 ms steps until every collected process has exited or seconds elapse,
            // and seconds of 0 or less skips the wait. A HasExited call that throws counts as
            // exited, so the loop cannot hang on it.
            while (sw.Elapsed.TotalSeconds < seconds && procs.Any(p => { try { return !p.HasExited; } catch { return false; } }))
            {
                if (status != null) status(Localizer.FormatText("Warte, bis {0} geschlossen ist …", Product));
                Thread.Sleep(500);
            }
            foreach (Process p in procs) p.Dispose();
            // Only entries not starting with "Engine" count as programs here, so any instance
            // still running after the close blocks the engine cleanup.
            if (!RunningInstances(dir).Any(r => !r.StartsWith("Engine")))
            {
                // Läuft kein Programm mehr, werden verwaiste Engines beendet.
                foreach (int pid in EnginePids(dir))
                    try { using (var ep = Process.GetProcessById(pid)) { ep.Kill(); ep.WaitForExit(5000); } Log.Write("Verwaiste Engine beendet (PID " + pid + ")"); }
                    catch (Exception ex) { Log.Write("Engine beenden: " + ex.Message); }
            }
            // Queried afresh, so the result reflects the engines killed just above and any process
            // started meanwhile.
            return RunningInstances(dir);
        }

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Collects all visible top-level windows owned by pid; the callback returns true so
        /// enumeration covers every window.
        /// </summary>
        private static List<IntPtr> VisibleWindows(int pid)
        {
            var list = new List<IntPtr>();
            EnumWindows(delegate(IntPtr h, IntPtr l)
            {
                uint wpid;
                GetWindowThreadProcessId(h, out wpid);
                if (wpid == (uint)pid && IsWindowVisible(h)) list.Add(h);
                return true;
            }, IntPtr.Zero);
            return list;
        }

        // Wartet höchstens seconds Sekunden, bis keine Instanz und keine Engine mehr läuft.
        public static bool WaitForExit(string dir, int seconds, Action<string> status)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                // The check runs before the timeout test, so seconds 0 means a single check: with
                // anything running it returns false at once. Install and Uninstall pass 0 outside
                // silent mode.
                var running = RunningInstances(dir);
                if (running.Count == 0) return true;
                if (sw.Elapsed.TotalSeconds >= seconds) { Log.Write("Noch aktiv: " + string.Join(", ", running)); return false; }
                if (status != null) status(Localizer.Translate("Warte, bis das Programm beendet ist: ") + string.Join(", ", running));
                // Polls once per second, and status receives the current list each round.
                Thread.Sleep(1000);
            }
        }

        // --------------------------------------------------------------------
        // Installation
        // --------------------------------------------------------------------
        public static void Install(Options o, Action<double, string> progress)
        {
            Log.Write("Installation " + Version + " nach " + o.Dir);
            // Checked before anything on disk is touched.
            if (!HasPayload) throw new InvalidOperationException(Localizer.Translate("Dieses Setup enthält kein Programmpaket (payload.zip fehlt beim Bauen)."));
            Dictionary<string, object> old = ReadInstalled(o.Dir);
            // An installed.json that fails to parse still counts as an existing installation, so
            // shortcuts are then only refreshed, not newly created.
            bool wasInstalled = old != null;
            // An explicit source wins; otherwise the previous installation's UpdateSource is
            // carried over, or "" when there was none.
            string keepSource = o.Source.Length > 0 ? o.Source : Get(old, "UpdateSource");
            // Only silent runs wait, up to WaitSeconds; interactive runs pass 0 and fail at once
            // if an instance or engine from this folder is running.
            if (!WaitForExit(o.Dir, o.Silent ? o.WaitSeconds : 0, t => progress(0, t)))
                throw new InvalidOperationException(Localizer.FormatText("{0} läuft noch. Bitte schliessen und das Setup erneut starten.", Product));

            // A sibling of the target folder, so the later Directory.Move stays on one volume; a
            // leftover from an earlier run is wiped first.
            string staging = o.Dir + ".new";
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Directory.CreateDirectory(staging);
            // Normalised with a trailing separator for the prefix check below.
            string stagingFull = Path.GetFullPath(staging).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;

            using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            using (var zip = new ZipArchive(payload, ZipArchiveMode.Read))
            {
                int i = 0, n = zip.Entries.Count;
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    i++;
                    // GetFullPath resolves ".." segments, so an entry such as "..\x.dll" resolves
                    // outside staging and aborts the install before that file is written.
                    string dest = Path.GetFullPath(Path.Combine(staging, e.FullName));
                    if (!dest.StartsWith(stagingFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(Localizer.Translate("Ungültiger Pfad im Paket: ") + e.FullName);
                    // Entries with an empty Name are folder entries, whose full names end in a
                    // slash, and only create the folder.
                    if (string.IsNullOrEmpty(e.Name)) { Directory.CreateDirectory(dest); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    using (Stream s = e.Open())
                    using (FileStream f = File.Create(dest)) s.CopyTo(f);
                    // Progress runs from 0.05 to 0.80 and is reported every 25th entry and at the
                    // last one. Example: entry 50 of 100 gives 0.05 + 0.75 * 50 / 100 = 0.425.
                    if (i % 25 == 0 || i == n) progress(0.05 + 0.75 * i / n, Localizer.FormatText("Entpacke {0} von {1} Dateien …", i, n));
                }
            }
            // The running setup executable is copied into the new folder as uninstall.exe, which
            // the uninstall shortcut and the registry entry later start.
            File.Copy(Process.GetCurrentProcess().MainModule.FileName, Path.Combine(staging, "uninstall.exe"), true);
            // PreviousVersion is "" on a first install; InstalledAt is local time without an
            // offset.
            var info = new Dictionary<string, object> {
                { "Product", Product }, { "Version", Version },
                { "InstalledAt", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") },
                { "InstallDir", o.Dir }, { "UpdateSource", keepSource },
                { "PreviousVersion", Get(old, "Version") }
            };
            // UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(Path.Combine(staging, "installed.json"), new JavaScriptSerializer().Serialize(info), new UTF8Encoding(false));

            progress(0.85, Localizer.Translate("Übernehme neue Programmdateien …"));
            // If an earlier backup folder cannot be deleted, a timestamped name is used instead so
            // the swap still has a free target.
            string backup = o.Dir + ".old";
            // The parent folder must exist for staging to be moved into place.
            Directory.CreateDirectory(Path.GetDirectoryName(o.Dir));
            if (Directory.Exists(backup))
            {
                try { Directory.Delete(backup, true); }
                catch (Exception ex) { Log.Write("Alter Sicherungsordner nicht löschbar: " + ex.Message); backup = o.Dir + ".old" + DateTime.Now.ToString("yyyyMMddHHmmss"); }
            }
            // Alten Stand beiseite schieben und den neuen einsetzen; scheitert das,
            // wird der alte Stand zurückgesichert.
            bool swapped = false;
            // Allows up to 10 attempts, 500 ms apart, but only while the old folder has not yet
            // been moved away. Once it has been moved, any failure goes straight to the rollback
            // branch.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // swapped records that the old folder now lives under backup.
                    if (Directory.Exists(o.Dir)) { Directory.Move(o.Dir, backup); swapped = true; }
                    Directory.Move(staging, o.Dir);
                    break;
                }
                catch (Exception ex) when (attempt < 10 && !swapped)
                {
                    Log.Write("Tausch, Versuch " + attempt + ": " + ex.Message);
                    Thread.Sleep(500);
                }
                catch (Exception ex)
                {
                    Log.Write("Tausch fehlgeschlagen: " + ex.Message);
                    // The backup is moved back only if the target folder is still free, then the
                    // error is thrown with the original message appended.
                    if (swapped && !Directory.Exists(o.Dir)) { try { Directory.Move(backup, o.Dir); } catch (Exception e2) { Log.Write("Rücksicherung fehlgeschlagen: " + e2.Message); } }
                    throw new InvalidOperationException(Localizer.Translate("Die Programmdateien konnten nicht ersetzt werden (Datei in Benutzung?). Der bisherige Stand bleibt erhalten.") + "\n\n" + ex.Message);
                }
            }
            if (swapped)
            {
                // The backup is removed after success; if it cannot be deleted it is left in place
                // and only logged.
                try { Directory.Delete(backup, true); }
                catch (Exception ex) { Log.Write("Alter Stand bleibt liegen: " + backup + " – " + ex.Message); }
            }

            // The data folder lives outside the program folder, so swapping or deleting the
            // program folder never touches it; Uninstall removes it only without KeepData.
            Directory.CreateDirectory(Options.DefaultData);

            progress(0.93, Localizer.Translate("Lege Verknüpfungen an …"));
            // Runs after the swap, so shortcut targets and the icon path refer to files in the
            // final folder.
            CreateShortcuts(o, wasInstalled);
            if (o.Registry) WriteRegistry(o);

            // Explorer benachrichtigen, nachdem die Dateien im endgültigen Ordner liegen.
            RefreshShell(ShortcutFiles(o));

            progress(1.0, Localizer.Translate("Fertig."));
            Log.Write("Installation abgeschlossen: " + o.Dir);
        }

        private static string DesktopDir(Options o)
        {
            // An empty ShortcutDir means the current user's real desktop; otherwise a "Desktop"
            // subfolder of ShortcutDir is used, as StartMenuDir does with "Startmenu".
            return o.ShortcutDir.Length <= 0 ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) : Path.Combine(o.ShortcutDir, "Desktop");
        }
        private static string StartMenuDir(Options o)
        {
            return o.ShortcutDir.Length <= 0 ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ALNOLIA") : Path.Combine(o.ShortcutDir, "Startmenu", "ALNOLIA");
        }
        private static string[] ShortcutFiles(Options o)
        {
            // Index order matters: CreateShortcuts treats 0 as desktop, 1 as the start-menu
            // program link and 2 as the uninstall link, whose name follows the current UI
            // language.
            return new[] { Path.Combine(DesktopDir(o), "ALNOLIA Cleaner.lnk"), Path.Combine(StartMenuDir(o), "ALNOLIA Cleaner.lnk"), Path.Combine(StartMenuDir(o), Localizer.FormatText("{0} deinstallieren", Product) + ".lnk") };
        }
        // Bisherige Namen der Deinstallations-Verknüpfung im Startmenü.
        private static string[] UninstallLinks(Options o)
        {
            // Both fixed names are listed so that links created under either language can be found
            // and removed.
            return new[] { Path.Combine(StartMenuDir(o), "ALNOLIA Cleaner deinstallieren.lnk"), Path.Combine(StartMenuDir(o), "Uninstall ALNOLIA Cleaner.lnk") };
        }

        private static void CreateShortcuts(Options o, bool isUpdate)
        {
            string target = Path.Combine(o.Dir, AppExeRel);
            string icon = IconPath(o.Dir);
            string[] f = ShortcutFiles(o);
            // Bei einem Update nur vorhandene Verknüpfungen erneuern, die auf diese Installation zeigen.
            Func<int, bool, bool> chosen = (i, c) => isUpdate ? (c && File.Exists(f[i]) && ShortcutBelongs(f[i], o.Dir, true)) : c;
            bool uninstallLink = chosen(2, o.StartMenu);
            // Uninstall links under a name other than the current one are deleted when they belong
            // to this installation; uninstallLink then ensures a link under the current name
            // replaces them when StartMenu is set.
            foreach (string u in UninstallLinks(o).Where(u => !string.Equals(u, f[2], StringComparison.OrdinalIgnoreCase) && File.Exists(u) && ShortcutBelongs(u, o.Dir, true)))
            {
                uninstallLink = uninstallLink || o.StartMenu;
                try { File.Delete(u); } catch (Exception ex) { Log.Write("Verknüpfung nicht entfernt (" + u + "): " + ex.Message); }
            }
            if (chosen(0, o.Desktop)) Shortcut(f[0], target, Path.GetDirectoryName(target), icon, Tagline);
            if (chosen(1, o.StartMenu)) Shortcut(f[1], target, Path.GetDirectoryName(target), icon, Tagline);
            // The uninstall link starts uninstall.exe with the installation folder as its working
            // directory.
            if (uninstallLink) Shortcut(f[2], Path.Combine(o.Dir, "uninstall.exe"), o.Dir, icon, Localizer.FormatText("{0} entfernen (Einstellungen bleiben erhalten)", Product));
        }

        // Liest das Ziel einer .lnk, leer bei Fehlern
        private static string ShortcutTarget(string lnk)
        {
            try
            {
                // WScript.Shell's CreateShortcut opens an existing .lnk for reading without saving
                // it, and the COM objects are released explicitly afterwards.
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic link = shell.CreateShortcut(lnk);
                string tgt = (string)link.TargetPath;
                Marshal.FinalReleaseComObject(link);
                Marshal.FinalReleaseComObject(shell);
                return tgt ?? "";
            }
            catch (Exception ex) { Log.Write("Verknüpfung nicht lesbar (" + lnk + "): " + ex.Message); return ""; }
        }

        // Zeigt die Verknüpfung auf diese Installation? Mit repairBroken zusätzlich wahr,
        // wenn das Ziel nicht mehr existiert.
        private static bool ShortcutBelongs(string lnk, string dir, bool repairBroken)
        {
            string tgt = ShortcutTarget(lnk);
            // An unreadable link or an empty target never counts as belonging.
            if (tgt.Length == 0) return false;
            // With repairBroken, a link whose target no longer exists is claimed too, so an update
            // can rewrite links to a moved or deleted folder; Uninstall passes false and deletes
            // only links pointing into this folder.
            bool mine = tgt.StartsWith(dir.TrimEnd('\\') + @"\", StringComparison.OrdinalIgnoreCase) || (repairBroken && !File.Exists(tgt));
            if (!mine) Log.Write("Verknüpfung gehört zu einer anderen Installation, bleibt unverändert: " + lnk + " -> " + tgt);
            return mine;
        }

        private static void Shortcut(string lnk, string target, string workDir, string icon, string desc)
        {
            // Failures are logged, not thrown, so one broken shortcut does not abort the install.
            try
            {
                // The start-menu subfolder may not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(lnk));
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic link = shell.CreateShortcut(lnk);
                link.TargetPath = target;
                link.WorkingDirectory = workDir;
                link.Description = desc;
                // The icon is set only if the file exists, and index 0 selects the first icon in
                // it.
                if (File.Exists(icon)) link.IconLocation = icon + ",0";
                link.Save();
                Marshal.FinalReleaseComObject(link);
                Marshal.FinalReleaseComObject(shell);
                Log.Write("Verknüpfung: " + lnk);
            }
            catch (Exception ex) { Log.Write("Verknüpfung fehlgeschlagen (" + lnk + "): " + ex.Message); }
        }

        private static void WriteRegistry(Options o)
        {
            try
            {
                // Written under HKEY_CURRENT_USER, so the program is listed only for the
                // installing user; errors are only logged.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey))
                {
                    k.SetValue("DisplayName", Product);
                    k.SetValue("DisplayVersion", Version);
                    k.SetValue("Publisher", Publisher);
                    k.SetValue("DisplayIcon", IconPath(o.Dir));
                    k.SetValue("InstallLocation", o.Dir);
                    // The path is quoted because the folder may contain spaces.
                    k.SetValue("UninstallString", "\"" + Path.Combine(o.Dir, "uninstall.exe") + "\" /uninstall");
                    k.SetValue("QuietUninstallString", "\"" + Path.Combine(o.Dir, "uninstall.exe") + "\" /uninstall /silent");
                    k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                    // Size in KiB as a DWORD: 5 242 880 bytes gives 5120.
                    k.SetValue("EstimatedSize", (int)(DirSize(o.Dir) / 1024), RegistryValueKind.DWord);
                    // Marks the entry as having no modify or repair action, leaving only removal.
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    k.SetValue("Comments", Tagline + ". " + Copyright);
                    k.SetValue("Contact", Contact);
                    k.SetValue("HelpLink", Url);
                    k.SetValue("URLInfoAbout", Url);
                }
            }
            catch (Exception ex) { Log.Write("Registry-Eintrag fehlgeschlagen: " + ex.Message); }
        }

        private static long DirSize(string d)
        {
            // Any error while walking the folder yields 0 rather than a partial sum.
            try { return new DirectoryInfo(d).EnumerateFiles("*", System.IO.SearchOption.AllDirectories).Sum(f => f.Length); }
            catch { return 0; }
        }

        // --------------------------------------------------------------------
        // Deinstallation
        // --------------------------------------------------------------------
        public static void Uninstall(Options o, Action<double, string> progress)
        {
            Log.Write($"Deinstallation {o.Dir} (Daten behalten={o.KeepData})");
            // Only a missing installed.json stops removal; an unreadable one still passes.
            if (ReadInstalled(o.Dir) == null) throw new InvalidOperationException(Localizer.FormatText("Im Ordner {0} ist keine Installation (installed.json fehlt).", o.Dir));
            if (!WaitForExit(o.Dir, o.Silent ? o.WaitSeconds : 0, t => progress(0, t)))
                throw new InvalidOperationException(Localizer.FormatText("{0} läuft noch. Bitte schliessen und erneut versuchen.", Product));

            progress(0.2, Localizer.Translate("Entferne Verknüpfungen …"));
            // Current and older uninstall link names are merged without duplicates, and each file
            // is deleted only if it points into this folder.
            List<string> paths = ShortcutFiles(o).Concat(UninstallLinks(o)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (string f in paths)
                try { if (File.Exists(f) && ShortcutBelongs(f, o.Dir, false)) File.Delete(f); } catch { }
            // The start-menu folder is removed only when empty, so links of other installations
            // keep it.
            try { if (Directory.Exists(StartMenuDir(o)) && !Directory.EnumerateFileSystemEntries(StartMenuDir(o)).Any()) Directory.Delete(StartMenuDir(o)); } catch { }

            if (o.Registry) { try { Registry.CurrentUser.DeleteSubKeyTree(RegKey, false); } catch { } }

            progress(0.5, Localizer.Translate("Entferne Programmdateien …"));
            string self = Process.GetCurrentProcess().MainModule.FileName;
            // True when the uninstaller runs as uninstall.exe from the folder being removed; its
            // own file cannot be deleted while it runs.
            bool selfInside = self.StartsWith(o.Dir.TrimEnd('\\') + @"\", StringComparison.OrdinalIgnoreCase);
            foreach (string f in Directory.GetFiles(o.Dir, "*", System.IO.SearchOption.AllDirectories))
            {
                if (selfInside && string.Equals(f, self, StringComparison.OrdinalIgnoreCase)) continue;
                // Attributes are reset so read-only files can be deleted; failures are logged and
                // the loop continues.
                try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); }
                catch (Exception ex) { Log.Write("Nicht löschbar: " + f + " – " + ex.Message); }
            }
            // Longest paths first removes nested folders before their parents; the non-recursive
            // delete fails quietly on folders that still hold files, such as the running
            // executable's.
            foreach (string sub in Directory.GetDirectories(o.Dir, "*", System.IO.SearchOption.AllDirectories).OrderByDescending(x => x.Length))
                try { Directory.Delete(sub, false); } catch { }
            if (selfInside)
            {
                // Der Ordner wird über eine Umgebungsvariable übergeben und erst nach dem Parsen eingesetzt.
                var cmd = new ProcessStartInfo("cmd.exe", "/v:on /c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"!SETUP_REMOVE_DIR!\"") { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden };
                cmd.EnvironmentVariables["SETUP_REMOVE_DIR"] = o.Dir;
                // Started without waiting, so the method returns while cmd is still pausing.
                Process.Start(cmd);
            }
            else { try { Directory.Delete(o.Dir, true); } catch { } }

            // Without KeepData the settings and log folder is deleted too; with it the folder
            // stays for a later install.
            if (!o.KeepData && Directory.Exists(Options.DefaultData))
            {
                progress(0.8, Localizer.Translate("Entferne Einstellungen und Protokoll …"));
                try { Directory.Delete(Options.DefaultData, true); } catch (Exception ex) { Log.Write("Datenordner nicht löschbar: " + ex.Message); }
            }
            progress(1.0, Localizer.Translate("Fertig."));
            Log.Write("Deinstallation abgeschlossen.");
        }

        public static void LaunchApp(Options o)
        {
            string exe = Path.Combine(o.Dir, AppExeRel);
            // Does nothing when the program file is missing.
            if (!File.Exists(exe)) return;
            // Started through the shell with the program folder as working directory, matching the
            // shortcuts.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
            Log.Write("Gestartet: " + exe);
        }
    }
}
