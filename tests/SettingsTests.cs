/*
 * Builds a system-settings XML whose scripts act on files in a per-test temporary folder, loads it
 * with SystemSettings.Initialize, and checks lookup, applying and verifying. Initialize accepts
 * either a FileInfo or the XML text itself. Settings are found by exact name, and a
 * whitespace-only script counts as no script. Apply and verify are checked through files that the
 * scripts create, either synchronously or through an interpreter's callbacks.
 */
using System;
using System.IO;
using System.Threading;
using Intel.PVT.ApplicationModel.Script;
using Intel.PVT.ApplicationModel.SystemSetting;
using Xunit;

namespace Intel.PVT.ApplicationModel.Tests
{
    /// <summary>
    /// System settings read from their XML, applied and verified by their scripts.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own folder, so flag.txt from one test cannot make Verify pass in
        /// another.
        /// </summary>
        private readonly TestFolder _folder = new TestFolder();

        public void Dispose()
        {
            _folder.Dispose();
        }

        /// <summary>
        /// Three settings: Flag applies and verifies through flag.txt, Blank has whitespace-only
        /// scripts, and Batch has a shell script that writes batch.txt. The &amp;gt; is XML
        /// escaping, so the parsed script contains a real redirect.
        /// </summary>
        private string MakeSettings()
        {
            string flag = _folder["flag.txt"];
            return $@"<SystemSettings Name='TestApp' HelpFile='help.html'>
  <Settings>
    <SystemSetting Name='Flag' Label='Flag file written' RebootRequired='true'>
      <SettingHelp>Writes the flag file.</SettingHelp>
      <ApplyScript>Set-Content -Path '{flag}' -Value 'on'; 'applied'</ApplyScript>
      <VerifyScript>Test-Path '{flag}'</VerifyScript>
    </SystemSetting>
    <SystemSetting Name='Blank' Label='Blank scripts'>
      <ApplyScript>   </ApplyScript>
      <VerifyScript>   </VerifyScript>
    </SystemSetting>
    <SystemSetting Name='Batch' Label='Batch file'>
      <ApplyBatchfile>#!/bin/sh
echo batch &gt; '{_folder["batch.txt"]}'</ApplyBatchfile>
    </SystemSetting>
  </Settings>
</SystemSettings>";
        }

        [Fact]
        public void Initialize_ReadsSettings_ApplyThenVerify()
        {
            SystemSettings settings = SystemSettings.Initialize(new FileInfo(_folder.Write("settings.xml", MakeSettings())));

            Assert.Equal("help.html", settings.GetHelpFile());
            Assert.Equal(3, settings.GetSettings().Count);
            var flag = (SystemSetting.SystemSetting)settings.GetSettingByName("Flag");
            Assert.True(flag.GetIsRebootRequired());
            Assert.Equal("Writes the flag file.", flag.GetSettingHelp());
            // flag.txt does not exist yet, so Verify must be false before Apply. Afterwards it is
            // true, and the file holds "on".
            Assert.False(flag.Verify());

            // Apply returns the script's output, here "applied".
            Assert.Equal("applied", flag.Apply());

            Assert.True(flag.Verify());
            Assert.Equal("on", File.ReadAllText(_folder["flag.txt"]).Trim());
        }

        [Fact]
        public void Initialize_RejectsMissingInput()
        {
            // An empty string and a path to a missing file are both rejected with
            // AppLauncherException.
            Assert.Throws<AppLauncherException>(() => SystemSettings.Initialize(string.Empty));
            Assert.Throws<AppLauncherException>(() => SystemSettings.Initialize(new FileInfo(_folder["none.xml"])));
        }

        [Fact]
        public void Settings_BlankScriptsCountAsAbsentAndUnknownNameIsNull()
        {
            SystemSettings settings = SystemSettings.Initialize(MakeSettings());
            ISystemSetting blank = settings.GetSettingByName("Blank");

            Assert.False(blank.HasApplyScript());
            Assert.False(blank.HasVerifyScript());
            Assert.False(blank.HasApplyBatchfile());
            Assert.True(settings.GetSettingByName("Batch").HasApplyBatchfile());
            // Lookup is case-sensitive: "flag" finds nothing and returns null, not the Flag
            // setting.
            Assert.Null(settings.GetSettingByName("flag"));
        }

        [Fact]
        public void BeginApply_RunsApplyScript_StopBeginApplyEndsIt()
        {
            var flag = (SystemSetting.SystemSetting)SystemSettings.Initialize(MakeSettings()).GetSettingByName("Flag");
            var ended = new ManualResetEventSlim();
            var interpreter = new PsScriptInterpreter();
            interpreter.SetOutputHandler(s => { });
            interpreter.SetErrorHandler(ex => { });
            // All three handlers are set on the interpreter before BeginApply starts the run.
            interpreter.SetEndInvokeHandler((ok, ex) => ended.Set());

            Assert.True(flag.BeginApply(interpreter, false));
            Assert.True(ended.Wait(TimeSpan.FromSeconds(30)));
            Assert.True(flag.Verify());

            // Replacing the code with a long sleep keeps the run going, so StopBeginApply is
            // tested on a run still in progress.
            flag.ApplyScript.Code = "Start-Sleep -Seconds 60";
            Assert.True(flag.BeginApply(interpreter, false));
            Assert.True(flag.StopBeginApply());
        }

        [Fact]
        public void RunBatchfile_StartsBatchFileInCurrentFolder()
        {
            ISystemSetting batch = SystemSettings.Initialize(MakeSettings()).GetSettingByName("Batch");
            string cwd = Directory.GetCurrentDirectory();
            // The batch file is run from the current folder, so that folder is switched for the
            // call and restored in finally even if the call throws.
            Directory.SetCurrentDirectory(_folder.Path);
            try
            {
                batch.RunBatchfile();
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }

            // The batch run may finish after RunBatchfile returns, so the test polls for the file
            // up to 100 times at 100 ms, about 10 seconds.
            for (int i = 0; i < 100 && !File.Exists(_folder["batch.txt"]); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal("batch", File.ReadAllText(_folder["batch.txt"]).Trim());
        }

        [Fact]
        public void ApplyValue_PassesValueWithQuoteAsVALUE()
        {
            var script = new PowershellScript { Code = $"Set-Content -Path '{_folder["value.txt"]}' -Value $VALUE" };

            // The value reaches the script as $VALUE with its single quote intact, so it is passed
            // as data and not spliced into the code text.
            script.ApplyValue("it's on");

            Assert.Equal("it's on", File.ReadAllText(_folder["value.txt"]).Trim());
        }
    }
}
