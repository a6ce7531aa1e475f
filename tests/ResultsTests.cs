/*
 * Round-trips UvtTestResults through XML files in a per-test temporary folder and checks the
 * result builders that write them. One test serializes a hand-built result and reads it back, and
 * another feeds unreadable XML. The MMProject tests run the parser on generated and missing files.
 * The sleep-battery tests fill the static raw data, call GenerateResult and Save, then read the
 * file back. The 2-in-1 tests do the same with static form-factor and rotation data. Because those
 * inputs are static, every test clears or sets all of them before generating.
 */
using System;
using System.IO;
using System.Linq;
using Intel.PVT.ApplicationModel.TestResults;
using Intel.PVT.ApplicationModel.TwoInOneModeResults;
using Intel.PVT.Common;
using Intel.PVT.Common.Exceptions;
using Xunit;

namespace Intel.PVT.ApplicationModel.Tests
{
    /// <summary>
    /// Results files, MobileMark 2007 results, the S3 sleep battery result and the
    /// 2-in-1 mode result.
    /// </summary>
    public class ResultsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own empty
        /// folder, and Dispose deletes it afterwards.
        /// </summary>
        private readonly TestFolder _folder = new TestFolder();

        public void Dispose()
        {
            _folder.Dispose();
        }

        /// <summary>
        /// Fills an empty UvtTestResults from the file. Unreadable or foreign XML surfaces as
        /// XmlSerializeException, as the test at 68 shows.
        /// </summary>
        private static UvtTestResults Read(string file)
        {
            var results = new UvtTestResults();
            results.DeserializeFromPath(file);
            return results;
        }

        /// <summary>
        /// Flattens the two levels of results into their test data and picks the entry with this
        /// exact name. Single fails the test when the name is missing and also when it appears
        /// twice, so the checks below also catch duplicated entries.
        /// </summary>
        private static string Value(UvtTestResults results, string name)
        {
            return results.TheTestResults.SelectMany(r => r.TheTestResults).Single(d => d.Name == name).ResultValue;
        }

        [Fact]
        public void UvtTestResults_SurviveSaveAndRead()
        {
            // The raw attachment is built from this file, and the last assertions expect these
            // exact bytes back from the attachment after the read.
            var raw = new FileInfo(_folder.Write("raw.log", "raw result line"));
            UvtTestResults results = UvtTestResults.Make("Test", "Test results");
            results.TestPass = true;
            results.AppInfo = new UvtAppInfo { AppName = "App", AppVersion = "1.0", AppPath = "/opt/app" };
            var result = UvtTestResult.Make("Sub", "sub", "all good", false, true);
            // The value is kept as the string "12.5" with Type Double. The read-back check expects
            // both the type and the unchanged text.
            result.TheTestResults.Add(UvtTestData.Make("Score", "score", "12.5", UvtResultType.Double, "10", "pass"));
            results.TheTestResults.Add(result);
            results.TheBatteryUsageResults = UvtBatteryUsageResults.Make("Usage");
            results.TheBatteryUsageResults.TheUsageTable.Add(UsageData.Make("10:00", "1", "99", "99", "0"));
            results.UvtRawResults = new FileAttachment("Raw", raw, true);

            // The same indexer path is used for writing and reading, so the read sees exactly what
            // Serialize wrote.
            results.Serialize(_folder["results.xml"]);
            UvtTestResults read = Read(_folder["results.xml"]);

            Assert.Equal("Test results", read.Label);
            Assert.True(read.TestPass);
            Assert.Equal("1.0", read.GetAppInfo().AppVersion);
            IUvtTestResult sub = read.GetTestResults().Single();
            Assert.True(((UvtTestResult)sub).IsTestExempt);
            IUvtTestData score = sub.GetTestData().Single();
            Assert.Equal(UvtResultType.Double, score.Type);
            Assert.Equal("12.5", score.GetValue());
            Assert.Equal("99", read.TheBatteryUsageResults.GetTestData().Single().BatteryLevel);
            Assert.Equal("raw result line", System.Text.Encoding.UTF8.GetString(read.UvtRawResults.GetOriginalRawFileData()));
            // CreationDate must compare equal after the round trip, so the stored form keeps it to
            // full precision.
            Assert.Equal(results.CreationDate, read.CreationDate);
        }

        /// <summary>
        /// Covers two failures: truncated XML that cannot be parsed, and well-formed XML whose root
        /// is not a results element. Both must raise the same XmlSerializeException.
        /// </summary>
        [Fact]
        public void Deserialize_UnreadableXmlThrowsXmlSerializeException()
        {
            Assert.Throws<XmlSerializeException>(() => Read(_folder.Write("bad.xml", "<TestResults Name=")));
            Assert.Throws<XmlSerializeException>(() => Read(_folder.Write("other.xml", "<Settings />")));
        }

