using System.Xml.Serialization;
using Intel.PVT.Common;


namespace Intel.PVT.ApplicationModel.ImportExport {
    /// <summary>
    /// Shared fields for both export packages and import requests, so both serialize the same
    /// LaunchingApp, PlatformName and EvaluationLevel elements.
    /// </summary>
    public abstract class BaseExportInfo : Serializeable {
        /// <summary>
        ///  the appcode of the currently executing application where the export was requested by the user (could be TVT/PCHTT/forms manager).  
        /// </summary>
        [XmlElement(ElementName = "LaunchingApp")]
        public AppInfo LaunchingAppInfo { get; set; }

        /// <summary>
        /// The current executing machine’s channel preferences Name property.  (Details under Channel-Preferences)
        /// </summary>
        [XmlElement(ElementName = "PlatformName")]
        public string PlatformName { get; set; }

        /// <summary>
        /// Stored as free text, not an enum; equality in derived classes compares it ordinally.
        /// </summary>
        [XmlElement(ElementName = "EvaluationLevel")]
        public string EvaluationLevel { get; set; }
    }
}
