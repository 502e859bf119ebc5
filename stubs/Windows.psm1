# STAND-IN POUR WINDOWS. Ce module n'est pas Windows : il permet d'exécuter src/Engine.ps1 sous
# PowerShell 7 sur Linux (tests, essais à la main). Il tient seulement les commandes que le moteur
# appelle, sur des dossiers et des fichiers d'état sous une racine ($env:EDGEMANAGER_STANDIN, sinon un
# dossier du répertoire temporaire) :
# - les variables des dossiers Windows, pointées sous la racine ;
# - les lecteurs HKLM: et HKCU: : une clé est un dossier, ses valeurs sont dans le fichier caché
#   « .values » qu'il contient (attention : les noms y sont sensibles à la casse, pas sous Windows) ;
# - les services (clés HKLM:\SYSTEM\CurrentControlSet\Services\<nom>, valeur Start comme sous
#   Windows, état courant dans services.json), les tâches planifiées (fichiers XML sous
#   %SystemRoot%\System32\Tasks, comme sous Windows), les points de restauration (restore-points.log,
#   refusés quand la stratégie DisableSR vaut 1) et le cache DNS (dns-cache) ;
# - Test-Admin, par un alias du même nom : élevé, sauf si $env:EDGEMANAGER_STANDIN_ADMIN vaut 0.
# Il ne pose aucune machine : chaque test installe l'Edge dont il a besoin par ces mêmes commandes.

$Root = $env:EDGEMANAGER_STANDIN
if (-not $Root) { $Root = Join-Path ([IO.Path]::GetTempPath()) 'edgemanager-standin' }
$user = [Environment]::UserName
$userDir = Join-Path $Root "Users/$user"
$folders = [ordered]@{
    SystemRoot = 'Windows'; ProgramData = 'ProgramData'; ProgramFiles = 'Program Files'
    'ProgramFiles(x86)' = 'Program Files (x86)'; PUBLIC = 'Users/Public'
}
foreach ($k in $folders.Keys) { [Environment]::SetEnvironmentVariable($k, (Join-Path $Root $folders[$k])) }
$env:USERPROFILE = $userDir
$env:APPDATA = Join-Path $userDir 'AppData/Roaming'
$env:LOCALAPPDATA = Join-Path $userDir 'AppData/Local'
$env:COMPUTERNAME = [Environment]::MachineName
$env:USERNAME = $user

foreach ($hive in 'HKLM', 'HKCU') {
    $dir = Join-Path $Root "Registry/$hive"
    New-Item $dir -ItemType Directory -Force | Out-Null
    New-PSDrive -Name $hive -PSProvider FileSystem -Root $dir -Scope Global | Out-Null
}

# Erreur d'une commande : levée, sauf si l'appelant l'a fait taire (-ErrorAction SilentlyContinue).
function Fail([string]$Message) {
    if ($ErrorActionPreference -in 'SilentlyContinue', 'Ignore') { return }
    throw $Message
}

# Dossier d'une clé HKLM:/HKCU:, rien pour un autre chemin.
function KeyDir([string]$Path) {
    if ($Path -match '^(HKLM|HKCU):') { $ExecutionContext.SessionState.Path.GetUnresolvedProviderPathFromPSPath($Path) }
}

function ReadValues([string]$Dir) {
    $f = Join-Path $Dir '.values'
    if (Test-Path -LiteralPath $f) { Get-Content -LiteralPath $f -Raw | ConvertFrom-Json -AsHashtable } else { @{} }
}

function WriteValues([string]$Dir, $Values) {
    ConvertTo-Json -InputObject $Values -Depth 4 | Set-Content -LiteralPath (Join-Path $Dir '.values')
}

# Donnée typée comme la renvoie le registre.
function AsKind([string]$Kind, $Data) {
    switch ($Kind) {
        'DWord' { return [int]$Data }
        'QWord' { return [long]$Data }
        'MultiString' { return , [string[]]@($Data) }
        'Binary' { return , [byte[]]@($Data) }
        default { return [string]$Data }
    }
}

