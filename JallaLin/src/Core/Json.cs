/*
 * Supplies tolerant readers for JSON nodes, a rotating application log and the paths it relies on.
 * The readers return empty or zero values for missing or mistyped keys instead of throwing, and
 * Log writes into Paths.DataDir.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JallaLin.Core
{
    /// <summary>Lesehelfer für JsonNode mit robusten Standardwerten.</summary>
    public static class J
    {
        /// <summary>
        /// A missing key or JSON null gives an empty string and a string is returned as is;
        /// anything else comes back as its JSON text, so the number 3 yields "3".
        /// </summary>
        public static string S(this JsonNode n, string k) { var v = n?[k]; return v == null ? "" : (v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : (v.GetValueKind() == JsonValueKind.Null ? "" : v.ToJsonString())); }
        /// <summary>
        /// Only the literal true counts, so a string "true", the number 1 or a missing key all give
        /// false.
        /// </summary>
        public static bool B(this JsonNode n, string k) { var v = n?[k] as JsonValue; return v != null && v.GetValueKind() == JsonValueKind.True; }
        /// <summary>
        /// Truncates the double toward zero, so 2.9 becomes 2 and a missing key gives 0.
        /// </summary>
        public static long L(this JsonNode n, string k) { return (long)D(n, k); }
        public static double D(this JsonNode n, string k)
        {
            var v = n?[k] as JsonValue;
            if (v == null || v.GetValueKind() != JsonValueKind.Number) return 0;
            double d; if (v.TryGetValue(out d)) return d;
            long l; if (v.TryGetValue(out l)) return l;
            int i; if (v.TryGetValue(out i)) return i;
            // The last resort parses the raw JSON text with the invariant culture, so a decimal
            // point is read the same on every user locale.
            double p; return double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out p) ? p : 0;
        }
        public static bool IsNull(this JsonNode n, string k) { var v = n?[k]; return v == null || v.GetValueKind() == JsonValueKind.Null; }
        /// <summary>
        /// Null elements are skipped, so callers can dereference every item.
        /// </summary>
        public static IEnumerable<JsonNode> A(this JsonNode n, string k) { var a = n?[k] as JsonArray; return a == null ? Enumerable.Empty<JsonNode>() : a.Where(x => x != null); }
    }

    /// <summary>Anwendungsprotokoll (rotierend) im Datenordner.</summary>
    public static class Log
    {
        /// <summary>
        /// Serializes writers from several threads, so rotation and append never overlap.
        /// </summary>
        private static readonly object _lock = new object();
        public static string FilePath { get { return Path.Combine(Paths.DataDir, "JallaLin.log"); } }
        public static void Write(string text)
        {
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss}  {1}", DateTime.Now, text);
            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(Paths.DataDir);
                    var fi = new FileInfo(FilePath);
                    // Above 5 × 1024 × 1024 = 5,242,880 bytes the file replaces any earlier .old
                    // copy, and this line starts a new log.
                    if (fi.Exists && fi.Length > 5 * 1024 * 1024) File.Move(FilePath, FilePath + ".old", true);
                    File.AppendAllText(FilePath, line + Environment.NewLine);
                }
                catch { /* Protokoll darf nie stören */ }
            }
        }
    }

    public static class Paths
    {
        /// <summary>Datenordner in %LOCALAPPDATA%\JallaLin. Abweichend setzbar via DKGCLEANER_DATADIR.</summary>
        public static string DataDir
        {
            get
            {
                var o = Environment.GetEnvironmentVariable("DKGCLEANER_DATADIR");
                return string.IsNullOrEmpty(o) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JallaLin") : o;
            }
        }
        /// <summary>Sucht eine mitgelieferte Datei im Programmordner und bis zu sieben Ordnerebenen darüber.</summary>
        public static string Find(string name)
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            for (int i = 0; i < 8 && d != null; i++, d = d.Parent)
            {
                var p = Path.Combine(d.FullName, name);
                if (File.Exists(p)) return p;
            }
            // Null is returned when no checked folder holds the file, including when the drive
            // root is reached first.
            return null;
        }
    }
}
