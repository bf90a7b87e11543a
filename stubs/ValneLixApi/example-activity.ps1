# An activity for example.json: it notes its run in activity.log, in the engine's working folder, and
# reports itself complete (status 1) to the stand-in API on port 8091, as a workflow's activity does.
param([string]$Id)
$activityId = $Id -replace '^/id:', ''
Add-Content activity.log "$(Get-Date -Format s) activity $activityId ran"
$api = 'http://127.0.0.1:8091/'
$token, $cookie = (Invoke-RestMethod "${api}api/session/tokens") -split ':'
$session = New-Object Microsoft.PowerShell.Commands.WebRequestSession
$session.Cookies.Add((New-Object System.Net.Cookie('XSRF-COOKIE', $cookie, '/', '127.0.0.1')))
Invoke-RestMethod "${api}api/RequestActivity/$activityId/UpdateStatus" -Method Put -WebSession $session `
    -Headers @{ 'X-XSRF-TOKEN' = $token } -ContentType 'application/json' -Body '{"status":1,"logMessage":"Activity done"}'
