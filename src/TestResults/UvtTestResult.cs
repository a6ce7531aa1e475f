/*
 * Represents one test outcome with name, label, message, error and exemption flags. It also holds
 * a list of UvtTestData rows, written as repeated TestData elements directly inside it. The list
 * starts empty, and GetTestData returns a new list of the same rows typed as IUvtTestData.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Intel.PVT.Common;

namespace Intel.PVT.ApplicationModel.TestResults
{
    public class UvtTestResult : Serializeable, IUvtTestResult
    {
        /// <summary>
        /// The data list stays empty; callers add rows to TheTestResults after Make returns.
        /// </summary>
        public static UvtTestResult Make(string label, string name, string message, bool error, bool isTestExempt)
        {
            return new UvtTestResult
            {
                Label = label,
                Name = name,
                Message = message,
                TestError = error,
                IsTestExempt = isTestExempt
            };
        }
 
        public UvtTestResult()
        {
            TheTestResults = new List<UvtTestData>();
        }

        [XmlElement("TestData")]
        public List<UvtTestData> TheTestResults { get; set; }

        [XmlAttribute(AttributeName = "Name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "Label")]
        public string Label { get; set; }

        [XmlAttribute(AttributeName = "TestError")]
        public bool TestError { get; set; }

        [XmlAttribute(AttributeName = "Message")]
        public string Message { get; set; }

        [XmlAttribute(AttributeName = "IsTestExempt")]
        public bool IsTestExempt { get; set; }

        public List<IUvtTestData> GetTestData()
        {
            return TheTestResults.Cast<IUvtTestData>().ToList();
        }
    }
    
}