        /// <summary>
        /// Builds a minimal MMProject file with the pass/fail text inserted. The attribute values
        /// use single quotes, so the verbatim string needs no escaping.
        /// </summary>
        private static string MobileMarkResult(string passFail)
        {
            return $@"<MMProject>
  <ConditioningRun>No</ConditioningRun>
  <NumIter>2</NumIter>
  <TestFailReason>none</TestFailReason>
  <Results>
    <Project TemplateName='Productivity' AppName='MobileMark 2007' AppVersionNum='1.0.3' />
    <PassFail>{passFail}</PassFail>
    <OverallPerformance>178</OverallPerformance>
    <OverallBatteryScoreField>312</OverallBatteryScoreField>
  </Results>
</MMProject>";
        }

        [Fact]
        public void MobileMark_PassingResultFile()
        {
            var file = new FileInfo(_folder.Write("mm07.xml", MobileMarkResult("Pass")));

            // The parser reads the whole file and maps the Project attributes into AppInfo. It
            // maps the template name to TestScenario and the NumIter and score elements to
            // same-named test data.
            UvtTestResults results = MobileMark07ResultFileParser.GetUvtResultsFromMobileMarkResult(file);

            Assert.True(results.TestPass);
            Assert.False(results.TestError);
            Assert.True(results.TestRunComplete);
            Assert.Equal("MobileMark 2007", results.AppInfo.AppName);
            Assert.Equal("1.0.3", results.AppInfo.AppVersion);
            Assert.Equal("Productivity", Value(results, "TestScenario"));
            Assert.Equal("2", Value(results, "NumIter"));
            Assert.Equal("312", Value(results, "OverallBatteryScoreField"));
            // The raw results hold the file's exact bytes, not a re-serialized copy.
            Assert.Equal(File.ReadAllBytes(file.FullName), results.UvtRawResults.GetOriginalRawFileData());
        }

        [Fact]
        public void MobileMark_FailingAndMissingResultFiles()
        {
            // Lowercase "pass" is expected to count as a failure, so the pass check is
            // case-sensitive. The run is still complete, with TestError set.
            UvtTestResults failed = MobileMark07ResultFileParser.GetUvtResultsFromMobileMarkResult(
                new FileInfo(_folder.Write("mm07.xml", MobileMarkResult("pass"))));
            Assert.False(failed.TestPass);
            Assert.True(failed.TestError);
            Assert.True(failed.TestRunComplete);

            // For a file that does not exist, the parser returns a result instead of throwing.
            // That result has TestRunComplete false, TestError true, the parser's not-found
            // message and no raw attachment.
            UvtTestResults missing = MobileMark07ResultFileParser.GetUvtResultsFromMobileMarkResult(new FileInfo(_folder["none.xml"]));
            Assert.False(missing.TestRunComplete);
            Assert.True(missing.TestError);
            Assert.Equal(MobileMark07ResultFileParser.MobileMarkFileNotFoundMsg, missing.Message);
            Assert.Null(missing.UvtRawResults);
        }

        [Fact]
        public void SleepStateBatteryTest_GeneratesAndSavesResult()
        {
            var start = new DateTime(2026, 12, 1, 18, 0, 0);
            // The raw-data setters are static, so all three are called before GenerateResult.
            // Otherwise values left by an earlier test would be used.
            var test = new SleepStateBatteryTest("S3 App", "1.0");
            // Capacity 30 with the first two flags false and S3 true reaches the measurement
            // rules. The 30 reappears as Battery1Capacity in the saved file.
            SleepStateBatteryTest.AddSystemCheckTestRawData(false, false, true, "DDR3", 30m, 0m);
            SleepStateBatteryTest.SetBatteryLifeMeasurementSkipped(false);
            SleepStateBatteryTest.AddS3BatteryTestRawData(start, start.AddHours(24), 90, 85, false);

            test.GenerateResult();
            test.Save(_folder["s3.xml"]);

            UvtTestResults read = Read(_folder["s3.xml"]);
            Assert.True(read.TestPass);
            Assert.Equal("The test ran to completion", read.Message);
            // The end time is 24 hours after the start, so TestDurationInHours is "24.000". Both
            // computed values are written with three decimals.
            Assert.Equal("19.000", Value(read, "CalculatedS3BatteryLifeInDays"));
            Assert.Equal("24.000", Value(read, "TestDurationInHours"));
            Assert.Equal("30", Value(read, "Battery1Capacity"));
            Assert.Equal("S3 App", read.AppInfo.AppName);
        }