function Get-ItemProperty {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Path, [Parameter(Position = 1)][string[]]$Name)
    $dir = KeyDir $Path
    if (-not $dir) { return Microsoft.PowerShell.Management\Get-ItemProperty @PSBoundParameters }
    if (-not (Test-Path -LiteralPath $dir -PathType Container)) { return Fail "Cannot find path '$Path' because it does not exist." }
    $values = ReadValues $dir
    $o = [ordered]@{}
    foreach ($n in $values.Keys) { if (-not $Name -or $Name -contains $n) { $o[$n] = AsKind $values[$n].Kind $values[$n].Data } }
    foreach ($n in $Name) { if (-not $o.Contains($n)) { return Fail "Property $n does not exist at path $Path." } }
    $o.PSChildName = Split-Path $dir -Leaf
    [pscustomobject]$o
}

function Set-ItemProperty {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Path, [Parameter(Position = 1)][string]$Name, [Parameter(Position = 2)]$Value, [string]$Type)
    $dir = KeyDir $Path
    if (-not $dir) { return Microsoft.PowerShell.Management\Set-ItemProperty @PSBoundParameters }
    if (-not (Test-Path -LiteralPath $dir -PathType Container)) { return Fail "Cannot find path '$Path' because it does not exist." }
    $values = ReadValues $dir
    if (-not $Type) {
        if ($values.Contains($Name)) { $Type = $values[$Name].Kind }
        elseif ($Value -is [int]) { $Type = 'DWord' } elseif ($Value -is [long]) { $Type = 'QWord' }
        elseif ($Value -is [byte[]]) { $Type = 'Binary' } elseif ($Value -is [array]) { $Type = 'MultiString' } else { $Type = 'String' }
    }
    $values[$Name] = @{ Kind = $Type; Data = (AsKind $Type $Value) }
    WriteValues $dir $values
}

function Remove-ItemProperty {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Path, [Parameter(Position = 1)][string]$Name)
    $dir = KeyDir $Path
    if (-not $dir) { return Microsoft.PowerShell.Management\Remove-ItemProperty @PSBoundParameters }
    $values = if (Test-Path -LiteralPath $dir -PathType Container) { ReadValues $dir } else { @{} }
    if (-not $values.Contains($Name)) { return Fail "Property $Name does not exist at path $Path." }
    $values.Remove($Name)
    WriteValues $dir $values
}

# Comme sous Windows, -Force crée les clés parentes et vide une clé qui existe déjà.
function New-Item {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Path, [string]$ItemType, $Value, [switch]$Force)
    $dir = KeyDir $Path
    if (-not $dir) { return Microsoft.PowerShell.Management\New-Item @PSBoundParameters }
    if (Test-Path -LiteralPath $dir) {
        if (-not $Force) { return Fail "A key at this path already exists." }
        Microsoft.PowerShell.Management\Remove-Item -LiteralPath (Join-Path $dir '.values') -Force -ErrorAction SilentlyContinue
    }
    elseif (-not $Force -and -not (Test-Path -LiteralPath (Split-Path $dir))) { return Fail "Cannot find path '$Path'." }
    Microsoft.PowerShell.Management\New-Item -Path $dir -ItemType Directory -Force
}

function Test-StandinAdmin { $env:EDGEMANAGER_STANDIN_ADMIN -ne '0' }
Set-Alias -Name Test-Admin -Value Test-StandinAdmin

# ---------------------------------------------------------------- services
$ServiceKeys = 'HKLM:\SYSTEM\CurrentControlSet\Services'
$StartTypes = @{ 0 = 'Boot'; 1 = 'System'; 2 = 'Automatic'; 3 = 'Manual'; 4 = 'Disabled' }
$StatusFile = Join-Path $Root 'services.json'

function ServiceStatus([string]$Name, [string]$Set) {
    $all = if (Test-Path -LiteralPath $StatusFile) { Get-Content -LiteralPath $StatusFile -Raw | ConvertFrom-Json -AsHashtable } else { @{} }
    if ($Set) { $all[$Name] = $Set; ConvertTo-Json $all | Set-Content -LiteralPath $StatusFile }
    $all[$Name]
}

function Get-Service {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string[]]$Name)
    foreach ($n in $Name) {
        $key = "$ServiceKeys\$n"
        if (-not (Test-Path $key)) { Fail "Cannot find any service with service name '$n'."; continue }
        $start = $StartTypes[[int](Get-ItemProperty $key -Name Start).Start]
        $status = ServiceStatus $n
        if (-not $status) { $status = if ($start -eq 'Automatic') { 'Running' } else { 'Stopped' } }
        [pscustomobject]@{ Name = $n; Status = $status; StartType = $start }
    }
}

