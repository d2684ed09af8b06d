/*
 * Builds self-contained PowerShell scripts for three Intune roles from one template. Build checks
 * the run ID and fills the @@ placeholders with the role, the language, the target list and config
 * as Base64, and the worker gzipped and then Base64-encoded. It then passes the whole text through
 * Ascii so the script holds only ASCII characters. On the device, the script compares the run ID
 * in intune.json with its own. If this run has not started, it deploys the worker and starts it
 * through the scheduled task. It always prints one compressed JSON status line built from
 * intune.json, status.json and the current free space.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace JallaLin.Core;

/// <summary>
/// Erzeugt die PowerShell-Skripte für die Datenträgerbereinigung über Intune: Erkennung (Detection) und Bereinigung (Remediation)
/// einer Intune-Korrektur sowie ein Intune-Plattformskript.
/// Die Skripte arbeiten wie der WinRM-Weg: sie legen den Worker in C:\ProgramData\JallaLin an und starten ihn als SYSTEM über die Aufgabe „JallaLin“;
/// der Worker wird gzip-komprimiert im Skript mitgegeben und dort ausgepackt.
/// Intune übergibt keine Parameter; -TestRoot/-TestInline dienen nur dem Selbsttest.
/// Die Ausgabe (STDOUT) jedes Aufrufs ist eine einzige JSON-Zeile mit höchstens 2000 Zeichen.
/// Als 32-Bit-Prozess gestartet, startet sich das Skript über Sysnative als 64-Bit-PowerShell neu.
/// </summary>
public static class IntuneScripts
{
    /// <summary>
    /// These values are inserted verbatim into $Role, and the script's switch matches 'Detect' and
    /// 'Remediate' literally. Detect exits 1 only when intune.json does not hold this run ID and
    /// the device is a target, which makes Intune run the remediation. Otherwise it exits 0, so a
    /// later status query starts nothing.
    /// </summary>
    public const string RoleDetect = "Detect";
    /// <summary>
    /// Remediate deploys and starts the worker only under the same condition as Detect's exit 1. It
    /// then waits up to 60 seconds and always prints the status and exits 0.
    /// </summary>
    public const string RoleRemediate = "Remediate";
    /// <summary>
    /// Platform has no case of its own in the script's switch; any role other than Detect or
    /// Remediate takes the default branch. That branch deploys unless this run ID already started,
    /// then waits up to 1500 seconds for a final state.
    /// </summary>
    public const string RolePlatform = "Platform";

    /// <summary>
    /// The template hard-codes the same 2000 in Get-Report's length check, so changing one means
    /// changing the other. Get-Report tries five layouts, each smaller than the last: first
    /// sub-steps with 60-character names and 400 characters of detail, last no steps and 80
    /// characters of detail. If none fits, it empties detail and steps.
    /// </summary>
    public const int MaxOutput = 2000;

    /// <summary>Skriptvorlage; die @@-Platzhalter werden per string.Replace ersetzt.</summary>
    private const string Template =
    """
    # IT SB Cleaner – Intune-Geräteskript (@@ROLETEXT@@), Lauf @@RUN@@ – erzeugt von IT SB Cleaner @@VERSION@@
    # Läuft über Intune als SYSTEM (64 Bit) mit demselben Ordner und Task wie der WinRM-Weg: C:\ProgramData\JallaLin, Task „JallaLin“.
    # intune.json: Lauf-ID, Startzeit und freier Platz je Laufwerk vorher. Ausgabe: eine JSON-Zeile mit höchstens 2000 Zeichen
    #   {run, state (idle|running|done|error|cancelled), step, detail, pct, freed, before, after, steps [{n,s,f,u}], reboot, err, at}
    # Erkennung: Exit 1 nur, wenn dieser Lauf auf einem Zielgerät noch nicht gestartet wurde (dann führt Intune die Bereinigung aus),
    #   sonst Exit 0 – eine Statusabfrage startet nichts neu. Bereinigung: bereitstellen, starten, bis 60 s warten, Status ausgeben.
    #   Plattformskript: bereitstellen, starten, bis 25 min warten (Intune bricht nach 30 min ab), Status ausgeben.
    # -TestRoot / -TestInline nur für den Selbsttest der App (anderer Ordner, Worker ohne geplanten Task) – Intune übergibt keine Parameter.
    param([string]$TestRoot, [switch]$TestInline)

    $ErrorActionPreference = 'Stop'
    $ProgressPreference = 'SilentlyContinue'
    $Role      = '@@ROLE@@'
    $RunId     = '@@RUN@@'
    $TargetB64 = '@@TARGETS@@'
    $ConfigB64 = '@@CONFIG@@'
    $WorkerB64 = '@@WORKER@@'
    # Sprache der Status- und Fehlertexte (Sprache der App beim Start des Laufs); deutsche Texte mit Umlauten nur in "…" (siehe Ascii)
    $Lang      = '@@LANG@@'
    function L([string]$De, [string]$En) { if ($Lang -eq 'en') { $En } else { $De } }

    # Intune startet PowerShell je nach Einstellung als 32-Bit-Prozess – dann 64 Bit nachstarten (Ausgabe und Exitcode durchreichen)
    if (-not $TestRoot -and [Environment]::Is64BitOperatingSystem -and -not [Environment]::Is64BitProcess) {
        & (Join-Path $env:windir 'sysnative\WindowsPowerShell\v1.0\powershell.exe') -NoProfile -NonInteractive -ExecutionPolicy Bypass -File $PSCommandPath
        exit $LASTEXITCODE
    }
    # Verhindert {"value":[..],"Count":n} bei ConvertTo-Json unter Windows PowerShell 5.1
    Remove-TypeData -TypeName System.Array -ErrorAction SilentlyContinue

    $TaskName    = 'JallaLin'
    $Root        = if ($TestRoot) { $TestRoot } else { Join-Path $env:ProgramData 'JallaLin' }
    $IntuneFile  = Join-Path $Root 'intune.json'
    $StatusFile  = Join-Path $Root 'status.json'
    $FinalStates = @('done', 'error', 'cancelled')
    $Targets     = @()
    if ($TargetB64) { $Targets = @([Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($TargetB64)) -split "`n" | Where-Object { $_ }) }

    function Read-Shared([string]$Path) {
        if (-not (Test-Path -LiteralPath $Path)) { return '' }
        try {
            $fs = [IO.File]::Open($Path, [IO.FileMode]::Open, [IO.FileAccess]::Read, [IO.FileShare]'ReadWrite, Delete')
            try { (New-Object IO.StreamReader($fs, [Text.Encoding]::UTF8)).ReadToEnd() } finally { $fs.Dispose() }
        } catch { '' }
    }
    function Read-Json([string]$Path) {
        $t = Read-Shared $Path
        if ($t) { try { return ($t | ConvertFrom-Json) } catch { } }
        $null
    }
    function Get-Drives {
        @(Get-CimInstance Win32_LogicalDisk -Filter 'DriveType=3' | ForEach-Object { [ordered]@{ d = [string]$_.DeviceID; free = [int64]$_.FreeSpace; size = [int64]$_.Size } })
    }
    function Get-FreeSum($Drives) {
        $s = [int64]0
        foreach ($x in @($Drives)) { if ($x) { $s += [int64]$x.free } }
        $s
    }
    function Get-TaskState {
        if ($TestInline) { return '' }
        try { [string](Get-ScheduledTask -TaskName $TaskName -ErrorAction Stop).State } catch { '' }
    }
    function Get-RunInfo {
        $i = Read-Json $IntuneFile
        if ($i -and $i.run) { $i } else { $null }
    }
    # Zielgerät dieses Laufs? (Name oder Intune-Geräte-ID) – das Remediation-Skript ist für alle Läufe dasselbe; ein Gerät eines älteren Laufs
    # meldet bei einer Statusabfrage nur seinen Stand und startet nicht den neuen Lauf.
    function Test-Target {
        if (-not $Targets.Count) { return $true }
        $me = @([string]$env:COMPUTERNAME)
        try { $me += [string](Get-ItemProperty -LiteralPath 'HKLM:\SOFTWARE\Microsoft\Provisioning\OMADM\MDMDeviceID' -ErrorAction Stop).DeviceClientId } catch { }
        foreach ($t in $Targets) { if ($me -contains $t.Trim()) { return $true } }
        $false
    }
    function Get-Short([string]$Text, [int]$Max) {
        if ($Text.Length -le $Max) { return $Text }
        $Text.Substring(0, [math]::Max(0, $Max - 3)) + '...'
    }
    # nur ASCII ausgeben (\uXXXX) – Intune speichert die Ausgabe dann unabhängig von der Codepage der Konsole korrekt
    function ConvertTo-Line($Obj) {
        $j = ConvertTo-Json -InputObject $Obj -Compress -Depth 5
        [regex]::Replace($j, '[^\x00-\x7F]', [Text.RegularExpressions.MatchEvaluator] { param($m) '\u{0:x4}' -f [int][char]$m.Value })
    }

    # Status als eine JSON-Zeile (höchstens 2000 Zeichen)
    function Get-Report {
        $o = [ordered]@{ run = ''; state = 'idle'; step = ''; detail = ''; pct = 0; freed = [int64]0; before = [int64]0; after = [int64]0
                         steps = @(); reboot = $false; err = ''; at = [DateTime]::UtcNow.ToString('yyyy-MM-ddTHH:mm:ssZ') }
        $o.after = Get-FreeSum @(Get-Drives)
        $all = @()
        $info = Get-RunInfo
        if ($info) {
            $o.run = [string]$info.run
            $o.before = Get-FreeSum @($info.before)
            $o.freed = $o.after - $o.before
            $st = Read-Json $StatusFile
            if ($info.err) { $o.state = 'error'; $o.step = (L "Fehler" "Error"); $o.err = [string]$info.err }
            elseif ($st) {
                $o.state = switch ([string]$st.State) { 'Done' { 'done' } 'Error' { 'error' } 'Cancelled' { 'cancelled' } default { 'running' } }
                $o.step = [string]$st.Step
                $o.detail = [string]$st.Detail
                $o.err = [string]$st.Error
                $o.reboot = [bool]$st.RebootPending
                $cnt = [int]$st.StepCount; $idx = [int]$st.StepIndex; $p = [double]$st.Percent
                if ($FinalStates -contains $o.state) { $o.pct = 100 }
                elseif ($cnt -gt 0 -and $idx -gt 0) {
                    $frac = if ($p -ge 0) { $p / 100 } else { 0.5 }
                    $o.pct = [int][math]::Min(99, (($idx - 1) + $frac) / $cnt * 100)
                }
                $all = @($st.Steps | Where-Object { $_ })
            } else { $o.state = 'running'; $o.step = (L "Worker startet" "Worker starting") }

            if (-not $TestInline) {
                $task = Get-TaskState
                # Task beendet, ohne dass der Worker fertig gemeldet hat (Ausführungsrichtlinie, Virenscanner, Absturz)
                if ($o.state -eq 'running' -and $task -notin 'Running', 'Queued') {
                    $age = 0
                    try { $age = ((Get-Date) - [datetime]::Parse([string]$info.started)).TotalMinutes } catch { }
                    if ($age -ge 3) {
                        $code = ''
                        try { $code = (L " (Task-Ergebnis 0x{0:X8})" " (task result 0x{0:X8})") -f ([int64](Get-ScheduledTaskInfo -TaskName $TaskName -ErrorAction Stop).LastTaskResult -band 0xFFFFFFFF) } catch { }
                        $o.state = 'error'
                        $o.err = L "Der Worker wurde unerwartet beendet$code – siehe worker.log in $Root." "The worker ended unexpectedly$code – see worker.log in $Root."
                    }
                }
                # abgeschlossen: temporären Task entfernen (wie der WinRM-Weg nach der Nachher-Messung)
                if ($FinalStates -contains $o.state -and $task -and $task -notin 'Running', 'Queued') {
                    Unregister-ScheduledTask -TaskName $TaskName -Confirm:$false -ErrorAction SilentlyContinue
                }
            }
        }
        # kürzen: erst Unterschritte weglassen, dann Namen kürzen, dann Schritte begrenzen bzw. weglassen
        $detail = $o.detail; $err = $o.err; $step = $o.step
        foreach ($lv in @(@(1, 60, 400, 99), @(0, 60, 300, 99), @(0, 28, 200, 99), @(0, 18, 120, 10), @(0, 0, 80, 0))) {
            $o.step = Get-Short $step 100
            $o.detail = Get-Short $detail $lv[2]
            $o.err = Get-Short $err ([math]::Max(200, $lv[2]))
            $rows = New-Object System.Collections.Generic.List[object]
            foreach ($s in $all) {
                if ($lv[1] -le 0 -or $rows.Count -ge $lv[3]) { break }
                if ($s.Sub -and -not $lv[0]) { continue }
                $r = [ordered]@{ n = (Get-Short ([string]$s.Name) $lv[1]); s = [string]$s.Status; f = [int64]$s.FreedBytes }
                if ($s.Sub) { $r.u = 1 }
                $rows.Add($r)
            }
            $o['steps'] = $rows.ToArray()   # nicht $o.steps = @($rows): PowerShell 5.1 meldet dort „Argumenttypen stimmen nicht überein“
            $line = ConvertTo-Line $o
            if ($line.Length -le 2000) { return $line }
        }
        $o.detail = ''; $o.err = Get-Short $err 300; $o.steps = @()
        ConvertTo-Line $o
    }

    function Expand-Worker {
        $ms = New-Object IO.MemoryStream(, [Convert]::FromBase64String($WorkerB64))
        $gz = New-Object IO.Compression.GZipStream($ms, [IO.Compression.CompressionMode]::Decompress)
        $rd = New-Object IO.StreamReader($gz, [Text.Encoding]::UTF8)
        try { $rd.ReadToEnd() } finally { $rd.Dispose() }
    }

    # Worker bereitstellen und als SYSTEM starten – wie CleanerEngine.ps1 ($deploySb). Läuft der Task schon (z. B. eine Bereinigung über WinRM),
    # wird sie übernommen statt ersetzt.
    function Start-Cleanup {
        $enc = New-Object Text.UTF8Encoding $true
        if ($TestRoot) { $null = New-Item -ItemType Directory -Force -Path $Root }
        else {
            # Reste der früheren Version (Ordner/Task ADDiskCleanup), sofern dort nichts mehr läuft
            $old = Get-ScheduledTask -TaskName 'ADDiskCleanup' -ErrorAction SilentlyContinue
            if ($old -and [string]$old.State -ne 'Running') {
                Unregister-ScheduledTask -TaskName 'ADDiskCleanup' -Confirm:$false -ErrorAction SilentlyContinue
                Remove-Item -LiteralPath (Join-Path $env:ProgramData 'ADDiskCleanup') -Recurse -Force -ErrorAction SilentlyContinue
            }
            # Ordner nur für SYSTEM und Administratoren; gehört er jemand anderem, wird er neu angelegt
            $sys = New-Object Security.Principal.SecurityIdentifier 'S-1-5-18'
            $adm = New-Object Security.Principal.SecurityIdentifier 'S-1-5-32-544'
            $me  = [Security.Principal.WindowsIdentity]::GetCurrent().User
            if (Test-Path -LiteralPath $Root) {
                $owner = (Get-Acl -LiteralPath $Root).GetOwner([Security.Principal.SecurityIdentifier])
                if (-not ($owner.Equals($sys) -or $owner.Equals($adm) -or $owner.Equals($me))) { Remove-Item -LiteralPath $Root -Recurse -Force }
            }
            $acl = New-Object Security.AccessControl.DirectorySecurity
            $acl.SetAccessRuleProtection($true, $false)
            foreach ($sid in $sys, $adm) {
                $acl.AddAccessRule((New-Object Security.AccessControl.FileSystemAccessRule($sid, 'FullControl', 'ContainerInherit,ObjectInherit', 'None', 'Allow')))
            }
            if (Test-Path -LiteralPath $Root) { (Get-Item -LiteralPath $Root -Force).SetAccessControl($acl) }
            else { $null = [IO.Directory]::CreateDirectory($Root, $acl) }
        }

        $adopt = (Get-TaskState) -eq 'Running'
        $info  = [ordered]@{ run = $RunId; started = (Get-Date).ToString('o'); method = $Role; adopted = $adopt; before = @(Get-Drives); err = '' }
        if (-not $adopt) {
            $worker = Expand-Worker
            # AllSigned/Restricted per Gruppenrichtlinie blockiert den unsignierten Worker trotz -ExecutionPolicy Bypass
            $policy = ''
            try { $policy = [string](Get-ExecutionPolicy -Scope MachinePolicy) } catch { }
            if ($policy -in 'AllSigned', 'Restricted' -and $worker -notmatch '# SIG # Begin signature block') {
                $info.err = L "Eine Gruppenrichtlinie erzwingt die PowerShell-Ausführungsrichtlinie $policy – der unsignierte Worker würde blockiert, es wurde nichts gestartet." "A Group Policy enforces the PowerShell execution policy $policy – the unsigned worker would be blocked, nothing was started."
            } else {
                if (Test-Path -LiteralPath "$Root\worker.log") { Move-Item -LiteralPath "$Root\worker.log" -Destination "$Root\worker.prev.log" -Force }
                Remove-Item -LiteralPath "$Root\cancel.flag", "$Root\dism.out" -Force -ErrorAction SilentlyContinue
                [IO.File]::WriteAllText("$Root\worker.ps1", $worker, $enc)
                [IO.File]::WriteAllText("$Root\config.json", [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($ConfigB64)), $enc)
                [IO.File]::WriteAllText($StatusFile, ('{"State":"Queued","Step":"' + (L "Worker startet" "Worker starting") + '","Detail":"","Percent":-1,"StepIndex":0,"StepCount":0,"Steps":[]}'), $enc)
            }
        }
        [IO.File]::WriteAllText($IntuneFile, (ConvertTo-Json -InputObject $info -Compress -Depth 4), $enc)
        if ($adopt -or $info.err) { return }

        $ps  = Join-Path $env:windir 'System32\WindowsPowerShell\v1.0\powershell.exe'
        $arg = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File `"$Root\worker.ps1`""
        if ($TestInline) { $null = Start-Process -FilePath $ps -ArgumentList $arg -WindowStyle Hidden -PassThru; return }
        $action    = New-ScheduledTaskAction -Execute $ps -Argument $arg
        $principal = New-ScheduledTaskPrincipal -UserId 'SYSTEM' -LogonType ServiceAccount -RunLevel Highest
        $settings  = New-ScheduledTaskSettingsSet -ExecutionTimeLimit (New-TimeSpan -Hours 12) -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -MultipleInstances IgnoreNew
        Register-ScheduledTask -TaskName $TaskName -Action $action -Principal $principal -Settings $settings `
                               -Description (L "IT SB Cleaner – Datenträgerbereinigung über Intune (temporär, wird nach Abschluss entfernt)" "IT SB Cleaner – disk cleanup via Intune (temporary, removed when finished)") -Force | Out-Null
        Start-ScheduledTask -TaskName $TaskName
    }

    # bis zu $Seconds warten, bis der Worker fertig meldet (oder der Task ohne Ergebnis endet)
    function Wait-Final([int]$Seconds) {
        $t0 = Get-Date
        while (((Get-Date) - $t0).TotalSeconds -lt $Seconds) {
            $info = Get-RunInfo
            if (-not $info -or $info.err) { return }
            $st = Read-Json $StatusFile
            if ($st -and @('Done', 'Error', 'Cancelled') -contains [string]$st.State) { return }
            if (-not $TestInline -and ((Get-Date) - $t0).TotalSeconds -gt 200 -and (Get-TaskState) -notin 'Running', 'Queued') { return }
            Start-Sleep -Seconds 2
        }
    }

    try {
        $info = Get-RunInfo
        $started = [bool]($info -and [string]$info.run -eq $RunId)
        switch ($Role) {
            'Detect' {
                $pending = (-not $started) -and (Test-Target)
                Write-Output (Get-Report)
                if ($pending) { exit 1 }
                exit 0
            }
            'Remediate' {
                if ((-not $started) -and (Test-Target)) { Start-Cleanup; Wait-Final 60 }
                Write-Output (Get-Report)
                exit 0
            }
            default {
                if (-not $started) { Start-Cleanup }
                Wait-Final 1500
                Write-Output (Get-Report)
                exit 0
            }
        }
    } catch {
        $o = [ordered]@{ run = $RunId; state = 'error'; step = (L "Fehler" "Error"); detail = ''; pct = 0; freed = 0; before = 0; after = 0; steps = @(); reboot = $false
                         err = (Get-Short ($Role + ': ' + $_.Exception.Message + (L " (Zeile " " (line ") + $_.InvocationInfo.ScriptLineNumber + ')') 600); at = [DateTime]::UtcNow.ToString('yyyy-MM-ddTHH:mm:ssZ') }
        Write-Output (ConvertTo-Line $o)
        exit 0
    }
    """;

    /// <summary>Erkennungsskript für Intune (Detection-Skript einer Intune-Korrektur); die erste und einzige Ausgabezeile ist der Status.</summary>
    public static string Detection(string runId, IEnumerable<string> targets, string? lang = null) =>
        Build(RoleDetect, runId, targets, null, null, lang);

    /// <summary>Bereinigungsskript für Intune (Remediation-Skript einer Intune-Korrektur, parameterfrei): startet den Worker je Gerät und meldet den Stand.</summary>
    public static string Remediation(string runId, string cfgJson, string workerCode, IEnumerable<string> targets, string? lang = null) =>
        Build(RoleRemediate, runId, targets, cfgJson ?? "{}", workerCode, lang);

    /// <summary>Skript für ein Intune-Plattformskript: Worker bereitstellen, starten, bis 25 min warten und den Stand melden.</summary>
    public static string Platform(string runId, string cfgJson, string workerCode, string? lang = null) =>
        Build(RolePlatform, runId, null, cfgJson ?? "{}", workerCode, lang);

    /// <summary>Skript als UTF-8-Text → Base64 (zum Einfügen im Intune-Portal bzw. in den Graph-Aufruf).</summary>
    public static string ToBase64(string script) => Convert.ToBase64String(Encoding.UTF8.GetBytes(script));

    /// <summary>Der Cleaner-Worker (unverändert) aus dem App-Ordner bzw. darüber.</summary>
    public static string ReadWorker() =>
        File.ReadAllText(Paths.Find("DiskCleanupWorker.ps1") ?? throw new InvalidOperationException(Lang.T("DiskCleanupWorker.ps1 wurde nicht gefunden (wird im Programmordner und darüber gesucht).")));

    /// <summary>Prüft die Lauf-Kennung (Buchstaben, Ziffern, - und _, bis 40 Zeichen).</summary>
    public static bool ValidRunId(string? runId) =>
        !string.IsNullOrEmpty(runId) && runId.Length <= 40 && Regex.IsMatch(runId, "^[A-Za-z0-9_-]+$");

    /// <summary>
    /// Detection passes null config and worker, so $ConfigB64 and $WorkerB64 stay empty; that is
    /// harmless because the Detect branch never calls Start-Cleanup. Null or empty targets leave
    /// $TargetB64 empty, and Test-Target then treats every device as a target.
    /// </summary>
    private static string Build(string role, string runId, IEnumerable<string>? targets, string? cfgJson, string? worker, string? lang = null)
    {
        // The run ID is pasted unescaped into single-quoted PowerShell literals and the header
        // comment, so only letters, digits, - and _ may reach the template; for example, a value
        // containing a quote is rejected here.
        if (!ValidRunId(runId))
        {
            // This throws before any replacement happens; the rejected value is appended as is,
            // also when it is null or longer than 40 characters.
            throw new ArgumentException(Lang.T("Ungültige Lauf-ID (erlaubt: Buchstaben, Ziffern, - und _, höchstens 40 Zeichen): ") + runId);
        }
        // Any value other than "en" falls back to "de", including a null Lang.Code; the script's L
        // function likewise returns the English text only for 'en'.
        lang = (lang ?? Lang.Code) == "en" ? "en" : "de";
        // This text only appears in the template's header comment line, and any role that is not
        // Detect or Remediate is labelled as a platform script.
        string roleText = role == RoleDetect ? "Erkennung" : role == RoleRemediate ? "Bereinigung" : "Plattformskript";
        // Blank entries are dropped, and the rest are trimmed, deduplicated ignoring case and
        // joined with \n to match the script's split on the newline character. For example, [" PC1
        // ", "pc1", "", "PC2"] becomes "PC1\nPC2". An empty result leaves @@TARGETS@@ empty
        // instead of encoding an empty string.
        string targetText = string.Join('\n', (targets ?? []).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase));
        // Targets and config travel as Base64 of UTF-8, so newlines, quotes and non-ASCII
        // characters cannot break the single-quoted literals they land in. App.Version and lang
        // are inserted raw. Replace fills every occurrence, so @@RUN@@ is set both in the header
        // and in $RunId.
        string script = Template.Replace("@@ROLETEXT@@", roleText).Replace("@@ROLE@@", role).Replace("@@RUN@@", runId)
                                .Replace("@@VERSION@@", App.Version).Replace("@@LANG@@", lang)
                                .Replace("@@TARGETS@@", targetText.Length == 0 ? "" : Convert.ToBase64String(Encoding.UTF8.GetBytes(targetText)))
                                .Replace("@@CONFIG@@", cfgJson == null ? "" : Convert.ToBase64String(Encoding.UTF8.GetBytes(cfgJson)))
                                .Replace("@@WORKER@@", worker == null ? "" : Gzip(worker));
        // Ascii runs over the finished script; the Base64 payloads are already ASCII and pass
        // through unchanged, so only template text and raw inserted values can be rewritten.
        return Ascii(script);
    }

    /// <summary>
    /// This produces the payload that Expand-Worker in the template reverses: UTF-8 bytes, then
    /// gzip, then Base64. The script decodes the Base64, decompresses with GZipStream and reads the
    /// result as UTF-8.
    /// </summary>
    private static string Gzip(string text)
    {
        using MemoryStream ms = new();
        // leaveOpen keeps ms usable after this block disposes the GZipStream. Disposing writes the
        // final compressed block and the gzip trailer, so ms must only be read after the block
        // ends.
        using (GZipStream gz = new(ms, CompressionLevel.SmallestSize, leaveOpen: true))
        {
            // The encoding has no byte order mark, so the decompressed worker text starts directly
            // with its first character.
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            gz.Write(bytes, 0, bytes.Length);
        }
        // ToArray copies the whole buffer whatever the stream position is, giving the complete
        // gzip stream.
        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>Nur ASCII im Skript: in Kommentarzeilen werden Sonderzeichen umschrieben, sonst als $([char]0xXXXX) eingesetzt.</summary>
    private static string Ascii(string s)
    {
        // The extra capacity covers the expansions: each non-ASCII character in code grows to 15
        // characters, and in comments to up to 3.
        StringBuilder sb = new(s.Length + 256);
        // Splitting on \n alone keeps any \r as an ordinary ASCII character, so CRLF line endings
        // in the template come out unchanged.
        foreach (string line in s.Split('\n'))
        {
            // Only lines whose first non-blank character is # count as comments. A # that follows
            // code on the same line does not, so text after it takes the code-escape path.
            bool comment = line.TrimStart().StartsWith('#');
            foreach (char c in line)
            {
                // ASCII passes unchanged; this covers nearly the whole script, including all
                // Base64 payloads.
                if (c < 128) { sb.Append(c); continue; }
                // A non-ASCII character in code becomes a subexpression that PowerShell evaluates
                // when the line runs; for example, ü (U+00FC) becomes $([char]0x00FC). Such a
                // subexpression is expanded only in double-quoted strings, while in single-quoted
                // strings it would stay literal text.
                if (comment)
                {
                    // Comment text only needs to stay readable: umlauts become two letters,
                    // typographic dashes and quotes their ASCII forms, and any other character a
                    // question mark. For example, "Zurück – fertig" becomes "Zurueck - fertig".
                    sb.Append(c switch { 'ä' => "ae", 'ö' => "oe", 'ü' => "ue", 'Ä' => "Ae", 'Ö' => "Oe", 'Ü' => "Ue", 'ß' => "ss", 'é' => "e", 'è' => "e", 'à' => "a", '–' or '—' => "-", '“' or '”' or '„' => "\"", '‘' or '’' => "'", '…' => "...", '→' => "->", '·' => "-", _ => "?"});
                }
                else sb.Append("$([char]0x").Append(((int)c).ToString("X4")).Append(')');
            }
            // Every line, the last one included, gets a \n here, and the decrement below removes
            // the final one.
            sb.Append('\n');
        }
        // Split always returns at least one element, so at least one \n was appended and the
        // length cannot go below zero, even for an empty script.
        sb.Length--; // letztes Zeilenende
        return sb.ToString();
    }
}
