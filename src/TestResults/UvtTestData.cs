/*
 * Stores one measured test value as XML attributes on a TestData element, with optional
 * expected-value and result text. The shorter Make overload leaves ExpectedValue and TestResult
 * null, and XmlSerializer then omits those attributes from the output.
 */
using System.Xml.Serialization;
using Intel.PVT.Common;

namespace Intel.PVT.ApplicationModel.TestResults
{
    [XmlType("TestData")]
    public class UvtTestData : Serializeable, IUvtTestData
    {
        public static UvtTestData Make(string label, string name, string resValue, UvtResultType resType)
        {
            return new UvtTestData
            {
                Label = label,
                Name = name,
                ResultValue = resValue,
                Type = resType
            };
        }

        public static UvtTestData Make(string label, string name, string resValue, UvtResultType resType, string expectedValue, string testResult) 
        {
            return new UvtTestData
            {
                Label = label,
                Name = name,
                ResultValue = resValue,
                Type = resType,
                ExpectedValue = expectedValue,
                TestResult = testResult
            };
        }

        [XmlAttribute(AttributeName = "Name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "Label")]
        public string Label { get; set; }

        /// <summary>
        /// Written as the enum member's name, as XmlSerializer does for enum attributes.
        /// </summary>
        [XmlAttribute(AttributeName = "Type")]
        public UvtResultType Type { get; set; }

        [XmlAttribute(AttributeName = "Value")]
        public string ResultValue { get; set; }

        [XmlAttribute(AttributeName = "ExpectedValue")]
        public string ExpectedValue { get; set; }

        [XmlAttribute(AttributeName = "TestResult")]
        public string TestResult { get; set; }

        /// <summary>
        /// Returns the text stored under the Value attribute, the same field both Make overloads
        /// set from resValue.
        /// </summary>
        public string GetValue()
        {
            return ResultValue;
        }
    }
}
