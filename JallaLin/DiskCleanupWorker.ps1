# IT SB Cleaner – Worker der Datenträgerbereinigung (Windows PowerShell 5.1)
# Läuft als SYSTEM über den geplanten Task „JallaLin“ in C:\ProgramData\JallaLin; bereitgestellt von CleanerEngine.ps1 (WinRM)
# bzw. von den Intune-Skripten (Core/IntuneScripts.cs). Dateien im eigenen Ordner:
#   config.json  {Categories, Cleanmgr, Dism, ResetBase, Temp, TempDays, WuCache, CleanmgrTimeoutMin, CleanmgrIdleMin, DismTimeoutMin, Lang}
#   status.json  {State (Queued|Running|Done|Error|Cancelled), Step, Detail, Percent, StepIndex, StepCount,
#                 Steps [{Name, Status, FreedBytes, Seconds, Message, Sub}], RebootPending, Error} – gelesen von der Engine und Get-Report
#   worker.log   eine Zeile je Aktion; cancel.flag wird zwischen Teilschritten geprüft (DISM wird nicht beendet); dism.out Ausgabe von DISM
# Schrittstatus sind die deutschen Werte, die StepRow.Kind kennt: OK, Läuft, Fehler, Hängt, Teilweise, Zeitüberschreitung, Abgebrochen.

$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
# Verhindert {"value":[..],"Count":n} bei ConvertTo-Json unter Windows PowerShell 5.1
Remove-TypeData -TypeName System.Array -ErrorAction SilentlyContinue

$Dir        = $PSScriptRoot
$StatusFile = Join-Path $Dir 'status.json'
$LogFile    = Join-Path $Dir 'worker.log'
$CancelFile = Join-Path $Dir 'cancel.flag'
$DismOut    = Join-Path $Dir 'dism.out'
$Enc        = New-Object Text.UTF8Encoding $true
$Sage       = 4242   # StateFlags4242 / cleanmgr /sagerun:4242
$VcRoot     = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches'
$Lang       = 'de'
$Cancelled  = $false
$Rows       = New-Object System.Collections.Generic.List[object]
$S = [ordered]@{ State = 'Running'; Step = ''; Detail = ''; Percent = -1; StepIndex = 0; StepCount = 0; Steps = @(); RebootPending = $false; Error = '' }

