namespace Intel.PVT.ApplicationModel
{
    #region

    using System;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using System.Xml.Serialization;

    using Intel.PVT.ApplicationModel.Script;
    using Intel.PVT.ApplicationModel.TestResults;
    using Intel.PVT.Common;
    using Intel.PVT.Common.Exceptions;

    using Microsoft.Practices.EnterpriseLibrary.Logging;

    using Exceptions = Intel.PVT.ApplicationModel.Script.Exceptions;

    #endregion

    /// <summary>
    /// This class represents a concrete PVT application to be serialized from XML.
    /// </summary>
    [XmlType(AnonymousType = false, TypeName = "PvtApplication")]
    public class PvtApplication : Serializeable, IPvtApplication, IEquatable<PvtApplication>
    {
        #region Constants

        private const string THIS_MODULE = "AppLaunchCfg";

        private const string SCRIPT_LIBRARY_NOT_FOUND_MESSAGE = "PvtApplication.SetScriptLib script library not found.";

        private const string RESULTS_ROOT_ELEMENT = "TestResults";

        #endregion

        /// <summary>
        /// Gets the full path to script library if it has been initialized.
        /// Will be null otherwise.
        /// </summary>
        private FileInfo _scriptLibFile;

        /// <summary>
        /// Sets the script library to be loaded for this app's script properties.
        /// </summary>
        /// <param name="scriptLibCode">String representation of script library code.</param>
        internal void SetScriptLib(string scriptLibCode)
        {
            // Script elements are optional in the XML, so a missing one is skipped.
            if (string.IsNullOrWhiteSpace(scriptLibCode))
            {
                return;
            }

            this.VerifyScript?.SetScriptLib(scriptLibCode);
            this.LaunchScript?.SetScriptLib(scriptLibCode);
            this.ExecutablePathScript?.SetScriptLib(scriptLibCode);
            this.ExecutableVersionScript?.SetScriptLib(scriptLibCode);
        }

        /// <summary>
        /// Sets the script library to be loaded for this app's script properties.
        /// </summary>
        /// <param name="scriptLibFile">Full file path to script library's file path.</param>
        internal void SetScriptLib(FileInfo scriptLibFile)
        {
            // Throws on a missing file rather than ignoring it. The FileInfo passed in must not be
            // null.
            if (!scriptLibFile.Exists)
            {
                throw new AppLauncherException(
                    new FileNotFoundException(SCRIPT_LIBRARY_NOT_FOUND_MESSAGE, scriptLibFile.FullName));
            }

            // Remembered before it is applied, so the path stays recorded even if one of the
            // script calls throws.
            this._scriptLibFile = scriptLibFile;

            AddScriptLib(this.VerifyScript, this._scriptLibFile);
            AddScriptLib(this.LaunchScript, this._scriptLibFile);
            AddScriptLib(this.ExecutablePathScript, this._scriptLibFile);
            AddScriptLib(this.ExecutableVersionScript, this._scriptLibFile);
        }

        private static void AddScriptLib(PowershellScript ps, FileInfo script)
        {
            // Script elements are optional in the XML, so a missing one is skipped.
            if (ps != null)
            {
                ps.SetScriptLib(script);
            }
        }

        /// <summary>
        /// Gets or sets the name of this PVT application.
        /// </summary>
        [XmlAttribute(AttributeName = "Name")]
        public string AppName { get; set; }

        /// <summary>
        /// Gets or sets the required version of this PVT application.
        /// </summary>
        [XmlAttribute(AttributeName = "Version")]
        public string AppVersion { get; set; }

        /// <summary>
        /// Gets or sets help text to be open upon launch failure.
        /// </summary>
        [XmlElement(ElementName = "Help")]
        [XmlText]
        public string LaunchHelp { get; set; }

        /// <summary>
        /// Gets or sets the script to use to launch this PVT application.
        /// </summary>
        [XmlElement(ElementName = "LaunchScript")]
        public PowershellScript LaunchScript { get; set; }

        /// <summary>
        /// Gets or sets the script to use to verify the launch of this PVT app.
        /// </summary>
        [XmlElement(ElementName = "VerifyScript")]
        public PowershellScript VerifyScript { get; set; }

        /// <summary>
        /// Gets or sets the script to determine the version of this PVT applicaiton.
        /// </summary>
        [XmlElement(ElementName = "ExecutableVersionScript")]
        public PowershellScript ExecutableVersionScript { get; set; }

        /// <summary>
        /// Gets or sets the script to determine the path of this PVT application.
        /// </summary>
        [XmlElement(ElementName = "ExecutablePathScript")]
        public PowershellScript ExecutablePathScript { get; set; }

        /// <summary>
        /// Whether or not this app info has an <see cref="LaunchScript"/>.
        /// </summary>
        /// <returns>True if has non-null launch script, false otherwise.</returns>
        public bool HasLaunchScript()
        {
            return this.LaunchScript != null;
        }