function Set-Service {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Name, [string]$StartupType)
    if (-not (Get-Service $Name)) { return }
    $code = @($StartTypes.Keys | Where-Object { $StartTypes[$_] -eq $StartupType })[0]
    if ($null -eq $code) { return Fail "Invalid StartupType '$StartupType'." }
    Set-ItemProperty "$ServiceKeys\$Name" -Name Start -Value $code -Type DWord
}

function Stop-Service {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Name, [switch]$Force)
    if (Get-Service $Name) { ServiceStatus $Name 'Stopped' | Out-Null }
}

# ---------------------------------------------------------------- tâches planifiées
function TaskFiles {
    $dir = Join-Path $env:SystemRoot 'System32/Tasks'
    if (Test-Path -LiteralPath $dir) {
        foreach ($f in Get-ChildItem -LiteralPath $dir -File -Recurse) {
            $rel = [IO.Path]::GetRelativePath($dir, $f.DirectoryName)
            $tp = if ($rel -eq '.') { '\' } else { '\' + $rel.Replace('/', '\') + '\' }
            [pscustomobject]@{ File = $f.FullName; TaskName = $f.Name; TaskPath = $tp }
        }
    }
}

function TaskObject($t) {
    $state = if ((Get-Content -LiteralPath $t.File -Raw) -match '<Enabled>false</Enabled>') { 'Disabled' } else { 'Ready' }
    [pscustomobject]@{ TaskName = $t.TaskName; TaskPath = $t.TaskPath; State = $state }
}

function Get-ScheduledTask {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$TaskName = '*', [string]$TaskPath = '*')
    $found = @(TaskFiles | Where-Object { $_.TaskName -like $TaskName -and $_.TaskPath -like $TaskPath })
    if (-not $found) { return Fail "No MSFT_ScheduledTask objects found with property 'TaskName' equal to '$TaskName'." }
    foreach ($t in $found) { TaskObject $t }
}

# Écrit <Enabled> dans la définition XML de la tâche, comme le Planificateur.
function SetTaskEnabled([string]$TaskName, [string]$TaskPath, [string]$Enabled) {
    $t = @(TaskFiles | Where-Object { $_.TaskName -eq $TaskName -and (-not $TaskPath -or $_.TaskPath -eq $TaskPath) })[0]
    if (-not $t) { return Fail "The system cannot find the file specified: $TaskPath$TaskName." }
    $xml = Get-Content -LiteralPath $t.File -Raw
    if ($xml -match '<Enabled>\w+</Enabled>') { $xml = $xml -replace '<Enabled>\w+</Enabled>', "<Enabled>$Enabled</Enabled>" }
    else { $xml = $xml -replace '<Settings>', "<Settings><Enabled>$Enabled</Enabled>" }
    Set-Content -LiteralPath $t.File -Value $xml -NoNewline
    TaskObject $t
}

function Disable-ScheduledTask {
    [CmdletBinding()] param([Parameter(Position = 0)][string]$TaskName, [string]$TaskPath)
    SetTaskEnabled $TaskName $TaskPath 'false'
}

function Enable-ScheduledTask {
    [CmdletBinding()] param([Parameter(Position = 0)][string]$TaskName, [string]$TaskPath)
    SetTaskEnabled $TaskName $TaskPath 'true'
}

# ---------------------------------------------------------------- restauration système, DNS
function Checkpoint-Computer {
    [CmdletBinding()] param([Parameter(Position = 0)][string]$Description, [string]$RestorePointType = 'APPLICATION_INSTALL')
    $p = Get-ItemProperty 'HKLM:\SOFTWARE\Policies\Microsoft\Windows NT\SystemRestore' -Name DisableSR -ErrorAction SilentlyContinue
    if ($p -and $p.DisableSR -eq 1) { return Fail 'This operation is not supported: System Restore is turned off by policy.' }
    Add-Content -LiteralPath (Join-Path $Root 'restore-points.log') -Value ("{0:s}`t{1}`t{2}" -f (Get-Date), $RestorePointType, $Description)
}

function Clear-DnsClientCache { [CmdletBinding()] param() Set-Content -LiteralPath (Join-Path $Root 'dns-cache') -Value $null }

Export-ModuleMember -Alias Test-Admin -Function Get-ItemProperty, Set-ItemProperty, Remove-ItemProperty, New-Item,
    Test-StandinAdmin, Get-Service, Set-Service, Stop-Service, Get-ScheduledTask, Disable-ScheduledTask,
    Enable-ScheduledTask, Checkpoint-Computer, Clear-DnsClientCache
