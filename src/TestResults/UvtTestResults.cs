/*
 * Forms the root TestResults document of a test run: app info, a wrapped list of test results,
 * battery usage readings and a file attachment. Run-level flags and battery thresholds are stored
 * as attributes. Make stamps the name, label, format version and creation time onto an instance
 * whose child objects the constructor has already created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Intel.PVT.Common;


namespace Intel.PVT.ApplicationModel.TestResults
{
    [XmlRoot(ElementName = "TestResults")]
    public class UvtTestResults : Serializeable, IUvtTestResults
    {
        /// <summary>
        /// Written to the UvtResultsVersion attribute only through Make; instances built with new
        /// keep Version null until it is set.
        /// </summary>
        private const string UVT_TEST_RESULTS_VERSION = "1.0";

        /// <summary>
        /// Each child is created here so a new document has no null sections; XmlSerializer writes
        /// them as elements even when they hold no data.
        /// </summary>
        public UvtTestResults()
        {
            AppInfo = new UvtAppInfo();
            TheTestResults = new List<UvtTestResult>();
            TheBatteryUsageResults = new UvtBatteryUsageResults();
            UvtRawResults = new FileAttachment();
        }

        public static UvtTestResults Make(string name, string label)
        {
            // CreationDate uses DateTime.Now, so it records the machine's local time.
            return new UvtTestResults
            {
                Name = name,
                Label = label,
                Version = UVT_TEST_RESULTS_VERSION,
                CreationDate = DateTime.Now
            };
        }

        [XmlElement(ElementName = "AppInfo")]
        public UvtAppInfo AppInfo { get; set; }

        /// <summary>
        /// Unlike the TestData list inside each result, these entries sit inside an XmlResults
        /// wrapper, one TestResult element each.
        /// </summary>
        [XmlArray("XmlResults")]
        [XmlArrayItem("TestResult")]
        public List<UvtTestResult> TheTestResults { get; set; }

        [XmlElement(ElementName = "BatteryUsageResults")]
        public UvtBatteryUsageResults TheBatteryUsageResults { get; set; } 

        [XmlElement(ElementName = "FileAttachment")]
        public FileAttachment UvtRawResults { get; set; }

        [XmlAttribute(AttributeName = "Name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "UvtResultsVersion")]
        public string Version { get; set; }

        [XmlAttribute(AttributeName = "Label")]
        public string Label { get; set; }

        [XmlAttribute(AttributeName = "Message")]
        public string Message { get; set; }

        [XmlAttribute(AttributeName = "TestRunComplete")]
        public bool TestRunComplete { get; set; }

        [XmlAttribute(AttributeName = "TestPass")]
        public bool TestPass { get; set; }

        [XmlAttribute(AttributeName = "TestError")]
        public bool TestError { get; set; }

        [XmlAttribute(AttributeName = "ErrorMessage")]
        public string ErrorMessage { get; set; }

        [XmlAttribute(AttributeName = "Mode")]
        public string Mode { get; set; }

        [XmlAttribute(AttributeName = "SelectedLowBatteryLevel")]
        public string SelectedLowBatteryLevel { get; set; }

        [XmlAttribute(AttributeName = "CriticalBatteryLevel")]
        public string CriticalBatteryLevel { get; set; }

        [XmlAttribute(AttributeName = "SelectedCriticalBatteryLevel")]
        public string SelectedCriticalBatteryLevel { get; set; }

        [XmlAttribute(AttributeName = "CreationDate")]
        public DateTime CreationDate { get; set; }

        public IUvtAppInfo GetAppInfo()
        {
            return AppInfo;
        }

        public List<IUvtTestResult> GetTestResults()
        {
            // Returns a new list of the same result objects typed as IUvtTestResult; changing that
            // list leaves TheTestResults as it was.
            return TheTestResults.Cast<IUvtTestResult>().ToList();
        }

    }


}
