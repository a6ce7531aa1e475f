/*
 * Holds a named list of SystemSetting entries, mapped to a Settings XML element with one
 * SystemSetting child per entry, plus Name and HelpFile attributes. The static Initialize
 * overloads check their input, build an empty instance and fill it from a file path or an XML
 * string through the inherited deserialize methods. SetScriptLib validates its input once and then
 * pushes the library into each setting in list order, and the getters expose the settings by
 * interface or by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Intel.PVT.Common;


namespace Intel.PVT.ApplicationModel.SystemSetting
{
    [XmlType(AnonymousType = false, TypeName = "SystemSettings")]
    [XmlInclude(typeof(SystemSetting))]
    public class SystemSettings : Serializeable, ISystemSettings
    {
        #region Private/constant members

        private const string INITIALIZE_NULL_FILE_MESSAGE = "SystemSettings.Initialize null file."; 

        #endregion

        #region ctor

        public SystemSettings()
        {
            // Starts empty so SetScriptLib and the getters work on a new instance that has no
            // settings yet.
            Settings = new List<SystemSetting>();
        }

        #endregion

        #region public members

        public static SystemSettings Initialize(FileInfo fi)
        {
            if (fi == null)
                throw new AppLauncherException(new ArgumentNullException("fi", INITIALIZE_NULL_FILE_MESSAGE));

            // Checks the path again with File.Exists on FullName rather than the FileInfo's own
            // Exists value.
            if (!File.Exists(fi.FullName))
                throw new AppLauncherException(new FileNotFoundException("SystemSettings.Initialize invalid file path.", fi.FullName));

            var ss = new SystemSettings();
            ss.DeserializeFromPath(fi.FullName);
            return ss;
        }

        public static SystemSettings Initialize(string settingsXml)
        {
            // An empty string is rejected as well as null, but whitespace-only text passes through
            // to deserialization.
            if (string.IsNullOrEmpty(settingsXml))
                throw new AppLauncherException(new ArgumentNullException("settingsXml", INITIALIZE_NULL_FILE_MESSAGE));

            var ss = new SystemSettings();
            ss.DeserializeFromString(settingsXml);
            return ss;
        }

        #endregion

        #region Defined by SettingsCollection object
        [XmlArray("Settings")]
        [XmlArrayItem(ElementName = "SystemSetting")]
        public List<SystemSetting> Settings { get; set; }

        [XmlAttribute(AttributeName = "Name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "HelpFile")]
        public string HelpFile { get; set; }

        #endregion

        #region Defined by ISettings

        internal void SetScriptLib(FileInfo scriptLibFile)
        {
            if (scriptLibFile == null)
                throw new AppLauncherException(new ArgumentNullException("scriptLibFile"));

            if (!scriptLibFile.Exists)
            {
                throw new AppLauncherException(new FileNotFoundException("SystemSettings.SetScriptLib script library not found.",
                                               scriptLibFile.FullName));
            }

            // The file is checked once here and again by each setting; if any call throws,
            // settings earlier in the list keep the new library.
            foreach (SystemSetting setting in Settings)
            {
                setting.SetScriptLib(scriptLibFile);
            }
        }

        internal void SetScriptLib(string scriptLibCode)
        {
            // Whitespace-only code throws here, so the silent skip in
            // SystemSetting.SetScriptLib(string) is never reached through this path.
            if (string.IsNullOrWhiteSpace(scriptLibCode))
                throw new AppLauncherException(new ArgumentNullException("scriptLibCode"));

            foreach (SystemSetting setting in Settings)
            {
                setting.SetScriptLib(scriptLibCode);
            }
        }

        public string GetName()
        {
            return Name;
        }

        public string GetHelpFile()
        {
            return HelpFile;
        }

        public List<ISystemSetting> GetSettings()
        {
            // Returns a new list on each call, holding the same setting objects; adding or
            // removing entries does not change Settings.
            return Settings.Cast<ISystemSetting>().ToList();
        }

        public ISystemSetting GetSettingByName(string settingName)
        {
            // Uses an ordinal, case-sensitive comparison; with duplicate names the earliest entry
            // wins, and null comes back when nothing matches.
            return Settings.FirstOrDefault(s => s.Name == settingName);
        }

        #endregion
    }
}
