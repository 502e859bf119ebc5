<#
    Edge Manager - moteur (Windows PowerShell 5.1)

    Exécuté dans l'application par EngineHost, ou seul :
        powershell -ExecutionPolicy Bypass -File Engine.ps1 -Action Disable -Silent
    Status renvoie un objet d'état (propriété Overall) ; les autres actions renvoient un résultat
    (propriété Results) et demandent les droits administrateur. Chaque modification garde la valeur
    d'origine dans le dossier des sauvegardes, pour que la restauration remette le poste à l'identique.
#>
param(
    [ValidateSet('Status', 'Disable', 'Enable', 'Repair', 'CleanUserData')]
    [string]$Action = 'Status',
    $Bridge,
    [string[]]$Modules,
    [string]$RedirectorSource,
    [string]$SearchEngine,
    [switch]$RestorePoint,
    [switch]$Silent
)

$ErrorActionPreference = 'Stop'

# ---------------------------------------------------------------- constantes
$ModuleIds = 'Policies', 'Block', 'Shortcuts', 'Tasks', 'Services', 'Hosts'
$Titles = @{
    Policies = 'Stratégies de groupe'; Block = "Blocage de l'exécution"; Shortcuts = 'Raccourcis'
    Tasks = 'Tâches planifiées'; Services = 'Services'; Hosts = 'Blocage réseau'
    Legacy = 'Résidus de la version 2.0'; UserData = 'Données de navigation'
    EdgeManager = 'Edge Manager'
}

$DataDir = Join-Path $env:ProgramData 'EdgeManager'
$LogFile = Join-Path $DataDir 'Logs\EdgeManager.log'
$BackupDir = Join-Path $DataDir 'Backup'
$StateFile = Join-Path $BackupDir 'state.xml'
$RedirectorDir = Join-Path $env:ProgramFiles 'EdgeManager\Redirector'

$EdgePolicyKey = 'HKLM:\SOFTWARE\Policies\Microsoft\Edge'
$UpdatePolicyKey = 'HKLM:\SOFTWARE\Policies\Microsoft\EdgeUpdate'
$CurrentVersionKey = 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion'
$IfeoKey = "$CurrentVersionKey\Image File Execution Options\msedge.exe"
$AppKey = 'HKLM:\SOFTWARE\EdgeManager'
$AsrKey = 'HKLM:\SOFTWARE\Policies\Microsoft\Windows Defender\Windows Defender Exploit Guard\ASR'
$AppLockerKey = 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\SrpV2\Exe'
$HostsFile = Join-Path $env:SystemRoot 'System32\drivers\etc\hosts'

# Canaux d'Edge : identifiant Edge Update et dossier d'installation
$Channels = @(
    @{ Name = 'Stable'; Id = '{56EB18F8-B008-4CBD-B6D2-8C97FE7E9062}'; Dir = 'Edge' }
    @{ Name = 'Beta'; Id = '{2CD8A007-E189-409D-A2C8-9AF4EF3C72AA}'; Dir = 'Edge Beta' }
    @{ Name = 'Dev'; Id = '{0D50BFEC-CD6A-4F9A-964C-C7416E3ACB10}'; Dir = 'Edge Dev' }
    @{ Name = 'Canary'; Id = '{65C35B14-6C1D-4122-AC46-7148CC9D6497}'; Dir = 'Edge SxS' }
)
$WebView2Id = '{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}'

# Stratégies : installation et mises à jour bloquées pour chaque canal (pas WebView2), puis Edge lui-même
$PolicyValues = @(foreach ($c in $Channels) {
        @{ Key = $UpdatePolicyKey; Name = "Install$($c.Id)" }
        @{ Key = $UpdatePolicyKey; Name = "Update$($c.Id)" }
    }) + @(foreach ($n in 'StartupBoostEnabled', 'BackgroundModeEnabled', 'DiagnosticData', 'DefaultBrowserSettingEnabled') {
        @{ Key = $EdgePolicyKey; Name = $n }
    })

$EdgeServices = 'edgeupdate', 'edgeupdatem', 'MicrosoftEdgeElevationService'
$BlockedHosts = 'msedge.api.cdp.microsoft.com', 'msedge.b.tlu.dl.delivery.mp.microsoft.com',
'msedge.f.tlu.dl.delivery.mp.microsoft.com', 'msedge.sf.dl.delivery.mp.microsoft.com',
'edge.microsoft.com', 'config.edge.skype.com'
$HostsBlockRx = '(?s)# >>> EdgeManager.*?# <<< EdgeManager[^\n]*\n?'
$Latin1 = [Text.Encoding]::GetEncoding(28591)   # octet pour octet : le fichier hosts revient identique

