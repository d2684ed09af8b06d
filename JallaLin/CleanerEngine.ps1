# IT SB Cleaner – Engine (Windows PowerShell 5.1), gestartet von EngineClient (Core/Engine.cs).
# Protokoll: je Zeile auf stdin eine JSON-Anweisung {id, cmd, …}; auf stdout je Nachricht das Zeichen U+001E
# und ein JSON-Objekt: zuerst {"t":"ready"}, dann je Anweisung {"t":"res","id":n,"ok":true,"data":{…}} bzw. {"ok":false,"error":"…"},
# dazwischen Ereignisse {"t":"msg","name":…,"set":{…},"drives":[…],"steps":[…]} und {"t":"log","name":…,"text":…}.
# Anweisungen: hello, login, loadAD, run (analyze|clean, je Ziel ein Runspace, höchstens `parallel` gleichzeitig), cancel, quit.
# Bereinigung: Worker (DiskCleanupWorker.ps1 neben dieser Datei) über WinRM nach C:\ProgramData\JallaLin, Start als geplanter Task
# „JallaLin“ (SYSTEM), Fortschritt aus status.json/worker.log alle 2 s. Texte deutsch bzw. englisch (-Lang en) wie in LangStrings.cs.
param([string]$Lang)

$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
# Verhindert {"value":[..],"Count":n} bei ConvertTo-Json unter Windows PowerShell 5.1
Remove-TypeData -TypeName System.Array -ErrorAction SilentlyContinue

# ---- Ein- und Ausgabe: UTF-8 ohne BOM; stdout synchronisiert, weil mehrere Runspaces schreiben
$utf8 = New-Object Text.UTF8Encoding $false
try { [Console]::OutputEncoding = $utf8; [Console]::InputEncoding = $utf8 } catch { }
$stdin = New-Object IO.StreamReader([Console]::OpenStandardInput(), $utf8)
$rawOut = New-Object IO.StreamWriter([Console]::OpenStandardOutput(), $utf8)
$rawOut.AutoFlush = $true
$rawOut.NewLine = "`n"

$en = $Lang -eq 'en'
# Deutsch (Schlüssel, wie in LangStrings.cs) → Englisch
$Texts = @{
    'Verbindung wird aufgebaut' = 'Connecting'; 'Messe' = 'Measuring'; 'In Warteschlange' = 'Queued'; 'Worker startet' = 'Worker starting'
    'Abgeschlossen' = 'Completed'; 'Fehler' = 'Error'; 'Abgebrochen' = 'Cancelled'; 'Unerwartet beendet' = 'Ended unexpectedly'
    'Unbekannte Aktion.' = 'Unknown action.'; 'Bitte eine Domäne angeben.' = 'Please enter a domain.'
    'Frei: {0}' = 'Free: {0}'; '{0} cleanmgr-Handler' = '{0} cleanmgr handlers'; 'Schritt {0}/{1} · {2} %' = 'Step {0}/{1} · {2} %'
    'Vorher {0} frei → nachher {1} frei' = 'Before {0} free → after {1} free'
    'Verbunden mit {0} (WinRM, Authentifizierung {1}).' = 'Connected to {0} (WinRM, authentication {1}).'
    'Worker-Version {0} bereitgestellt und gestartet (geplanter Task "JallaLin", Konto SYSTEM).' = 'Worker version {0} deployed and started (scheduled task "JallaLin", account SYSTEM).'
    "Zugriff verweigert: Das Konto {0} wurde angemeldet, hat auf {1} aber keine Rechte für WinRM. Es muss Mitglied der lokalen Gruppe 'Administratoren' sein (z. B. über eine Domänengruppe)." = "Access denied: the account {0} signed in but has no WinRM permissions on {1}. It must be a member of the local 'Administrators' group (e.g. through a domain group)."
    'Anmeldung fehlgeschlagen: Kontoeinschränkung – z. B. Mitglied von „Protected Users“ bzw. Authentifizierungsrichtlinie (nur Kerberos erlaubt).' = 'Sign-in failed: account restriction – e.g. member of "Protected Users" or an authentication policy (Kerberos only).'
    'Anmeldung fehlgeschlagen: {0}' = 'Sign-in failed: {0}'; 'Benutzername oder Kennwort falsch.' = 'Wrong user name or password.'
    'Domäne {0} nicht erreichbar.' = 'Domain {0} not reachable.'; 'Bitte zuerst anmelden.' = 'Please sign in first.'
    'Laufende Bereinigung übernommen (geplanter Task "JallaLin").' = 'Running cleanup adopted (scheduled task "JallaLin").'
}