        /// <summary>
        /// Each row is built so that one rule decides the outcome, and the rows show the checking
        /// order. Rows 5 and 6 pass with equal start and end percentages, and row 6 also has AC
        /// connected, so the capacity and skipped checks run before the AC and percentage checks.
        /// Passing rows last one hour, so the 18-hour minimum is checked after them. Row 1 sets
        /// both of the first two flags and gets the connected-standby message, so that flag is
        /// checked first.
        /// </summary>
        [Theory]
        [InlineData(true, true, false, 0, false, false, 90, 85, 1, true, "S3 battery life measurement is not required since system supports InstantGo")]
        [InlineData(false, true, false, 0, false, false, 90, 85, 1, true, "S3 battery life measurement is not required since system supports Intel(R) Smart")]
        [InlineData(false, false, false, 30, false, false, 90, 85, 24, false, "Test has failed since system does not support either")]
        [InlineData(false, false, true, 0, false, false, 90, 85, 24, false, "Test has failed since system does not have a battery")]
        [InlineData(false, false, true, 40, false, false, 90, 90, 1, true, "S3 battery life measurement is not required since system has battery capacity of 40Wh")]
        [InlineData(false, false, true, 30, true, true, 90, 90, 1, true, "S3 Battery Life measurement is not required since system has LPDDR3")]
        [InlineData(false, false, true, 30, false, true, 90, 85, 24, false, "Test has failed since the AC power was connected")]
        [InlineData(false, false, true, 30, false, false, 90, 90, 24, false, "Test has failed since the end battery percentage is equal")]
        [InlineData(false, false, true, 30, false, false, 85, 90, 24, false, "Test has failed since the end battery percentage is greater")]
        [InlineData(false, false, true, 30, false, false, 90, 85, 16, false, "Test has failed because the minimum test duration of 18 hours was not met")]
        public void SleepStateBatteryTest_RulesApplyInOrder(bool connectedStandby, bool smartConnect, bool s3, int capacity,
            bool skipped, bool acAtEnd, double startPercent, double endPercent, int hours, bool pass, string message)
        {
            var start = new DateTime(2026, 12, 1, 18, 0, 0);
            var test = new SleepStateBatteryTest("S3 App", "1.0");
            // The first two arguments here are smartConnect then connectedStandby, the reverse of
            // the theory's parameter order.
            SleepStateBatteryTest.AddSystemCheckTestRawData(smartConnect, connectedStandby, s3, "LPDDR3", capacity, 0m);
            SleepStateBatteryTest.SetBatteryLifeMeasurementSkipped(skipped);
            SleepStateBatteryTest.AddS3BatteryTestRawData(start, start.AddHours(hours), startPercent, endPercent, acAtEnd);

            test.GenerateResult();
            test.Save(_folder["s3.xml"]);

            UvtTestResults read = Read(_folder["s3.xml"]);
            Assert.Equal(pass, read.TestPass);
            // For every row, TestError is expected to be the exact opposite of TestPass.
            Assert.Equal(!pass, read.TestError);
            // StartsWith is used because the saved messages continue past the text given in each
            // row.
            Assert.StartsWith(message, read.Message);
        }

        /// <summary>
        /// Clears the static form-factor and rotation lists first, so results from earlier tests
        /// cannot leak in. It then records Laptop, Tablet and Rotation1 to Rotation10. A null
        /// argument matches no name, so every entry passes. The result object is constructed only
        /// after the data has been added.
        /// </summary>
        private static TwoInOneModeResults.TwoInOneModeResults MakeTwoInOne(string failingRotation, string failingMode)
        {
            TwoInOneModeResults.TwoInOneModeResults.ClearFormFactorResults();
            TwoInOneModeResults.TwoInOneModeResults.ClearRotationResults();
            foreach (string mode in new[] { "Laptop", "Tablet" })
            {
                TwoInOneModeResults.TwoInOneModeResults.AddFormFactorTestData(mode, mode + " mode", UvtResultType.Boolean, "true", "true",
                                                                            mode == failingMode ? "fail" : "pass");
            }
            for (int i = 1; i <= 10; i++)
            {
                string name = "Rotation" + i;
                TwoInOneModeResults.TwoInOneModeResults.AddRotationTestData(name, name, UvtResultType.Boolean, "true", "true",
                                                                          name == failingRotation ? "fail" : "pass");
            }
            return new TwoInOneModeResults.TwoInOneModeResults("2in1", "1.0");
        }

