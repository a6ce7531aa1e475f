/*
 * Builds an application launch configuration around a small PowerShell script library, then runs
 * PvtApplication's checks, launches and result reading against it. MakeConfig writes the library
 * to the per-test folder and puts its path and a marker file path into the XML, so the launch
 * script creates the marker and the verify scripts test for it. MakeApp builds a PvtApplication
 * directly with a chosen required version and version script. Verify scripts answer false until
 * Launch has run, and BeginLaunch runs asynchronously, reporting through handlers set on a
 * PsScriptInterpreter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Intel.PVT.ApplicationModel.Script;
using Intel.PVT.ApplicationModel.TestResults;
using Xunit;

namespace Intel.PVT.ApplicationModel.Tests
{
    /// <summary>
    /// A launch configuration with its script library, the installed and version
    /// checks, launch and verify, and reading an application's results.
    /// </summary>
    public class LaunchTests : IDisposable
    {
        /// <summary>
        /// Library functions that the configuration's scripts call: a fixed executable path, a
        /// fixed version 2.1.0, and a marker check through Test-Path.
        /// </summary>
        private const string SCRIPT_LIB = @"
function Get-TestAppPath { '/opt/testapp/testapp' }
function Get-TestAppVersion { '2.1.0' }
function Test-Marker([string]$path) { Test-Path $path }
";

        private readonly TestFolder _folder = new TestFolder();

        public void Dispose()
        {
            _folder.Dispose();
        }

        private string MakeConfig()
        {
            string lib = _folder.Write("ScriptLib.ps1", SCRIPT_LIB);
            string marker = _folder["launched.txt"];
            // The launch script writes the marker and outputs 'launched', and both verify scripts
            // use the library's Test-Marker on that same file.
            return $@"<ApplicationLaunchConfiguration Name='TestApp' Label='Test app' ResultsDir='{_folder.Path}' SpecVersion='12.0' ScriptLib='{lib}'>
  <SystemSettings Name='TestApp'>
    <Settings>
      <SystemSetting Name='Marker' Label='Marker written'>
        <VerifyScript>Test-Marker '{marker}'</VerifyScript>
      </SystemSetting>
    </Settings>
  </SystemSettings>
  <LaunchPrerequisites Name='TestApp' />
  <ApplicationInfo Name='TestApp' Version='2.1'>
    <Help>Install TestApp first.</Help>
    <LaunchScript>Set-Content -Path '{marker}' -Value 'launched'; 'launched'</LaunchScript>
    <VerifyScript>Test-Marker '{marker}'</VerifyScript>
    <ExecutableVersionScript>Get-TestAppVersion</ExecutableVersionScript>
    <ExecutablePathScript>Get-TestAppPath</ExecutablePathScript>
  </ApplicationInfo>
</ApplicationLaunchConfiguration>";
        }

        /// <summary>
        /// The path script returns an empty string, and the version script's output is the detected
        /// version compared with requiredVersion.
        /// </summary>
        private static PvtApplication MakeApp(string requiredVersion, string detectedVersionScript)
        {
            return new PvtApplication
                   {
                       AppName = "TestApp",
                       AppVersion = requiredVersion,
                       ExecutableVersionScript = new PowershellScript { Code = detectedVersionScript },
                       ExecutablePathScript = new PowershellScript { Code = "''" }
                   };
        }

        [Fact]
        public void Initialize_ReadsConfigurationAndAttachesScriptLibrary()
        {
            var launcher = AppLauncher.Initialize(new FileInfo(_folder.Write("LaunchApps.xml", MakeConfig())));

            Assert.Equal("TestApp", launcher.Name);
            Assert.Equal("12.0", launcher.SpecVersion);
            Assert.Equal("TestApp", launcher.GetPrerequisites().GetName());
            Assert.Equal("Install TestApp first.", launcher.GetAppInfo().LaunchHelp);
            var setting = launcher.GetSettings().GetSettings()[0];
            Assert.Equal("Marker written", setting.GetLabel());
            // The library function answers false until the application has been launched.
            Assert.False(setting.GetVerifyScript().Verify());

            // The string overload also attaches ScriptLib, since the path script calls a library
            // function.
            var fromString = AppLauncher.Initialize(MakeConfig());
            Assert.Equal("/opt/testapp/testapp", ((PvtApplication)fromString.GetAppInfo()).ExecutablePathScript.EvalStr());
        }

        [Fact]
        public void Initialize_RejectsMissingInput()
        {
            // A null FileInfo is wrapped, so the ArgumentNullException is the inner exception of
            // AppLauncherException.
            Assert.IsType<ArgumentNullException>(Assert.Throws<AppLauncherException>(() => AppLauncher.Initialize((FileInfo)null)).InnerException);
            Assert.Throws<AppLauncherException>(() => AppLauncher.Initialize(new FileInfo(_folder["none.xml"])));
            Assert.Throws<AppLauncherException>(() => AppLauncher.Initialize(string.Empty));
        }

        [Fact]
        public void VerifyApp_FindsInstalledApplicationAtItsVersion()
        {
            IPvtApplication app = AppLauncher.Initialize(MakeConfig()).GetAppInfo();

            Assert.True(app.VerifyAppPresent());
            // The required 2.1 is accepted against the detected 2.1.0.
            Assert.True(app.VerifyAppVersion());
            Assert.True(app.VerifyAppMajorVersion());
        }

        [Fact]
        public void VerifyAppVersion_NeedsFullVersionWhileMajorVersionNeedsFirstPart()
        {
            // 2.2.0 required against 2.1.0 detected: the full comparison fails but the major
            // version 2 matches.
            Assert.False(MakeApp("2.2.0", "'2.1.0'").VerifyAppVersion());
            Assert.True(MakeApp("2.2.0", "'2.1.0'").VerifyAppMajorVersion());
            // Major 3 against major 2 fails.
            Assert.False(MakeApp("3.1.0", "'2.1.0'").VerifyAppMajorVersion());
        }

        [Fact]
        public void VerifyApp_EmptyScriptResultMeansNotInstalled()
        {
            // Both the version script and the path script return empty strings.
            PvtApplication app = MakeApp("2.1.0", "''");

            Assert.False(app.VerifyAppVersion());
            Assert.False(app.VerifyAppMajorVersion());
            Assert.False(app.VerifyAppPresent());
        }

        [Fact]
        public void Launch_RunsLaunchScriptThenVerifyConfirmsIt()
        {
            var app = (PvtApplication)AppLauncher.Initialize(MakeConfig()).GetAppInfo();

            // Runs the launch script to completion, so the marker exists once it returns.
            app.Launch();

            Assert.Equal("launched", File.ReadAllText(_folder["launched.txt"]).Trim());
            Assert.True(app.Verify());
        }

        [Fact]
        public void Launch_ScriptErrorBecomesAppLauncherException()
        {
            // Get-Item on a missing path raises a PowerShell error, which Launch rethrows as
            // AppLauncherException.
            var app = new PvtApplication { AppName = "Broken", LaunchScript = new PowershellScript { Code = "Get-Item '/no/such/app'" } };

            Assert.Throws<AppLauncherException>(() => app.Launch());
        }

        [Fact]
        public void BeginLaunch_ReportsOutputAndEnd_StopBeginLaunchEndsARun()
        {
            var app = (PvtApplication)AppLauncher.Initialize(MakeConfig()).GetAppInfo();
            var output = new List<string>();
            bool? success = null;
            var ended = new ManualResetEventSlim();
            var interpreter = new PsScriptInterpreter();
            // The handlers are set before BeginLaunch; the end handler records the run's success
            // flag and signals the event.
            interpreter.SetOutputHandler(output.Add);
            interpreter.SetErrorHandler(ex => { });
            interpreter.SetEndInvokeHandler((ok, ex) =>
                                            {
                                                success = ok;
                                                ended.Set();
                                            });

            Assert.True(app.BeginLaunch(interpreter));
            // Waits up to 30 seconds for the asynchronous run to end.
            Assert.True(ended.Wait(TimeSpan.FromSeconds(30)));
            Assert.True(success);
            // The launch script's one string output reaches the output handler exactly once.
            Assert.Equal(new[] { "launched" }, output);

            // Reuses the same interpreter for a script that would run for a minute.
            app.LaunchScript.Code = "Start-Sleep -Seconds 60";
            DateTime started = DateTime.Now;
            Assert.True(app.BeginLaunch(interpreter));
            // StopBeginLaunch returns true, and the elapsed-time check shows the run ended long
            // before its 60-second sleep.
            Assert.True(app.StopBeginLaunch());
            Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(30));
        }

        [Fact]
        public void GetResults_ReadsNewestResultsFile()
        {
            var older = UvtTestResults.Make("TestApp", "Older run");
            older.Serialize(_folder["older.xml"]);
            // Backdated an hour so that newer.xml has the latest write time.
            File.SetLastWriteTime(_folder["older.xml"], DateTime.Now.AddHours(-1));
            var newer = UvtTestResults.Make("TestApp", "Newer run");
            newer.TestPass = true;
            newer.Serialize(_folder["newer.xml"]);
            // This file is not a results file and is passed over.
            _folder.Write("other.xml", "<Settings />");

            IUvtTestResults results = AppLauncher.Initialize(MakeConfig()).GetAppInfo().GetResults(_folder.Path);

            Assert.Equal("Newer run", results.Label);
            Assert.True(results.TestPass);
        }

        [Fact]
        public void GetResults_FolderWithoutResultsThrows()
        {
            _folder.Write("other.xml", "<Settings />");
            IPvtApplication app = MakeApp("1.0", "'1.0'");

            // Only a file that is not a results file is present.
            Assert.Throws<AppLauncherException>(() => app.GetResults(_folder.Path));
            // A folder that does not exist also throws.
            Assert.Throws<AppLauncherException>(() => app.GetResults(_folder["missing"]));
        }
    }
}