# Bezeichnungen der cleanmgr-Kategorien wie Catalog.Categories (Core.cs) bzw. deren englische Texte aus LangStrings.cs
$CatLabels = @{
    'Temporary Files' = 'Temporäre Dateien|Temporary files'
    'Temporary Setup Files' = 'Temporäre Setupdateien|Temporary Setup files'
    'Setup Log Files' = 'Setup-Protokolldateien|Setup log files'
    'Windows Upgrade Log Files' = 'Windows-Upgrade-Protokolldateien|Windows upgrade log files'
    'Old ChkDsk Files' = 'Alte CHKDSK-Dateien|Old CHKDSK files'
    'Active Setup Temp Folders' = 'Temporäre Active-Setup-Ordner|Active Setup temporary folders'
    'Downloaded Program Files' = 'Heruntergeladene Programmdateien|Downloaded program files'
    'Internet Cache Files' = 'Temporäre Internetdateien|Temporary Internet files'
    'Offline Pages Files' = 'Offlinewebseiten|Offline webpages'
    'Thumbnail Cache' = 'Miniaturansichten|Thumbnails'
    'D3D Shader Cache' = 'DirectX-Shadercache|DirectX Shader Cache'
    'Delivery Optimization Files' = 'Übermittlungsoptimierungsdateien|Delivery Optimization files'
    'BranchCache' = 'BranchCache|BranchCache'
    'Content Indexer Cleaner' = 'Katalogdateien der Indexerstellung|Content indexer catalog files'
    'Windows Defender' = 'Microsoft Defender (temporäre Dateien)|Microsoft Defender (temporary files)'
    'Windows Error Reporting Files' = 'Windows-Fehlerberichterstattung|Windows Error Reporting'
    'Windows Error Reporting Archive Files' = 'Fehlerberichte – Archiv (Benutzer)|Error reports – archive (user)'
    'Windows Error Reporting Queue Files' = 'Fehlerberichte – Warteschlange (Benutzer)|Error reports – queue (user)'
    'Windows Error Reporting System Archive Files' = 'Fehlerberichte – Archiv (System)|Error reports – archive (system)'
    'Windows Error Reporting System Queue Files' = 'Fehlerberichte – Warteschlange (System)|Error reports – queue (system)'
    'Windows Error Reporting Temp Files' = 'Fehlerberichte – temporäre Dateien|Error reports – temporary files'
    'Feedback Hub Archive log files' = 'Feedback-Hub-Archivprotokolle|Feedback Hub archive logs'
    'Diagnostic Data Viewer database files' = 'Diagnosedatenanzeige-Datenbank|Diagnostic Data Viewer database'
    'System error minidump files' = 'Systemfehler-Minidumps|System error minidump files'
    'System error memory dump files' = 'Systemfehler-Speicherabbild (MEMORY.DMP)|System error memory dump (MEMORY.DMP)'
    'Device Driver Packages' = 'Alte Gerätetreiberpakete|Old device driver packages'
    'Service Pack Cleanup' = 'Service Pack-Sicherungsdateien|Service Pack backup files'
    'Previous Installations' = 'Vorherige Windows-Installation(en)|Previous Windows installation(s)'
    'Upgrade Discarded Files' = 'Beim Upgrade verworfene Dateien|Files discarded by Windows upgrade'
    'Temporary Sync Files' = 'Temporäre Synchronisierungsdateien|Temporary sync files'
    'RetailDemo Offline Content' = 'RetailDemo-Offlineinhalte|RetailDemo offline content'
    'Update Cleanup' = 'Windows Update-Bereinigung|Windows Update Cleanup'
    'Language Pack' = 'Nicht verwendete Sprachressourcen|Unused language resources'
    'Windows ESD installation files' = 'Windows-ESD-Installationsdateien|Windows ESD installation files'
    'User file versions' = 'Dateiversionsverlauf|File History (user file versions)'
    'Recycle Bin' = 'Papierkorb|Recycle Bin'
    'DownloadsFolder' = 'Download-Ordner der Benutzer (!)|Users'' Downloads folders (!)'
}
# Schrittstatus nur für die englische Protokollzeile (status.json behält die deutschen Werte)
$StatusEn = @{ 'OK' = 'OK'; 'Läuft' = 'Running'; 'Fehler' = 'Error'; 'Hängt' = 'Hung'; 'Teilweise' = 'Partial'; 'Zeitüberschreitung' = 'Timed out'; 'Abgebrochen' = 'Cancelled' }

