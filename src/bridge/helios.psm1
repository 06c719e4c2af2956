# HeliosTransfer: volania API elnoza.si, záznamy dávok, stav párovaní a log enginu.
# Beží vo Windows PowerShell 5.1 aj v PowerShell 7.

$script:Root = $null
$script:Base = $null
$script:Token = $null
$script:LogFile = $null
$script:Utf8 = New-Object System.Text.UTF8Encoding $false
$script:Utf8Bom = New-Object System.Text.UTF8Encoding $true

function Initialize-Transfer([string]$Root, $Config, [string]$Token) {
    $script:Root = $Root
    $script:Base = $Config.ApiBase.TrimEnd('/') + '/' + $Config.Prefix.Trim('/')
    $script:Token = $Token
    foreach ($d in 'logs', 'state', (Join-Path 'state' 'batches'), (Join-Path (Join-Path 'state' 'batches') 'done')) {
        New-Item -ItemType Directory -Force -Path (Join-Path $Root $d) | Out-Null
    }
    $logs = Join-Path $Root 'logs'
    $script:LogFile = Join-Path $logs ('bridge_' + (Get-Date).ToString('yyyyMMdd') + '.log')
    [System.IO.File]::AppendAllText($script:LogFile, '')
    Get-ChildItem -Path $logs -Filter 'bridge_*.log' | Sort-Object LastWriteTime -Descending |
        Select-Object -Skip ([Math]::Max(1, [int]$Config.KeepFiles)) | Remove-Item -Force -ErrorAction SilentlyContinue
}

function Write-Log([string]$Message) {
    [System.IO.File]::AppendAllText($script:LogFile, (Get-Date).ToString('yyyy-MM-dd HH:mm:ss') + '  ' + $Message + [Environment]::NewLine, $script:Utf8)
}

function Get-UtcStamp {
    [DateTime]::UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", [Globalization.CultureInfo]::InvariantCulture)
}

# PowerShell 7 mení ISO dátumy z JSON na DateTime; späť sa zapisujú ako text.
function ConvertTo-UtcDate($Value) {
    if ($Value -is [DateTime]) { return $Value.ToUniversalTime() }
    [DateTime]::Parse([string]$Value, [Globalization.CultureInfo]::InvariantCulture, [Globalization.DateTimeStyles]'AdjustToUniversal, AssumeUniversal')
}

function Get-SafeId([string]$Text) { $Text -replace '[^A-Za-z0-9_-]', '_' }

# Volanie API; vráti Ok, Status, Code, Message, Reason, Json, Bytes a Lost (požiadavka odišla, odpoveď neprišla).
function Invoke-Elnoza([string]$Method, [string]$Path, $Body, [switch]$Raw) {
    $r = [pscustomobject]@{ Ok = $false; Status = 0; Code = ''; Message = ''; Reason = ''; Json = $null; Bytes = $null; Lost = $false }
    $req = [System.Net.HttpWebRequest]::Create($script:Base + $Path)
    $req.Method = $Method
    $req.Timeout = 120000
    $req.ReadWriteTimeout = 120000
    $req.Headers['Authorization'] = 'Bearer ' + $script:Token
    $resp = $null
    try {
        if ($null -ne $Body) {
            $data = $script:Utf8.GetBytes(($Body | ConvertTo-Json -Depth 5 -Compress))
            $req.ContentType = 'application/json'
            $req.ContentLength = $data.Length
            $s = $req.GetRequestStream(); $s.Write($data, 0, $data.Length); $s.Close()
        }
        $resp = $req.GetResponse()
        $r.Ok = $true
    } catch [System.Net.WebException] {
        $resp = $_.Exception.Response
        if ($null -eq $resp) {
            $r.Message = $_.Exception.Message
            $r.Lost = $Method -eq 'POST' -and @('ConnectFailure', 'NameResolutionFailure', 'ProxyNameResolutionFailure') -notcontains [string]$_.Exception.Status
            return $r
        }
    }
    try {
        $r.Status = [int]$resp.StatusCode
        $ms = New-Object System.IO.MemoryStream
        $resp.GetResponseStream().CopyTo($ms)
        $r.Bytes = $ms.ToArray()
    } finally { $resp.Close() }
    if ($r.Ok -and $Raw) { return $r }
    try { $r.Json = $script:Utf8.GetString($r.Bytes) | ConvertFrom-Json } catch { }
    if (-not $r.Ok) {
        if ($r.Json) { $r.Code = [string]$r.Json.error; $r.Message = [string]$r.Json.message; $r.Reason = [string]$r.Json.reason }
        if (-not $r.Message) { $r.Message = 'HTTP ' + $r.Status }
    }
    $r
}