# Gemeinsame Hilfsfunktionen – im Hauptskript und in jedem Runspace (dort per [ScriptBlock]::Create geladen)
$CommonSb = {
    function T([string]$De) { if ($S.En -and $S.Texts.ContainsKey($De)) { $S.Texts[$De] } else { $De } }
    function F([string]$De) { [string]::Format($S.Culture, (T $De), [object[]]$args) }
    function Emit($Obj) { $S.Out.WriteLine([string][char]0x1E + (ConvertTo-Json -InputObject $Obj -Compress -Depth 8)) }
    # wie Fmt.Bytes: 1024er-Stufen, Zahlen in der Sprache der Engine
    function B([int64]$Bytes) {
        $v = [math]::Abs([double]$Bytes); $c = $S.Culture
        $sign = if ($Bytes -lt 0) { [string][char]0x2212 } else { '' }
        if ($v -ge 1099511627776) { return $sign + ($v / 1099511627776).ToString('N2', $c) + ' TB' }
        if ($v -ge 1073741824) { return $sign + ($v / 1073741824).ToString('N2', $c) + ' GB' }
        if ($v -ge 1048576) { return $sign + ($v / 1048576).ToString('N1', $c) + ' MB' }
        if ($v -ge 1024) { return $sign + ($v / 1024).ToString('N0', $c) + ' KB' }
        $sign + $v.ToString('N0', $c) + ' B'
    }
}

# Zustand, den Hauptschleife und Runspaces teilen
$S = [hashtable]::Synchronized(@{
    Out = [IO.TextWriter]::Synchronized($rawOut); En = $en; Texts = $Texts; Common = $CommonSb.ToString()
    Culture = $(try { [Globalization.CultureInfo]::GetCultureInfo($(if ($en) { 'en-US' } else { 'de-DE' })) } catch { [Globalization.CultureInfo]::InvariantCulture })
    Domain = ''; NC = ''; Display = ''; Cred = $null; LoggedIn = $false
    Active = [hashtable]::Synchronized(@{}); Cancel = [hashtable]::Synchronized(@{})
})
. $CommonSb
$Runs = New-Object Collections.ArrayList
try { Add-Type -AssemblyName System.DirectoryServices } catch { }

