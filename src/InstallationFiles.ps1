# Personal-file handling for the updater's rollback (run by UpdateInstaller.PreserveFiles with
# Windows PowerShell 5.1). When an upgrade fails, the previous version is staged beside the failed
# folder; the files the user added there (everything the folder's Cage.install-files.json does not
# declare) are carried across the swap so they survive it, and the failed folder is then removed
# without touching files that changed. The receipt <target>.cage-installation.json exists from
# prepare until complete or cleanup, so an interrupted rollback is noticed and left for inspection.
param(
    [string]$Operation = '',
    [AllowEmptyString()][string]$Source = '',
    [string]$Target = '',
    [string]$Receipt = '',
    [string]$Backup = '',
    [switch]$LegacyTarget
)
Set-StrictMode -Version 2
$ErrorActionPreference = 'Stop'
$ManifestName = 'Cage.install-files.json'

function Write-Receipt($State) {
    $json = ConvertTo-Json -InputObject $State
    [IO.File]::WriteAllText($Receipt, $json, (New-Object Text.UTF8Encoding $false))
}

# Records the last completed step, so an interrupted rollback shows how far it got.
function Set-Step([string]$Step) {
    $state = ConvertFrom-Json -InputObject ([IO.File]::ReadAllText($Receipt))
    Write-Receipt ([ordered]@{
        source = $state.source; stagePath = $state.stagePath; backupPath = $state.backupPath; step = $Step
    })
}

