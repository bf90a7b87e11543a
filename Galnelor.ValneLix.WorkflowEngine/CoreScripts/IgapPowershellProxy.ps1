# Runs a PowerShell activity of a ValneLix workflow. The workflow engine starts it as
#   powershell.exe -NonInteractive & '<root folder>CoreScripts\IgapPowershellProxy.ps1' /id:<activity id> '<script path>'
# and the activity script gets the same /id:<activity id> argument that an .exe activity gets.
param(
    [Parameter(Mandatory = $true)][string]$Id,
    [Parameter(Mandatory = $true)][string]$ScriptPath
)

& $ScriptPath $Id