function ConvertTo-Hash($Object) {
    $h = [ordered]@{}
    if ($Object) { foreach ($p in $Object.PSObject.Properties) { $h[$p.Name] = $p.Value } }
    $h
}

function Read-JsonFile([string]$Path) {
    ConvertTo-Hash ([System.IO.File]::ReadAllText($Path, $script:Utf8) | ConvertFrom-Json)
}

function ConvertTo-JsonText($Hash) {
    foreach ($k in @($Hash.Keys)) {
        if ($Hash[$k] -is [DateTime]) { $Hash[$k] = $Hash[$k].ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", [Globalization.CultureInfo]::InvariantCulture) }
    }
    $Hash | ConvertTo-Json -Depth 6
}

function Get-StatePath([string]$SubjectId) { Join-Path (Join-Path $script:Root 'state') ('pairing_' + (Get-SafeId $SubjectId) + '.json') }

function Read-State([string]$SubjectId) {
    $p = Get-StatePath $SubjectId
    if (Test-Path -LiteralPath $p) { Read-JsonFile $p } else { [ordered]@{} }
}

function Save-State([string]$SubjectId, $State) {
    [System.IO.File]::WriteAllText((Get-StatePath $SubjectId), (ConvertTo-JsonText $State), $script:Utf8)
}

function Get-BatchesDir { Join-Path (Join-Path $script:Root 'state') 'batches' }

function Get-RecordName([string]$SubjectId, [string]$BatchId) { 'batch_' + (Get-SafeId $SubjectId) + '_' + (Get-SafeId $BatchId) + '.json' }

# Záznam sa zapisuje atomicky; existujúci len kým ešte existuje (okno ho mohlo uzavrieť). $false = záznam zmizol.
function Save-Record([string]$Path, $Record, [switch]$New) {
    $tmp = Join-Path (Split-Path $Path) ('~eng_' + (Split-Path $Path -Leaf) + '.tmp')
    [System.IO.File]::WriteAllText($tmp, (ConvertTo-JsonText $Record), $script:Utf8)
    try {
        if ($New) { [System.IO.File]::Move($tmp, $Path) } else { [System.IO.File]::Replace($tmp, $Path, [NullString]::Value) }
        return $true
    } catch {
        Remove-Item -LiteralPath $tmp -Force -ErrorAction SilentlyContinue
        if ($New -or (Test-Path -LiteralPath $Path)) { throw }
        Write-Log ('Záznam ' + (Split-Path $Path -Leaf) + ' medzitým uzavrel konektor.')
        return $false
    }
}

function New-Record($Pairing, $Batch) {
    $path = Join-Path (Get-BatchesDir) (Get-RecordName $Pairing.SubjectId $Batch.batchId)
    $rec = [ordered]@{
        subjectId = $Pairing.SubjectId; subjectName = $Pairing.SubjectName; batchId = $Batch.batchId; sequence = $Batch.sequence
        filename = $Batch.filename; encoding = $Batch.encoding; filePath = ''; importDir = $Pairing.ImportDir
        documents = $Batch.documents; attachments = $Batch.attachments; attachmentsDir = ''
        fileOk = $false; documentsOk = $false; attachmentsOk = -not ($Batch.attachments -gt 0 -and $Pairing.Attachments)
        fileUnavailable = $false; fileUnavailableReason = ''
        skippedCount = $Batch.skippedCount; changedCount = $Batch.changedCount; missingCount = $Batch.missingCount
        downloadedAt = (Get-UtcStamp); documentList = @()
    }
    Save-Record $path $rec -New | Out-Null
    $path
}

function Test-Incomplete($Rec) {
    if ($Rec.fileUnavailable) { return $false }
    (-not $Rec.fileOk) -or (-not $Rec.documentsOk) -or ($Rec.attachments -gt 0 -and -not $Rec.attachmentsOk) -or
        ($Rec.filePath -and -not (Test-Path -LiteralPath $Rec.filePath))
}

# Dotiahne súbor dávky (+ poznámku .INFO.txt), zoznam dokladov a prílohy do importného priečinka.
function Complete-Batch([string]$Path) {
    $rec = Read-JsonFile $Path
    $dir = $rec.importDir
    $url = '/subjects/' + [Uri]::EscapeDataString($rec.subjectId) + '/batches/' + [Uri]::EscapeDataString($rec.batchId)
    New-Item -ItemType Directory -Force -Path $dir | Out-Null
    if (-not $rec.fileUnavailable -and (-not $rec.fileOk -or -not (Test-Path -LiteralPath $rec.filePath))) {
        $r = Invoke-Elnoza 'GET' ($url + '/file') -Raw
        if ($r.Ok) {
            $file = Join-Path $dir $rec.filename
            [System.IO.File]::WriteAllBytes($file, $r.Bytes)
            $stem = [System.IO.Path]::GetFileNameWithoutExtension($rec.filename)
            $note = @(
                ('Dávka #' + $rec.sequence + ' – ' + $rec.subjectName),
                ('Stiahnutá: ' + (Get-Date).ToString('yyyy-MM-dd HH:mm')),
                ('Súbor: ' + $rec.filename + ' (kódovanie ' + $rec.encoding + '), dokladov: ' + $rec.documents + ', príloh: ' + $rec.attachments),
                ('Import v HELIOS: Účetní deník → Import → načítať súbor ' + $rec.filename + '.'),
                'Potom dávku potvrďte v konektore tlačidlom Potvrdiť import.')
            [System.IO.File]::WriteAllText((Join-Path $dir ($stem + '.INFO.txt')), ($note -join "`r`n") + "`r`n", $script:Utf8Bom)
            $rec.filePath = $file; $rec.fileOk = $true
            Write-Log ('Dávka #' + $rec.sequence + ' (' + $rec.subjectName + '): súbor ' + $file)
        } elseif ($r.Status -eq 410) {
            $rec.fileUnavailable = $true; $rec.fileUnavailableReason = $r.Reason
            Write-Log ('Dávka #' + $rec.sequence + ': server súbor neposkytuje (' + $r.Reason + ')')
        } else { Write-Log ('Dávka #' + $rec.sequence + ': súbor sa nestiahol – ' + $r.Message) }
        if (-not (Save-Record $Path $rec)) { return }
    }
    if (-not $rec.documentsOk) {
        $r = Invoke-Elnoza 'GET' ($url + '/documents')
        if ($r.Ok) {
            $rec.documentList = @($r.Json.documents); $rec.documentsOk = $true
            if (-not (Save-Record $Path $rec)) { return }
        } else { Write-Log ('Dávka #' + $rec.sequence + ': zoznam dokladov sa nestiahol – ' + $r.Message) }
    }
    if ($rec.attachments -gt 0 -and -not $rec.attachmentsOk) {
        $r = Invoke-Elnoza 'GET' ($url + '/attachments') -Raw
        if ($r.Ok) {
            $zip = Join-Path ([System.IO.Path]::GetTempPath()) ('evsatia_' + [Guid]::NewGuid().ToString('N') + '.zip')
            [System.IO.File]::WriteAllBytes($zip, $r.Bytes)
            $target = Join-Path $dir 'PRILOHY'
            try { Expand-Archive -LiteralPath $zip -DestinationPath $target -Force } finally { Remove-Item -LiteralPath $zip -Force }
            $rec.attachmentsDir = $target; $rec.attachmentsOk = $true
            Save-Record $Path $rec | Out-Null
        } else { Write-Log ('Dávka #' + $rec.sequence + ': prílohy sa nestiahli – ' + $r.Message) }
    }
}

Export-ModuleMember -Function *
