# Defines copy-command, which PowershellHelper runs to build the proxy function of a command:
# a function of the same name and parameters that hands each call on to the command, one caller
# at a time through the named system mutex.
function copy-command {
    param(
        [Parameter(Mandatory = $true)][string]$Command,
        [Parameter(Mandatory = $true)][string]$MutexName,
        # Also copy the dynamic parameters the command has in the current location.
        [switch]$IncludeDynamic
    )
    $info = Get-Command -Name $Command -ErrorAction Stop
    $metadata = New-Object System.Management.Automation.CommandMetadata $info
    if (-not $IncludeDynamic) {
        foreach ($parameter in @($info.Parameters.Values | Where-Object IsDynamic)) {
            [void]$metadata.Parameters.Remove($parameter.Name)
        }
    }
    $mutex = [System.Management.Automation.Language.CodeGeneration]::EscapeSingleQuotedStringContent($MutexName)
    @"
function $($info.Name) {
$([System.Management.Automation.ProxyCommand]::GetCmdletBindingAttribute($metadata))
param($([System.Management.Automation.ProxyCommand]::GetParamBlock($metadata)))
begin {
    `$proxyMutex = New-Object System.Threading.Mutex(`$false, '$mutex')
    [void]`$proxyMutex.WaitOne()
$([System.Management.Automation.ProxyCommand]::GetBegin($metadata))
}
process {
$([System.Management.Automation.ProxyCommand]::GetProcess($metadata))
}
end {
    try {
$([System.Management.Automation.ProxyCommand]::GetEnd($metadata))
    } finally {
        `$proxyMutex.ReleaseMutex()
    }
}
}
"@
}
