/*
 * Holds the setup settings and builds them from the command line. Each field starts at a default,
 * and Parse changes only those fields whose switches appear, so arguments only need to name
 * deviations. Unrecognised arguments are returned to the caller for logging instead of being
 * rejected. DefaultDir and DefaultData both sit under the user's local application data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ElreZo
{
    /// <summary>Optionen des Setups aus der Befehlszeile.</summary>
    public sealed class Options
    {
        public static readonly string DefaultDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "IT SB Cleaner");
        public static readonly string DefaultData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JallaLin");

        /// <summary>
        /// Parse normalises this to a full path without a trailing backslash. Main may replace it
        /// with the uninstaller's folder.
        /// </summary>
        public string Dir = DefaultDir;                   // /dir=<Ordner>
        public bool Desktop = true;                       // /nodesktop
        public bool StartMenu = true;                     // /nostartmenu
        public string ShortcutDir = "";                   // /shortcutdir=<Unterordner im Startmenü>
        public bool Registry = true;                      // /noregistry
        public string Source = "";                        // /source=<Quelle>
        public bool KeepData = true;                      // /uninstall [/purge]
        /// <summary>
        /// Set by /silent, /quiet and /s, and also by /update, which implies silent.
        /// </summary>
        public bool Silent;                               // /silent  /update
        public bool Update;                               // /update
        public bool Launch = true;                        // /nolaunch
        public int WaitSeconds = 60;                      // /wait=<Sekunden>
        public bool Uninstall;                            // /uninstall

        /// <summary>Liest die Befehlszeile, unbekannte Optionen landen in <paramref name="unknown"/> (nie verwerfen).</summary>
        public static Options Parse(string[] args, out List<string> unknown)
        {
            var o = new Options();
            unknown = new List<string>();
            foreach (var a0 in args)
            {
                var a = a0.Trim();
                string k = a, v = "";
                // Only the first '=' splits key from value, and only when it is not the first
                // character. So /dir=C:\a=b yields the value C:\a=b, a bare switch keeps an empty
                // value, and an argument like =x lands in unknown.
                int eq = a.IndexOf('=');
                if (eq > 0) { k = a.Substring(0, eq); v = a.Substring(eq + 1).Trim('"'); }
                // Keys compare case-insensitively, and a later repeat of a switch overwrites an
                // earlier one.
                switch (k.ToLowerInvariant())
                {
                    // These two keys are listed only so they are not reported as unknown.
                    case "/render": break; // intern, der Wert wird in Main gelesen
                    case "/lang": break; // Sprache wird vorab über Localizer.Init festgelegt
                    case "/silent": case "/quiet": case "/s": o.Silent = true; break;
                    case "/update": o.Update = true; o.Silent = true; break;
                    case "/source": o.Source = v; break;
                    case "/uninstall": o.Uninstall = true; break;
                    case "/dir": o.Dir = v; break;
                    case "/nodesktop": o.Desktop = false; break;
                    case "/nostartmenu": o.StartMenu = false; break;
                    case "/shortcutdir": o.ShortcutDir = v; break;
                    case "/noregistry": o.Registry = false; break;
                    case "/nolaunch": o.Launch = false; break;
                    case "/purge": o.KeepData = false; break;
                    // A missing or unparsable number makes TryParse store 0, replacing the default
                    // of 60.
                    case "/wait": int.TryParse(v, out o.WaitSeconds); break;
                    default: unknown.Add(a); break;
                }
            }
            // Environment variables are expanded, and the path is made absolute against the
            // current directory, which Main has already set to the temp folder. A trailing
            // backslash is then removed. An empty /dir= makes GetFullPath throw, and Main reports
            // that as an invalid command line.
            o.Dir = Path.GetFullPath(Environment.ExpandEnvironmentVariables(o.Dir)).TrimEnd('\\');
            return o;
        }
    }
}
