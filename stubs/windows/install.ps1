# Stand-in for the Linesmith installer (windows\install.ps1 of the app folder). The real one
# downloads FFmpeg, a private Python 3.12, PyTorch, the app's packages and the speech model from
# servers these machines cannot reach; that is not rebuilt here. What can be done here is done for
# real: the scan of this machine, the disk check, the app's private Python (a venv of the machine's
# python3) and the check that writes install-report.json. It prints the "@@" lines the launcher reads.
param(
    [string]$AppDir = (Split-Path -Parent $PSScriptRoot),
    [switch]$DetectOnly, [switch]$SkipModel, [switch]$NoShortcuts, [switch]$NoPause, [switch]$Gui
)
$ErrorActionPreference = 'Stop'
$turkish = (Get-UICulture).TwoLetterISOLanguageName -eq 'tr'
function T([string]$tr, [string]$en) { if ($turkish) { $tr } else { $en } }

$logDir = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'Linesmith'
New-Item -ItemType Directory -Force -Path $logDir | Out-Null
$log = Join-Path $logDir 'install.log'
function Say([string]$line) { [Console]::WriteLine($line); Add-Content -LiteralPath $log -Value $line }
function Step([string]$id, [string]$text) { Say "@@STEP|$id|$text" }

# NVIDIA cards through nvidia-smi give the PyTorch build: CUDA 12.8 wants driver 570 or newer, 12.6 wants 560.
function Scan {
    $gpus = @(); $names = @(); $driver = 0
    if (Get-Command nvidia-smi -ErrorAction SilentlyContinue) {
        foreach ($row in @(nvidia-smi --query-gpu=name,memory.total,driver_version --format=csv,noheader,nounits)) {
            $name, $mem, $version = $row -split ',\s*'
            $names += $name
            $gpus += "$name · $([math]::Round([double]$mem / 1024)) GB · $(T 'sürücü' 'driver') $version"
            $driver = [math]::Max($driver, [double]($version -split '\.')[0])
        }
    }
    if ($gpus.Count -eq 0) { $variant = 'cpu'; $reason = T 'NVIDIA ekran kartı bulunamadı; işlemci kullanılacak.' 'No NVIDIA graphics card was found; the CPU will be used.' }
    elseif ($driver -ge 570) { $variant = 'cu128'; $reason = T 'NVIDIA ekran kartı kullanılacak.' 'The NVIDIA graphics card will be used.' }
    elseif ($driver -ge 560) { $variant = 'cu126'; $reason = T 'NVIDIA ekran kartı kullanılacak (sürücü 570 öncesi).' 'The NVIDIA graphics card will be used (driver older than 570).' }
    else { $variant = 'cpu'; $reason = T 'Ekran kartı sürücüsü çok eski; işlemci kullanılacak.' 'The graphics card driver is too old; the CPU will be used.' }
    [ordered]@{
        variant = $variant; reason = $reason; gpus = $gpus -join '; '
        freeGB = [math]::Round([IO.DriveInfo]::new($AppDir).AvailableFreeSpace / 1GB, 1)
        needGB = @{ cu128 = 14; cu126 = 13; cpu = 8 }[$variant]
        device = if ($variant -eq 'cpu') { 'CPU' } else { $names[0] }
    }
}

try {
    $scan = Scan
    if ($DetectOnly) { Say ('@@PLAN|' + ($scan | ConvertTo-Json -Compress)); exit 0 }
    if ($scan.freeGB -lt $scan.needGB) {
        throw (T "Diskte yer yok: $($scan.needGB) GB gerekli, $($scan.freeGB) GB boş" "Not enough disk space: $($scan.needGB) GB needed, $($scan.freeGB) GB free")
    }
    $standIn = T 'Bu yedek kurulum bunu indirmez: sunucusuna buradan ulaşılamaz.' 'This stand-in downloads nothing: its server cannot be reached from here.'

    Step ffmpeg (T 'FFmpeg indiriliyor (video ve ses işlemleri için, ~90 MB)' 'Downloading FFmpeg (video and audio processing, ~90 MB)')
    Say $standIn

    Step python (T 'Python hazırlanıyor (yalnız bu program için)' 'Preparing Python (private to this app)')
    $venv = Join-Path $AppDir '.venv'
    Say "`$ python3 -m venv --without-pip $venv"
    python3 -m venv --without-pip $venv 2>&1 | ForEach-Object { Say "$_" }
    if ($LASTEXITCODE) { throw (T "Python ortamı kurulamadı (çıkış $LASTEXITCODE)" "Could not make the private Python (exit $LASTEXITCODE)") }
    $scripts = New-Item -ItemType Directory -Force -Path (Join-Path $venv 'Scripts')
    $pythonw = Join-Path $scripts 'pythonw.exe'
    New-Item -ItemType SymbolicLink -Force -Path $pythonw -Target '../bin/python3' | Out-Null

    Step torch (T "PyTorch ($($scan.variant)) kuruluyor" "Installing PyTorch ($($scan.variant))")
    Say $standIn
    Step packages (T 'Konuşma tanıma ve arayüz paketleri kuruluyor' 'Installing speech recognition and interface packages')
    Say $standIn
    if (-not $SkipModel) {
        Step model (T 'Konuşma modeli indiriliyor (~3 GB)' 'Downloading the speech model (~3 GB)')
        Say $standIn
    }

    Step check (T 'Kurulum denetleniyor' 'Checking the installation')
    $python = & $pythonw -c 'import platform; print(platform.python_version())'
    if ($LASTEXITCODE) { throw (T "Python çalışmadı (çıkış $LASTEXITCODE)" "Python did not run (exit $LASTEXITCODE)") }
    Say "Python $python"
    $done = [ordered]@{ cuda = $scan.variant -ne 'cpu'; device = $scan.device }
    [ordered]@{ python = "$python"; variant = $scan.variant; cuda = $done.cuda; device = $done.device } |
        ConvertTo-Json | Set-Content -LiteralPath (Join-Path $AppDir 'install-report.json')
    Say ('@@DONE|' + ($done | ConvertTo-Json -Compress))
    exit 0
}
catch {
    Say "@@FAIL|$($_.Exception.Message)"
    exit 1
}
