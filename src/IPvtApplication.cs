using Intel.PVT.ApplicationModel.TestResults;

namespace Intel.PVT.ApplicationModel {
    /// <summary>
    /// Contract for one test application: the Has*Script checks report which scripts exist, so
    /// callers can test them before asking for or running a script.
    /// </summary>
    public interface IPvtApplication {
        string AppName { get; }
        bool VerifyAppVersion();
        bool VerifyAppPresent();
        bool HasLaunchScript();
        bool HasVerifyScript();
        bool HasVerifyPresenceScript();
        bool HasVerifyVersionScript();

        string LaunchHelp { get; }

        /// <summary>
        ///   Verifies that the Application Version matches the expected version.
        ///   True if versions match
        /// </summary>
        /// <returns> </returns>
        bool VerifyAppMajorVersion();

        /// <summary>
        ///   Gets a collection of XML data results.
        /// </summary>
        /// <param name="resultDir"> - The directory that contains result XMLS on local hard drive. </param>
        /// <returns> </returns>
        IUvtTestResults GetResults(string resultDir);

        /// <summary>
        /// Returns the script that starts the application; the shown contract does not say whether
        /// a value comes back when HasLaunchScript is false.
        /// </summary>
        Script.IScript GetLaunchScript();
    }
}
