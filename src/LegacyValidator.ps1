# Validates an unpacked Overpass payload before it is activated: hash (every file the package
# manifest lists is present with its SHA-256, and nothing else is), ABI (Overpass.clap is a 64-bit
# x64 PE image) and runtime (runtime.json names $env:OVERPASS_RUNTIME_DIR). Exits 1 with the
# reason on the first failure, 0 when all pass.
param(
    [Parameter(Mandatory = $true)][string]$Package,
    [switch]$ValidateOnly
)
$ErrorActionPreference = 'Stop'

function Fail([string]$why) {
    [Console]::Error.WriteLine($why)
    exit 1
}

try {
    $manifest = Get-Content -LiteralPath (Join-Path $Package 'package-manifest.json') -Raw | ConvertFrom-Json
    $listed = @{}
    foreach ($file in $manifest.files) {
        $path = Join-Path $Package $file.path
        if (-not (Test-Path -LiteralPath $path -PathType Leaf)) { Fail "hash: missing $($file.path)" }
        $hash = (Get-FileHash -LiteralPath $path -Algorithm SHA256).Hash.ToLowerInvariant()
        if ($hash -ne $file.sha256) { Fail "hash: $($file.path) differs from the manifest" }
        $listed[$file.path] = $true
    }
    foreach ($item in Get-ChildItem -LiteralPath $Package -Recurse -File) {
        $relative = [IO.Path]::GetRelativePath($Package, $item.FullName).Replace('\', '/')
        if ($relative -ne 'package-manifest.json' -and -not $listed.ContainsKey($relative)) { Fail "hash: unlisted file $relative" }
    }

    $clap = [IO.File]::ReadAllBytes((Join-Path $Package 'Overpass.clap'))
    if ($clap.Length -lt 64 -or $clap[0] -ne 0x4D -or $clap[1] -ne 0x5A) { Fail 'ABI: Overpass.clap is not a PE image' }
    $pe = [BitConverter]::ToInt32($clap, 0x3C)
    if ($pe -lt 0 -or $pe + 26 -gt $clap.Length -or [BitConverter]::ToUInt32($clap, $pe) -ne 0x4550) { Fail 'ABI: Overpass.clap has no PE header' }
    if ([BitConverter]::ToUInt16($clap, $pe + 4) -ne 0x8664 -or [BitConverter]::ToUInt16($clap, $pe + 24) -ne 0x20B) {
        Fail 'ABI: Overpass.clap is not a 64-bit x64 image'
    }

    $runtime = Get-Content -LiteralPath (Join-Path $Package 'runtime.json') -Raw | ConvertFrom-Json
    if ($runtime.runtimeDirectory -ne $env:OVERPASS_RUNTIME_DIR) { Fail 'runtime: runtimeDirectory is not this machine''s runtime folder' }
}
catch {
    Fail "validation error: $($_.Exception.Message)"
}
exit 0
