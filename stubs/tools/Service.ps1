# Stand-in for the classroom service: serves site/, and the class state (/portal/control) only with the control key.
$ErrorActionPreference = 'Stop'
$root = Split-Path $PSScriptRoot; $data = Join-Path $root 'client-data'; $key = Join-Path $data 'control.key'
New-Item -ItemType Directory -Force $data | Out-Null
if (-not (Test-Path $key)) { [guid]::NewGuid().ToString() | Set-Content $key }
$secret = (Get-Content -Raw $key).Trim()
$listener = [System.Net.HttpListener]::new(); $listener.Prefixes.Add('http://127.0.0.1:13200/'); $listener.Start()
$PID | Set-Content (Join-Path $data 'service.pid')
while ($true) {
  $context = $listener.GetContext(); $path = $context.Request.Url.AbsolutePath; $response = $context.Response
  $file = Join-Path $root ('site/' + $(if ($path -eq '/') { 'index.html' } elseif ($path -eq '/portal/control') { 'portal/control.json' } else { $path.TrimStart('/') + '.html' }))
  if ($path -eq '/portal/control' -and $context.Request.Headers['x-zenderia-control'] -ne $secret) { $response.StatusCode = 403 }
  elseif (Test-Path -PathType Leaf $file) {
    $bytes = [IO.File]::ReadAllBytes($file); $response.ContentType = $(if ($file.EndsWith('.json')) { 'application/json' } else { 'text/html; charset=utf-8' })
    $response.OutputStream.Write($bytes, 0, $bytes.Length)
  } else { $response.StatusCode = 404 }
  $response.Close()
}
