# Admin setup for the board's phone API: reserves the URL http://+:<Port>/ for the app's
# HttpListener and opens the Windows firewall for the port. GalriVo starts it elevated
# (Remote-Setup, step 1); its checks look for exactly these two entries.
param([int]$Port = 7841)

$url = "http://+:$Port/"
$rule = "GalriVo Board-API $Port"

# Everyone (SID WD) may listen on the URL, so the app does not need to run as administrator.
netsh http delete urlacl url=$url | Out-Null
netsh http add urlacl url=$url sddl="D:(A;;GX;;;WD)"
if ($LASTEXITCODE -ne 0) { Write-Error "URL-Reservierung fehlgeschlagen ($url)"; Read-Host "Enter zum Schließen"; exit 1 }

netsh advfirewall firewall delete rule name="$rule" | Out-Null
netsh advfirewall firewall add rule name="$rule" dir=in action=allow protocol=TCP localport=$Port
if ($LASTEXITCODE -ne 0) { Write-Error "Firewall-Regel fehlgeschlagen ($rule)"; Read-Host "Enter zum Schließen"; exit 1 }

Write-Host "Fertig: $url reserviert, Firewall-Regel '$rule' angelegt. In GalriVo 'Übernehmen' klicken."
Start-Sleep -Seconds 3
