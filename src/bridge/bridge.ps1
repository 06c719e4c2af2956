# EvsaTia engine: pre každé párovanie, ktoré je na rade (alebo s -Force), vytvorí vo elnoza.si novú dávku
# účtovného denníka a stiahne ju do importného priečinka pre HELIOS. Token je v EVSATIA_TOKEN.
param(
    [Parameter(Mandatory = $true)][string]$Config,
    [switch]$Force
)
$ErrorActionPreference = 'Stop'
Import-Module (Join-Path $PSScriptRoot 'HeliosTransfer.psm1') -Force

try { $cfg = Import-PowerShellDataFile -Path $Config } catch { [Console]::Error.WriteLine('Konfigurácia sa nedá načítať: ' + $_); exit 3 }
Initialize-Transfer -Root $PSScriptRoot -Config $cfg -Token $env:EVSATIA_TOKEN
if (-not $env:EVSATIA_TOKEN) { Write-Log 'Chýba prístupový token (EVSATIA_TOKEN).'; exit 2 }
Write-Log ('Beh enginu' + $(if ($Force) { ' (-Force)' } else { '' }) + ', párovaní: ' + @($cfg.Pairings).Count)

# Dávky, ktoré server eviduje ako otvorené a konektor o nich nemá záznam, sa prevezmú.
function Receive-OpenBatches($Pairing) {
    $r = Invoke-Elnoza 'GET' ('/subjects/' + [Uri]::EscapeDataString($Pairing.SubjectId) + '/batches?status=open')
    if (-not $r.Ok) { throw ('Otvorené dávky sa nepodarilo zistiť: ' + $r.Message) }
    foreach ($b in @($r.Json.batches)) {
        $name = Get-RecordName $Pairing.SubjectId $b.batchId
        if ((Test-Path -LiteralPath (Join-Path (Get-BatchesDir) $name)) -or (Test-Path -LiteralPath (Join-Path (Join-Path (Get-BatchesDir) 'done') $name))) { continue }
        Write-Log ('Prevzatá otvorená dávka #' + $b.sequence + ' (' + $Pairing.SubjectName + ')')
        Complete-Batch (New-Record $Pairing $b)
    }
}

function Invoke-Pairing($Pairing) {
    $sid = $Pairing.SubjectId
    $state = Read-State $sid
    if (-not $Force -and $state.lastRun -and (ConvertTo-UtcDate $state.lastRun).AddMinutes($Pairing.EveryMinutes) -gt [DateTime]::UtcNow) { return }
    $state.lastRun = Get-UtcStamp
    try {
        New-Item -ItemType Directory -Force -Path $Pairing.ImportDir | Out-Null
        if ($state.lostResponseAt) { Receive-OpenBatches $Pairing; $state.lostResponseAt = '' }
        $r = Invoke-Elnoza 'POST' ('/subjects/' + [Uri]::EscapeDataString($sid) + '/batches') @{ includeChanged = [bool]$Pairing.IncludeChanged }
        if ($r.Lost) {
            $state.lostResponseAt = Get-UtcStamp
            $state.lastError = 'Odpoveď servera na prenos sa stratila: ' + $r.Message
        } elseif (-not $r.Ok) {
            $state.lastError = 'Server odmietol prenos (' + $r.Status + ' ' + $r.Code + '): ' + $r.Message
        } elseif ($r.Json.batch) {
            $b = $r.Json.batch
            Complete-Batch (New-Record $Pairing $b)
            $state.lastError = ''; $state.lastBatch = $b.sequence; $state.lastDocuments = $b.documents
            $state.lastFile = Join-Path $Pairing.ImportDir $b.filename
            $state.lastPullInfo = 'Nová dávka #' + $b.sequence + ': ' + $b.documents + ' dokladov (' + $b.filename + ').'
        } else {
            $j = $r.Json
            $state.lastError = ''
            $state.lastPullInfo = 'Nič nové na prenos (preskočené: ' + $j.skippedCount + ', zmenené po prenose: ' + $j.changedCount + ').'
        }
    } catch {
        $state.lastError = [string]$_.Exception.Message
    }
    if ($state.lastError) { Write-Log ($Pairing.SubjectName + ': ' + $state.lastError) } else { Write-Log ($Pairing.SubjectName + ': ' + $state.lastPullInfo) }
    $state.pendingBatches = @(Get-ChildItem -Path (Get-BatchesDir) -Filter ('batch_' + (Get-SafeId $sid) + '_*.json')).Count
    Save-State $sid $state
}

foreach ($p in @($cfg.Pairings)) { Invoke-Pairing $p }

# Nedokončené dávky (aj subjektov, ktoré už nie sú spárované) a dávky, ktorých súbor z priečinka zmizol.
foreach ($f in @(Get-ChildItem -Path (Get-BatchesDir) -Filter 'batch_*.json')) {
    try {
        if (Test-Incomplete (Read-JsonFile $f.FullName)) { Complete-Batch $f.FullName }
    } catch { Write-Log ('Dávka ' + $f.Name + ': ' + $_.Exception.Message) }
}
exit 0