        /// <summary>
        /// Whether or not this app info has an <see cref="VerifyScript"/>.
        /// </summary>
        /// <returns>True if has non-null verify script, false otherwise.</returns>
        public bool HasVerifyScript()
        {
            return this.VerifyScript != null;
        }

        /// <summary>
        /// Whether or not this app info has an <see cref="ExecutablePathScript"/>.
        /// </summary>
        /// <returns>True if has non-null verify presence script, false otherwise.</returns>
        public bool HasVerifyPresenceScript()
        {
            return this.ExecutablePathScript != null;
        }

        /// <summary>
        /// Whether or not this app info has an <see cref="ExecutableVersionScript"/>.
        /// </summary>
        /// <returns>True if has non-null verify version script, false otherwise.</returns>
        public bool HasVerifyVersionScript()
        {
            return this.ExecutableVersionScript != null;
        }

        public IScript GetVerifyScript()
        {
            return this.VerifyScript;
        }

        public IScript GetLaunchScript()
        
        {
            return this.LaunchScript;
        }

        /// <summary>
        /// Verifies version of installed PVT application with PVT spec tools config file.
        /// </summary>
        /// <returns>True if versions match, false otherwise.</returns>
        public bool VerifyAppVersion()
        {
            var pass = false;
            // May throw AppLauncherException when there is no version script, and throws if the
            // script element itself is missing.
            var detectedVersion = this.GetAppVersion();

            Logger.Write(
                string.Format("{0} Required version: {1}, detected: {2}", this.AppName, this.AppVersion, detectedVersion),
                THIS_MODULE,
                3);

            // A null or empty detected version always fails. An empty result from the script
            // counts as not installed.
            if (!string.IsNullOrEmpty(detectedVersion))
            {
                var detVersion = UVTVersion.Make(detectedVersion);
                var reqVersion = UVTVersion.Make(this.AppVersion);

                // Requires the full version to be equal, not just compatible. For example, 12.0.1
                // against 12.0.2 fails.
                pass = detVersion == reqVersion;
            }

            return pass;
        }

        /// <summary>
        /// Verifies version of installed PVT appllication with PVT Spec tools config file, 
        /// only if the major version numbers are matches.
        /// </summary>
        /// <returns>Returns true if major version numbers matches, fail otherwise.</returns>
        public bool VerifyAppMajorVersion()
        {
            bool pass = false;

            string detectedVersion = this.GetAppVersion();

            if (!string.IsNullOrEmpty(detectedVersion))
            {
                var detVersion = UVTVersion.Make(detectedVersion);
                var reqVersion = UVTVersion.Make(this.AppVersion);

                // Only the major release number has to match. The other parts of the version may
                // differ.
                if (detVersion.MajorReleaseNumber == reqVersion.MajorReleaseNumber)
                {
                    pass = true;
                }
            }

            return pass;
        }

        /// <summary>
        /// Verifies presence of installed PVT application using config PresenceScript script block.
        /// </summary>
        /// <returns>True if presence script finds this app, false otherwise.</returns>
        public bool VerifyAppPresent()
        {
            // Throws if ExecutablePathScript is null. An empty string from the script counts as
            // not present.
            if (this.ExecutablePathScript.GetCode() != null)
            {
                return !string.IsNullOrEmpty(this.ExecutablePathScript.Eval<string>());
            }
            else
            {
                throw new AppLauncherException("ExecutablePathScript not found for " + this.AppName);
            }
        }

        /// <summary>
        /// Launches this PVT application.
        /// </summary>
        public void Launch()
        {
            string infoMsg = string.Format("Launching app: {0}: {1}", this.AppName, this.AppVersion);
            try
            {
                // Only script execution errors are wrapped. Any other exception, including one
                // from a null LaunchScript, passes through unchanged.
                this.LaunchScript.Invoke();
                Logger.Write(infoMsg + ".  SUCCESS.", THIS_MODULE, 3);
            }
            catch (Exceptions.PsScriptExecutionException e)
            {
                throw new AppLauncherException(e);
            }
        }

        /// <summary>
        /// Asynchronously launches this PVT application.
        /// </summary>
        /// <param name="interpreter">The script interpreter to use (optional)..</param>
        /// <returns>true if began execution, false if error occurred.</returns>
        public bool BeginLaunch(IPsScriptInterpreter interpreter, bool ignoreErrors = false)
        {
            Logger.Write(
                string.Format("Asynchronous Launching app: {0}: {1}", this.AppName, this.AppVersion),
                THIS_MODULE,
                3);
            try
            {
                // Returns whether execution began, not whether the launch succeeded. With
                // ignoreErrors set, script errors are passed on to the script's own handling.
                return this.LaunchScript.BeginInvoke(interpreter, ignoreErrors);
            }
            catch (Exceptions.PsScriptExecutionException e)
            {
                throw new AppLauncherException(e);
            }
        }

