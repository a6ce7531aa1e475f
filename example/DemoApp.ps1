# Version: 1.2.0
# The example's application: writes its results file into the folder it is given.
param([string]$ResultsDir)

$created = (Get-Date).ToString('s')
$xml = @"
<TestResults Name="DemoApp" Label="DemoApp results" UvtResultsVersion="1.0" TestRunComplete="true" TestPass="true" Message="Demo run finished" CreationDate="$created">
  <AppInfo AppName="DemoApp" AppVersion="1.2.0" />
</TestResults>
"@
Set-Content -Path (Join-Path $ResultsDir 'DemoResults.xml') -Value $xml
