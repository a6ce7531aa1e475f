/*
 * Records battery readings over time: UvtBatteryUsageResults holds a description and a list of
 * UsageData rows. Each row stores a timestamp, elapsed time and three battery levels as plain
 * strings in XML attributes, and the Make factories fill these values without parsing or checking
 * them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Intel.PVT.Common;

namespace Intel.PVT.ApplicationModel.TestResults
{
    public class UvtBatteryUsageResults : Serializeable
    {
        public static UvtBatteryUsageResults Make(string description)
        {
            return new UvtBatteryUsageResults
            {
                Description = description
            };
        }

        /// <summary>
        /// Starts the table empty so GetTestData never sees a null list on a newly built instance.
        /// </summary>
        public UvtBatteryUsageResults()
        {
            TheUsageTable = new List<UsageData>();
        }

        /// <summary>
        /// With no wrapper element, each row is written as a repeated UsageData element directly
        /// inside the parent.
        /// </summary>
        [XmlElement("UsageData")]
        public List<UsageData> TheUsageTable { get; set; }

        [XmlAttribute(AttributeName = "Description")]
        public string Description { get; set; }

        public List<UsageData> GetTestData()
        {
            // Returns a copy of the list, so callers can change it without altering TheUsageTable.
            return TheUsageTable.ToList<UsageData>();
        }
    }

    [XmlType("UsageData")]
    public class UsageData : Serializeable
    {
        public static UsageData Make(string timestamp, string timeLapse, string batteryLevel, string battery1Level, string battery2Level)
        {
            return new UsageData
            {
                Timestamp = timestamp,
                TimeLapsed = timeLapse,
                BatteryLevel = batteryLevel,
                Battery1Level = battery1Level,
                Battery2Level = battery2Level
            };
        }

        [XmlAttribute(AttributeName = "Timestamp")]
        public string Timestamp { get; set; }

        [XmlAttribute(AttributeName = "TimeLapsed")]
        public string TimeLapsed { get; set; }

        [XmlAttribute(AttributeName = "BatteryLevel")]
        public string BatteryLevel { get; set; }

        [XmlAttribute(AttributeName = "Battery1Level")]
        public string Battery1Level { get; set; }

        [XmlAttribute(AttributeName = "Battery2Level")]
        public string Battery2Level { get; set; }
    }
}