        /// <summary>
        /// Stops asynchronous PVT application launch method, if there is one in progress.
        /// </summary>
        /// <returns>True if stopped successfully, false otherwise.</returns>
        public bool StopBeginLaunch()
        {
            return this.LaunchScript.StopBeginInvoke();
        }

        /// <summary>
        /// Invokes the defined verify script.
        /// This method _will_not_ ignore verify failures.
        /// </summary>
        /// <returns>True iff verify succeeds.</returns>
        public bool Verify()
        {
            // Any script failure propagates to the caller instead of being turned into false.
            return this.VerifyScript.Eval<bool>();
        }

        public bool Equals(PvtApplication other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return object.Equals(other.AppName, this.AppName)
                   && object.Equals(other.AppVersion, this.AppVersion)
                   && object.Equals(other.LaunchHelp, this.LaunchHelp)
                   && object.Equals(other.LaunchScript, this.LaunchScript)
                   && object.Equals(other.VerifyScript, this.VerifyScript)
                   && object.Equals(other.ExecutableVersionScript, this.ExecutableVersionScript)
                   && object.Equals(other.ExecutablePathScript, this.ExecutablePathScript);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Only the exact PvtApplication type is accepted, which keeps equality symmetric with
            // subclasses.
            if (obj.GetType() != typeof(PvtApplication))
            {
                return false;
            }

            var other = obj as PvtApplication;
            return other != null && this.Equals(other);
        }

        public static bool operator ==(PvtApplication p1, PvtApplication p2)
        {
            if (ReferenceEquals(p1, p2))
            {
                return true;
            }

            // p2 is not null at this point only if both are not null. A null p2 falls through to
            // Equals, which returns false.
            if (ReferenceEquals(null, p1))
            {
                return false;
            }

            return p1.Equals(p2);
        }

        public static bool operator !=(PvtApplication p1, PvtApplication p2)
        {
            return !(p1 == p2);
        }

        /// <summary>
        /// Uses the same fields as Equals, so equal objects give equal hashes. Unchecked lets the
        /// multiply by 397 wrap around on overflow instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = this.AppName != null ? this.AppName.GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ (this.AppVersion != null ? this.AppVersion.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (this.LaunchHelp != null ? this.LaunchHelp.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (this.LaunchScript != null ? this.LaunchScript.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (this.VerifyScript != null ? this.VerifyScript.GetHashCode() : 0);
                hashCode = (hashCode * 397)
                           ^ (this.ExecutableVersionScript != null ? this.ExecutableVersionScript.GetHashCode() : 0);
                hashCode = (hashCode * 397)
                           ^ (this.ExecutablePathScript != null ? this.ExecutablePathScript.GetHashCode() : 0);
                return hashCode;
            }
        }

        /// <summary>
        /// Reads the newest results XML (root element TestResults) that the application wrote into
        /// resultDir.
        /// </summary>
        /// <param name="resultDir">The directory that contains result XMLs on the local hard drive.</param>
        /// <returns>The results read from that file.</returns>
        public IUvtTestResults GetResults(string resultDir)
        {
            var dir = new DirectoryInfo(resultDir);
            if (dir.Exists)
            {
                foreach (FileInfo file in dir.GetFiles("*.xml").OrderByDescending(f => f.LastWriteTime))
                {
                    if (IsResultsFile(file))
                    {
                        var results = new UvtTestResults();
                        results.DeserializeFromPath(file.FullName);
                        Logger.Write(string.Format("{0} results read from {1}", this.AppName, file.FullName), THIS_MODULE, 3);
                        return results;
                    }
                }
            }

            throw new AppLauncherException("No results found for " + this.AppName + " in " + resultDir);
        }

        private static bool IsResultsFile(FileInfo file)
        {
            try
            {
                using (XmlReader reader = XmlReader.Create(file.FullName))
                {
                    return reader.MoveToContent() == XmlNodeType.Element && reader.Name == RESULTS_ROOT_ELEMENT;
                }
            }
            catch (XmlException)
            {
                return false;
            }
        }

        /// <summary>
        /// Invokes the defined version script.
        /// 
        /// </summary>
        private string GetAppVersion()
        {
            // A configured script with no code is an error, while a null result from running the
            // code is returned as is.
            if (this.ExecutableVersionScript.GetCode() != null)
            {
                string ver = this.ExecutableVersionScript.Eval<string>();
                Logger.Write(
                    string.Format("{0} detected version: {1}", this.AppName, ver),
                    THIS_MODULE,
                    3);

                return ver;
            }
            else
            {
                throw new AppLauncherException("ExecutableVersionScript not found for " + this.AppName);
            }
        }
    }
}