function L([string]$De, [string]$En) { if ($Lang -eq 'en') { $En } else { $De } }
function Write-Log([string]$Text) {
    try { [IO.File]::AppendAllText($LogFile, (Get-Date).ToString('yyyy-MM-dd HH:mm:ss') + '  ' + ($Text -replace '\s*[\r\n]+\s*', ' ') + "`r`n", $Enc) } catch { }
}
# status.json über eine Nebendatei ersetzen – Leser sehen nie eine halbe Datei
function Save-Status {
    $S['Steps'] = $Rows.ToArray()
    $tmp = $StatusFile + '.tmp'
    [IO.File]::WriteAllText($tmp, (ConvertTo-Json -InputObject $S -Depth 5), $Enc)
    $err = ''
    for ($n = 0; $n -lt 20; $n++) {
        try {
            if (Test-Path -LiteralPath $StatusFile) { [IO.File]::Replace($tmp, $StatusFile, [NullString]::Value) } else { Move-Item -LiteralPath $tmp -Destination $StatusFile -Force }
            return
        } catch { $err = $_.Exception.Message; Start-Sleep -Milliseconds 200 }
    }
    Write-Log ('status.json: ' + $err)
}
function Set-Detail([string]$Detail, [double]$Percent = -2) {
    $S.Detail = $Detail
    if ($Percent -ge -1) { $S.Percent = [int]$Percent }
    Save-Status
}
function Test-Cancel { Test-Path -LiteralPath $CancelFile }
# freier Platz aller festen Laufwerke (wie Win32_LogicalDisk DriveType=3)
function Get-Free {
    $s = [int64]0
    foreach ($d in [IO.DriveInfo]::GetDrives()) { try { if ($d.DriveType -eq 'Fixed' -and $d.IsReady) { $s += $d.TotalFreeSpace } } catch { } }
    $s
}
function Get-Span([TimeSpan]$T) { '{0}:{1:00} min' -f [int][math]::Floor($T.TotalMinutes), $T.Seconds }
function New-Row([string]$Name, [string]$Status = 'Läuft', [bool]$Sub = $false) {
    $r = [ordered]@{ Name = $Name; Status = $Status; FreedBytes = [int64]0; Seconds = 0; Message = ''; Sub = $Sub }
    $Rows.Add($r)
    $r
}
function Get-Int($Value, [int]$Default) { if ($null -eq $Value -or "$Value" -eq '') { $Default } else { [int]$Value } }
function Stop-Tree([int]$ProcId) {
    foreach ($c in @(Get-CimInstance Win32_Process -Filter "ParentProcessId=$ProcId" -ErrorAction SilentlyContinue)) { Stop-Process -Id $c.ProcessId -Force -ErrorAction SilentlyContinue }
    Stop-Process -Id $ProcId -Force -ErrorAction SilentlyContinue
}
# Aktivität von cleanmgr und seinen Kindprozessen: CPU-Zeit + E/A-Bytes (ändert sich nichts, hängt er)
function Get-Activity([int]$ProcId) {
    $sum = [double]0
    foreach ($p in @(Get-CimInstance Win32_Process -Filter "ProcessId=$ProcId OR ParentProcessId=$ProcId" -ErrorAction SilentlyContinue)) {
        $sum += [double]$p.KernelModeTime + [double]$p.UserModeTime + [double]$p.ReadTransferCount + [double]$p.WriteTransferCount + [double]$p.OtherTransferCount
    }
    $sum
}
# Dateien unterhalb von $Root löschen, die vor $Limit zuletzt geändert wurden (ohne Verknüpfungen/Junctions zu folgen)
function Remove-OldFiles([string]$Root, [datetime]$Limit) {
    $r = @{ Files = 0; Bytes = [int64]0 }
    $stack = New-Object System.Collections.Stack
    $stack.Push($Root)
    while ($stack.Count) {
        foreach ($i in @(Get-ChildItem -LiteralPath $stack.Pop() -Force -ErrorAction SilentlyContinue)) {
            if ($i.Attributes -band [IO.FileAttributes]::ReparsePoint) { continue }
            if ($i.PSIsContainer) { $stack.Push($i.FullName); continue }
            if ($i.LastWriteTime -ge $Limit) { continue }
            try { $len = $i.Length; Remove-Item -LiteralPath $i.FullName -Force -ErrorAction Stop; $r.Files++; $r.Bytes += $len } catch { }
        }
    }
    $r
}
function Read-Shared([string]$Path) {
    try {
        $fs = [IO.File]::Open($Path, [IO.FileMode]::Open, [IO.FileAccess]::Read, [IO.FileShare]'ReadWrite, Delete')
        try { ((New-Object IO.StreamReader($fs)).ReadToEnd()) -replace "`0", '' } finally { $fs.Dispose() }
    } catch { '' }
}
function Test-Reboot {
    $cv = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion'
    if ((Test-Path "$cv\Component Based Servicing\RebootPending") -or (Test-Path "$cv\WindowsUpdate\Auto Update\RebootRequired")) { return $true }
    try { [bool](Get-ItemProperty -Path 'HKLM:\SYSTEM\CurrentControlSet\Control\Session Manager' -Name PendingFileRenameOperations -ErrorAction Stop).PendingFileRenameOperations } catch { $false }
}