# ---------------------------------------------------------------- journal et progression
function Test-Admin {
    ([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)
}

function Write-Log([string]$Level, [string]$Text) {
    if ($Bridge) { $Bridge.Log($Level, $Text) }
    elseif (-not $Silent) { Write-Host ('{0,-5}  {1}' -f $Level, $Text) }
    # L'analyse ne modifie rien, pas même le journal.
    if ($Action -eq 'Status') { return }
    try {
        $dir = Split-Path $LogFile
        if (-not (Test-Path -LiteralPath $dir)) { New-Item -Path $dir -ItemType Directory -Force | Out-Null }
        $line = '{0}  {1,-5}  {2}' -f (Get-Date).ToString('yyyy-MM-dd HH:mm:ss'), $Level, $Text
        [IO.File]::AppendAllText($LogFile, $line + [Environment]::NewLine)
    }
    catch { }
}

function Set-Progress([int]$Percent, [string]$Text) { if ($Bridge) { $Bridge.Progress($Percent, $Text) } }

# ---------------------------------------------------------------- registre
function Get-RegValue($Key, $Name) {
    $p = Get-ItemProperty -Path $Key -Name $Name -ErrorAction SilentlyContinue
    if ($p) { , $p.$Name }
}

function Get-RegNames($Key) {
    $p = Get-ItemProperty -Path $Key -ErrorAction SilentlyContinue
    if ($p) { $p.PSObject.Properties | Where-Object { $_.Name -notmatch '^PS(Path|ParentPath|ChildName|Drive|Provider)$' } | ForEach-Object { $_.Name } }
}

# Supprime une clé restée vide (ni valeur ni sous-clé).
function Remove-EmptyKey($Key) {
    if ((Test-Path $Key) -and -not (Get-ChildItem -Path $Key) -and -not (Get-RegNames $Key)) { Remove-Item -Path $Key -Recurse -Force }
}

# ---------------------------------------------------------------- sauvegardes (state.xml)
function Read-State {
    $s = @{ Applied = @(); LastApplied = ''; Saved = New-Object Collections.ArrayList }
    if (Test-Path -LiteralPath $StateFile) {
        $x = Import-Clixml -LiteralPath $StateFile
        $s.Applied = @($x.Applied | Where-Object { $_ })
        $s.LastApplied = [string]$x.LastApplied
        foreach ($e in $x.Saved) { [void]$s.Saved.Add($e) }
    }
    $s
}

function Save-State {
    if (-not (Test-Path -LiteralPath $BackupDir)) { New-Item -Path $BackupDir -ItemType Directory -Force | Out-Null }
    $State.Applied = @($ModuleIds | Where-Object { $State.Applied -contains $_ })
    Export-Clixml -LiteralPath $StateFile -InputObject $State -Depth 5
}

function Find-Saved($Kind, $Path, $Name) {
    @($State.Saved | Where-Object { $_.Kind -eq $Kind -and $_.Path -eq $Path -and $_.Name -eq $Name }).Count -gt 0
}

# Crée une clé manquante (et ses parentes), en retenant qu'elle n'existait pas.
function New-Key($Module, $Key) {
    if (Test-Path $Key) { return }
    New-Key $Module $Key.Substring(0, $Key.LastIndexOf('\'))
    New-Item -Path $Key | Out-Null
    [void]$State.Saved.Add(@{ Module = $Module; Kind = 'Key'; Path = $Key })
}

# Écrit une valeur après avoir gardé l'originale (ou son absence), une seule fois : une seconde
# application garde la vraie valeur d'origine.
function Set-Reg($Module, $Key, $Name, $Value, $Type) {
    New-Key $Module $Key
    if (-not (Find-Saved 'Reg' $Key $Name)) {
        $p = Get-ItemProperty -Path $Key -Name $Name -ErrorAction SilentlyContinue
        $e = @{ Module = $Module; Kind = 'Reg'; Path = $Key; Name = $Name; Exists = [bool]$p }
        if ($p) {
            $v = $p.$Name; $e.Value = $v; $e.Type = 'String'
            if ($v -is [int]) { $e.Type = 'DWord' } elseif ($v -is [long]) { $e.Type = 'QWord' }
            elseif ($v -is [byte[]]) { $e.Type = 'Binary' } elseif ($v -is [array]) { $e.Type = 'MultiString' }
        }
        [void]$State.Saved.Add($e)
    }
    Set-ItemProperty -Path $Key -Name $Name -Value $Value -Type $Type
}

# Remet en place les éléments sauvegardés choisis, du plus récent au plus ancien.
function Restore-Saved([scriptblock]$Filter) {
    $items = @($State.Saved | Where-Object $Filter)
    [array]::Reverse($items)
    foreach ($s in $items) {
        switch ($s.Kind) {
            'Reg' {
                if (-not $s.Exists) { Remove-ItemProperty -Path $s.Path -Name $s.Name -ErrorAction SilentlyContinue }
                else {
                    if (-not (Test-Path $s.Path)) { New-Item -Path $s.Path -Force | Out-Null }
                    Set-ItemProperty -Path $s.Path -Name $s.Name -Value $s.Value -Type $s.Type
                }
            }
            'Key' { Remove-EmptyKey $s.Path }
            'File' {
                if (-not (Test-Path -LiteralPath $s.Backup)) { throw "Sauvegarde introuvable : $($s.Backup)" }
                $dir = Split-Path $s.Path
                if (-not (Test-Path -LiteralPath $dir)) { New-Item -Path $dir -ItemType Directory -Force | Out-Null }
                Move-Item -LiteralPath $s.Backup -Destination $s.Path -Force
            }
            'Service' { Set-Service -Name $s.Name -StartupType $s.StartType }
            'Task' { Enable-ScheduledTask -TaskName $s.Name -TaskPath $s.Path | Out-Null }
        }
        $State.Saved.Remove($s)
    }
    @($items | Where-Object { $_.Kind -ne 'Key' }).Count
}

# ---------------------------------------------------------------- poste
function Get-EdgeProcesses { Get-Process -Name msedge -ErrorAction SilentlyContinue }

function Stop-Edge {
    $p = @(Get-EdgeProcesses)
    if ($p.Count) {
        $p | Stop-Process -Force -ErrorAction SilentlyContinue
        Write-Log 'INFO' "Microsoft Edge fermé ($($p.Count) processus)."
    }
}

# Version inscrite par Edge Update (machine 32 et 64 bits, puis utilisateur).
function Get-ClientVersion($Id) {
    foreach ($root in 'HKLM:\SOFTWARE\WOW6432Node', 'HKLM:\SOFTWARE', 'HKCU:\SOFTWARE') {
        $v = Get-RegValue "$root\Microsoft\EdgeUpdate\Clients\$Id" 'pv'
        if ($v -and $v -ne '0.0.0.0') { return [string]$v }
    }
}

function Get-EdgeInfo {
    $names = @(); $version = ''
    foreach ($c in $Channels) {
        foreach ($base in ${env:ProgramFiles(x86)}, $env:ProgramFiles, $env:LOCALAPPDATA) {
            if ($base -and (Test-Path -LiteralPath (Join-Path $base "Microsoft\$($c.Dir)\Application\msedge.exe"))) {
                $names += $c.Name
                if (-not $version) { $version = "$(Get-ClientVersion $c.Id)" }
                break
            }
        }
    }
    [pscustomobject]@{ Installed = $names.Count -gt 0; Version = $version; Channels = $names -join ', ' }
}

function Get-DefaultBrowser {
    $id = [string](Get-RegValue 'HKCU:\SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice' 'ProgId')
    $known = [ordered]@{ 'MSEdge*' = 'Microsoft Edge'; 'ChromeHTML*' = 'Google Chrome'; 'FirefoxURL*' = 'Mozilla Firefox'; 'BraveHTML*' = 'Brave'; 'Opera*' = 'Opera'; 'VivaldiHTM*' = 'Vivaldi' }
    $name = ''
    foreach ($k in $known.Keys) { if ($id -like $k) { $name = $known[$k]; break } }
    if ($id -and -not $name) {
        $name = [string](Get-RegValue "HKLM:\SOFTWARE\Classes\$id\Application" 'ApplicationName')
        if (-not $name -or $name.StartsWith('@')) { $name = $id }
    }
    $isEdge = $id -like 'MSEdge*' -or $id -eq 'AppXq0fevzme2pys62n3e0fbqa7peapykr8v'
    [pscustomobject]@{ Name = $name; ProgId = $id; IsEdge = $isEdge }
}

function Get-OsName {
    $os = [string](Get-RegValue $CurrentVersionKey 'ProductName')
    # Windows 11 se présente encore comme « Windows 10 » dans le registre
    if ([int]("0" + (Get-RegValue $CurrentVersionKey 'CurrentBuild')) -ge 22000) { $os = $os -replace 'Windows 10', 'Windows 11' }
    $dv = Get-RegValue $CurrentVersionKey 'DisplayVersion'
    if ($dv) { $os = "$os $dv" }
    $os
}

# ---------------------------------------------------------------- modules : état
function New-State($Name, $Detail) { @{ State = $Name; Detail = $Detail } }

function Get-PoliciesState {
    $n = @($PolicyValues | Where-Object { (Get-RegValue $_.Key $_.Name) -eq 0 }).Count
    $t = $PolicyValues.Count
    if ($n -eq $t) { return New-State 'Applied' "Installation et mises à jour bloquées ($n stratégies)" }
    if ($n) { return New-State 'Partial' "$n stratégies sur $t en place" }
    New-State 'NotApplied' 'Edge peut être installé et mis à jour'
}

function Get-BlockInfo {
    $d = [string](Get-RegValue $IfeoKey 'Debugger')
    if (-not $d) { return @{ State = 'NotApplied'; Mode = ''; Detail = 'msedge.exe peut démarrer' } }
    if ($d -match '^"?(.+?)"?\s+--edge-redirect') {
        if (Test-Path -LiteralPath $Matches[1]) { return @{ State = 'Applied'; Mode = 'Redirect'; Detail = 'Démarrage bloqué, liens redirigés' } }
        return @{ State = 'Partial'; Mode = 'Broken'; Detail = 'Redirecteur introuvable : réappliquez le blocage' }
    }
    @{ State = 'Applied'; Mode = 'Silent'; Detail = 'Démarrage bloqué (blocage silencieux)' }
}

function Find-Shortcuts {
    $dirs = (Join-Path $env:PUBLIC 'Desktop'), (Join-Path $env:USERPROFILE 'Desktop'),
    (Join-Path $env:ProgramData 'Microsoft\Windows\Start Menu\Programs'), (Join-Path $env:APPDATA 'Microsoft\Windows\Start Menu\Programs')
    foreach ($d in $dirs) { if (Test-Path -LiteralPath $d) { Get-ChildItem -LiteralPath $d -Filter 'Microsoft Edge*.lnk' -File } }
}

function Get-ShortcutsState {
    $present = @(Find-Shortcuts).Count
    $kept = @($State.Saved | Where-Object { $_.Kind -eq 'File' -and (Test-Path -LiteralPath $_.Backup) }).Count
    if ($present -and $kept) { return New-State 'Partial' "$present raccourci(s) revenu(s), $kept sauvegardé(s)" }
    if ($present) { return New-State 'NotApplied' "$present raccourci(s) Edge présent(s)" }
    if ($kept) { return New-State 'Applied' "$kept raccourci(s) retiré(s) et sauvegardé(s)" }
    if ($State.Applied -contains 'Shortcuts') { return New-State 'Applied' 'Aucun raccourci Edge' }
    New-State 'NotApplicable' 'Aucun raccourci Edge'
}

# État commun des tâches et des services : combien sont désactivés sur combien.
function Get-CountState($Off, $Total, $Words) {
    if (-not $Total) { return New-State 'NotApplicable' $Words[0] }
    if ($Off -eq $Total) { return New-State 'Applied' "$Total $($Words[1])" }
    if ($Off) { return New-State 'Partial' "$Off $($Words[1]) sur $Total" }
    New-State 'NotApplied' "$Total $($Words[2])"
}

function Get-EdgeTasks { Get-ScheduledTask -TaskName 'MicrosoftEdgeUpdate*' -ErrorAction SilentlyContinue }
function Get-TasksState {
    $t = @(Get-EdgeTasks)
    Get-CountState @($t | Where-Object { "$($_.State)" -eq 'Disabled' }).Count $t.Count 'Aucune tâche Edge Update', 'tâche(s) désactivée(s)', 'tâche(s) active(s)'
}

function Get-EdgeServices { Get-Service -Name $EdgeServices -ErrorAction SilentlyContinue }
function Get-ServicesState {
    $s = @(Get-EdgeServices)
    Get-CountState @($s | Where-Object { "$($_.StartType)" -eq 'Disabled' }).Count $s.Count 'Aucun service Edge', 'service(s) désactivé(s)', 'service(s) actif(s)'
}

function Read-Hosts { if (Test-Path -LiteralPath $HostsFile) { [IO.File]::ReadAllText($HostsFile, $Latin1) } else { '' } }
function Get-HostsState {
    $m = [regex]::Match((Read-Hosts), $HostsBlockRx)
    if (-not $m.Success) { return New-State 'NotApplied' 'Serveurs Edge joignables' }
    $n = @($BlockedHosts | Where-Object { $m.Value -match "\s$([regex]::Escape($_))\s" }).Count
    if ($n -eq $BlockedHosts.Count) { return New-State 'Applied' "$n serveurs Edge bloqués" }
    New-State 'Partial' "$n serveurs Edge bloqués sur $($BlockedHosts.Count)"
}

# ---------------------------------------------------------------- résidus de la version 2.0
function Get-Legacy {
    $list = @()
    if ((Get-RegValue $AsrKey 'ExploitGuard_ASR_Rules') -eq 1 -and -not (Get-RegNames "$AsrKey\Rules")) {
        $list += [pscustomobject]@{ Id = 'AsrEmpty'; Description = "Stratégie ASR vide : réduction de la surface d'attaque activée sans aucune règle"; Ambiguous = $false }
    }
    $rules = @(if (Test-Path $AppLockerKey) { Get-ChildItem -Path $AppLockerKey | ForEach-Object { "$AppLockerKey\$($_.PSChildName)" } })
    $edgeRules = @($rules | Where-Object { [string](Get-RegValue $_ 'Value') -match 'msedge\.exe' })
    if ($edgeRules.Count) {
        $list += [pscustomobject]@{ Id = 'AppLocker'; Description = 'Fausse règle AppLocker visant msedge.exe'; Ambiguous = $false; Keys = $edgeRules }
    }
    $svc = Get-Service -Name AppIDSvc -ErrorAction SilentlyContinue
    if ($svc -and "$($svc.StartType)" -eq 'Automatic') {
        # D'autres règles AppLocker : le service sert peut-être au propriétaire du poste.
        $list += [pscustomobject]@{ Id = 'AppIDSvc'; Description = 'Service Identité de l''application (AppIDSvc) forcé en démarrage automatique'; Ambiguous = $rules.Count -gt $edgeRules.Count }
    }
    $global = @('InstallDefault', 'UpdateDefault', 'AutoUpdateCheckPeriodMinutes' | Where-Object { (Get-RegValue $UpdatePolicyKey $_) -eq 0 })
    if ($global.Count) {
        $list += [pscustomobject]@{ Id = 'UpdateDefault'; Description = 'Stratégies globales de mise à jour Edge Update, qui bloquent aussi WebView2'; Ambiguous = $false; Names = $global }
    }
    $list
}

function Remove-Legacy($Item) {
    switch ($Item.Id) {
        'AsrEmpty' {
            Remove-ItemProperty -Path $AsrKey -Name 'ExploitGuard_ASR_Rules'
            Remove-EmptyKey "$AsrKey\Rules"; Remove-EmptyKey $AsrKey
        }
        'AppLocker' {
            foreach ($k in $Item.Keys) { Remove-Item -Path $k -Recurse -Force }
            if (-not (Get-ChildItem -Path $AppLockerKey)) { Remove-Item -Path $AppLockerKey -Recurse -Force }
            Remove-EmptyKey (Split-Path $AppLockerKey)
        }
        'AppIDSvc' { Set-Service -Name AppIDSvc -StartupType Manual }
        'UpdateDefault' { foreach ($n in $Item.Names) { Remove-ItemProperty -Path $UpdatePolicyKey -Name $n } }
    }
}

# Retire les résidus, laisse en place ceux qui peuvent être un réglage voulu.
function Invoke-Repair([switch]$Quiet) {
    $items = @(Get-Legacy)
    foreach ($i in $items) {
        if ($i.Ambiguous) {
            Write-Log 'WARN' "Laissé en place, peut-être un réglage voulu : $($i.Description)"
            if (-not $Quiet) { Add-Result 'Legacy' $true "Laissé en place (peut-être un réglage voulu) : $($i.Description)" }
        }
        else { Invoke-Step 'Legacy' { Remove-Legacy $i; "Retiré : $($i.Description)" } | Out-Null }
    }
    if (-not $items.Count -and -not $Quiet) { Add-Result 'Legacy' $true 'Aucun résidu de la version 2.0' }
}

# ---------------------------------------------------------------- modules : application
function Disable-Policies {
    foreach ($p in $PolicyValues) { Set-Reg 'Policies' $p.Key $p.Name 0 'DWord' }
    "$($PolicyValues.Count) stratégies appliquées (Stable, Beta, Dev, Canary ; WebView2 épargné)"
}

function Remove-Redirector {
    Restore-Saved { $_.Module -eq 'Block' -and $_.Path -eq $AppKey } | Out-Null
    if (Test-Path -LiteralPath $RedirectorDir) { Remove-Item -LiteralPath $RedirectorDir -Recurse -Force }
    Remove-EmptyKey $AppKey
}

function Disable-Block {
    Stop-Edge
    if (-not $RedirectorSource) {
        Remove-Redirector
        Set-Reg 'Block' $IfeoKey 'Debugger' (Join-Path $env:SystemRoot 'System32\systray.exe') 'String'
        return 'msedge.exe bloqué (blocage silencieux)'
    }
    # Copie du redirecteur dans Program Files, où seuls les administrateurs peuvent écrire
    $copy = Join-Path $RedirectorDir 'EdgeManager.exe'
    if (-not (Test-Path -LiteralPath $RedirectorDir)) { New-Item -Path $RedirectorDir -ItemType Directory -Force | Out-Null }
    if ($RedirectorSource -ne $copy) { Copy-Item -LiteralPath $RedirectorSource -Destination $copy -Force }
    $engine = $SearchEngine
    if (-not $engine) { $engine = 'bing' }
    Set-Reg 'Block' $IfeoKey 'Debugger' ('"{0}" --edge-redirect' -f $copy) 'String'
    Set-Reg 'Block' $AppKey 'SearchEngine' $engine 'String'
    "msedge.exe bloqué, liens redirigés (recherche : $engine)"
}

function Disable-Shortcuts {
    $n = 0
    foreach ($f in @(Find-Shortcuts)) {
        $dest = Join-Path $BackupDir ('Shortcuts\' + [guid]::NewGuid().ToString('N').Substring(0, 8))
        New-Item -Path $dest -ItemType Directory -Force | Out-Null
        $dest = Join-Path $dest $f.Name
        Move-Item -LiteralPath $f.FullName -Destination $dest
        [void]$State.Saved.Add(@{ Module = 'Shortcuts'; Kind = 'File'; Path = $f.FullName; Backup = $dest })
        $n++
    }
    if ($n) { "$n raccourci(s) retiré(s) et sauvegardé(s)" } else { 'Aucun raccourci Edge à retirer' }
}

function Disable-Tasks {
    $n = 0
    foreach ($t in Get-EdgeTasks) {
        if ("$($t.State)" -eq 'Disabled') { continue }
        if (-not (Find-Saved 'Task' $t.TaskPath $t.TaskName)) { [void]$State.Saved.Add(@{ Module = 'Tasks'; Kind = 'Task'; Path = $t.TaskPath; Name = $t.TaskName }) }
        Disable-ScheduledTask -TaskName $t.TaskName -TaskPath $t.TaskPath | Out-Null
        $n++
    }
    "$n tâche(s) Edge Update désactivée(s)"
}

function Disable-Services {
    $n = 0
    foreach ($s in Get-EdgeServices) {
        if ("$($s.Status)" -ne 'Stopped') { Stop-Service -Name $s.Name -Force }
        if ("$($s.StartType)" -eq 'Disabled') { continue }
        if (-not (Find-Saved 'Service' $null $s.Name)) { [void]$State.Saved.Add(@{ Module = 'Services'; Kind = 'Service'; Name = $s.Name; StartType = "$($s.StartType)" }) }
        Set-Service -Name $s.Name -StartupType Disabled
        $n++
    }
    "$n service(s) arrêté(s) et désactivé(s)"
}

function Write-Hosts($Text) {
    [IO.File]::WriteAllText($HostsFile, $Text, $Latin1)
    Clear-DnsClientCache
}

function Disable-Hosts {
    $text = Read-Hosts
    # La copie n'est faite qu'avant le premier blocage : c'est le fichier d'origine.
    if ($text -notmatch $HostsBlockRx -and (Test-Path -LiteralPath $HostsFile)) {
        if (-not (Test-Path -LiteralPath $BackupDir)) { New-Item -Path $BackupDir -ItemType Directory -Force | Out-Null }
        Copy-Item -LiteralPath $HostsFile -Destination (Join-Path $BackupDir 'hosts.bak') -Force
    }
    $lines = @("# >>> EdgeManager : serveurs Edge bloques (ne pas modifier)") + @($BlockedHosts | ForEach-Object { "0.0.0.0 $_" }) + '# <<< EdgeManager'
    Write-Hosts (($lines -join "`r`n") + "`r`n" + ($text -replace $HostsBlockRx, ''))
    "$($BlockedHosts.Count) serveurs bloqués, cache DNS vidé"
}

# ---------------------------------------------------------------- modules : restauration
function Enable-Module($Id) {
    $n = Restore-Saved { $_.Module -eq $Id }
    switch ($Id) {
        'Block' { Remove-Redirector; return 'Edge peut de nouveau démarrer' }
        'Shortcuts' { return "$n raccourci(s) remis en place" }
        'Tasks' { return "$n tâche(s) réactivée(s)" }
        'Services' { return "Type de démarrage d'origine rétabli ($n service(s))" }
        'Hosts' {
            $text = Read-Hosts
            if ($text -notmatch $HostsBlockRx) { return 'Aucun blocage dans le fichier hosts' }
            Write-Hosts ($text -replace $HostsBlockRx, '')
            return 'Blocage retiré du fichier hosts, cache DNS vidé'
        }
    }
    if ($n) { "Valeurs d'origine rétablies ($n)" } else { 'Aucune valeur à rétablir' }
}

# ---------------------------------------------------------------- résultat
$Results = New-Object Collections.ArrayList

function Add-Result($Module, [bool]$Ok, [string]$Message) {
    $title = $Titles[$Module]
    if (-not $title) { $title = $Module }
    [void]$Results.Add([pscustomobject]@{ Module = $Module; Title = $title; Status = $(if ($Ok) { 'OK' } else { 'ERROR' }); Message = $Message })
    Write-Log $(if ($Ok) { 'OK' } else { 'ERROR' }) "$title : $Message"
}

# Une étape qui échoue est notée, les autres continuent.
function Invoke-Step($Module, [scriptblock]$Body) {
    try { $m = & $Body | Select-Object -Last 1; Add-Result $Module $true "$m"; $true }
    catch {
        # Pour un appel .NET, le message utile est celui de l'exception d'origine.
        $e = $_.Exception
        if ($e -is [Management.Automation.MethodException] -and $e.InnerException) { $e = $e.InnerException }
        Add-Result $Module $false $e.Message; $false
    }
}

function Get-Status {
    $block = Get-BlockInfo
    $mods = foreach ($id in $ModuleIds) {
        $s = $block
        # Une lecture impossible n'empêche pas l'analyse des autres modules.
        if ($id -ne 'Block') { try { $s = & "Get-$($id)State" } catch { $s = New-State 'NotApplied' "Lecture impossible : $($_.Exception.Message)" } }
        [pscustomobject]@{ Id = $id; Title = $Titles[$id]; State = $s.State; Detail = $s.Detail }
    }
    $states = @{}; foreach ($m in $mods) { $states[$m.Id] = $m.State }
    # Protégé : stratégies et blocage en place, et tous les modules appliqués le sont encore
    $done = @($State.Applied | Where-Object { $states[$_] -ne 'Applied' -and $states[$_] -ne 'NotApplicable' }).Count -eq 0
    $overall = 'NotProtected'
    if ($states.Policies -eq 'Applied' -and $states.Block -eq 'Applied' -and $done) { $overall = 'Protected' }
    elseif (@($mods | Where-Object { $_.State -eq 'Applied' -or $_.State -eq 'Partial' }).Count) { $overall = 'Partial' }
    $wv = Get-ClientVersion $WebView2Id
    [pscustomobject]@{
        EngineVersion = $PSVersionTable.PSVersion.ToString()
        ComputerName = $env:COMPUTERNAME; UserName = $env:USERNAME; OsName = Get-OsName; IsAdmin = [bool](Test-Admin)
        Overall = $overall; BlockMode = $block.Mode; LastApplied = $State.LastApplied
        SearchEngine = [string](Get-RegValue $AppKey 'SearchEngine'); LogFile = $LogFile; BackupDir = $BackupDir
        EdgeProcesses = @(Get-EdgeProcesses).Count
        Edge = Get-EdgeInfo
        WebView2 = [pscustomobject]@{ Installed = [bool]$wv; Version = [string]$wv }
        DefaultBrowser = Get-DefaultBrowser
        Modules = @($mods); AppliedModules = @($State.Applied); Legacy = @(Get-Legacy | Select-Object Id, Description, Ambiguous)
    }
}

# ---------------------------------------------------------------- exécution
$State = Read-State
if ($Action -eq 'Status') { if ($Bridge -or -not $Silent) { Get-Status }; return }

if (-not (Test-Admin)) { throw "Droits administrateur requis : relancez Edge Manager en tant qu'administrateur." }

$selected = @($ModuleIds | Where-Object { $Modules -contains $_ })
Write-Log 'STEP' "Edge Manager : $Action"
Set-Progress 5 'Préparation…'
try {
    switch ($Action) {
        'Disable' {
            if (-not $Modules) { $selected = 'Policies', 'Block', 'Shortcuts' }
            if ($RestorePoint) {
                Set-Progress 10 'Création du point de restauration…'
                try {
                    Checkpoint-Computer -Description 'Edge Manager : avant désactivation d''Edge' -RestorePointType 'MODIFY_SETTINGS'
                    Write-Log 'OK' 'Point de restauration créé.'
                }
                catch { Write-Log 'WARN' "Point de restauration impossible : $($_.Exception.Message)" }
            }
            Set-Progress 15 'Nettoyage des résidus de la version 2.0…'
            Invoke-Repair -Quiet
            $i = 0
            foreach ($id in $selected) {
                Set-Progress (20 + 75 * $i / $selected.Count) $Titles[$id]; $i++
                Write-Log 'STEP' $Titles[$id]
                if (Invoke-Step $id { & "Disable-$id" }) { $State.Applied = @($State.Applied) + $id }
            }
            $State.LastApplied = (Get-Date).ToString('yyyy-MM-dd HH:mm:ss', [Globalization.CultureInfo]::InvariantCulture)
        }
        'Enable' {
            if (-not $Modules) { $selected = $ModuleIds }
            $i = 0
            foreach ($id in $selected) {
                Set-Progress (10 + 80 * $i / $selected.Count) $Titles[$id]; $i++
                Write-Log 'STEP' $Titles[$id]
                if (Invoke-Step $id { Enable-Module $id }) { $State.Applied = @($State.Applied | Where-Object { $_ -ne $id }) }
            }
            if (-not $State.Applied.Count) { $State.LastApplied = '' }
            # Restauration complète réussie : plus rien d'Edge Manager sur le poste
            if (-not $Modules -and -not @($Results | Where-Object { $_.Status -eq 'ERROR' }).Count) {
                Invoke-Step 'EdgeManager' {
                    Remove-Redirector
                    if (Test-Path $AppKey) { Remove-Item -Path $AppKey -Recurse -Force }
                    $parent = Split-Path $RedirectorDir
                    if ((Test-Path -LiteralPath $parent) -and -not (Get-ChildItem -LiteralPath $parent -Force)) { Remove-Item -LiteralPath $parent -Force }
                    if (Test-Path -LiteralPath $BackupDir) { Remove-Item -LiteralPath $BackupDir -Recurse -Force }
                    'Configuration et sauvegardes d''Edge Manager retirées'
                } | Out-Null
            }
        }
        'Repair' { Invoke-Repair }
        'CleanUserData' {
            Stop-Edge
            $n = 0
            foreach ($c in $Channels) {
                $dir = Join-Path $env:LOCALAPPDATA "Microsoft\$($c.Dir)\User Data"
                if (-not (Test-Path -LiteralPath $dir)) { continue }
                $n++
                Invoke-Step 'UserData' { Remove-Item -LiteralPath $dir -Recurse -Force; "Edge $($c.Name) : profil de $env:USERNAME supprimé" } | Out-Null
            }
            if (-not $n) { Add-Result 'UserData' $true "Aucune donnée de navigation Edge pour $env:USERNAME" }
        }
    }
}
finally {
    if ($Action -eq 'Disable' -or (Test-Path -LiteralPath $BackupDir)) { Save-State }
}

$errors = @($Results | Where-Object { $_.Status -eq 'ERROR' }).Count
$code = 0
if ($errors) { $code = 2; if ($errors -eq $Results.Count) { $code = 1 } }
Set-Progress 100 'Terminé'
Write-Log $(if ($code) { 'WARN' } else { 'OK' }) $(if ($code) { "Terminé avec $errors erreur(s)." } else { 'Terminé.' })
$result = [pscustomobject]@{ Action = $Action; Success = $code -eq 0; ExitCode = $code; Errors = $errors; Results = $Results.ToArray() }
if ($Bridge) { return $result }
if (-not $Silent) { $result }
exit $code
