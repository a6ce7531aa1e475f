using System.Windows.Forms;
using Intel.PVT.ApplicationModel.Script;

namespace Intel.PVT.ApplicationModel.SystemSetting {
    /// <summary>
    ///   Selector used to filter the system settings list.  For example
    ///   only show the settings that require a reboot after the settings 
    ///   has been lapplied
    /// </summary>
    public enum SettingFilter {
        /// <summary>
        /// Any applies to every setting. The other members narrow the list by reboot need or OS.
        /// </summary>
        Any,
        Reboot,
        Win8OrLess,
        Win7
    };

    /// <summary>
    /// One setting the user may apply before a test. It is applied either by script or by batch
    /// file, and can optionally be checked by a verify script.
    /// </summary>
    public interface ISystemSetting {
        /// <summary>
        ///   "Apply If" specifies the the system setting should be viewe3d/or applied.
        ///   For example, This setting applies if systems is Win7.
        /// </summary>
        /// <returns> </returns>
        SettingFilter GetApplyIf();

        /// <summary>
        ///   The name of the System Setting.
        /// </summary>
        /// <returns> </returns>
        string GetName();

        /// <summary>
        ///   Label for the Checkbox in the GUI
        /// </summary>
        /// <returns> </returns>
        string GetLabel();

        /// <summary>
        ///   Help description displayed when hovering over the Label in the GUI
        /// </summary>
        /// <returns> </returns>
        string GetSettingHelp();

        /// <summary>
        ///   True if this setting require a system reboot to functionally take place in the OS
        /// </summary>
        /// <returns> </returns>
        bool GetIsRebootRequired();

        /// <summary>
        ///   Return true if this system setting requires user intervention via opening a system
        ///   Control panel to setup a setting.  Otherwise they are simply updating a setting
        ///   configuration file that the PVT test application will read as part of test setup
        /// </summary>
        /// <returns> </returns>
        bool GetIsBrowseRequired();

        /// <summary>
        /// Check these before calling GetApplyScript, GetVerifyScript or RunBatchfile. The contract
        /// does not say what those return or do when the matching item is missing.
        /// </summary>
        bool HasApplyScript();
        bool HasVerifyScript();
        bool HasApplyBatchfile();
        void RunBatchfile();

        /// <summary>
        ///   Used by the client (e.g. GUI) to determine if the check-box was checked
        ///   Default behavior is to set this to false.
        /// </summary>
        /// <returns> </returns>
        bool GetIsSelected();

        /// <summary>
        /// Apply and verify are separate scripts, so a setting can be checked without being
        /// reapplied.
        /// </summary>
        IScript GetApplyScript();
        IScript GetVerifyScript();
    }

    /// <summary>
    /// All settings for one test application. Lookup by name relies on setting names being unique
    /// within this list.
    /// </summary>
    public interface ISystemSettings {
        /// <summary>
        ///   The name of the test application fov which this system setting applies
        /// </summary>
        /// <returns> </returns>
        string GetName();
  
        /// <summary>
        ///   Optional path to a help file for the settings
        /// </summary>
        /// <returns> </returns>
        string GetHelpFile();

        /// <summary>
        ///   List of System Settings to present to the User
        /// </summary>
        /// <returns> </returns>
        System.Collections.Generic.List<ISystemSetting> GetSettings();

        /// <summary>
        /// Finds a setting by the name GetName returns, not by its GUI label.
        /// </summary>
        ISystemSetting GetSettingByName(string settingName);
    }
}
