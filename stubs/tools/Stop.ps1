# Stand-in for the classroom service's stop script: stops the process whose id Service.ps1 wrote; any failure exits non-zero.
param([switch]$Quiet)
$ErrorActionPreference = 'Stop'
$file = Join-Path (Split-Path $PSScriptRoot) 'client-data/service.pid'; $id = [int](Get-Content $file)
Stop-Process -Id $id -Force; Wait-Process -Id $id -ErrorAction SilentlyContinue; Remove-Item $file