function Get-WindowsUser { [Environment]::UserDomainName + '\' + [Environment]::UserName }

function Invoke-Hello {
    $cs = $null
    try { $cs = Get-CimInstance Win32_ComputerSystem -ErrorAction Stop } catch { }
    $member = [bool]($cs -and $cs.PartOfDomain)
    [ordered]@{ ps = $PSVersionTable.PSVersion.ToString(); partOfDomain = $member
                defaultDomain = $(if ($member) { [string]$cs.Domain } else { '' }); windowsUser = (Get-WindowsUser) }
}

function New-Entry([string]$Path) {
    $auth = [DirectoryServices.AuthenticationTypes]'Secure, Sealing'
    if ($S.Cred) {
        [DirectoryServices.DirectoryEntry]::new($Path, $S.Cred.UserName, $S.Cred.GetNetworkCredential().Password, $auth)
    } else { [DirectoryServices.DirectoryEntry]::new($Path, $null, $null, $auth) }
}

# Anmeldung: Kerberos-Bind (Negotiate, signiert und verschlüsselt) an RootDSE der Domäne
function Invoke-Login($Req) {
    $domain = ([string]$Req.domain).Trim()
    if (-not $domain) { throw (F 'Anmeldung fehlgeschlagen: {0}' (T 'Bitte eine Domäne angeben.')) }
    $sso = [bool]$Req.sso
    $user = ([string]$Req.user).Trim()
    # ohne Domänenangabe: implizite UPN benutzer@dns-domäne (gilt für Kerberos immer)
    if (-not $sso -and $user -notmatch '[\\@]') { $user = "$user@$domain" }
    $cred = $null
    try {
        $auth = [DirectoryServices.AuthenticationTypes]'Secure, Sealing'
        if ($sso) { $de = [DirectoryServices.DirectoryEntry]::new("LDAP://$domain/RootDSE", $null, $null, $auth) }
        else {
            $pw = [string]$Req.password
            $de = [DirectoryServices.DirectoryEntry]::new("LDAP://$domain/RootDSE", $user, $pw, $auth)
            $cred = New-Object Management.Automation.PSCredential($user, (ConvertTo-SecureString $pw -AsPlainText -Force))
        }
        try {
            $null = $de.NativeObject
            $de.RefreshCache([string[]]@('defaultNamingContext', 'dnsHostName'))
            $nc = [string]$de.Properties['defaultNamingContext'].Value
        } finally { $de.Dispose() }
    } catch {
        $e = $_.Exception
        while ($e.InnerException) { $e = $e.InnerException }
        $code = $e.HResult -band 0xFFFF
        if ($code -eq 0x52F) { throw (T 'Anmeldung fehlgeschlagen: Kontoeinschränkung – z. B. Mitglied von „Protected Users“ bzw. Authentifizierungsrichtlinie (nur Kerberos erlaubt).') }
        if ($code -eq 0x52E) { throw (F 'Anmeldung fehlgeschlagen: {0}' (T 'Benutzername oder Kennwort falsch.')) }
        if ($code -in 0x203A, 0x54B, 0x51F, 0x2095) { throw (F 'Anmeldung fehlgeschlagen: {0}' ((F 'Domäne {0} nicht erreichbar.' $domain) + ' ' + $e.Message.Trim())) }
        throw (F 'Anmeldung fehlgeschlagen: {0}' $e.Message.Trim())
    }
    $dns = @($nc -split ',' | Where-Object { $_ -match '^\s*DC=' } | ForEach-Object { ($_ -replace '^\s*DC=', '').Trim() }) -join '.'
    if (-not $dns) { $dns = $domain }
    $display = if ($sso) { [Environment]::UserName + '@' + $dns } else { $user }
    $S.Domain = $domain; $S.NC = $nc; $S.Display = $display; $S.Cred = $cred; $S.LoggedIn = $true
    [ordered]@{ display = $display; domain = $dns }
}

# AD lesen: Computerkonten nach LDAP-Filter, aktiv in den letzten activeDays Tagen, virtuelle Clusternamen (CNO) ausblendbar
function Find-Computers([string]$Filter, [int]$Days, [bool]$Hide, [ref]$Hidden) {
    if (-not $Filter) { $Filter = '(objectCategory=computer)' }
    $root = New-Entry "LDAP://$($S.Domain)/$($S.NC)"
    $ds = [DirectoryServices.DirectorySearcher]::new($root, $Filter)
    $ds.PageSize = 500
    $ds.SearchScope = 'Subtree'
    foreach ($p in 'name', 'dNSHostName', 'operatingSystem', 'canonicalName', 'description', 'lastLogonTimestamp', 'servicePrincipalName', 'distinguishedName') { [void]$ds.PropertiesToLoad.Add($p) }
    $limit = if ($Days -gt 0) { (Get-Date).AddDays(-$Days).ToFileTime() } else { 0 }
    $rows = New-Object Collections.Generic.List[object]
    $res = $ds.FindAll()
    try {
        foreach ($r in $res) {
            $p = $r.Properties
            $ll = if ($p['lastlogontimestamp'].Count) { [int64]$p['lastlogontimestamp'][0] } else { [int64]0 }
            if ($limit -and $ll -lt $limit) { continue }
            if ($Hide -and @($p['serviceprincipalname'] | Where-Object { "$_" -like 'MSClusterVirtualServer/*' }).Count) { $Hidden.Value++; continue }
            $name = [string]($p['name'] | Select-Object -First 1)
            $cn = [string]($p['canonicalname'] | Select-Object -First 1)
            $ou = if ($cn.Contains('/')) { $cn.Substring(0, $cn.LastIndexOf('/')) } else { ([string]($p['distinguishedname'] | Select-Object -First 1)) -replace '^[^,]*,', '' }
            $dnsName = [string]($p['dnshostname'] | Select-Object -First 1)
            $rows.Add([ordered]@{
                Name = $name; DnsName = $(if ($dnsName) { $dnsName } else { $name }); OS = [string]($p['operatingsystem'] | Select-Object -First 1)
                OU = $ou; Description = [string]($p['description'] | Select-Object -First 1)
                LastLogonDate = $(if ($ll -gt 0) { [DateTime]::FromFileTime($ll).ToString('s') } else { '' })
            })
        }
    } finally { $res.Dispose(); $ds.Dispose(); $root.Dispose() }
    , [object[]]@($rows | Sort-Object { $_.Name })
}

function Invoke-LoadAD($Req) {
    if (-not $S.LoggedIn) { throw (T 'Bitte zuerst anmelden.') }
    $hidden = 0
    $hide = [bool]$Req.hideClusterNames
    $servers = Find-Computers ([string]$Req.ldapFilter) ([int]$Req.activeDays) $hide ([ref]$hidden)
    $clients = [object[]]@()
    if ([bool]$Req.loadClients) { $clients = Find-Computers ([string]$Req.clientLdapFilter) ([int]$Req.activeDays) $hide ([ref]$hidden) }
    $o = [ordered]@{ hiddenClusters = $hidden }
    $o['servers'] = $servers
    $o['clients'] = $clients
    $o
}

# ---- Auftrag je Ziel (läuft in einem Runspace des Pools)
$JobSb = {
    param($S, [string]$Name, [string]$Dns, [string]$Mode, [string]$CfgJson, [string]$Worker)
    $ErrorActionPreference = 'Stop'
    $ProgressPreference = 'SilentlyContinue'
    Remove-TypeData -TypeName System.Array -ErrorAction SilentlyContinue
    . ([ScriptBlock]::Create($S.Common))
    function Msg($Set, $Drives, $Steps) {
        $o = [ordered]@{ t = 'msg'; name = $Name; set = $Set }
        if ($null -ne $Drives) { $o['drives'] = [object[]]@($Drives) }
        if ($null -ne $Steps) { $o['steps'] = [object[]]@($Steps) }
        Emit $o
    }
    function LogL([string]$Text) { Emit ([ordered]@{ t = 'log'; name = $Name; text = $Text }) }
    function Fail([string]$Detail) {
        Msg ([ordered]@{ State = 'Fehler'; Step = (T 'Fehler'); Detail = $Detail; IsIndeterminate = $false; ProgressText = '' })
        LogL ((T 'Fehler').ToUpperInvariant() + ': ' + $Detail)
    }

    # Messung auf dem Ziel: Laufwerke, Betriebssystem, Neustart ausstehend, Zahl der cleanmgr-Handler
    $measureSb = {
        $d = @(Get-CimInstance Win32_LogicalDisk -Filter 'DriveType=3' | ForEach-Object { @{ Drive = [string]$_.DeviceID; Size = [int64]$_.Size; Free = [int64]$_.FreeSpace } })
        $cv = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion'
        @{ Drives = $d; OS = [string](Get-CimInstance Win32_OperatingSystem).Caption
           Reboot = [bool]((Test-Path "$cv\Component Based Servicing\RebootPending") -or (Test-Path "$cv\WindowsUpdate\Auto Update\RebootRequired"))
           Handlers = @(Get-ChildItem "$cv\Explorer\VolumeCaches" -ErrorAction SilentlyContinue).Count }
    }
    # Worker bereitstellen und als SYSTEM starten; läuft der Task schon, wird er übernommen (Rückgabe $true)
    $deploySb = {
        param([string]$Worker, [string]$Config)
        $ErrorActionPreference = 'Stop'
        $Root = Join-Path $env:ProgramData 'JallaLin'; $TaskName = 'JallaLin'
        $task = Get-ScheduledTask -TaskName $TaskName -ErrorAction SilentlyContinue
        if ($task -and [string]$task.State -eq 'Running') { return 'adopted' }
        # Ordner nur für SYSTEM und Administratoren; gehört er jemand anderem, wird er neu angelegt
        $sys = New-Object Security.Principal.SecurityIdentifier 'S-1-5-18'
        $adm = New-Object Security.Principal.SecurityIdentifier 'S-1-5-32-544'
        $me = [Security.Principal.WindowsIdentity]::GetCurrent().User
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
        Remove-Item -LiteralPath "$Root\status.json", "$Root\cancel.flag", "$Root\dism.out" -Force -ErrorAction SilentlyContinue
        if (Test-Path -LiteralPath "$Root\worker.log") { Move-Item -LiteralPath "$Root\worker.log" -Destination "$Root\worker.prev.log" -Force }
        $enc = New-Object Text.UTF8Encoding $true
        [IO.File]::WriteAllText("$Root\worker.ps1", $Worker, $enc)
        [IO.File]::WriteAllText("$Root\config.json", $Config, $enc)
        if ($task) { Unregister-ScheduledTask -TaskName $TaskName -Confirm:$false }
        $ps = Join-Path $env:windir 'System32\WindowsPowerShell\v1.0\powershell.exe'
        $action = New-ScheduledTaskAction -Execute $ps -Argument "-NoProfile -ExecutionPolicy Bypass -File `"$Root\worker.ps1`""
        $principal = New-ScheduledTaskPrincipal -UserId 'SYSTEM' -LogonType ServiceAccount -RunLevel Highest
        $settings = New-ScheduledTaskSettingsSet -ExecutionTimeLimit (New-TimeSpan -Hours 12) -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -MultipleInstances IgnoreNew
        $null = Register-ScheduledTask -TaskName $TaskName -Action $action -Principal $principal -Settings $settings -Description 'IT SB Cleaner' -Force
        Start-ScheduledTask -TaskName $TaskName
        'started'
    }
    # Stand lesen: status.json (Text), neue vollständige Zeilen aus worker.log ab $Skip, Zustand des Tasks; auf Wunsch cancel.flag schreiben
    $pollSb = {
        param([int]$Skip, [bool]$Cancel)
        $Root = Join-Path $env:ProgramData 'JallaLin'
        if ($Cancel) { [IO.File]::WriteAllText("$Root\cancel.flag", (Get-Date).ToString('o')) }
        function Read-Shared([string]$Path) {
            if (-not (Test-Path -LiteralPath $Path)) { return '' }
            try {
                $fs = [IO.File]::Open($Path, 'Open', 'Read', 'ReadWrite, Delete')
                try { (New-Object IO.StreamReader($fs, [Text.Encoding]::UTF8)).ReadToEnd() } finally { $fs.Dispose() }
            } catch { '' }
        }
        $lines = @((Read-Shared "$Root\worker.log") -split "`r?`n")
        $n = [math]::Max(0, $lines.Count - 1)   # das letzte Stück ist leer oder eine halbe Zeile
        $new = @(); if ($n -gt $Skip) { $new = @($lines[$Skip..($n - 1)]) }
        $state = try { [string](Get-ScheduledTask -TaskName 'JallaLin' -ErrorAction Stop).State } catch { '' }
        @{ Status = (Read-Shared "$Root\status.json"); Lines = $new; Count = $n; Task = $state }
    }

    $sess = $null
    try {
        Msg ([ordered]@{ State = 'Verbinde'; Step = (T 'Verbindung wird aufgebaut'); Detail = "WinRM → $Dns"; Percent = 0; IsIndeterminate = $true; ProgressText = '' })
        $account = if ($S.Display) { $S.Display } else { [Environment]::UserDomainName + '\' + [Environment]::UserName }
        $sp = @{ ComputerName = $Dns; Authentication = 'Kerberos'; SessionOption = (New-PSSessionOption -OpenTimeout 30000); ErrorAction = 'Stop' }
        if ($S.Cred) { $sp.Credential = $S.Cred }
        try { $sess = New-PSSession @sp }
        catch {
            if ($_.FullyQualifiedErrorId -match 'AccessDenied' -or "$($_.Exception.ErrorCode)" -eq '5') {
                Fail (F "Zugriff verweigert: Das Konto {0} wurde angemeldet, hat auf {1} aber keine Rechte für WinRM. Es muss Mitglied der lokalen Gruppe 'Administratoren' sein (z. B. über eine Domänengruppe)." $account $Dns)
            } else { Fail $_.Exception.Message.Trim() }
            return
        }
        LogL (F 'Verbunden mit {0} (WinRM, Authentifizierung {1}).' $Dns 'Kerberos')

        Msg ([ordered]@{ State = 'Messe'; Step = (T 'Messe'); Detail = ''; IsIndeterminate = $true })
        $m = Invoke-Command -Session $sess -ScriptBlock $measureSb
        $drives = @(foreach ($d in @($m.Drives)) { [ordered]@{ Drive = [string]$d.Drive; Size = [int64]$d.Size; FreeBefore = [int64]$d.Free; FreeAfter = $null } })
        $before = [int64]0; foreach ($d in $drives) { $before += $d.FreeBefore }
        $os = ([string]$m.OS) -replace '^Microsoft\s+', ''

        if ($Mode -ne 'clean') {
            Msg ([ordered]@{ State = 'Analysiert'; Step = (F 'Frei: {0}' (B $before)); Detail = "$os · " + (F '{0} cleanmgr-Handler' ([int]$m.Handlers))
                             FreeBeforeBytes = $before; Reboot = [bool]$m.Reboot; OS = $os; Percent = 100; IsIndeterminate = $false; ProgressText = '' }) $drives
            return
        }

        Msg ([ordered]@{ State = 'Läuft'; Step = (T 'Worker startet'); Detail = ''; FreeBeforeBytes = $before; Reboot = [bool]$m.Reboot; OS = $os; IsIndeterminate = $true }) $drives
        $adopted = @(Invoke-Command -Session $sess -ScriptBlock $deploySb -ArgumentList $Worker, $CfgJson) -contains 'adopted'
        if ($adopted) { LogL (T 'Laufende Bereinigung übernommen (geplanter Task "JallaLin").') }
        else {
            $sha = [Security.Cryptography.SHA256]::Create()
            $hash = (($sha.ComputeHash([Text.Encoding]::UTF8.GetBytes($Worker)) | ForEach-Object { $_.ToString('X2') }) -join '').Substring(0, 8)
            LogL (F 'Worker-Version {0} bereitgestellt und gestartet (geplanter Task "JallaLin", Konto SYSTEM).' $hash)
        }

        # Überwachung alle 2 s bis zum Endzustand des Workers bzw. bis der Task nicht mehr läuft
        $skip = 0; $st = $null; $steps = @(); $flagged = $false; $fails = 0; $t0 = Get-Date
        $map = @{ Queued = 'Wartet'; Running = 'Läuft'; Done = 'Fertig'; Error = 'Fehler'; Cancelled = 'Abgebrochen' }
        while ($true) {
            $cancel = (-not $flagged) -and [bool]$S.Cancel[$Name]
            try { $r = Invoke-Command -Session $sess -ScriptBlock $pollSb -ArgumentList $skip, $cancel; $fails = 0 }
            catch {
                # Verbindung verloren: neue Sitzung versuchen, nach 10 Fehlschlägen aufgeben (der Task läuft weiter)
                $fails++
                if ($fails -ge 10) { throw }
                Start-Sleep -Seconds 3
                try { Remove-PSSession $sess -ErrorAction SilentlyContinue; $sess = New-PSSession @sp } catch { }
                continue
            }
            if ($cancel) { $flagged = $true }
            foreach ($l in @($r.Lines)) { if ("$l".Trim()) { LogL ('› ' + $l) } }
            $skip = [int]$r.Count
            if ($r.Status) { try { $st = $r.Status | ConvertFrom-Json; $steps = @($st.Steps | Where-Object { $_ }) } catch { } }
            $ws = if ($st) { [string]$st.State } else { '' }
            if ($ws -in 'Done', 'Error', 'Cancelled') { break }
            if ($r.Task -notin 'Running', 'Queued' -and ((Get-Date) - $t0).TotalSeconds -gt 10) { break }
            if ($st) {
                $state = if ($map.ContainsKey($ws)) { $map[$ws] } else { 'Läuft' }
                if ($S.Cancel[$Name] -and $state -eq 'Läuft') { $state = 'Abbruch angefordert' }
                $p = [double]$st.Percent
                $set = [ordered]@{ State = $state; Step = [string]$st.Step; Detail = [string]$st.Detail; IsIndeterminate = ($p -lt 0)
                                   ProgressText = $(if ($p -ge 0 -and [int]$st.StepCount -gt 0) { F 'Schritt {0}/{1} · {2} %' ([int]$st.StepIndex) ([int]$st.StepCount) ([int]$p) } else { '' }) }
                if ($p -ge 0) { $set.Percent = $p }
                Msg $set $drives $steps
            }
            Start-Sleep -Seconds 2
        }

        # Endzustand: Nachher-Messung, Task entfernen
        $ws = if ($st) { [string]$st.State } else { '' }
        $final = if ($ws -in 'Done', 'Error', 'Cancelled') { $map[$ws] } else { 'Fehler' }
        $set = [ordered]@{ State = $final; Percent = 100; IsIndeterminate = $false; ProgressText = ''; Reboot = [bool]($st -and $st.RebootPending) }
        try {
            $m2 = Invoke-Command -Session $sess -ScriptBlock $measureSb
            $after = [int64]0
            foreach ($d in $drives) {
                $x = @($m2.Drives | Where-Object { [string]$_.Drive -eq $d.Drive } | Select-Object -First 1)
                if ($x.Count) { $d['FreeAfter'] = [int64]$x[0].Free; $after += [int64]$x[0].Free }
            }
            $set.FreeAfterBytes = $after; $set.FreedBytes = $after - $before
            if ($m2.Reboot) { $set.Reboot = $true }
            $summary = F 'Vorher {0} frei → nachher {1} frei' (B $before) (B $after)
        } catch { $summary = $_.Exception.Message.Trim() }
        try { Invoke-Command -Session $sess -ScriptBlock { if ([string](Get-ScheduledTask -TaskName 'JallaLin' -ErrorAction SilentlyContinue).State -ne 'Running') { Unregister-ScheduledTask -TaskName 'JallaLin' -Confirm:$false -ErrorAction SilentlyContinue } } } catch { }
        if ($final -eq 'Fehler') {
            $err = if ($st -and [string]$st.Error) { [string]$st.Error } elseif ($ws -eq 'Error' -and [string]$st.Detail) { [string]$st.Detail } else { T 'Unerwartet beendet' }
            $set.Step = T 'Fehler'; $set.Detail = $err
            Msg $set $drives $steps
            LogL ((T 'Fehler').ToUpperInvariant() + ': ' + $err)
        } else {
            $set.Step = if ($final -eq 'Fertig') { T 'Abgeschlossen' } else { T 'Abgebrochen' }
            $set.Detail = $summary
            Msg $set $drives $steps
            LogL ($set.Step + ' – ' + $summary)
        }
    } catch { Fail $_.Exception.Message.Trim() }
    finally {
        if ($sess) { try { Remove-PSSession $sess -ErrorAction SilentlyContinue } catch { } }
        $S.Active.Remove($Name); $S.Cancel.Remove($Name)
    }
}

# Abgeschlossene Aufträge und ihre Pools freigeben
# (beim Beenden: laufende anhalten und bis 2 s warten; der Task auf dem Ziel läuft weiter)
function Clear-Runs([bool]$All) {
    if ($All) {
        foreach ($j in @($Runs | ForEach-Object { $_.Jobs })) { if (-not $j.Handle.IsCompleted) { try { $null = $j.PS.BeginStop($null, $null) } catch { } } }
        $t0 = Get-Date
        while (@($Runs | ForEach-Object { $_.Jobs } | Where-Object { -not $_.Handle.IsCompleted }).Count -and ((Get-Date) - $t0).TotalSeconds -lt 2) { Start-Sleep -Milliseconds 100 }
    }
    foreach ($run in @($Runs)) {
        if (@($run.Jobs | Where-Object { -not $_.Handle.IsCompleted }).Count) { continue }
        foreach ($j in $run.Jobs) { try { $j.PS.Dispose() } catch { } }
        try { $run.Pool.Dispose() } catch { }
        $Runs.Remove($run)
    }
}

function Invoke-Run($Req) {
    Clear-Runs $false
    $mode = if ([string]$Req.mode -eq 'clean') { 'clean' } else { 'analyze' }
    $worker = ''
    if ($mode -eq 'clean') { $worker = [IO.File]::ReadAllText((Join-Path $PSScriptRoot 'DiskCleanupWorker.ps1')) }
    $cfg = if ($null -ne $Req.config) { ConvertTo-Json -InputObject $Req.config -Depth 6 } else { '{}' }
    $pool = [RunspaceFactory]::CreateRunspacePool(1, [math]::Max(1, [int]$Req.parallel))
    $pool.Open()
    $run = @{ Pool = $pool; Jobs = (New-Object Collections.ArrayList) }
    foreach ($t in @($Req.targets | Where-Object { $_ })) {
        $name = [string]$t.name
        if (-not $name -or $S.Active.ContainsKey($name)) { continue }
        $dns = if ([string]$t.dns) { [string]$t.dns } else { $name }
        $S.Active[$name] = $mode; $S.Cancel.Remove($name)
        Emit ([ordered]@{ t = 'msg'; name = $name; set = [ordered]@{ State = 'Wartet'; Step = (T 'In Warteschlange'); Detail = ''; Percent = 0; IsIndeterminate = $false; ProgressText = '' } })
        $ps = [PowerShell]::Create()
        $ps.RunspacePool = $pool
        $null = $ps.AddScript($JobSb.ToString()).AddArgument($S).AddArgument($name).AddArgument($dns).AddArgument($mode).AddArgument($cfg).AddArgument($worker)
        $null = $run.Jobs.Add(@{ PS = $ps; Handle = $ps.BeginInvoke() })
    }
    if ($run.Jobs.Count) { $null = $Runs.Add($run) } else { $pool.Dispose() }
    [ordered]@{ started = $run.Jobs.Count }
}

# Abbruch: der Auftrag schreibt cancel.flag über seine WinRM-Sitzung (mit der gespeicherten Anmeldung) beim nächsten Abfragen
function Invoke-Cancel($Req) {
    $n = 0
    foreach ($nm in @($Req.names | Where-Object { $_ })) {
        $nm = [string]$nm
        if ($S.Active[$nm] -ne 'clean') { continue }
        $S.Cancel[$nm] = $true; $n++
        Emit ([ordered]@{ t = 'msg'; name = $nm; set = [ordered]@{ State = 'Abbruch angefordert' } })
    }
    [ordered]@{ requested = $n }
}

# ---- Hauptschleife: nie wegen einer fehlerhaften Zeile beenden
Emit ([ordered]@{ t = 'ready' })
$quit = $false
while (-not $quit) {
    try { $line = $stdin.ReadLine() } catch { $line = $null }
    if ($null -eq $line) { break }
    if (-not $line.Trim()) { continue }
    # id auch aus einer unlesbaren Zeile, damit der wartende Aufruf seine Fehlerantwort bekommt
    $id = if ($line -match '"id"\s*:\s*(\d+)') { [int]$Matches[1] } else { $null }
    try {
        $req = ConvertFrom-Json -InputObject $line
        $id = $req.id
        $cmd = [string]$req.cmd
        $data = switch ($cmd) {
            'hello' { Invoke-Hello }
            'login' { Invoke-Login $req }
            'loadAD' { Invoke-LoadAD $req }
            'run' { Invoke-Run $req }
            'cancel' { Invoke-Cancel $req }
            'quit' { $quit = $true; [ordered]@{} }
            default { throw ((T 'Unbekannte Aktion.') + " ($cmd)") }
        }
        $o = [ordered]@{ t = 'res' }
        if ($null -ne $id) { $o['id'] = $id }
        $o['ok'] = $true
        $o['data'] = $data
        Emit $o
    } catch {
        $o = [ordered]@{ t = 'res' }
        if ($null -ne $id) { $o['id'] = $id }
        $o['ok'] = $false
        $o['error'] = [string]$_.Exception.Message
        try { Emit $o } catch { }
    }
}
Clear-Runs $true
try { $rawOut.Flush() } catch { }
[Environment]::Exit(0)
