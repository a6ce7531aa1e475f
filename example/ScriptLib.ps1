# Script library of the example launch configuration: functions that its scripts call.
# Paths are relative to the current folder, the folder of the configuration.

function Get-DemoAppPath {
    $path = Join-Path ([Environment]::CurrentDirectory) 'DemoApp.ps1'
    if (Test-Path $path) { $path } else { '' }
}

function Get-DemoAppVersion {
    $line = Select-String -Path (Get-DemoAppPath) -Pattern '^# Version: (.+)$' | Select-Object -First 1
    $line.Matches[0].Groups[1].Value
}

function Get-DemoResultsDir {
    Join-Path ([Environment]::CurrentDirectory) 'results'
}
