# Installs the WebView2 runtime from the bootstrapper that the launcher downloaded, once its signature shows Microsoft as the
# signer. Windows PowerShell, Windows only. Exits 1 when the signature fails, else with the installer's exit code.
$setup = Join-Path $PSScriptRoot '..\downloads\MicrosoftEdgeWebview2Setup.exe'
$signature = Get-AuthenticodeSignature $setup
if ($signature.Status -ne 'Valid' -or $signature.SignerCertificate.GetNameInfo('SimpleName', $false) -ne 'Microsoft Corporation') { exit 1 }
exit (Start-Process $setup -ArgumentList '/silent', '/install' -Wait -PassThru).ExitCode