# einen Hauptschritt ausführen: Zeile anlegen, freien Platz vorher/nachher, Dauer, Status und Protokollzeile
function Invoke-Step([string]$Name, [scriptblock]$Body) {
    $row = New-Row $Name
    $S.Step = $Name; $S.Detail = ''; $S.Percent = -1
    Save-Status
    Write-Log ('[' + $S.StepIndex + '/' + $S.StepCount + '] ' + $Name)
    $free0 = Get-Free; $t0 = Get-Date
    try { & $Body $row; if ($row.Status -eq 'Läuft') { $row.Status = 'OK' } }
    catch {
        $row.Status = 'Fehler'; $row.Message = $_.Exception.Message
        foreach ($r in $Rows) { if ($r.Status -eq 'Läuft') { $r.Status = 'Fehler' } }
    }
    $row.FreedBytes = [int64][math]::Max(0, (Get-Free) - $free0)
    $row.Seconds = [int]((Get-Date) - $t0).TotalSeconds
    $st = if ($Lang -eq 'en') { $StatusEn[$row.Status] } else { $row.Status }
    Write-Log ('{0}: {1}{2} ({3} s, {4} MB)' -f $Name, $st, $(if ($row.Message) { ' – ' + $row.Message } else { '' }), $row.Seconds, [math]::Round($row.FreedBytes / 1MB))
    Save-Status
}

