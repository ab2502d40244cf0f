# Stand-in for the classroom service's start script: starts Service.ps1 in the background and waits about 10 s for it to answer.
param([switch]$NoBrowser, [switch]$WebOnly)
Start-Process powershell.exe -ArgumentList '-NoProfile', '-ExecutionPolicy', 'Bypass', '-File', "`"$PSScriptRoot/Service.ps1`""
for ($i = 0; $i -lt 20; $i++) {
  try { Invoke-WebRequest -UseBasicParsing -NoProxy 'http://127.0.0.1:13200/' | Out-Null; exit 0 } catch { Start-Sleep -Milliseconds 500 }
}
exit 1
