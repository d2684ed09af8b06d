/*
 * Writes a one-line report into the given folder saying that the Intune self-test is unavailable
 * in this build, and returns 1.
 */
using System.IO;

namespace JallaLin.Core;

/// <summary>
/// Selbsttest des Intune-Wegs; in diesem Build nur ein Hinweis, dass er nicht verfügbar ist.
/// </summary>
public static class IntuneSelfTest
{
    /// <summary>Schreibt intune_selftest.txt in den angegebenen Ordner und liefert 1 (Selbsttest nicht verfügbar).</summary>
    public static async Task<int> Run(string dir)
    {
        dir = Path.GetFullPath(dir);
        Directory.CreateDirectory(dir);

        List<string> lines = [];
        int fail = 0;
        // Case formats each check as a padded OK or FEHLER line, with " – info" when info is given,
        // and counts failures.
        void Case(string what, bool ok, string info = "") { lines.Add((ok ? "OK     " : "FEHLER ") + what + (info.Length == 0 ? "" : " – " + info)); if (!ok) fail++; }

        Case("Selbsttest nur im Debug-Build (DKGCLEANER_GRAPH_BASE / DKGCLEANER_INTUNE_FAKETOKEN)", false);

        File.WriteAllLines(Path.Combine(dir, "intune_selftest.txt"), lines);
        // Returns 1 whatever fail holds; the only recorded check is always a failure.
        return 1;
    }
}
