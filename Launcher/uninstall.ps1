# LBEE 中文 H 内容补丁 - 卸载脚本，由 卸载.exe 启动。
# 把游戏 files\ 里的每个 <文件名>.bak 移回原文件（VOICE0.PAK.bak 是合并前的原版语音包）。
$ErrorActionPreference = 'Stop'

$game = (Read-Host '请输入游戏安装目录（含 files 文件夹）').Trim().Trim('"')
$gameFiles = Join-Path $game 'files'
if (-not (Test-Path -LiteralPath $gameFiles -PathType Container))
{
    Write-Host "错误：找不到 $gameFiles"
    exit 1
}

foreach ($bak in Get-ChildItem -LiteralPath $gameFiles -Filter '*.bak' -File)
{
    $target = Join-Path $gameFiles $bak.BaseName
    Move-Item -LiteralPath $bak.FullName -Destination $target -Force
    Write-Host ('  已还原 ' + $bak.BaseName)
}

Write-Host '卸载完成。'
exit 0
