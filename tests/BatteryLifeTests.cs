/*
 * Runs the Windows idle and HD playback battery life tests against a simulated machine file and a
 * per-test temporary folder used as the battery agent's temp directory. The constructor points the
 * detection engine and the static temp file directory at that folder, and Dispose deletes it. Each
 * test starts monitoring, backdates the start, and writes temp files whose write time or rows give
 * the shutdown time. It then finishes monitoring and checks the state, the generated UVT results
 * and, where the test was serialized, the copy read back.
 */
using System;
using System.IO;
using System.Linq;
using Intel.PVT.ApplicationModel.BatteryLifeTest;
using Intel.PVT.ApplicationModel.TestResults;
using Intel.PVT.Detection;
using Xunit;

namespace Intel.PVT.ApplicationModel.Tests
{
    /// <summary>
    /// The battery life test, with the shutdown time taken from the battery temp files
    /// since the Windows event log is absent here.
    /// </summary>
    public class BatteryLifeTests : IDisposable
    {
        /// <summary>
        /// Simulator key=value lines that the detection engine reads in place of hardware; the
        /// Battery1 and Battery2 values the results are expected to carry come from these entries.
        /// </summary>
        private const string MACHINE = @"Battery.BatteryOneDeviceName=Acme 4-cell
Battery.BatteryOneManufacturerName=Acme
Battery.BatteryOneCapacity=45.5
Battery.BatteryOneFullChargeCapacity=44
BatteryInfo.BatteryTwoExists=true
Battery.BatteryTwoDeviceName=Acme slice
Battery.BatteryTwoCapacity=20
";

        /// <summary>
        /// Where the standalone tool's detailed CSV goes; its installer creates the folder.
        /// </summary>
        private static readonly string DetailedCsvDir =
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Intel\Battery Life Testing Tool";

        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own empty
        /// folder and no files carry over.
        /// </summary>
        private readonly TestFolder _folder = new TestFolder();

        public BatteryLifeTests()
        {
            // Loads MACHINE so battery detection answers from the simulator file.
            DetectionEngine.InitializeInterfaces(_folder.Write("machine.txt", MACHINE));
            // This property is static, so each test's constructor sets it again to its own folder
            // before any temp file is read.
            BatteryLifeTest.BatteryLifeTest.BatteryAgentTempFileDirectory = _folder.Path + "/";
        }

        public void Dispose()
        {
            // Removes the folder with its temp files and any serialized results.
            _folder.Dispose();
        }

        /// <summary>
        /// A test started hours ago whose battery agent last wrote its temp file shutdownAfter the
        /// start.
        /// </summary>
        private WinIdleBatteryLifeTest StartedTest(TimeSpan shutdownAfter)
        {
            WinIdleBatteryLifeTest test = WinIdleBatteryLifeTest.Make();
            // The first start succeeds and the second returns false, so a test already monitoring
            // cannot be started again.
            Assert.True(test.StartMonitoringBattery(true));
            Assert.False(test.StartMonitoringBattery(true));
            // Backdated three hours so that start plus shutdownAfter still lies in the past.
            test.TestStartTimestamp = DateTime.Now.AddHours(-3);
            string tempFile = _folder.Write(BatteryLifeTest.BatteryLifeTest.BatteryAgentTempFileName + "1", "tick");
            // The write time becomes the shutdown moment; with shutdownAfter of two hours it lands
            // two hours after the start, which the results report as 2.
            File.SetLastWriteTime(tempFile, test.TestStartTimestamp + shutdownAfter);
            return test;
        }

        /// <summary>
        /// Full path from finishing through results generation to serialization, then checks that
        /// the read-back copy keeps the status, duration and shutdown time.
        /// </summary>
        [Fact]
        public void BatteryLife_MeasuredFromTempFilesSavedAndReadBack()
        {
            WinIdleBatteryLifeTest test = StartedTest(TimeSpan.FromHours(2));

            // 10 comes back as the critical battery level and 20 appears as the percentage in the
            // early-shutdown message; false selects the path that reads no agent CSV files.
            Assert.True(test.FinishMonitoringBattery(10, 20, false));
            UvtTestResults results = test.GenerateUvtResults();
            test.Serialize(_folder["idle.xml"]);
            WinIdleBatteryLifeTest read = WinIdleBatteryLifeTest.Make(_folder["idle.xml"]);

            Assert.Equal(TestState.Completed, test.Status);
            Assert.True(results.TestPass);
            Assert.Equal("BatteryLifeWinIdle", results.Name);
            Assert.Equal("10", results.CriticalBatteryLevel);
            var data = results.TheTestResults.Single().TheTestResults;
            // A shutdown two hours after the start gives a measured life of exactly 2.
            Assert.Equal("2", data.Single(d => d.Name == "MeasuredBatteryLife").ResultValue);
            // Only the leading digits are pinned, so rounding in the later digits does not matter.
            Assert.StartsWith("2.177", data.Single(d => d.Name == "2PercentBatteryLifeExtrapolated").ResultValue);
            // Battery fields come straight from MACHINE, including the second battery that
            // BatteryTwoExists marks as present.
            Assert.Equal("Acme 4-cell", data.Single(d => d.Name == "Battery1_Device_Name").ResultValue);
            Assert.Equal("true", data.Single(d => d.Name == "Battery2_Exists").ResultValue);
            Assert.Equal("20", data.Single(d => d.Name == "Battery2_Capacity_Name").ResultValue);
            Assert.Equal(TestState.Completed, read.Status);
            // The duration is read back in whole hours, matching the measured 2.
            Assert.Equal(2, read.Duration);
            Assert.Equal(test.ShutdownTimestamp, read.ShutdownTimestamp);
        }

