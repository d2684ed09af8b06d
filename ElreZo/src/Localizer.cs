/*
 * Chooses whether the setup shows German or English, and maps German interface texts to English.
 * Init must run first. It takes the last /lang= argument, then falls back to a Language value
 * found in settings.json under Options.DefaultData, and finally to the system UI language. It
 * stores the result in Code and sets the UI culture for the current thread and for threads created
 * later. Translate and FormatText both read the shared Code, and they return the German text
 * unchanged while it is German or when a text has no entry. The German strings themselves are the
 * keys into the En table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;

namespace ElreZo
{
    // Sprache des Setups (Deutsch/Englisch).
    // Die Schlüssel im Code sind die deutschen Texte; die englischen
    // Übersetzungen stehen in der Tabelle unten.
    public static class Localizer
    {
        /// <summary>
        /// This is an exact, case-sensitive comparison. It only becomes true once Init has stored
        /// "en", because Init always lowercases the value before storing it.
        /// </summary>
        public static bool IsEn { get { return Code == "en"; } }

        /// <summary>
        /// Only Init can change this. Until Init runs it stays "de", so Translate returns every
        /// text in German. After Init it always holds either "de" or "en".
        /// </summary>
        public static string Code { get; private set; } = "de";

        // Reihenfolge wählen: /lang=de|en beim Aufruf (vom Setup weitergereicht) ->
        // Sprachschlüssel der bereits installierten Version (settings.json, deckt
        // automatische Updates aus dem laufenden Programm ab) -> Sprache des Systems
        // (Deutsch, sonst Englisch).
        public static void Init(string[] args)
        {
            // Null means no choice has been made yet. Each fallback stage below runs only while
            // lang is still neither "de" nor "en".
            string lang = null;
            // The args array must not be null, or the foreach throws. Every /lang= argument is
            // read, so the last one wins: "/lang=de /lang=en" ends as "en".
            foreach (string a in args)
            {
                // Substring(6) drops the six characters of "/lang=", and the prefix test ignores
                // case. The surrounding quotes are trimmed first, then spaces, then the value is
                // lowercased, so /lang="EN" yields "en". An unknown value such as "fr" is kept for
                // now, but the check below rejects it.
                if (a.StartsWith("/lang=", StringComparison.OrdinalIgnoreCase)) lang = a.Substring(6).Trim('"').Trim().ToLowerInvariant();
            }
            // This catches null, empty and unsupported values alike, and hands them to the
            // settings-file lookup.
            if (lang != "de" && lang != "en")
            {
                // The empty catch swallows any failure while building the path or reading the
                // file. In that case lang stays unset and the system language decides instead.
                try
                {
                    // Only the file name settings.json is fixed here. The folder comes from
                    // Options.DefaultData.
                    string s = System.IO.Path.Combine(Options.DefaultData, "settings.json");
                    // The raw text is scanned with a regex instead of being parsed as JSON. Only
                    // the first "Language": "de"/"en" pair counts, whitespace around the colon is
                    // allowed, and case is ignored, so "language" : "EN" also matches. A missing
                    // file gives Match.Empty, whose Success is false.
                    Match m = System.IO.File.Exists(s) ? Regex.Match(System.IO.File.ReadAllText(s), "\"Language\"\\s*:\\s*\"(de|en)\"", RegexOptions.IgnoreCase) : Match.Empty;
                    // The value is lowercased because IgnoreCase lets "EN" or "De" match, while
                    // the later checks and IsEn compare exact lowercase strings.
                    if (m.Success) lang = m.Groups[1].Value.ToLowerInvariant();
                }
                catch { }
            }
            if (lang != "de" && lang != "en")
            {
                // TwoLetterISOLanguageName is "de" for every German culture, such as de-AT or
                // de-CH. Any other system language, for example French, selects English.
                lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "de" : "en";
            }
            // Code is written only once the final choice is made, so any Translate call before
            // this line still sees "de".
            Code = lang;
            // A fixed culture is used per language whatever the user's region is, so an Austrian
            // system with German chosen still gets de-DE.
            CultureInfo ci = CultureInfo.GetCultureInfo(IsEn ? "en-US" : "de-DE");
            // This sets the UI culture for threads started afterwards. It does not affect a thread
            // that is already running, which is why the next line sets the calling thread
            // directly.
            CultureInfo.DefaultThreadCurrentUICulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;
        }

        /// <summary>
        /// Returns the input unchanged when German is active, when the input is null, or when the
        /// table has no entry. Lookup is exact and ordinal, so spacing and punctuation must match a
        /// key: "Noch aktiv: " and "Noch aktiv:" are separate entries.
        /// </summary>
        public static string Translate(string de)
        {
            string en;
            if (!IsEn || de == null || !En.TryGetValue(de, out en)) return de;
            return en;
        }

        /// <summary>
        /// The text is translated before formatting, so the English entries must keep the same
        /// placeholder numbers as their German keys. The invariant culture fixes how numbers are
        /// written whatever the UI culture is. As a worked case in English, "Entpacke {0} von {1}
        /// Dateien …" with 3 and 10 gives "Extracting 3 of 10 files …". A placeholder index beyond
        /// the supplied arguments makes string.Format throw a FormatException.
        /// </summary>
        public static string FormatText(string de, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, Translate(de), args);
        }

        /// <summary>
        /// The table is keyed by the exact German text with an ordinal, case-sensitive comparer.
        /// Because it is filled with index initializers, a repeated key would silently overwrite
        /// the earlier entry rather than throw. The table is built once when the class is first
        /// used and is only read afterwards. Some values escape quotes as \" where the German key
        /// uses „“, and that difference is intended text.
        /// </summary>
        static readonly Dictionary<string, string> En = new Dictionary<string, string>(StringComparer.Ordinal)
                                                        {
                                                            ["Datenträgerbereinigung für Windows-Server und -Clients"] = "Disk cleanup for Windows servers and clients",
                                                            ["Symbol auf dem Desktop"] = "Desktop shortcut",
                                                            ["Eintrag im Startmenü (Ordner „IT SB“)"] = "Start menu entry (folder “IT SB”)",
                                                            ["Nach der Installation starten"] = "Start after installation",
                                                            ["Aktualisieren"] = "Update",
                                                            ["Installieren"] = "Install",
                                                            ["Datenträgerbereinigung (cleanmgr, DISM, Temp-Dateien) für Windows-Server und -Clients aus dem Active Directory und Intune – mit Status und Vorher/Nachher-Vergleich."] = "Disk cleanup (cleanmgr, DISM, temp files) for Windows servers and clients from Active Directory and Intune – with live status and a before/after comparison.",
                                                            ["Version {0} ist bereits installiert – wird neu installiert (Einstellungen bleiben erhalten)."] = "Version {0} is already installed – it will be reinstalled (settings are kept).",
                                                            ["Installiert ist Version {0} – wird auf {1} aktualisiert (Einstellungen bleiben erhalten)."] = "Version {0} is installed – it will be updated to {1} (settings are kept).",
                                                            ["Installiert ist die neuere Version {0} – sie wird durch die ältere Version {1} ersetzt (Einstellungen bleiben erhalten)."] = "The newer version {0} is installed – it will be replaced by the older version {1} (settings are kept).",
                                                            ["Installationsordner"] = "Installation folder",
                                                            ["Ordner für das Programm wählen"] = "Choose the folder for the program",
                                                            ["Nur für Ihr Benutzerkonto, keine Administratorrechte nötig. Einstellungen und Protokoll liegen getrennt in {0} und bleiben bei Updates und Deinstallation erhalten."] = "For your user account only, no administrator rights needed. Settings and log are kept separately in {0} and are preserved on updates and uninstallation.",
                                                            ["Programm schliessen"] = "Close program",
                                                            ["Abbrechen"] = "Cancel",
                                                            ["Mit der Installation akzeptieren Sie die {0} von {1}."] = "By installing, you accept the {0} of {1}.",
                                                            ["AGB"] = "terms and conditions",
                                                            ["Dieses Setup enthält kein Programmpaket."] = "This setup contains no program package.",
                                                            ["{0} ist geöffnet. Zum Aktualisieren muss das Programm geschlossen werden – Einstellungen bleiben erhalten."] = "{0} is open. The program must be closed for the update – settings are kept.",
                                                            ["{0} ist geöffnet. Für die Installation muss das Programm geschlossen werden – Einstellungen bleiben erhalten."] = "{0} is open. The program must be closed for the installation – settings are kept.",
                                                            ["Die Engine von {0} läuft noch (ohne Programmfenster). Sie wird für das Aktualisieren beendet."] = "The engine of {0} is still running (without a program window). It will be stopped for the update.",
                                                            ["Die Engine von {0} läuft noch (ohne Programmfenster). Sie wird für die Installation beendet."] = "The engine of {0} is still running (without a program window). It will be stopped for the installation.",
                                                            ["Programm wird geschlossen …"] = "Closing program …",
                                                            ["{0} hat sich nicht geschlossen – vermutlich ist dort noch ein Dialog offen oder es laufen noch Aufträge."] = "{0} did not close – probably a dialog is still open or jobs are still running.",
                                                            ["Beenden erzwingen? Bereinigungen auf den Servern laufen als geplanter Task weiter, nur die Überwachung endet; Einstellungen bleiben erhalten."] = "Force it to quit? Cleanups on the servers continue as a scheduled task, only the monitoring ends; settings are kept.",
                                                            ["Bitte das Programm schliessen und dann erneut versuchen."] = "Please close the program and try again.",
                                                            ["Programm geschlossen."] = "Program closed.",
                                                            ["Noch aktiv: "] = "Still running: ",
                                                            ["Ungültiger Ordner: "] = "Invalid folder: ",
                                                            ["{0} ist geöffnet und muss für die Installation geschlossen werden."] = "{0} is open and must be closed for the installation.",
                                                            ["Jetzt schliessen? Bereinigungen auf den Servern laufen als geplanter Task weiter, nur die Überwachung endet; Einstellungen bleiben erhalten."] = "Close it now? Cleanups on the servers continue as a scheduled task, only the monitoring ends; settings are kept.",
                                                            ["Bitte das Programm schliessen und dann erneut auf „{0}“ klicken."] = "Please close the program and then click \"{0}\" again.",
                                                            ["Installation abgeschlossen."] = "Installation complete.",
                                                            [" Das Symbol liegt auf dem Desktop."] = " The shortcut is on the desktop.",
                                                            ["Starten"] = "Start",
                                                            ["Fertig"] = "Done",
                                                            ["Schliessen"] = "Close",
                                                            ["Fehler: {0}  (Protokoll: {1})"] = "Error: {0}  (log: {1})",
                                                            ["Ungültige Befehlszeile: "] = "Invalid command line: ",
                                                            ["Das Update auf Version {0} ist fehlgeschlagen. Die bisherige Version bleibt installiert."] = "The update to version {0} failed. The previous version remains installed.",
                                                            ["Protokoll: "] = "Log: ",
                                                            ["{0} von diesem Computer entfernen?"] = "Remove {0} from this computer?",
                                                            ["Einstellungen und Protokoll behalten?"] = "Keep settings and log?",
                                                            ["Ja = behalten (empfohlen; bei einer späteren Installation wieder verfügbar)"] = "Yes = keep (recommended; available again after a later installation)",
                                                            ["Nein = ebenfalls löschen"] = "No = delete them as well",
                                                            ["Ordner: "] = "Folder: ",
                                                            ["{0} ist geöffnet und muss für die Deinstallation geschlossen werden."] = "{0} is open and must be closed for the uninstallation.",
                                                            ["Jetzt schliessen?"] = "Close it now?",
                                                            ["Das Programm hat sich nicht geschlossen (offener Dialog oder laufende Aufträge)."] = "The program did not close (open dialog or running jobs).",
                                                            ["Beenden erzwingen? Bereinigungen auf den Servern laufen als geplanter Task weiter."] = "Force it to quit? Cleanups on the servers continue as a scheduled task.",
                                                            ["Noch aktiv:"] = "Still running:",
                                                            ["{0} wurde entfernt."] = "{0} has been removed.",
                                                            ["Einstellungen und Protokoll sind erhalten geblieben."] = "Settings and log have been kept.",
                                                            ["Programm (PID {0})"] = "Program (PID {0})",
                                                            ["Engine (PID {0})"] = "Engine (PID {0})",
                                                            ["Warte, bis {0} geschlossen ist …"] = "Waiting for {0} to close …",
                                                            ["Warte, bis das Programm beendet ist: "] = "Waiting for the program to exit: ",
                                                            ["Dieses Setup enthält kein Programmpaket (payload.zip fehlt beim Bauen)."] = "This setup contains no program package (payload.zip missing at build time).",
                                                            ["{0} läuft noch. Bitte schliessen und das Setup erneut starten."] = "{0} is still running. Please close it and start the setup again.",
                                                            ["Ungültiger Pfad im Paket: "] = "Invalid path in package: ",
                                                            ["Entpacke {0} von {1} Dateien …"] = "Extracting {0} of {1} files …",
                                                            ["Übernehme neue Programmdateien …"] = "Applying new program files …",
                                                            ["Die Programmdateien konnten nicht ersetzt werden (Datei in Benutzung?). Der bisherige Stand bleibt erhalten."] = "The program files could not be replaced (file in use?). The previous version is kept.",
                                                            ["Lege Verknüpfungen an …"] = "Creating shortcuts …",
                                                            ["Fertig."] = "Done.",
                                                            ["{0} deinstallieren"] = "Uninstall {0}",
                                                            ["{0} entfernen (Einstellungen bleiben erhalten)"] = "Remove {0} (settings are kept)",
                                                            ["Im Ordner {0} ist keine Installation (installed.json fehlt)."] = "There is no installation in the folder {0} (installed.json missing).",
                                                            ["{0} läuft noch. Bitte schliessen und erneut versuchen."] = "{0} is still running. Please close it and try again.",
                                                            ["Entferne Verknüpfungen …"] = "Removing shortcuts …",
                                                            ["Entferne Programmdateien …"] = "Removing program files …",
                                                            ["Entferne Einstellungen und Protokoll …"] = "Removing settings and log …"
                                                        };
    }
}