# Returns the declared files (relative path -> SHA-256, the manifest itself included), or $null for
# a legacy installation without a manifest, whose files all count as the program's own.
function Get-Declared([string]$Folder) {
    if (-not [IO.Directory]::Exists($Folder)) { throw "Folder not found: $Folder" }
    $path = [IO.Path]::Combine($Folder, $ManifestName)
    if (-not [IO.File]::Exists($path)) {
        if ($LegacyTarget) { return $null }
        throw "Missing $ManifestName in $Folder"
    }
    try {
        if ([IO.File]::GetAttributes($path) -band [IO.FileAttributes]::ReparsePoint) { throw 'it is a link' }
        $manifest = ConvertFrom-Json -InputObject ([IO.File]::ReadAllText($path))
        if (-not ($manifest.version -is [int] -or $manifest.version -is [long]) -or $manifest.version -ne 1) {
            throw 'unsupported version'
        }
        if (-not ($manifest.files -is [array]) -or $manifest.files.Count -eq 0) { throw 'no file list' }
        $declared = New-Object 'Collections.Generic.Dictionary[string,string]' ([StringComparer]::OrdinalIgnoreCase)
        foreach ($file in $manifest.files) {
            $relative = $file.path
            $digest = $file.sha256
            # Same rule as CopyTree: an entry can never name a file outside the folder.
            if (-not ($relative -is [string]) -or $relative -eq '' -or $relative.StartsWith('/') -or
                $relative.Contains('\') -or $relative.Contains(':') -or
                ($relative.Split('/') -contains '.') -or ($relative.Split('/') -contains '..') -or
                -not ($digest -is [string]) -or $digest -notmatch '\A[0-9a-fA-F]{64}\z') {
                throw 'invalid file record'
            }
            $declared[$relative] = $digest
        }
        $declared[$ManifestName] = ''
        return $declared
    } catch {
        throw "Malformed $ManifestName in ${Folder}: $($_.Exception.Message)"
    }
}

# Lists the files under a folder by forward-slash relative path. Links are neither followed nor
# listed, so nothing outside the folder is moved or deleted through them.
function Get-Files([string]$Folder) {
    $pending = New-Object 'Collections.Generic.Stack[string]'
    $pending.Push('')
    while ($pending.Count -gt 0) {
        $relative = $pending.Pop()
        foreach ($entry in [IO.Directory]::GetFileSystemEntries([IO.Path]::Combine($Folder, $relative))) {
            $attributes = [IO.File]::GetAttributes($entry)
            if ($attributes -band [IO.FileAttributes]::ReparsePoint) { continue }
            $key = [IO.Path]::GetFileName($entry)
            if ($relative) { $key = "$relative/$key" }
            if ($attributes -band [IO.FileAttributes]::Directory) { $pending.Push($key) } else { $key }
        }
    }
}

# Moves the files under $From that its manifest does not declare to the same paths under $To.
function Move-PersonalFiles([string]$From, [string]$To) {
    $declared = Get-Declared $From
    if (-not [IO.Directory]::Exists($To)) { throw "Folder not found: $To" }
    if ($null -eq $declared) { return }
    $personal = @(Get-Files $From | Where-Object { -not $declared.ContainsKey($_) })
    # Every destination is checked first, so a refusal leaves both folders untouched.
    foreach ($key in $personal) {
        $destination = [IO.Path]::Combine($To, $key)
        if ([IO.File]::Exists($destination) -or [IO.Directory]::Exists($destination)) {
            throw "Refusing to overwrite $destination"
        }
    }
    foreach ($key in $personal) {
        $destination = [IO.Path]::Combine($To, $key)
        [void][IO.Directory]::CreateDirectory([IO.Path]::GetDirectoryName($destination))
        [IO.File]::Move([IO.Path]::Combine($From, $key), $destination)
    }
}

# Removes the folders left empty, deepest first; a link or a kept file keeps its parents.
function Remove-EmptyFolders([string]$Folder) {
    foreach ($child in [IO.Directory]::GetDirectories($Folder)) {
        if (-not ([IO.File]::GetAttributes($child) -band [IO.FileAttributes]::ReparsePoint)) {
            Remove-EmptyFolders $child
        }
    }
    if ([IO.Directory]::GetFileSystemEntries($Folder).Length -eq 0) { [IO.Directory]::Delete($Folder) }
}

# Deletes the failed folder's declared files that still match their digest, then the manifest and
# the empty folders. A legacy folder has nothing declared to verify, so nothing is deleted from it.
function Remove-FailedFolder([string]$Folder) {
    $declared = Get-Declared $Folder
    if ($null -eq $declared) { return }
    Add-Type -LiteralPath ([IO.Path]::Combine($PSScriptRoot, 'verified-file-deletion.cs'))
    foreach ($key in @(Get-Files $Folder)) {
        if ($key -ne $ManifestName -and $declared.ContainsKey($key)) {
            [void][CageVerifiedFileDeletion]::Delete([IO.Path]::Combine($Folder, $key), $declared[$key])
        }
    }
    [IO.File]::Delete([IO.Path]::Combine($Folder, $ManifestName))
    Remove-EmptyFolders $Folder
}

try {
    # The updater reads stderr as UTF-8; without a console this may fail and is then left as is.
    try { [Console]::OutputEncoding = New-Object Text.UTF8Encoding $false } catch { }
    if (-not $Target -or -not $Receipt) { throw '-Target and -Receipt are required' }
    if ($Operation -eq 'prepare') {
        # An existing receipt belongs to an unfinished rollback and must not be overwritten.
        if ([IO.File]::Exists($Receipt)) { throw "Unfinished installation receipt exists: $Receipt" }
        if (-not $Source -or -not $Backup) { throw 'prepare needs -Source and -Backup' }
        Write-Receipt ([ordered]@{ source = $Source; stagePath = $Target; backupPath = $Backup; step = 'prepare' })
        exit 0
    }
    if (@('move', 'restore', 'complete', 'cleanup') -notcontains $Operation) { throw "Unknown operation '$Operation'" }
    if (-not [IO.File]::Exists($Receipt)) { throw "Installation receipt not found: $Receipt" }
    if ($Operation -ne 'complete' -and -not $Source) { throw "$Operation needs -Source" }
    if ($Operation -eq 'move' -or $Operation -eq 'restore') {
        Move-PersonalFiles $Source $Target
        Set-Step $Operation
    } elseif ($Operation -eq 'cleanup') {
        Remove-FailedFolder $Source
        [IO.File]::Delete($Receipt)
    } else {
        [IO.File]::Delete($Receipt)
    }
    exit 0
} catch {
    [Console]::Error.WriteLine("installation-files ${Operation}: $($_.Exception.Message)")
    exit 1
}