# ---- Schritte
$TempStep = {
    param($row)
    $limit = (Get-Date).AddDays(-$TempDays)
    $dirs = @()
    if ($env:windir) { $dirs += Join-Path $env:windir 'Temp' }
    try {
        foreach ($p in @(Get-ItemProperty 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\*' -ErrorAction SilentlyContinue)) {
            if ($p.ProfileImagePath) { $dirs += Join-Path ([Environment]::ExpandEnvironmentVariables([string]$p.ProfileImagePath)) 'AppData\Local\Temp' }
        }
    } catch { }
    $dirs = @($dirs | Where-Object { Test-Path -LiteralPath $_ -PathType Container } | Sort-Object -Unique)
    $files = 0; $bytes = [int64]0; $i = 0
    foreach ($d in $dirs) {
        $i++
        Set-Detail ('[{0}/{1}] {2}' -f $i, $dirs.Count, $d) (($i - 1) * 100 / $dirs.Count)
        $r = Remove-OldFiles $d $limit
        $files += $r.Files; $bytes += $r.Bytes
    }
    $row.Message = (L "{0} Dateien in {1} Ordnern gelöscht" "{0} files deleted in {1} folders") -f $files, $dirs.Count
    Write-Log ((L "Temp-Dateien: {0} Dateien / {1} MB gelöscht ({2} Ordner)" "Temp files: {0} files / {1} MB deleted ({2} folders)") -f $files, [math]::Round($bytes / 1MB, 1), $dirs.Count)
}

$WuStep = {
    param($row)
    $running = @()
    try {
        foreach ($n in 'wuauserv', 'BITS') {
            $svc = Get-Service -Name $n -ErrorAction SilentlyContinue
            if ($svc -and $svc.Status -ne 'Stopped') { $running += $n; Write-Log "Stop-Service $n"; Stop-Service -Name $n -Force }
        }
        $dl = Join-Path $env:windir 'SoftwareDistribution\Download'
        $items = @(Get-ChildItem -LiteralPath $dl -Force -ErrorAction SilentlyContinue)
        $files = @(Get-ChildItem -LiteralPath $dl -Recurse -Force -File -ErrorAction SilentlyContinue).Count
        Set-Detail $dl
        Write-Log "Remove-Item $dl\*"
        $failed = 0
        foreach ($i in $items) { try { Remove-Item -LiteralPath $i.FullName -Recurse -Force -ErrorAction Stop } catch { $failed++ } }
        if ($failed) { $row.Status = 'Teilweise' }
        $row.Message = (L "{0} Dateien in {1} Ordnern gelöscht" "{0} files deleted in {1} folders") -f $files, @($items | Where-Object { $_.PSIsContainer }).Count
    } finally {
        foreach ($n in $running) { Write-Log "Start-Service $n"; try { Start-Service -Name $n } catch { Write-Log "Start-Service $n`: $($_.Exception.Message)" } }
    }
}

$CleanmgrStep = {
    param($row)
    $flag = 'StateFlags{0:D4}' -f $Sage
    # Reste eines abgebrochenen Laufs entfernen, damit /sagerun nur die aktuelle Kategorie bereinigt
    foreach ($k in @(Get-ChildItem -LiteralPath $VcRoot -ErrorAction SilentlyContinue)) { Remove-ItemProperty -LiteralPath $k.PSPath -Name $flag -ErrorAction SilentlyContinue }
    $cats = @(@($Cfg.Categories) | Where-Object { $_ -and (Test-Path -LiteralPath (Join-Path $VcRoot $_)) })
    $exe = Join-Path $env:windir 'System32\cleanmgr.exe'
    $bad = 0; $i = 0
    foreach ($c in $cats) {
        if (Test-Cancel) { $script:Cancelled = $true; $row.Status = 'Abgebrochen'; Write-Log (L "Abbruch angefordert." "Cancellation requested."); return }
        $i++
        $label = if ($CatLabels.ContainsKey($c)) { ($CatLabels[$c] -split '\|')[[int]($Lang -eq 'en')] } else { $c }
        $sub = New-Row $label 'Läuft' $true
        $head = '[{0}/{1}] {2}' -f $i, $cats.Count, $label
        Set-Detail $head (($i - 1) * 100 / $cats.Count)
        $key = Join-Path $VcRoot $c
        $free0 = Get-Free; $t0 = Get-Date
        try {
            Set-ItemProperty -LiteralPath $key -Name $flag -Value 2 -Type DWord
            Write-Log "cleanmgr.exe /sagerun:$Sage ($c)"
            $p = Start-Process -FilePath $exe -ArgumentList "/sagerun:$Sage" -WindowStyle Hidden -PassThru
            $null = $p.Handle
            $last = -1; $lastChange = Get-Date
            while (-not $p.WaitForExit(5000)) {
                $a = Get-Activity $p.Id
                if ($a -ne $last) { $last = $a; $lastChange = Get-Date }
                $el = (Get-Date) - $t0
                Set-Detail ((L "{0} – läuft seit {1}" "{0} – running for {1}") -f $head, (Get-Span $el))
                if (((Get-Date) - $lastChange).TotalMinutes -ge $IdleMin) {
                    Stop-Tree $p.Id
                    $sub.Status = 'Hängt'; $sub.Message = (L "seit {0} Min. keine Aktivität – beendet" "no activity for {0} min – stopped") -f $IdleMin
                    break
                }
                if ($el.TotalMinutes -ge $CmTimeout) { Stop-Tree $p.Id; $sub.Status = 'Zeitüberschreitung'; break }
            }
        } finally { Remove-ItemProperty -LiteralPath $key -Name $flag -ErrorAction SilentlyContinue }
        $sub.FreedBytes = [int64][math]::Max(0, (Get-Free) - $free0)
        $sub.Seconds = [int]((Get-Date) - $t0).TotalSeconds
        if ($sub.Status -eq 'Läuft') {
            $sub.Status = 'OK'
            $sub.Message = if ($sub.FreedBytes -ge 1MB) { (L "{0} MB gefunden" "{0} MB found") -f [math]::Round($sub.FreedBytes / 1MB) } else { L "nichts zu bereinigen" "nothing to clean up" }
        } else { $bad++ }
        $st = if ($Lang -eq 'en') { $StatusEn[$sub.Status] } else { $sub.Status }
        Write-Log ('{0}: {1} – {2} ({3} s)' -f $label, $st, $sub.Message, $sub.Seconds)
        Save-Status
    }
    if (-not $cats.Count) { $row.Message = L "nichts zu bereinigen" "nothing to clean up" }
    elseif ($bad) { $row.Status = 'Teilweise' }
}

$DismStep = {
    param($row)
    $dargs = '/Online /Cleanup-Image /StartComponentCleanup'
    if ($Cfg.ResetBase) { $dargs += ' /ResetBase' }
    Remove-Item -LiteralPath $DismOut -Force -ErrorAction SilentlyContinue
    Write-Log "dism.exe $dargs"
    $p = Start-Process -FilePath (Join-Path $env:windir 'System32\dism.exe') -ArgumentList $dargs -RedirectStandardOutput $DismOut -NoNewWindow -PassThru
    $null = $p.Handle
    $t0 = Get-Date; $pct = -1
    while (-not $p.WaitForExit(3000)) {
        $el = (Get-Date) - $t0
        $m = [regex]::Matches((Read-Shared $DismOut), '(\d{1,3}(?:[.,]\d+)?)\s?%')
        if ($m.Count) { $pct = [double]($m[$m.Count - 1].Groups[1].Value -replace ',', '.') }
        $what = if ($pct -ge 0) { 'DISM {0:0.#} %' -f $pct } else { 'DISM' }
        Set-Detail ((L "{0} – läuft seit {1}" "{0} – running for {1}") -f $what, (Get-Span $el)) $pct
        # DISM wird nicht beendet – nach Ablauf der Zeit nur nicht weiter überwachen
        if ($el.TotalMinutes -ge $DismTimeout) { $row.Status = 'Zeitüberschreitung'; $row.Message = $what; Write-Log "DISM: $what"; return }
    }
    $code = $p.ExitCode
    if ($code -ne 0 -and $code -ne 3010) {
        $lastLine = @((Read-Shared $DismOut) -split "[`r`n]+" | Where-Object { $_.Trim() -and $_ -notmatch '%' }) | Select-Object -Last 1
        $row.Status = 'Fehler'; $row.Message = ('DISM {0}: {1}' -f $code, $lastLine).Trim()
    }
}

# ---- Ablauf
try {
    $Cfg = [IO.File]::ReadAllText((Join-Path $Dir 'config.json'), [Text.Encoding]::UTF8) | ConvertFrom-Json
    if ([string]$Cfg.Lang -eq 'en') { $Lang = 'en' }
    $TempDays    = Get-Int $Cfg.TempDays 7
    $CmTimeout   = Get-Int $Cfg.CleanmgrTimeoutMin 60
    $IdleMin     = Get-Int $Cfg.CleanmgrIdleMin 5
    $DismTimeout = Get-Int $Cfg.DismTimeoutMin 240

    $Plan = @()
    if ($Cfg.Temp)     { $Plan += , @(((L "Temp-Dateien älter als {0} Tage" "Temp files older than {0} days") -f $TempDays), $TempStep) }
    if ($Cfg.WuCache)  { $Plan += , @((L "Windows-Update-Downloadcache" "Windows Update download cache"), $WuStep) }
    if ($Cfg.Cleanmgr) { $Plan += , @((L "Datenträgerbereinigung (cleanmgr-Handler)" "Disk Cleanup (cleanmgr handlers)"), $CleanmgrStep) }
    if ($Cfg.Dism)     { $Plan += , @((L "Komponentenspeicher (DISM)" "Component store (DISM)"), $DismStep) }
    $S.StepCount = $Plan.Count
    $S.Step = L "Worker startet" "Worker starting"
    Write-Log ($S.Step + ' (' + $Plan.Count + ')')
    Save-Status

    for ($i = 0; $i -lt $Plan.Count; $i++) {
        if (-not $Cancelled -and (Test-Cancel)) { $Cancelled = $true; Write-Log (L "Abbruch angefordert." "Cancellation requested.") }
        if ($Cancelled) { $null = New-Row $Plan[$i][0] 'Abgebrochen'; continue }
        $S.StepIndex = $i + 1
        Invoke-Step $Plan[$i][0] $Plan[$i][1]
    }

    $S.RebootPending = [bool](Test-Reboot)
    Write-Log $(if ($S.RebootPending) { L "Neustart ausstehend" "Restart pending" } else { L "Kein Neustart ausstehend" "No restart pending" })
    $S.State = if ($Cancelled) { 'Cancelled' } else { 'Done' }
    $S.Step = if ($Cancelled) { L "Abgebrochen" "Cancelled" } else { L "Fertig" "Done" }
    $S.Detail = ''; $S.Percent = 100
} catch {
    $S.State = 'Error'; $S.Step = L "Fehler" "Error"
    $S.Error = $_.Exception.Message + ' (' + $_.InvocationInfo.ScriptLineNumber + ')'
    foreach ($r in $Rows) { if ($r.Status -eq 'Läuft') { $r.Status = 'Fehler' } }
}
Write-Log ($S.Step + $(if ($S.Error) { ': ' + $S.Error } else { '' }))
try { Save-Status } catch { Write-Log ('status.json: ' + $_.Exception.Message) }
