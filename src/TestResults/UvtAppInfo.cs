/*
 * Carries an application's name, version and path as three XML attributes, embedded as AppInfo in
 * a test results document.
 */
using System.Xml.Serialization;
using Intel.PVT.Common;

namespace Intel.PVT.ApplicationModel.TestResults
{
    public class UvtAppInfo : Serializeable, IUvtAppInfo
    {
        [XmlAttribute(AttributeName = "AppName")]
        public string AppName { get; set; }

        [XmlAttribute(AttributeName = "AppVersion")]
        public string AppVersion { get; set; }

        [XmlAttribute(AttributeName = "AppPath")]
        public string AppPath { get; set; }

    }
}
