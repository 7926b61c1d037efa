# 更新脚本：等游戏进程退出，把安装包解压覆盖到安装目录，再从那里重新启动游戏。
# 每一步都写进日志文件。
param(
    [Parameter(Mandatory = $true)][int]$ProcessId,
    [Parameter(Mandatory = $true)][string]$InstallDir,
    [Parameter(Mandatory = $true)][string]$PackageZip,
    [Parameter(Mandatory = $true)][string]$ExeName,
    [Parameter(Mandatory = $true)][string]$LogPath
)

$ErrorActionPreference = 'Stop'

function Write-Log([string]$Message) {
    $line = (Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + ' ' + $Message
    Add-Content -LiteralPath $LogPath -Value $line -Encoding UTF8
}

try {
    Write-Log "更新开始：进程 $ProcessId，安装目录 $InstallDir，安装包 $PackageZip"

    $process = Get-Process -Id $ProcessId -ErrorAction SilentlyContinue
    if ($process) {
        Write-Log "等待游戏进程 $ProcessId 退出"
        $process.WaitForExit()
    }
    Write-Log '游戏进程已退出'

    if (-not (Test-Path -LiteralPath $PackageZip)) {
        throw "找不到安装包：$PackageZip"
    }
    Expand-Archive -LiteralPath $PackageZip -DestinationPath $InstallDir -Force
    Write-Log "安装包已解压到 $InstallDir"

    $exe = Join-Path $InstallDir $ExeName
    Start-Process -FilePath $exe -WorkingDirectory $InstallDir
    Write-Log "已重新启动 $exe"
    Write-Log '更新完成'
}
catch {
    Write-Log ('更新失败：' + $_.Exception.Message)
    exit 1
}
