using System;
using System.Xml.Serialization;
using Intel.PVT.Common;

namespace Intel.PVT.ApplicationModel.ImportExport {
    public class FormExportInfo : BaseExportInfo, IEquatable<FormExportInfo> {

        [XmlElement(ElementName="FormName")]
        public string FormName { get; set; }

        [XmlElement(ElementName = "Label")]
        public string Label { get; set; }

        [XmlElement(ElementName="FormExportDate")]
        public DateTime ExportDate { get; set; }

        [XmlElement(ElementName = "FormModifyDate")]
        public DateTime FormModifyDate { get; set; }

        /// <summary>
        /// The version of the application where the form was exported (extracted from assembly version, the application code and application full name).  
        /// </summary>
        [XmlElement(ElementName = "AppVersion")]
        public UVTVersion AppVersion { get; set; }
       
        /// <summary>
        /// The enumerated properties of the form that we get from the static version of db.
        /// </summary>
        [XmlElement(ElementName = "FormDbVersion")]
        public string FormDbVersion { get; set; }

        /// <summary>
        /// User info saved in a config file in Mak folder when exporting for the first time.
        /// </summary>
        [XmlElement(ElementName="UserCompany")]
        public string UserCompany { get; set; }
        /// <summary>
        /// User info saved in a config file in Mak folder when exporting for the first time.
        /// </summary>
        [XmlElement(ElementName = "ProjectName")]
        public string ProjectName { get; set; }

        /// <summary>
        /// comments (objective evidence) describing the contents of the exported zip (provided by the user on export)
        /// </summary>
        [XmlElement(ElementName = "UserComments")]
        [XmlText]
        public string UserComments { get; set; }

        /// <summary>
        /// Equality ignores dates, label, versions, user fields and comments. LaunchingAppInfo is
        /// compared with AppInfo's overloaded ==, so two null infos match.
        /// </summary>
        public bool Equals(FormExportInfo other) {
            return !ReferenceEquals(other, null) && LaunchingAppInfo == other.LaunchingAppInfo && EvaluationLevel == other.EvaluationLevel && PlatformName == other.PlatformName && FormDbVersion == other.FormDbVersion && FormName == other.FormName;
        }
    }
}
