namespace Intel.PVT.ApplicationModel
{
    #region

    using System;
    using System.IO;
    using System.Xml.Serialization;

    using Intel.PVT.ApplicationModel.Script;
    using Intel.PVT.ApplicationModel.SystemSetting;
    using Intel.PVT.Common;
    using Intel.PVT.Common.Exceptions;

    #endregion

    /// <summary>
    /// Provides the facility to launch and verify an application defined by this configuration data.
    /// </summary>
    [XmlInclude(typeof(PvtApplication))]
    [XmlInclude(typeof(SystemSettings))]
    [XmlType(AnonymousType = false, TypeName = "ApplicationLaunchConfiguration")]
    public class AppLauncher : Serializeable, IAppLauncher
    {
        #region Constants

        /// <summary>
        /// String constants.
        /// </summary>
        private const string EMPTY_CONFIG_FILE_MSG = "AppLauncher.Initialize empty configuration file.";

        private const string EMPTY_CFG_STRING_MSG = "AppLauncher.Initialize empty configuration string.";

        #endregion

        /// <summary>
        /// Gets or sets the Name of the AppLauncher.
        /// </summary>
        [XmlAttribute(AttributeName = "Name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the Label property.
        /// </summary>
        [XmlAttribute(AttributeName = "Label")]
        public string Label { get; set; }

        /// <summary>
        /// Gets or sets the ResultsDir of the AppLauncher.
        /// </summary>
        [XmlAttribute(AttributeName = "ResultsDir")]
        public string ResultsDir { get; set; }

        /// <summary>
        /// Gets or sets the ResultsLabel of the AppLauncher.
        /// </summary>
        [XmlAttribute(AttributeName = "ResultsLabel")]
        public string ResultsLabel { get; set; }

        /// <summary>
        /// Gets or sets the XsltFileName of the AppLauncher.
        /// </summary>
        [XmlAttribute(AttributeName = "XsltFileName")]
        public string XsltFileName { get; set; }

        /// <summary>
        /// Gets or sets the ScriptLibPath of the AppLauncher.
        /// </summary>
        [XmlAttribute(AttributeName = "ScriptLib")]
        public string ScriptLibPath { get; set; }

        /// <summary>
        /// Gets or sets the SpecVersion of the AppLauncher.
        /// This is the specification version for LaunchApps.cfg.
        /// The code must be compatible with *only this version* within each major release of PVT (X.Y.Z where X.Y.* is the same)
        ///  - e.g. code must read config file format version 12.0 * across V12.0 products.
        /// </summary>
        [XmlAttribute(AttributeName = "SpecVersion")]
        public string SpecVersion { get; set; }

        /// <summary>
        /// Gets or sets the SystemSettings of the AppLauncher.
        /// </summary>
        [XmlElement(ElementName = "SystemSettings")]
        public SystemSettings SystemSettings { get; set; }

        /// <summary>
        /// Gets or sets the Prerequisites of the AppLauncher.
        /// </summary>
        [XmlElement(ElementName = "LaunchPrerequisites")]
        public SystemSettings Prerequisites { get; set; }

        /// <summary>
        /// Gets or sets the  AppInfo of the AppLauncher.
        /// </summary>
        [XmlElement(ElementName = "ApplicationInfo")]
        public PvtApplication AppInfo { get; set; }

        /// <summary>
        /// Initializes a AppLaunch structure from a given file (as an xml file).
        /// </summary>
        /// <param name="fi"></param>
        /// <returns></returns>
        public static AppLauncher Initialize(FileInfo fi)
        {
            if (fi == null)
            {
                // Wraps the argument error so callers only need to catch AppLauncherException.
                throw new AppLauncherException(new ArgumentNullException("fi", EMPTY_CONFIG_FILE_MSG));
            }

            if (!File.Exists(fi.FullName))
            {
                throw new AppLauncherException(
                    new InvalidPathException("AppLauncher.Initialize given invalid file name: " + fi.FullName));
            }

            var launcher = new AppLauncher();
            // The script library must be attached after deserialization, because the script
            // objects it is set on exist only once the XML has been read.
            launcher.DeserializeFromPath(fi.FullName);
            launcher.InitializeScriptLib();
            return launcher;
        }

        /// <summary>
        /// Initializes a AppLaunch structure from a given xml string.
        /// </summary>
        /// <param name="initXml">The xml string with which to initialize this instance</param>
        /// <returns>AppLaunch structure initialized from the given string.</returns>
        public static AppLauncher Initialize(string initXml)
        {
            // Null and empty strings are both rejected here. A string of only whitespace passes
            // through and fails in deserialization instead.
            if (String.IsNullOrEmpty(initXml))
            {
                throw new AppLauncherException(new ArgumentNullException("initXml", EMPTY_CFG_STRING_MSG));
            }

            var launcher = new AppLauncher();
            launcher.DeserializeFromString(initXml);
            launcher.InitializeScriptLib();
            return launcher;
        }

        public ISystemSettings GetSettings()
        {
            return this.SystemSettings;
        }

        public ISystemSettings GetPrerequisites()
        {
            return this.Prerequisites;
        }

        public IPvtApplication GetAppInfo()
        {
            return this.AppInfo;
        }

        /// <summary>
        /// Initializes the script library field in all script properties of this app launch configuration object.
        /// </summary>
        public void InitializeScriptLib()
        {
            //verify we have a script lib path, file exists
            if (string.IsNullOrWhiteSpace(this.ScriptLibPath))
            {
                // With no library path, or a missing file, the scripts run without a library and
                // no error is raised.
                return;
            }

            var libFile = new FileInfo(this.ScriptLibPath);
            if (!libFile.Exists)
            {
                return;
            }

            // Each section is optional in the configuration, so a null section is skipped.
            if (this.SystemSettings != null)
            {
                this.SystemSettings.SetScriptLib(libFile);
            }

            if (this.Prerequisites != null)
            {
                this.Prerequisites.SetScriptLib(libFile);
            }

            if (this.AppInfo != null)
            {
                this.AppInfo.SetScriptLib(libFile);
            }
        }
    }
}
