# Stand-in for Launcher.ps1, the updater script that the CLIENT and SERVER update ZIPs place beside
# HexxitLauncher.exe. It takes the same -Role and says which role it was started for.
param(
    [Parameter(Mandatory)]
    [ValidateSet('Client', 'Server')]
    [string]$Role
)
"Hexxit 26 updater started for the $Role role."