        [Fact]
        public void TwoInOneMode_GeneratesAndSavesCapturedResults()
        {
            TwoInOneModeResults.TwoInOneModeResults test = MakeTwoInOne(null, null);
            // A rerun rotation replaces its earlier result.
            TwoInOneModeResults.TwoInOneModeResults.AddRotationTestData("Rotation3", "Rotation3", UvtResultType.Boolean, "true", "true", "pass");

            // The rotation group is expected to hold 10 entries, so the second Rotation3 did not
            // add an eleventh.
            test.GenerateCaptruedResults();
            test.Save(_folder["2in1.xml"]);

            UvtTestResults read = Read(_folder["2in1.xml"]);
            Assert.True(read.TestPass);
            // Three groups in this order: form-factor modes, rotations, and a single summary entry
            // named "Rotations 1-4 Pass".
            Assert.Equal(new[] { "Form Factor Mode Tests", "Rotation Tests", "Rotations 1-4 Pass" }, read.TheTestResults.Select(r => r.Name));
            Assert.Equal(10, read.TheTestResults[1].TheTestResults.Count);
            Assert.Equal("true", Value(read, "Rotations 1-4 Pass"));
        }

        [Fact]
        public void TwoInOneMode_OneRotationOrFormFactorFailFailsOverall()
        {
            // Rotation2 is within 1 to 4, so the summary is false and the whole result fails.
            TwoInOneModeResults.TwoInOneModeResults rotationFail = MakeTwoInOne("Rotation2", null);
            rotationFail.GenerateCaptruedResults();
            rotationFail.Save(_folder["rotation.xml"]);
            UvtTestResults rotation = Read(_folder["rotation.xml"]);
            Assert.False(rotation.TestPass);
            Assert.Equal("false", Value(rotation, "Rotations 1-4 Pass"));

            // Rotation10 lies outside 1 to 4, so the summary stays true. The overall failure and
            // the table message come from the failing Tablet mode and Rotation10.
            TwoInOneModeResults.TwoInOneModeResults modeFail = MakeTwoInOne("Rotation10", "Tablet");
            modeFail.GenerateCaptruedResults();
            modeFail.Save(_folder["mode.xml"]);
            UvtTestResults mode = Read(_folder["mode.xml"]);
            Assert.False(mode.TestPass);
            Assert.Equal("true", Value(mode, "Rotations 1-4 Pass"));
            Assert.Equal("One or more tests failed as indicated in the table below.", mode.Message);
        }

        [Fact]
        public void TwoInOneMode_PartialRunClearsInstructionPagesAndChecksRotationsRecorded()
        {
            TwoInOneModeResults.TwoInOneModeResults.ClearFormFactorResults();
            TwoInOneModeResults.TwoInOneModeResults.ClearRotationResults();
            // Five modes and five rotations. Only Rotation5 fails, so Rotation1 to Rotation4 are
            // all recorded as pass.
            for (int i = 1; i <= 5; i++)
            {
                TwoInOneModeResults.TwoInOneModeResults.AddFormFactorTestData("Mode" + i, "Mode" + i, UvtResultType.Boolean, "true", "true", "pass");
                TwoInOneModeResults.TwoInOneModeResults.AddRotationTestData("Rotation" + i, "Rotation" + i, UvtResultType.Boolean, "true", "true",
                                                                          i == 5 ? "fail" : "pass");
            }
            var test = new TwoInOneModeResults.TwoInOneModeResults("2in1", "1.0");

            // Called after the data is added and before generating. The saved first group then
            // keeps only Mode1 to Mode3.
            TwoInOneModeResults.TwoInOneModeResults.ClearInstructionPageResults();
            test.GenerateCaptruedResults();
            test.Save(_folder["partial.xml"]);

            UvtTestResults read = Read(_folder["partial.xml"]);
            Assert.Equal(new[] { "Mode1", "Mode2", "Mode3" }, read.TheTestResults[0].TheTestResults.Select(d => d.Name));
            // The summary is false although Rotation1 to Rotation4 were all added as pass, so it
            // is not decided by those four pass flags alone.
            Assert.Equal("false", Value(read, "Rotations 1-4 Pass"));
        }

        [Fact]
        public void TwoInOneMode_DefaultResultPassesWithoutRunning()
        {
            var test = MakeTwoInOne(null, null);

            // GenerateDefaultResult ignores the recorded data. It writes a passing result with
            // TestRunComplete false and a single result group.
            test.GenerateDefaultResult();
            test.Save(_folder["default.xml"]);

            UvtTestResults read = Read(_folder["default.xml"]);
            Assert.True(read.TestPass);
            Assert.False(read.TestRunComplete);
            Assert.Single(read.TheTestResults);
        }
    }
}
