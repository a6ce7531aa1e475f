/*
 * Runs one application model end to end from the path of a launch configuration. It loads the
 * configuration and prints its header, then handles each setting: where a setting has an apply
 * script and fails verification, the apply script's EvalStr result is printed. It then checks that
 * the application is present and at its version, launches it, and reads its results from the
 * configuration's results folder. It exits with 2 on a wrong argument count and 0 otherwise.
 */
using System;
using System.IO;
using Intel.PVT.ApplicationModel;
using Intel.PVT.ApplicationModel.SystemSetting;
using Intel.PVT.ApplicationModel.TestResults;

namespace Intel.PVT.ApplicationModel.Example
{
    /// <summary>
    /// Loads a launch configuration, prints its settings, checks that its application is present
    /// and at its version, launches it and reads its results.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly one argument is accepted. Any other count returns 2 before the file system
            // is touched.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Example <launch configuration XML>");
                return 2;
            }

            var config = new FileInfo(args[0]);
            // The configuration names its script library and results folder relative to its own folder.
            Directory.SetCurrentDirectory(config.DirectoryName);
            AppLauncher launcher = AppLauncher.Initialize(config);
            Console.WriteLine("Configuration {0} ({1}), spec version {2}", launcher.Name, launcher.Label, launcher.SpecVersion);

            foreach (ISystemSetting setting in launcher.GetSettings().GetSettings())
            {
                // The && short-circuits, so a setting without an apply script is never verified
                // here. Verify runs again for the output line below, so the printed "verified"
                // value is read after the apply script has been evaluated.
                if (setting.HasApplyScript() && !setting.GetVerifyScript().Verify())
                {
                    Console.WriteLine("Applying setting {0}: {1}", setting.GetName(), setting.GetApplyScript().EvalStr());
                }
                Console.WriteLine("Setting {0} ({1}), reboot required: {2}, verified: {3}",
                                  setting.GetName(), setting.GetLabel(), setting.GetIsRebootRequired(), setting.GetVerifyScript().Verify());
            }

            // The cast throws InvalidCastException where GetAppInfo returns anything other than a
            // PvtApplication.
            var app = (PvtApplication)launcher.GetAppInfo();
            Console.WriteLine("{0} present: {1}", app.AppName, app.VerifyAppPresent());
            Console.WriteLine("{0} at version {1}: {2}", app.AppName, app.AppVersion, app.VerifyAppVersion());

            app.Launch();
            Console.WriteLine("{0} launched, verified: {1}", app.AppName, app.Verify());

            // ResultsDir resolves against the configuration's folder, which was made the current
            // directory above.
            IUvtTestResults results = app.GetResults(launcher.ResultsDir);
            Console.WriteLine("{0}: pass {1}, {2}", results.Label, results.TestPass, results.Message);
            return 0;
        }
    }
}
