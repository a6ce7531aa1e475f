/*
 * Models one system setting that is read from and written to XML through the attributes on its
 * properties. It carries an apply script, a verify script and optional batch file text. A script
 * library, given either as code or as an existing file, is pushed into whichever of the two
 * scripts are present. Apply runs the apply script synchronously and returns its string,
 * BeginApply and StopBeginApply hand asynchronous running to the script object, and Verify runs
 * the verify script and turns its output into a bool; script execution failures are logged and
 * rethrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Intel.PVT.Common;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Intel.PVT.ApplicationModel.Script;
using Intel.PVT.ApplicationModel.Script.Exceptions;

namespace Intel.PVT.ApplicationModel.SystemSetting
{
    [XmlType(AnonymousType = false, TypeName = "SystemSetting")]
    public class SystemSetting : Serializeable, ISystemSetting
    {
        #region Private members

        /// <summary>
        /// Passed as the log category on every Logger.Write call in this class.
        /// </summary>
        private const string THIS_MODULE = "SystemSetting.cs";
        /// <summary>
        /// Set only by the FileInfo overload of SetScriptLib, and only after the file is checked to
        /// exist.
        /// </summary>
        private FileInfo _scriptLibFile;

        #endregion

        #region Public members

        /// <summary>
        /// Blank or whitespace library code is ignored silently here, unlike
        /// SystemSettings.SetScriptLib(string), which throws for it; a missing apply or verify
        /// script is simply skipped.
        /// </summary>
        public void SetScriptLib(string scriptLibCode)
        {
            if (string.IsNullOrWhiteSpace(scriptLibCode))
                return;

            if (ApplyScript != null)
                ApplyScript.SetScriptLib(scriptLibCode);

            if (VerifyScript != null)
                VerifyScript.SetScriptLib(scriptLibCode);
        }

        /// <summary>
        /// Throws AppLauncherException wrapping the argument or file-not-found error before any
        /// script is touched, so a failed check leaves both scripts and the stored file unchanged.
        /// </summary>
        public void SetScriptLib(FileInfo scriptLibFile)
        {
            if (scriptLibFile == null)
                throw new AppLauncherException(new ArgumentNullException("scriptLibFile"));

            if (!scriptLibFile.Exists)
            {
                throw new AppLauncherException(new FileNotFoundException("SystemSettings.SetScriptLib script library not found.",
                                               scriptLibFile.FullName));
            }

            _scriptLibFile = scriptLibFile;
            if (ApplyScript != null)
                ApplyScript.SetScriptLib(_scriptLibFile);

            if (VerifyScript != null)
                VerifyScript.SetScriptLib(_scriptLibFile);
        }

        #endregion

        #region ctor

        /// <summary>
        /// XmlSerializer calls this constructor before reading attributes, so a document with no
        /// ApplyIf attribute leaves ApplyIf at SettingFilter.Any.
        /// </summary>
        public SystemSetting()
        {
            ApplyIf = SettingFilter.Any;
        }

        #endregion

        #region Defined By ISystemSetting

        [XmlAttribute(AttributeName = "Name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "Label")]
        public string Label { get; set; }

        [XmlAttribute(AttributeName = "RebootRequired")]
        public bool IsRebootRequired { get; set; }

        [XmlAttribute(AttributeName = "BrowseRequired")]
        public bool IsBrowseRequired { get; set; }

        [XmlElement(ElementName = "SettingHelp")]
        [XmlText]
        public string SettingHelp { get; set; }

        [XmlElement(ElementName = "ApplyBatchfile")]
        public string ApplyBatchfile { get; set; }

        [XmlElement(ElementName = "ApplyScript")]
        public PowershellScript ApplyScript { get; set; }

        [XmlElement(ElementName = "VerifyScript")]
        public PowershellScript VerifyScript { get; set; }

        [XmlAttribute(AttributeName = "ApplyIf")]
        public SettingFilter ApplyIf { get; set; }

        [XmlAttribute(AttributeName = "Selected")]
        public bool Selected { get; set; }

        /// <summary>
        /// True only when an apply script exists and its Code holds non-whitespace text; a script
        /// object with blank Code counts as absent.
        /// </summary>
        public bool HasApplyScript()
        {
            return ApplyScript != null && !string.IsNullOrWhiteSpace(ApplyScript.Code);
        }

        /// <summary>
        /// Unlike the script checks, any non-null text counts, so an empty string still returns
        /// true.
        /// </summary>
        public bool HasApplyBatchfile()
        {
            return ApplyBatchfile != null;
        }

        public IScript GetApplyScript()
        {
            return ApplyScript;
        }

        public bool HasVerifyScript()
        {
            return VerifyScript != null && !string.IsNullOrWhiteSpace(VerifyScript.Code);
        }

        public IScript GetVerifyScript()
        {
            return VerifyScript;
        }

        public SettingFilter GetApplyIf()
        {
            return ApplyIf;
        }

        public string GetName()
        {
            return Name;
        }

        public string GetLabel()
        {
            return Label;
        }

        public string GetApplyBatchfile()
        {
            return ApplyBatchfile;
        }

        public string GetSettingHelp()
        {
            return SettingHelp;
        }

        public bool GetIsRebootRequired()
        {
            return IsRebootRequired;
        }

        public bool GetIsBrowseRequired()
        {
            return IsBrowseRequired;
        }

        public bool GetIsSelected()
        {
            return Selected;
        }

        /// <summary>
        /// Runs the batch file.
        /// WARNING - Do not use this to change a System Setting; use AppLauncher.
        /// </summary>
        public void RunBatchfile()
        {
            // FileInfo resolves the relative name against the current working directory, and
            // WriteAllText overwrites any earlier file there, so each call replaces the previous
            // batch text.
            string fileName = new FileInfo("SettingBatchfile.bat").FullName;
            File.WriteAllText(fileName, ApplyBatchfile);
            // Outside Windows a batch file starts only when it may be executed.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(fileName, File.GetUnixFileMode(fileName) | UnixFileMode.UserExecute);

            using (Process p = new Process())
            {
                // CreateNoWindow together with UseShellExecute false starts the file directly,
                // without a console window.
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.FileName = "SettingBatchfile.bat";
                // The method returns as soon as the process starts and does not wait for it to
                // exit.
                p.Start();
            }
        }

        /// <summary>
        /// Applies this instance.
        /// WARNING - Do not use this to change a System Setting; use AppLauncher.
        /// </summary>
        /// <returns></returns>
        public string Apply()
        {
            string result;
            // The log line is built from Name and Label, e.g. Name "Wifi" and Label "Wireless" log
            // "Setting: Wifi: Wireless.  SUCCESS.".
            string msg = string.Format("Setting: {0}: {1}", Name, Label);
            try
            {
                // Only PsScriptExecutionException is logged below; any other exception leaves the
                // method unlogged, and the bare throw keeps the original stack trace.
                result = ApplyScript.EvalStr();
                Logger.Write(msg + ".  SUCCESS.", THIS_MODULE, 3);
            }
            catch (PsScriptExecutionException ex)
            {
                Logger.Write(ex + ".  FAILED.", THIS_MODULE, 3);
                throw;
            }
            return result;
        }

        /// <summary>
        /// Applies this instance Asyncronously.
        /// WARNING - Do not use this to change a System Setting; use AppLauncher.
        /// </summary>
        /// <returns></returns>
        public bool BeginApply(IPsScriptInterpreter interpreter, bool ignoreErrors)
        {
            Logger.Write(string.Format("Asynchronous Applying setting: {0}.", Name), THIS_MODULE, 3);
            try
            {
                // Returns BeginInvoke's own bool, with interpreter and ignoreErrors passed through
                // unchanged.
                return ApplyScript.BeginInvoke(interpreter, ignoreErrors);
            }
            catch (PsScriptExecutionException ex)
            {
                // Frame 1 of a fresh StackTrace is the method that called BeginApply, so the log
                // names the caller; this failure is logged at priority 1 rather than the 3 used
                // elsewhere in this class.
                string callingMethod = new StackTrace().GetFrame(1).GetMethod().Name;
                Logger.Write(string.Format("SystemSetting.BeginApply error applying {0}. Error: {1}.  Called from {2}", Name, ex.Message, callingMethod), THIS_MODULE, 1);
                throw;
            }
        }

        /// <summary>
        /// Stops the asyncronous apply of this instance.
        /// WARNING - Do not use this to change a System Setting; use AppLauncher.
        /// </summary>
        /// <returns></returns>
        public bool StopBeginApply()
        {
            // Stops through the same ApplyScript object that BeginApply started and returns its
            // result unchanged.
            return ApplyScript.StopBeginInvoke();
        }

        /// <summary>
        /// Verifies this instance.
        /// </summary>
        /// <returns></returns>
        public bool Verify()
        {
            string result;
            string msg = string.Format("Setting: {0}: {1}", Name, Label);
            try
            {
                //Should result in "True" to be valid.
                result = VerifyScript.EvalStr();
                // The raw result is logged before the comparison, so a verify that returns
                // anything other than True still leaves its actual output in the log.
                Logger.Write(string.Format(msg + ". VERIFY RESULT: {0}", result), THIS_MODULE, 3);
            }
            catch (PsScriptExecutionException ex)
            {
                Logger.Write(ex + ". VERIFY FAILED.", THIS_MODULE, 3);
                throw;
            }

            // Ordinal, case-sensitive match: "True" gives true, while "true", "False" or "True"
            // with trailing whitespace all give false.
            return result == "True";
        }
        #endregion
    }
}
