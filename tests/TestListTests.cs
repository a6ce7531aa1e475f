/*
 * Reads a test-list XML into TestInfoList and checks how each TestInfo derives its type and
 * upgradeable flag and how tests are matched. Explicitly set values override the derived ones.
 * Matching uses the test ID, falling back on the name when an ID is missing, while Equals also
 * compares other fields such as Status. TestIdentifier maps exact, known test names to IDs.
 */
using System;
using System.Linq;
using Intel.ConformanceApps.PVT;
using Xunit;

namespace Intel.PVT.ApplicationModel.Tests
{
    /// <summary>
    /// The test list, its tests and their identifiers.
    /// </summary>
    public class TestListTests : IDisposable
    {
        /// <summary>
        /// A format string: {0} fills PVTVersion and {1} fills every test's Status. The three tests
        /// are a fully described one, one with a FormName, and one with only a result file.
        /// </summary>
        public const string TEST_LIST = @"<UBTestsData Version='1.0' PVTVersion='{0}' EL='EL3'>
  <UBTests>
    <Test>
      <TestName>Battery Test - Idle</TestName>
      <TestID>5</TestID>
      <Status>{1}</Status>
      <TestLocation>Battery</TestLocation>
      <XMLResultFile>BatteryIdle.xml</XMLResultFile>
      <HTMLResultFile>BatteryIdle.html</HTMLResultFile>
      <FingerprintFile>BatteryIdleFingerprint.xml</FingerprintFile>
      <ResultFiles><FileInfo Name='BatteryIdle.xml' /></ResultFiles>
      <Parameters Mode='Idle' />
      <MinImportVersion>11.0</MinImportVersion>
    </Test>
    <Test>
      <TestName>System Information Form</TestName>
      <TestID>1</TestID>
      <Status>{1}</Status>
      <FormName>SystemInfo</FormName>
    </Test>
    <Test>
      <TestName>Hardware Detection and Security tests</TestName>
      <TestID>3</TestID>
      <Status>{1}</Status>
      <XMLResultFile>Detection.xml</XMLResultFile>
    </Test>
  </UBTests>
</UBTestsData>";

        private readonly TestFolder _folder = new TestFolder();

        public void Dispose()
        {
            _folder.Dispose();
        }

        [Fact]
        public void TestInfoList_ReadsTestsFromXml()
        {
            var list = new TestInfoList();
            list.DeserializeFromPath(_folder.Write("TestInfoList.xml", string.Format(TEST_LIST, "11.0.0", "Completed")));

            // AppVersion is read from the PVTVersion attribute, not from Version.
            Assert.Equal("11.0.0", list.AppVersion);
            Assert.Equal("EL3", list.EL);
            Assert.Equal(3, list._testInfoList.Count);
            TestInfo idle = list._testInfoList[0];
            Assert.Equal("Completed", idle.Status);
            Assert.Equal("Idle", idle.Parameters.Mode);
            Assert.Equal("BatteryIdle.xml", idle.ResultFiles.Single().Name);
            // The test without a FormName is expected to be Wizard, and the one with a FormName to
            // be Form.
            Assert.Equal(TestType.Wizard, idle.Type);
            Assert.Equal(TestType.Form, list._testInfoList[1].Type);
            Assert.True(idle.IsUpgradeable);
            // The Idle test (ID 5) is upgradeable, and the detection test (ID 3) is not.
            Assert.False(list._testInfoList[2].IsUpgradeable);
            Assert.Null(idle.ExecutablePath);
        }

        [Fact]
        public void TestInfo_ExplicitTypeAndUpgradeableWinOverDefaults()
        {
            var unnamed = new TestInfo { TestName = "Hardware Detection and Security tests" };
            // With no ID, the flag is false for this name. Setting ID "4" turns it true, and an
            // explicit false then overrides the derived value.
            Assert.False(unnamed.IsUpgradeable);
            unnamed.TestID = "4";
            Assert.True(unnamed.IsUpgradeable);
            unnamed.IsUpgradeable = false;
            Assert.False(unnamed.IsUpgradeable);

            var form = new TestInfo { FormName = "SystemInfo", Type = TestType.Wizard };
            // An explicit Type wins over the Form type a FormName would otherwise give.
            Assert.Equal(TestType.Wizard, form.Type);
        }

        [Fact]
        public void TestInfo_IdsDecideMatchAndNamesStandInWhenIdMissing()
        {
            var idle = new TestInfo { TestName = "Battery Test - Idle", TestID = "5" };

            // Equal IDs match despite different names, and different IDs do not match despite
            // equal names. When the other test has no ID, equal names count as a match.
            Assert.True(idle.HasMatchingTestId(new TestInfo { TestName = "Idle (renamed)", TestID = "5" }));
            Assert.False(idle.HasMatchingTestId(new TestInfo { TestName = "Battery Test - Idle", TestID = "6" }));
            Assert.True(idle.HasMatchingTestId(new TestInfo { TestName = "Battery Test - Idle" }));
            Assert.True(idle.Equals(new TestInfo { TestName = "Battery Test - Idle", TestID = "5" }));
            // Equals compares more than name and ID, so a different Status alone makes the two
            // unequal.
            Assert.False(idle.Equals(new TestInfo { TestName = "Battery Test - Idle", TestID = "5", Status = "Completed" }));
        }

        [Fact]
        public void TestIdentifier_MapsKnownNamesOnly()
        {
            Assert.Equal("8", TestIdentifier.GetTestIDByTestName("Responsiveness Wake Up Test"));
            // Name lookup is exact and case-sensitive. Two equal but unknown names are not
            // identical, while a known name matches even when only one side has an ID.
            Assert.Null(TestIdentifier.GetTestIDByTestName("responsiveness wake up test"));
            Assert.True(TestIdentifier.TestsAreIdentical(new TestInfo { TestName = "Battery Test - Idle" },
                                                         new TestInfo { TestName = "Battery Test - Idle", TestID = "9" }));
            Assert.False(TestIdentifier.TestsAreIdentical("Unknown", "Unknown"));
        }
    }
}
