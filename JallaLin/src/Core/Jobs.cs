/*
 * The two pieces of a job that do not need a window. Config turns the settings into the worker's
 * config.json, the same for the engine's run command and for the Intune scripts. Apply takes one
 * status message of the engine or of Intune ({name, set, drives, steps}) and writes it into its
 * row: every value of set goes to the ServerItem property of that name, drives become DriveRows
 * and steps StepRows. It reports whether the row's job has ended (final state or unreachable).
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JallaLin.Core;

public static class Jobs
{
    /// <summary>config.json des Workers aus den Einstellungen (Namen wie in Settings).</summary>
    public static JsonObject Config(Settings s) => new()
    {
        ["Categories"] = new JsonArray((s.Categories ?? Catalog.Categories.Where(c => c.Default).Select(c => c.Id).ToList())
                                        .Select(c => (JsonNode?)JsonValue.Create(c)).ToArray()),
        ["Cleanmgr"] = s.Cleanmgr, ["Dism"] = s.Dism, ["ResetBase"] = s.ResetBase,
        ["Temp"] = s.Temp, ["TempDays"] = s.TempDays, ["WuCache"] = s.WuCache,
        ["CleanmgrTimeoutMin"] = s.CleanmgrTimeoutMin, ["CleanmgrIdleMin"] = s.CleanmgrIdleMin,
        ["DismTimeoutMin"] = s.DismTimeoutMin, ["Lang"] = Lang.Code,
    };

    /// <summary>Wendet eine msg-Meldung auf die Zeile an; true, wenn ihr Auftrag damit beendet ist.</summary>
    public static bool Apply(ServerItem row, JsonObject msg)
    {
        if (msg["set"] is JsonObject set)
            foreach (var (k, v) in set)
            {
                var p = typeof(ServerItem).GetProperty(k);
                // Unknown names and init-only properties (Name, Role, …) are left alone.
                if (p?.SetMethod == null || p.SetMethod.ReturnParameter.GetRequiredCustomModifiers().Contains(typeof(IsExternalInit))) continue;
                try { p.SetValue(row, v?.Deserialize(p.PropertyType)); }
                catch (Exception ex) { Log.Write($"Meldung {row.Name}.{k} nicht übernommen: {ex.Message}"); }
            }
        if (msg["drives"] is JsonArray drives)
            row.Drives = drives.Where(d => d != null).Select(d => new DriveRow
            {
                Drive = d!.S("Drive"), Size = d.L("Size"), FreeBeforeBytes = d.L("FreeBefore"),
                FreeAfterBytes = d.IsNull("FreeAfter") ? null : d.L("FreeAfter"),
            }).ToList();
        if (msg["steps"] is JsonArray steps)
            row.Steps = steps.Where(s => s != null).Select(s => new StepRow
            {
                Name = Lang.Known(s!.S("Name")), Status = s.S("Status"), FreedBytes = s.L("FreedBytes"),
                Seconds = (int)s.L("Seconds"), Message = Lang.Known(s.S("Message")), Sub = s.B("Sub"),
            }).ToList();
        return States.IsFinal(row.State) || row.IsOffline;
    }
}