        /// <summary>
        /// A temp file written three seconds after the start counts as a shutdown before the
        /// battery reached the stop level.
        /// </summary>
        [Fact]
        public void BatteryLife_ShutdownUnderFiveSecondsIsAnError()
        {
            WinIdleBatteryLifeTest test = StartedTest(TimeSpan.FromSeconds(3));

            // The return value is ignored; the outcome is read from Status and from the results.
            test.FinishMonitoringBattery(10, 20, false);
            UvtTestResults results = test.GenerateUvtResults();

            Assert.Equal(TestState.Error, test.Status);
            Assert.False(results.TestPass);
            // The 20% in the message is the second argument passed to FinishMonitoringBattery.
            Assert.StartsWith("The system shut down before the battery level reached 20%", results.ErrorMessage);
        }

        /// <summary>
        /// An event log whose shutdown entry is an hour ahead of now.
        /// </summary>
        private class FutureShutdownLog : Intel.PVT.Common.IEventLogAccessor
        {
            /// <summary>
            /// Ignores the lower bound and answers an hour past now, so the shutdown time lies
            /// after the finish call.
            /// </summary>
            public DateTime GetWindowsShutdownTime(DateTime after)
            {
                return DateTime.Now.AddHours(1);
            }
        }

        /// <summary>
        /// No temp file is written, so the only shutdown time available is the event log's future
        /// one, which must end in an error.
        /// </summary>
        [Fact]
        public void BatteryLife_FutureEventLogTimeWithoutTempFilesIsAnError()
        {
            // This constructor takes an event log accessor, which lets the test supply its own
            // shutdown time.
            var test = new WinIdleBatteryLifeTest(new FutureShutdownLog());
            Assert.True(test.StartMonitoringBattery(true));
            test.TestStartTimestamp = DateTime.Now.AddHours(-3);

            test.FinishMonitoringBattery(10, 20, false);

            Assert.Equal(TestState.Error, test.Status);
            Assert.True(test.GenerateUvtResults().TestError);
        }

        /// <summary>
        /// Finishing a test that was never started returns false and sets Error, and reading from a
        /// missing file throws ArgumentNullException.
        /// </summary>
        [Fact]
        public void BatteryLife_NotStartedCannotEnd()
        {
            HdVideoPlaybackBatteryLifeTest test = HdVideoPlaybackBatteryLifeTest.Make();

            Assert.False(test.FinishMonitoringBattery(10, 20, false));
            Assert.Equal(TestState.Error, test.Status);
            Assert.Throws<ArgumentNullException>(() => HdVideoPlaybackBatteryLifeTest.Make(_folder["none.xml"]));
        }

        /// <summary>
        /// Standalone mode reads agent files A and B, whose rows begin with a time stamp and the
        /// minutes elapsed, merges them into the usage table, and writes the detailed CSV.
        /// </summary>
        [Fact]
        public void BatteryLife_StandaloneMergesFilesAAndBIntoUsageTable()
        {
            // The test creates the tool's folder so the CSV can be written there, and deletes it
            // at the end.
            Directory.CreateDirectory(DetailedCsvDir);
            _folder.Write(BatteryLifeTest.BatteryLifeTest.BatteryAgentTempFileName + "A",
                          "10:00,0,100,100,0\n10:30,30,60,60,0\n11:00,60,7,7,0\n");
            _folder.Write(BatteryLifeTest.BatteryLifeTest.BatteryAgentTempFileName + "B",
                          "10:00,0,100,100,0\n10:15,15,80,80,0\n10:30,30,60,60,0\n");
            WinIdleBatteryLifeTest test = WinIdleBatteryLifeTest.Make();
            // The return value of the start is not checked here.
            test.StartMonitoringBattery(true);

            // true selects the standalone merge of the agent files.
            Assert.True(test.FinishMonitoringBattery(10, 20, true));
            UvtTestResults results = test.GenerateUvtResults();

            Assert.True(results.TestPass);
            // File A runs to 60 minutes, which is reported as a duration of 1.
            Assert.Equal(1, test.Duration);
            // The critical level is the last level in file A, 7, while the selected level stays at
            // the 10 passed in.
            Assert.Equal("7", results.CriticalBatteryLevel);
            Assert.Equal("10", results.SelectedCriticalBatteryLevel);
            // Expected merge: A's rows at 0, 30 and 60, then B's 15, the only minute in B that A
            // lacks; B's 0 and 30 are not repeated.
            Assert.Equal(new[] { "0", "30", "60", "15" }, results.TheBatteryUsageResults.GetTestData().Select(u => u.TimeLapsed));
            Assert.Equal("Battery Life Testing Tool Test Results", results.TheTestResults.Single().Label);
            string csv = File.ReadAllText(Path.Combine(DetailedCsvDir, "BatteryLifeMeasuredData.csv"));
            Assert.StartsWith("Time Stamp,Time Lapsed (min)", csv);
            // A's last row is copied verbatim into the detailed CSV.
            Assert.Contains("11:00,60,7,7,0", csv);
            Directory.Delete(DetailedCsvDir, true);
        }
    }
}
