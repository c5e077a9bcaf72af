# LBEE 中文 H 内容补丁 - 安装脚本，由 安装.exe 启动。
# 先把 voices.bin 里的新语音追加进游戏的 VOICE0.PAK，再把补丁的 files\ 复制进游戏的 files\，
# 被覆盖的原文件先备份为 <文件名>.bak。
$ErrorActionPreference = 'Stop'

$game = (Read-Host '请输入游戏安装目录（含 files 文件夹）').Trim().Trim('"')
$gameFiles = Join-Path $game 'files'

Write-Host '正在合并语音...'
# 41266 是原版 VOICE0.PAK 的条目数，已经合并过的 VOICE0.PAK 会被拒绝，不写入任何内容。
& (Join-Path $PSScriptRoot 'LBEE_VoiceMerge4.exe') --pak (Join-Path $gameFiles 'VOICE0.PAK') --data (Join-Path $PSScriptRoot 'voices.bin') --expect-count 41266
if ($LASTEXITCODE -ne 0)
{
    Write-Host "错误：语音合并失败（错误码 $LASTEXITCODE），未复制补丁文件。"
    exit $LASTEXITCODE
}

Write-Host '正在复制补丁文件...'
foreach ($file in Get-ChildItem -LiteralPath (Join-Path $PSScriptRoot 'files') -File)
{
    $target = Join-Path $gameFiles $file.Name
    $bak = $target + '.bak'
    if ((Test-Path -LiteralPath $target) -and -not (Test-Path -LiteralPath $bak))
    {
        Copy-Item -LiteralPath $target -Destination $bak
    }
    Copy-Item -LiteralPath $file.FullName -Destination $target -Force
    Write-Host ('  ' + $file.Name)
}

Write-Host '安装完成。'
exit 0
