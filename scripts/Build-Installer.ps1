<#
.SYNOPSIS
Builds TORLARIASetup.exe, the offline TORLARIA installer, with its embedded payload.

.DESCRIPTION
Copies the published TORLARIA application to a staging folder, publishes TORLARIAUninstall.exe into
it, writes the payload manifest (path, length and SHA-256 of every file) and a zip of the staged
folder, then publishes TORLARIASetup.exe with both embedded. Both executables are self-contained
single-file win-x64 builds. Runs with Windows PowerShell 5.1 and PowerShell 7, on Windows and Linux.

.PARAMETER ApplicationDirectory
The folder of the published TORLARIA application (it must contain TORLARIA.exe). It is not part of
this repository.

.PARAMETER Version
The version of this release, as System.Version text (for example 1.2.0).

.PARAMETER OutputDirectory
Where TORLARIASetup.exe is written. Default: artifacts/installer under the repository root. Its
"build" subfolder holds the staged payload and the intermediate build output.

.PARAMETER Configuration
The build configuration. Default: Release.

.EXAMPLE
.\scripts\Build-Installer.ps1 -ApplicationDirectory C:\build\TORLARIA\publish -Version 1.2.0
#>
param(
    [Parameter(Mandatory = $true)][string]$ApplicationDirectory,
    [Parameter(Mandatory = $true)][string]$Version,
    [string]$OutputDirectory,
    [string]$Configuration = 'Release'
)

$ErrorActionPreference = 'Stop'
Set-StrictMode -Version 2.0
Add-Type -AssemblyName System.IO.Compression, System.IO.Compression.FileSystem

function Invoke-DotNet([string[]]$Arguments) {
    & dotnet $Arguments | Out-Host
    if ($LASTEXITCODE -ne 0) { throw "dotnet $($Arguments[0]) failed with exit code $LASTEXITCODE." }
}

function Publish-SingleFile([string]$Project, [string]$Destination, [string[]]$Extra) {
    Invoke-DotNet (@('publish', $Project, '-c', $Configuration, '-r', 'win-x64', '--self-contained', 'true',
        '-p:PublishSingleFile=true', '-p:IncludeNativeLibrariesForSelfExtract=true', '-p:EnableCompressionInSingleFile=true',
        "-p:Version=$Version", '--artifacts-path', $artifacts, '-o', $Destination) + $Extra)
}

$repoRoot = Split-Path -Parent $PSScriptRoot
if (-not $OutputDirectory) { $OutputDirectory = Join-Path (Join-Path $repoRoot 'artifacts') 'installer' }

$parsed = $null
if (-not [System.Version]::TryParse($Version, [ref]$parsed)) { throw "Version '$Version' is not a valid version such as 1.2.0." }
$Version = $parsed.ToString()

if (-not (Test-Path -LiteralPath $ApplicationDirectory -PathType Container)) { throw "Application directory not found: $ApplicationDirectory" }
$app = (Resolve-Path -LiteralPath $ApplicationDirectory).ProviderPath.TrimEnd('\', '/')
if (-not (Test-Path -LiteralPath (Join-Path $app 'TORLARIA.exe') -PathType Leaf)) { throw "TORLARIA.exe is missing from $app" }

$out = $ExecutionContext.SessionState.Path.GetUnresolvedProviderPathFromPSPath($OutputDirectory).TrimEnd('\', '/')
if (($out + '/').Replace('\', '/').StartsWith(($app + '/').Replace('\', '/'), [System.StringComparison]::OrdinalIgnoreCase)) {
    throw 'The output directory must not be inside the application directory.'
}
$build = Join-Path $out 'build'
$payload = Join-Path $build 'payload'
$stage = Join-Path $payload 'app'
$publish = Join-Path $build 'publish'
$artifacts = Join-Path $build 'artifacts'
foreach ($dir in @($payload, $publish)) { if (Test-Path -LiteralPath $dir) { Remove-Item -LiteralPath $dir -Recurse -Force } }
$null = New-Item -ItemType Directory -Force -Path $stage

# 1. Stage a copy of the application (files named .torlaria-* are reserved for the installer).
foreach ($file in Get-ChildItem -LiteralPath $app -Recurse -File -Force) {
    $relative = $file.FullName.Substring($app.Length + 1)
    if ($relative.StartsWith('.torlaria-', [System.StringComparison]::OrdinalIgnoreCase)) { Write-Warning "Skipping reserved file $relative"; continue }
    $target = Join-Path $stage $relative
    $null = New-Item -ItemType Directory -Force -Path ([System.IO.Path]::GetDirectoryName($target))
    Copy-Item -LiteralPath $file.FullName -Destination $target -Force
}

# 2. TORLARIAUninstall.exe runs alone (it is copied to a temporary folder at uninstall time): only the .exe.
$uninstallerProject = Join-Path $repoRoot 'src/TORLARIA.Uninstaller/TORLARIA.Uninstaller.csproj'
Publish-SingleFile $uninstallerProject (Join-Path $publish 'uninstaller') @()
Copy-Item -LiteralPath (Join-Path (Join-Path $publish 'uninstaller') 'TORLARIAUninstall.exe') -Destination (Join-Path $stage 'TORLARIAUninstall.exe') -Force

# 3. The manifest and the zip: entry names are the manifest paths, with forward slashes on every OS.
$manifestPath = Join-Path $payload 'TORLARIA.Payload.manifest.json'
$zipPath = Join-Path $payload 'TORLARIA.Payload.zip'
$files = New-Object System.Collections.Generic.List[object]
[long]$totalBytes = 0
$zip = [System.IO.Compression.ZipFile]::Open($zipPath, [System.IO.Compression.ZipArchiveMode]::Create)
try {
    $staged = Get-ChildItem -LiteralPath $stage -Recurse -File -Force | ForEach-Object {
        New-Object PSObject -Property @{ File = $_; Path = $_.FullName.Substring($stage.Length + 1).Replace('\', '/') }
    } | Sort-Object -Property Path
    foreach ($item in $staged) {
        $sha256 = (Get-FileHash -LiteralPath $item.File.FullName -Algorithm SHA256).Hash.ToUpperInvariant()
        $files.Add([ordered]@{ path = $item.Path; length = $item.File.Length; sha256 = $sha256 })
        $totalBytes += $item.File.Length
        $null = [System.IO.Compression.ZipFileExtensions]::CreateEntryFromFile($zip, $item.File.FullName, $item.Path, [System.IO.Compression.CompressionLevel]::Optimal)
    }
}
finally { $zip.Dispose() }
$manifest = [ordered]@{ version = $Version; runtimeIdentifier = 'win-x64'; totalBytes = $totalBytes; files = $files.ToArray() }
[System.IO.File]::WriteAllText($manifestPath, (ConvertTo-Json -InputObject $manifest -Depth 5), (New-Object System.Text.UTF8Encoding($false)))

# 4. TORLARIASetup.exe with the payload embedded.
$installerProject = Join-Path $repoRoot 'src/TORLARIA.Installer/TORLARIA.Installer.csproj'
Publish-SingleFile $installerProject (Join-Path $publish 'installer') @("-p:PayloadManifest=$manifestPath", "-p:PayloadArchive=$zipPath")
$setup = Join-Path $out 'TORLARIASetup.exe'
Copy-Item -LiteralPath (Join-Path (Join-Path $publish 'installer') 'TORLARIASetup.exe') -Destination $setup -Force
Write-Host "Built $setup (TORLARIA $Version, $($files.Count) files, $totalBytes bytes)."
$setup
