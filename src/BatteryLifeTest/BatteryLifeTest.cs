/*
 * Tracks a battery rundown test that spans a shutdown. StartMonitoringBattery stamps the start
 * time while the machine is on battery. After the relaunch, FinishMonitoringBattery finds the
 * shutdown time, first from the event log accessor and otherwise from the write times of temp
 * files 1 and 2, and GetDuration measures the run. In standalone mode the duration comes instead
 * from CSV temp files A and B, which also fill a usage table. GenerateUvtResults packs the
 * timestamps, measured and extrapolated battery life, battery details and error state into result
 * objects; the battery details, levels and standalone flag live in static properties set by
 * FinishMonitoringBattery, so it must run first in the same process.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using Intel.PVT.Common;
using Intel.PVT.Detection;
using System.Windows.Forms;
using System.Xml.Serialization;
using Intel.PVT.ApplicationModel.TestResults;
using Intel.PVT.Common.Exceptions;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Intel.PVT.ApplicationModel.BatteryLifeTest
{
    public abstract class BatteryLifeTest : Serializeable, IEquatable<BatteryLifeTest>
    {
        #region Constants
        /// <summary>
        /// Battery percentage the extrapolation projects down to; ExtrapolateDuration scales the
        /// measured time by (100 - 2) over the percentage actually used.
        /// </summary>
        private const int DESIRED_BATTERY_LEVEL_ESTIMATE = 2;
        private const string THIS_MODULE = "BatteryLifeTest";
        /// <summary>
        /// Appended directly to the CommonApplicationData path, so it starts with a backslash;
        /// GetDuration writes BL_CSV_DATA_FILE into this folder.
        /// </summary>
        private const string BL_APP_PROGRAM_DATA_FOLDER = @"\Intel\Battery Life Testing Tool";
        private const string BL_CSV_DATA_FILE = "BatteryLifeMeasuredData.csv";
        private const string LOG_NAME = "System";
        private const string TEST_START_TIME_STAMP_LABEL = "Test start timestamp";
        private const string TEST_STOP_TIME_STAMP_LABEL = "Critical Battery Shutdown";
        private const string BATTERY_LIFE_MEASURED_LABEL = "% Battery Life measured";
        private const string BATTERY_LIFE_EXTRAPOLATED_LABEL = "2% Battery Life extrapolated";
        private const string BATTERY_TOOL_TEST_RESULT_LABEL = "Battery Life Testing Tool Test Results";
        private const string TEST_RESULT_LABEL = "Battery Life - Windows 8 Idle Test Results";
        private const string DEFAULT_ERROR_MESSAGE = "Test ended prematurely.";
        //New UVT test data labels
        private const string BATTERY1_DEVICE_NAME_LABEL = "Battery 1 Device Name";
        private const string BATTERY1_DEVICEMAN_NAME_LABEL = "Battery 1 Manufacturer";
        private const string BATTERY1_CAPACITY_LABEL = "Battery 1 Capacity";
        private const string BATTERY1_FULLCHARGECAPACITY_LABEL = "Battery 1 Full Charge Capacity";
        private const string BATTERY2_EXISTS_LABEL = "Battery 2 Exists";
        private const string BATTERY2_DEVICE_NAME_LABEL = "Battery 2 Device Name";
        private const string BATTERY2_DEVICEMAN_NAME_LABEL = "Battery 2 Manufacturer";
        private const string BATTERY2_CAPACITY_LABEL = "Battery 2 Capacity";
        private const string BATTERY2_FULLCHARGECAPACITY_LABEL = "Battery 2 Full Charge Capacity";

        private const string DEFAULT_ERROR_STATE_MESSAGE = "An error occurred during the test";
        /// <summary>
        /// Used when the computed duration is under 5 seconds, which also covers a shutdown time
        /// that is not after the start.
        /// </summary>
        private const string EARLY_SHUTDOWN_ERROR_MSG = "The system shut down before the battery level reached 20%. A battery life result cannot be calculated";
        #endregion

        #region Static Properties

        /// <summary>
        /// Root of the system drive plus a fixed folder, e.g. C:\UvtBattTemp\ when the system
        /// directory is on C:. It ends in a backslash because temp file names are appended by plain
        /// concatenation.
        /// </summary>
        private static string _tempBatteryTestDir = Path.GetPathRoot(Environment.SystemDirectory) + @"UvtBattTemp\";

        [XmlIgnore]
        public static readonly string BatteryAgentTempFileName = "BatteryTimestampFile";
        /// <summary>
        /// Shared by every instance. The setter always re-roots the value on the system drive, so
        /// pass a relative path ending in a backslash: @"Temp\Batt\" gives C:\Temp\Batt\ on a C:
        /// system drive.
        /// </summary>
        public static string BatteryAgentTempFileDirectory
        {
            get { return _tempBatteryTestDir; }
            set { _tempBatteryTestDir = Path.GetPathRoot(Environment.SystemDirectory) + value; }
        }


        /// <summary>
        /// Usage table built from temp files A and B; it is filled only in standalone mode and
        /// attached to the results only then.
        /// </summary>
        private UvtBatteryUsageResults _batteryUsageResults;

        /// <summary>
        /// These static values are written by FinishMonitoringBattery and read by
        /// GenerateUvtResults, so every instance shares them and they stay zero, false or null
        /// until that method first runs.
        /// </summary>
        private static int SelectedCriticalBatteryLevel { get; set; }
        /// <summary>
        /// Starts equal to the selected critical level; in standalone mode GetDuration replaces it
        /// with the level read from the longer temp file, and both the measured label and the
        /// extrapolation use it.
        /// </summary>
        private static int CriticalBatteryLevel { get; set; }

        private static int SelectedLowBatteryLevel { get; set; }

        private static bool IsFromStandalone { get; set; }


        private readonly string _testLabel;
        private readonly string _testName;


        private IEventLogAccessor _eventLogAccessor;

        /// <summary>
        /// Battery details are captured as strings by FinishMonitoringBattery; the Battery2 values
        /// are refreshed only when Battery2Exists reads "true", so otherwise they keep what an
        /// earlier call stored, or null.
        /// </summary>
        private static string Battery1Name{ get; set;}

        private static string Battery1Manufacturer { get; set; }

        private static string Battery1Capacity { get; set; }

        private static string Battery1FullChargeCapacity { get; set; }

        private static string Battery2Exists { get; set; }

        private static string Battery2Name { get; set; }

        private static string Battery2Manufacturer { get; set; }

        private static string Battery2Capacity { get; set; }

        private static string Battery2FullChargeCapacity { get; set; }
        #endregion

        #region Construction

        /// <summary>
        /// Used when deserializing through the subclasses; leaves name, label, status and the event
        /// log accessor unset.
        /// </summary>
        protected BatteryLifeTest()
        {
        }

        /// <summary>
        /// Supplies the accessor FinishMonitoringBattery reads the shutdown time from; without one,
        /// that method creates a System log accessor itself.
        /// </summary>
        protected BatteryLifeTest(IEventLogAccessor e)
        {
            _eventLogAccessor = e;
        }

        /// <summary>
        /// Sets NotStarted and a MinValue start time; CanEndTest treats MinValue as never started.
        /// </summary>
        protected BatteryLifeTest(string name, string label)
        {
            _testName = name;
            _testLabel = label;
            Status = TestState.NotStarted;
            TestStartTimestamp = DateTime.MinValue;
        }
        #endregion

        #region Properties

        [XmlAttribute(AttributeName = "ShutdownTimestamp")]
        public DateTime ShutdownTimestamp { get; set; }

        [XmlAttribute(AttributeName = "TestStartTimestamp")]
        public DateTime TestStartTimestamp { get; set; }

        [XmlAttribute(AttributeName = "TestError")]
        public bool TestError { get; set; }

        [XmlAttribute(AttributeName = "ErrorMessage")]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Hours. Set by GetDuration in both modes, reported as the measured value and fed to
        /// ExtrapolateDuration.
        /// </summary>
        [XmlAttribute(AttributeName = "Duration")]
        public double Duration { get; set; }

        [XmlAttribute(AttributeName = "TestStatus")]
        public TestState Status { get; set; }

        /// <summary>
        /// When set, GenerateUvtResults reports the test as completed without error, whatever state
        /// was recorded.
        /// </summary>
        [XmlAttribute(AttributeName = "IsTestExempt")]
        public bool IsTestExempt { get; set; }
        #endregion

        #region Methods

        /// <summary>
        /// True only when the machine is on battery power (or ignoreAc is set) and Status is still
        /// NotStarted, so a test in any other state cannot be started again.
        /// </summary>
        public bool CanStartTest(bool ignoreAc)
        {
            // Running on battery (unless ignored) and NotStarted are the conditions that need to be considered in order to start the test
            return (ignoreAc || (SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline)) && (Status == TestState.NotStarted);
        }

        /// <summary>
        /// Requires both the Started state and a real start time, so a test deserialized as Started
        /// but without a start stamp is still refused.
        /// </summary>
        public bool CanEndTest()
        {
            return Status == TestState.Started && TestStartTimestamp != DateTime.MinValue;
        }

        /// <summary>
        /// Returns false without changing state when CanStartTest fails; otherwise it records the
        /// local start time that the shutdown lookup and the non-standalone duration measure from.
        /// </summary>
        public bool StartMonitoringBattery(bool ignoreAc)
        {
            if (!CanStartTest(ignoreAc))
                return false;

            // Begin PVT internal battery monitoring processes
            TestStartTimestamp = DateTime.Now;
            Status = TestState.Started;
            return true;
        }

        /// <summary>
        /// Closes the test after relaunch. It stores the levels and standalone flag in the static
        /// properties and snapshots the battery details. It then fixes ShutdownTimestamp from the
        /// event log or the temp files and lets the duration decide between Completed and Error.
        /// Returns false only when the test was never started; a failure to compute the duration
        /// surfaces as a DetectionException.
        /// </summary>
        public bool FinishMonitoringBattery(int criticalBatteryLevel,int lowBatteryLevel, bool isFromStandalone)
        {
            // Initializes the battery interfaces once, so the BatteryInfoApi check below can see a
            // second battery.
            if (DetectionEngine.BatteryInfoApi == null)
                DetectionEngine.InitializeInterfacesForBattery();

            IsFromStandalone = isFromStandalone;
            CriticalBatteryLevel = criticalBatteryLevel;
            SelectedCriticalBatteryLevel = criticalBatteryLevel;
            SelectedLowBatteryLevel = lowBatteryLevel;

            Battery1Name = Battery.Instance.BatteryOneDeviceName;
            Battery1Manufacturer = Battery.Instance.BatteryOneManufacturerName;
            Battery1Capacity = Battery.Instance.BatteryOneCapacity.ToString(CultureInfo.InvariantCulture);
            Battery1FullChargeCapacity = Battery.Instance.BatteryOneFullChargeCapacity.ToString(CultureInfo.InvariantCulture);

            if(DetectionEngine.BatteryInfoApi != null)
            {
                Battery2Exists = DetectionEngine.BatteryInfoApi.GetBatteryTwoData().Exists.ToLower();
            }

            // Battery2Exists is set only when BatteryInfoApi is available; without it the second
            // battery is not read.
            if("true".Equals(Battery2Exists))
            {
                Battery2Name = Battery.Instance.BatteryTwoDeviceName;
                Battery2Manufacturer = Battery.Instance.BatteryTwoManufacturerName;
                Battery2Capacity = Battery.Instance.BatteryTwoCapacity.ToString(CultureInfo.InvariantCulture);
                Battery2FullChargeCapacity = Battery.Instance.BatteryTwoFullChargeCapacity.ToString(CultureInfo.InvariantCulture);
            }

            // BatteryLifePercent is a fraction, so 0.57 becomes 57; the value is used only in the
            // log line.
            int currentLevel = (int)(SystemInformation.PowerStatus.BatteryLifePercent * 100);

            Logger.Write(string.Format("Battery Life Test Application Relaunched - Current Battery Level: {0}", currentLevel), THIS_MODULE, 3);

            // Checked after the battery snapshot, so the static details are stored even when this
            // returns false.
            if (!CanEndTest())
            {
                // Set the test to Error state. We should NEVER land here.
                Status = TestState.Error;
                ErrorMessage = "Cannot end test.";
                TestError = true;
                // Try to log this message to Logger
                Logger.Write(ErrorMessage, THIS_MODULE, 1);
                return false;
            }

            // if the caller did not pass in a log name, we use the system log name as the default
            if (_eventLogAccessor == null)
                _eventLogAccessor = new EventLogAccessor(LOG_NAME);

            // Let's try to use the OS log to figure out the duration. This should be a very reliable 
            // way to get the time the machine got shutdown.
            bool gotShutdownTimeFromEventLog = false;
            // A DetectionException here marks the test as Error but does not stop the method; the
            // temp file step and the duration check still run and may override it.
            try
            {
                DateTime shutdownTimeFromEventLog = _eventLogAccessor.GetWindowsShutdownTime(TestStartTimestamp);
                // A shutdown time later than now is treated as a bad event log entry and not kept.
                if (shutdownTimeFromEventLog > DateTime.Now)
                    throw new DetectionException("Shutdown time is in the future");
                ShutdownTimestamp = shutdownTimeFromEventLog;
                gotShutdownTimeFromEventLog = true;

            }
            catch (DetectionException e)
            {
                // The test probably ended prematurely (user hit the power button) or something wrong with the PC/log
                // set the test to error
                SetErrorState("An error occurred during the test: " + e.Message);
            }

            // Always try to survey the temp files and deduce the shutdown time
            try
            {
                // The temp files are read even when the event log succeeded, so a missing or
                // too-old file still marks Error, although the event log time is kept.
                DateTime shutdownTimeFromBatteryTempFile = GetShutdownTimeFromBatteryTempFiles();
                if (!gotShutdownTimeFromEventLog)
                    ShutdownTimestamp = shutdownTimeFromBatteryTempFile;
            }
            catch (Exception e)
            {
                //something is really wrong (corrupt file names?). Set the test to error
                SetErrorState("An error occurred during the test: " + e.Message);
            }   

            // A duration of 5 seconds or more sets Completed and clears TestError and
            // ErrorMessage, wiping any error set by the two steps above. A shorter span sets the
            // early shutdown error, including the negative span produced when ShutdownTimestamp is
            // still MinValue.
            try
            {
                double duration = GetDuration();
                if (duration < 5.00)
                {
                    SetErrorState(EARLY_SHUTDOWN_ERROR_MSG);
                }
                else
                {
                    Status = TestState.Completed;
                    TestError = false;
                    ErrorMessage = string.Empty;
                }
                Logger.Write(string.Format("Test Duration in seconds: {0}", duration), THIS_MODULE, 3);
            }
            catch (Exception e)
            {
                // Only the message is carried over; the inner exception type and stack are not
                // kept.
                throw new DetectionException(e.Message);
            }
            
            return true;
        }

        /// <summary>
        /// Returns seconds and stores hours in Duration. Outside standalone mode it measures the
        /// span between the start and shutdown timestamps; in standalone mode it uses the larger
        /// minutes value read from temp files A and B.
        /// </summary>
        private double GetDuration()
        {
            DateTime tempFileStart;

            if (!IsFromStandalone)
            {
                // Both ends are cut to whole seconds to match the event log's precision: a start
                // of 10:00:00.700 and a shutdown at 12:30:15 give 2:30:15, so Duration is 2.504
                // hours and 9015 seconds are returned.
                tempFileStart = new DateTime(
                TestStartTimestamp.Year,
                TestStartTimestamp.Month,
                TestStartTimestamp.Day,
                TestStartTimestamp.Hour,
                TestStartTimestamp.Minute,
                TestStartTimestamp.Second
                );

                //Shutdown Timestamp loses the milliseconds in the shutdown event log
                var testEnd = new DateTime(
                    ShutdownTimestamp.Year,
                    ShutdownTimestamp.Month,
                    ShutdownTimestamp.Day,
                    ShutdownTimestamp.Hour,
                    ShutdownTimestamp.Minute,
                    ShutdownTimestamp.Second
                    );

                var timeFrame = testEnd - tempFileStart;
                Duration = timeFrame.TotalHours;

                return timeFrame.TotalSeconds;
            }
            
            else
            {
                try
                {
                    // Rebuilt on every call, so the table holds only rows from this read.
                    _batteryUsageResults = UvtBatteryUsageResults.Make("Tabulated Battery Usage in Minutes");

                    var batteryTempFileOne = new FileInfo(BatteryAgentTempFileDirectory + BatteryAgentTempFileName + 'A');
                    var batteryTempFileTwo = new FileInfo(BatteryAgentTempFileDirectory + BatteryAgentTempFileName + 'B');

                    // Either file alone is enough; a missing file leaves its duration at 0, so the
                    // other file wins the comparison below.
                    if (!batteryTempFileOne.Exists && !batteryTempFileTwo.Exists)
                    {
                        throw new DetectionException("Both battery temp files BatteryTimestampFileA and BatteryTimestampFileB, do not exist");
                    }
                    // Fallbacks for when a file is absent or empty; each CSV line overwrites them.
                    int csvCriticalBatteryLevelA = CriticalBatteryLevel;
                    int csvCriticalBatteryLevelB = CriticalBatteryLevel;


                    // Example: if A's last line says 240 minutes and B's last line says 180,
                    // Duration becomes 4 hours, the critical level comes from A, A's text is
                    // written out, and 14400 seconds are returned.
                    double durationA = 0.0;
                    double durationB = 0.0;
                    char[] delimiterChars = { ',' };

                    //Process values in A file if it exists
                    if (batteryTempFileOne.Exists)
                    {
                        // Each line is read as timestamp, minutes lapsed, critical level, battery
                        // 1 level and battery 2 level. A line with fewer than five fields or a
                        // non-numeric value throws and is rethrown below. durationA ends as the
                        // last line's minutes, not the largest.
                        using (StreamReader readerOne = new StreamReader(batteryTempFileOne.FullName))
                        {
                            string line;
                           

                            while ((line = readerOne.ReadLine()) != null)
                            {
                                string[] lineVals = line.Split(delimiterChars);

                                durationA = Convert.ToDouble(lineVals[1]);
                                csvCriticalBatteryLevelA = Convert.ToInt16(lineVals[2]);

                                string batteryOneLevelA = lineVals[3];
                                string batteryTwoLevelA = lineVals[4];

                                // Time lapsed is stored rounded to two decimals with invariant
                                // formatting; IsBatteryUsageInTable matches on this text.
                                _batteryUsageResults.TheUsageTable.Add(UsageData.Make(lineVals[0], Math.Round(durationA, 2).ToString(CultureInfo.InvariantCulture), lineVals[2], batteryOneLevelA, batteryTwoLevelA));  
                            }
                        }
                    }
                    //Process values in B file if it exists
                    if (batteryTempFileTwo.Exists)
                    {
                        using (StreamReader readerTwo = new StreamReader(batteryTempFileTwo.FullName))
                        {
                            string line;

                            while ((line = readerTwo.ReadLine()) != null)
                            {
                                string[] lineVals = line.Split(delimiterChars);
                                durationB = Convert.ToDouble(lineVals[1]);
                                csvCriticalBatteryLevelB = Convert.ToInt16(lineVals[2]);
                                string batteryOneLevelB = lineVals[3];
                                string batteryTwoLevelB = lineVals[4];
                                
                                // A row from B is added only when its rounded time lapsed, e.g.
                                // "12.5", is not already in the table from A, so overlapping
                                // readings appear once.
                                if(!IsBatteryUsageInTable(Math.Round(durationB,2).ToString(CultureInfo.InvariantCulture)))
                                   _batteryUsageResults.TheUsageTable.Add(UsageData.Make(lineVals[0], Math.Round(durationB,2).ToString(CultureInfo.InvariantCulture), lineVals[2], batteryOneLevelB, batteryTwoLevelB)); 
                            }
                        }
                    }
            
                    //Set the global duration variable for the purposes of GenerateUvtResults() and extrapolation calculations
                    //The longer duration will be the one that holds it's set of data, the shorter one will be discarded
                    Duration = (durationA >= durationB ? durationA : durationB)/60;
                    //Set the new Critical level if it was changed in either A or B
                    CriticalBatteryLevel = (durationA >= durationB) ? csvCriticalBatteryLevelA : csvCriticalBatteryLevelB;

                    //Since we care only of the longer duration file, we do a write back to the long detailed battery csv file that eventually
                    //gets copied to the battery usage table on UVT
                    string detailedWritePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + BL_APP_PROGRAM_DATA_FOLDER;
                    // Ties go to file A, matching the Duration and critical level choice above;
                    // its raw text is written back under a header row, replacing any earlier CSV.
                    string detailedFileStrValue = (durationA >= durationB) ? File.ReadAllText(batteryTempFileOne.FullName) : File.ReadAllText(batteryTempFileTwo.FullName);

                    File.WriteAllText(Path.Combine(detailedWritePath, BL_CSV_DATA_FILE),
                        "Time Stamp,Time Lapsed (min),Battery Level %,Battery 1 Level %,Battery 2 Level %" + Environment.NewLine + detailedFileStrValue);

                    //Return seconds (although they're floating point).
                    //Remember, Duration in Hours = (TestEnd - TestStart)/3600.0, so Duration * 3600 = difference of the two timestamps as a TimeSpan
                    return Duration*3600;

                }
                catch (Exception e)
                {
                    // Any read, parse or write failure, including the case where both files are
                    // missing, leaves through this one exception type.
                    throw new DetectionException("Unable to get data from temp battery usage files. Exception: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Linear scan that compares the stored TimeLapsed text exactly, so it relies on both sides
        /// using the same rounding and invariant formatting.
        /// </summary>
        private bool IsBatteryUsageInTable(string timeLapsed)
        {
            foreach(UsageData usage in _batteryUsageResults.TheUsageTable)
            {
                if (usage.TimeLapsed.Equals(timeLapsed))
                    return true;
            }
            return false;
        }


        /// <summary>
        /// Uses the last write time of temp files 1 and 2 as the shutdown estimate. Throws when
        /// neither file exists, or when the later write time is not after TestStartTimestamp, which
        /// rejects files last written before the test started.
        /// </summary>
        private DateTime GetShutdownTimeFromBatteryTempFiles()
        {
            var batteryTempFile1 = new FileInfo(BatteryAgentTempFileDirectory + BatteryAgentTempFileName + '1');
            var batteryTempFile2 = new FileInfo(BatteryAgentTempFileDirectory + BatteryAgentTempFileName + '2');

            if (!batteryTempFile1.Exists && !batteryTempFile2.Exists)
                throw new DetectionException("Both battery temp files do not exist");

            // A default DateTime equals DateTime.MinValue, which GetLaterTimestamp reads as no
            // file.
            DateTime timeStampF1 = new DateTime();
            DateTime timeStampF2 = new DateTime();

            if (batteryTempFile1.Exists)
            {
                timeStampF1 = batteryTempFile1.LastWriteTime;
                Logger.Write(string.Format("batteryTempFile1 timestamp = {0}", timeStampF1), THIS_MODULE, 1);
            }
            if (batteryTempFile2.Exists)
            {
                timeStampF2 = batteryTempFile2.LastWriteTime;
                Logger.Write(string.Format("batteryTempFile2 timestamp = {0}", timeStampF2), THIS_MODULE, 1);
            }

            DateTime lastFileTimestamp = GetLaterTimestamp(timeStampF1, timeStampF2);

            if (lastFileTimestamp > TestStartTimestamp)
                return lastFileTimestamp;

            throw new DetectionException("Failed to get the shutdown time from the temp files");
        }

        /// <summary>
        /// Picks the later of two write times and treats DateTime.MinValue as absent. With both set
        /// it returns the later one (a tie returns the first); with one set it returns that one;
        /// with neither set it returns MinValue. Example: 14:05 and 14:07 give 14:07, and so do
        /// MinValue and 14:07.
        /// </summary>
        public static DateTime GetLaterTimestamp(DateTime tempFile1TimeStamp, DateTime tempFile2TimeStamp)
        {
            DateTime lastFileTimestamp = new DateTime();
            if (tempFile1TimeStamp != DateTime.MinValue)
            {
                if (tempFile2TimeStamp != DateTime.MinValue)
                {
                    lastFileTimestamp = tempFile1TimeStamp >= tempFile2TimeStamp
                        ? tempFile1TimeStamp
                        : tempFile2TimeStamp;
                }
                else // tempFile2 never got created or updated
                {
                    lastFileTimestamp = tempFile1TimeStamp;
                }

            }
            // lastFileTimestamp can still be MinValue here only when the first stamp was absent,
            // so this branch handles the case where only the second stamp is set.
            if (tempFile2TimeStamp != DateTime.MinValue && lastFileTimestamp == DateTime.MinValue)
            {
                lastFileTimestamp = tempFile2TimeStamp;
            }

            return lastFileTimestamp;
        }

        // Sets the internal state to error with the given message. If no message is provided,
        // A default message is used.
        private void SetErrorState(string message)
        {
            Status = TestState.Error;
            ErrorMessage = string.IsNullOrEmpty(message) ? DEFAULT_ERROR_STATE_MESSAGE : message;
            TestError = true;
        }

        /// <summary>
        /// Scales a duration measured down to the critical level up to the
        /// DESIRED_BATTERY_LEVEL_ESTIMATE level. With Duration at 6 hours and a critical level of
        /// 20, the result is 6 / 80 * 98 = 7.35 hours, in the same unit as the input. A critical
        /// level of 100 makes the divisor zero, so the double result is infinite or NaN.
        /// </summary>
        private static double ExtrapolateDuration(double measuredVal)
        {
            //e.g 60 minutes at 90% battery = 60min/(100-90)
            var batteryUsage = (100.00 - CriticalBatteryLevel);
            return measuredVal/batteryUsage*(100-DESIRED_BATTERY_LEVEL_ESTIMATE);
        }


        /// <summary>
        /// Builds the result tree from this instance and from the static values set by
        /// FinishMonitoringBattery, so it must be called after that method in the same process. It
        /// can change state: an exempt test is set to Completed with TestError cleared.
        /// </summary>
        public UvtTestResults GenerateUvtResults()
        {
            var startTimestamp = UvtTestData.Make(TEST_START_TIME_STAMP_LABEL, "Start_Timestamp",
                                                  TestStartTimestamp.ToString(CultureInfo.InvariantCulture), UvtResultType.DateTime);

            var shutdownTimestamp = UvtTestData.Make(TEST_STOP_TIME_STAMP_LABEL, "Shutdown_Timestamp",
                                                     ShutdownTimestamp.ToString(CultureInfo.InvariantCulture), UvtResultType.DateTime);

            string testDurationMeasured = Duration.ToString(CultureInfo.InvariantCulture);
            string testDurationExtrapolated = ExtrapolateDuration(Duration).ToString(CultureInfo.InvariantCulture);

            // The label is prefixed with the critical level, e.g. "20% Battery Life measured";
            // Duration is in hours.
            UvtTestData testDurationResult = UvtTestData.Make(CriticalBatteryLevel.ToString(CultureInfo.InvariantCulture) + BATTERY_LIFE_MEASURED_LABEL, "MeasuredBatteryLife",
                                                              testDurationMeasured, UvtResultType.Double);

            UvtTestData extrapolatedTestDurationResult = UvtTestData.Make(BATTERY_LIFE_EXTRAPOLATED_LABEL, "2PercentBatteryLifeExtrapolated",
                                                              testDurationExtrapolated, UvtResultType.Double);

            UvtTestData battery1Name = UvtTestData.Make(BATTERY1_DEVICE_NAME_LABEL, "Battery1_Device_Name",
                                                              Battery1Name, UvtResultType.String);

            UvtTestData battery1Man = UvtTestData.Make(BATTERY1_DEVICEMAN_NAME_LABEL, "Battery1_DeviceMan_Name",
                                                       Battery1Manufacturer, UvtResultType.String);

            UvtTestData battery1Capacity = UvtTestData.Make(BATTERY1_CAPACITY_LABEL, "Battery1_Capacity_Name",
                                                              Battery1Capacity, UvtResultType.String);

            UvtTestData battery1FullCharge = UvtTestData.Make(BATTERY1_FULLCHARGECAPACITY_LABEL, "Battery1_FullChargeCapacity_Name",
                                                       Battery1FullChargeCapacity, UvtResultType.String);

            // Battery 2 entries are always added; when no second battery was read, their values
            // are whatever the static properties hold, possibly null.
            UvtTestData battery2Exists = UvtTestData.Make(BATTERY2_EXISTS_LABEL, "Battery2_Exists",
                                                              Battery2Exists, UvtResultType.String);

            UvtTestData battery2Name = UvtTestData.Make(BATTERY2_DEVICE_NAME_LABEL, "Battery2_Device_Name",
                                                              Battery2Name, UvtResultType.String);

            UvtTestData battery2Man = UvtTestData.Make(BATTERY2_DEVICEMAN_NAME_LABEL, "Battery2_DeviceMan_Name",
                                                       Battery2Manufacturer, UvtResultType.String);

            UvtTestData battery2Capacity = UvtTestData.Make(BATTERY2_CAPACITY_LABEL, "Battery2_Capacity_Name",
                                                              Battery2Capacity, UvtResultType.String);

            UvtTestData battery2FullCharge = UvtTestData.Make(BATTERY2_FULLCHARGECAPACITY_LABEL, "Battery2_FullChargeCapacity_Name",
                                                       Battery2FullChargeCapacity, UvtResultType.String);
 
            string msg = string.Empty;

            // Exemption takes priority over a recorded error: the error flag is cleared and msg
            // carries the exemption note instead of ErrorMessage.
            if (IsTestExempt)
            {
                Status = TestState.Completed;
                TestError = false;
                msg = "This platform is exempt from this test.";
            }
            else if (TestError)
            {
                msg = ErrorMessage;
            }
                

            // The inner result is flagged as failed when the test did not complete or TestError is
            // set; its label depends on the static standalone flag.
            var testResult = UvtTestResult.Make(IsFromStandalone?BATTERY_TOOL_TEST_RESULT_LABEL:TEST_RESULT_LABEL, "BatteryLife", msg,
                (Status != TestState.Completed || TestError), IsTestExempt);
            // Entries are added in a fixed order: extrapolated first, then measured, the two
            // timestamps and the battery details.
            testResult.TheTestResults.Add(extrapolatedTestDurationResult);
            testResult.TheTestResults.Add(testDurationResult);
            testResult.TheTestResults.Add(shutdownTimestamp);
            testResult.TheTestResults.Add(startTimestamp);
            testResult.TheTestResults.Add(battery1Name);
            testResult.TheTestResults.Add(battery1Man);
            testResult.TheTestResults.Add(battery1Capacity);
            testResult.TheTestResults.Add(battery1FullCharge);
            testResult.TheTestResults.Add(battery2Exists);
            testResult.TheTestResults.Add(battery2Name);
            testResult.TheTestResults.Add(battery2Man);
            testResult.TheTestResults.Add(battery2Capacity);
            testResult.TheTestResults.Add(battery2FullCharge);

            // A single error entry carrying msg is appended after the details.
            if (TestError)
            {
                //Add in one error message per error result so that there isn't an overflow
                UvtTestData errorMessage = UvtTestData.Make("Error: ", "Error_Message",
                msg, UvtResultType.String);
                testResult.TheTestResults.Add(errorMessage);
            }

            var uvtTestResults = UvtTestResults.Make(_testName, _testLabel);
            // At this point, error, pass and run-complete are all derived from Status alone.
            uvtTestResults.TestError = !(Status == TestState.Completed);
            uvtTestResults.TestPass = !uvtTestResults.TestError;
            uvtTestResults.TestRunComplete = !uvtTestResults.TestError;
            uvtTestResults.TheTestResults.Add(testResult);
            uvtTestResults.SelectedLowBatteryLevel = SelectedLowBatteryLevel.ToString(CultureInfo.InvariantCulture);
            uvtTestResults.SelectedCriticalBatteryLevel = SelectedCriticalBatteryLevel.ToString(CultureInfo.InvariantCulture);
            uvtTestResults.CriticalBatteryLevel = CriticalBatteryLevel.ToString(CultureInfo.InvariantCulture);
            // The usage table is attached only for standalone runs.
            if(IsFromStandalone)
            {
                uvtTestResults.TheBatteryUsageResults = _batteryUsageResults;
            }

            // Falls back to the premature-end text when the test failed without a message.
            if (uvtTestResults.TestError)
                uvtTestResults.ErrorMessage = string.IsNullOrEmpty(ErrorMessage)?DEFAULT_ERROR_MESSAGE:ErrorMessage;

            return uvtTestResults;
        }

        /// <summary>
        /// Compares name, label, status, duration and both timestamps; TestError, ErrorMessage and
        /// IsTestExempt are ignored, and GetHashCode uses the same six fields. The other == null
        /// check goes through the overloaded operator, which for a non-null other calls back here
        /// with null and stops at that check.
        /// </summary>
        public bool Equals(BatteryLifeTest other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            return Equals(other._testName, _testName) &&
                   Equals(other._testLabel, _testLabel) &&
				   Equals(other.Status, Status) &&
                   Equals(other.Duration, Duration) &&
                   Equals(other.TestStartTimestamp, TestStartTimestamp) &&
                   Equals(other.ShutdownTimestamp, ShutdownTimestamp);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // Only a test of the same kind can be equal through this method.
            if (obj.GetType() != GetType())
                return false;

            var nTest = obj as BatteryLifeTest;
            return nTest != null && Equals(nTest);
        }

        /// <summary>
        /// Handles two nulls and a null left side before delegating to the typed Equals, so Equals
        /// is never called on a null p1.
        /// </summary>
        public static bool operator ==(BatteryLifeTest p1, BatteryLifeTest p2)
        {
            if (ReferenceEquals(p1, p2))
                return true;

            if (ReferenceEquals(p1, null))
                return false;

            return p1.Equals(p2);
        }

        public static bool operator !=(BatteryLifeTest p1, BatteryLifeTest p2)
        {
            return !(p1 == p2);
        }

        /// <summary>
        /// Combines the same six fields that Equals compares, using the 397 multiplier; unchecked
        /// lets the multiplication wrap instead of throwing. Status, Duration and the timestamps
        /// change during a run, so an instance's hash changes with them.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = (_testLabel != null ? _testLabel.GetHashCode() : 0);
                hash = (hash * 397) ^ (_testName != null ? _testName.GetHashCode() : 0);
                hash = (hash * 397) ^ (ShutdownTimestamp.GetHashCode());
                hash = (hash * 397) ^ (TestStartTimestamp.GetHashCode());
                hash = (hash * 397) ^ (Duration.GetHashCode());
                hash = (hash * 397) ^ (Status.GetHashCode());
                return hash;
            }
        }

        /// <summary>
        /// Takes the calling method's name from the stack frame one level up, e.g. "Make", for the
        /// messages. Throws ArgumentNullException both for an empty name and for a path to a file
        /// that does not exist.
        /// </summary>
        protected static void ValidateFileName(string fileName)
        {
            var stackTrace = new StackTrace();
            var methodName = stackTrace.GetFrame(1).GetMethod().Name;

            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentNullException(string.Format("{0} tried to initialize WinIdleBatteryLifeTest with null filename.", methodName));


            var fi = new FileInfo(fileName);
            if (!fi.Exists)
                throw new ArgumentNullException(string.Format("{0} tried to initialize WinIdleBatteryLifeTest with nonexistent file path {1}.",
                                                              methodName, fi.FullName));
        }

        #endregion

    }

    /// <summary>
    /// Video playback variant that adds mode and battery level strings as XML attributes; otherwise
    /// it behaves like the base test.
    /// </summary>
    [XmlRoot(ElementName = "HdVideoPlaybackBatteryLifeTestResult")]
    public class HdVideoPlaybackBatteryLifeTest : BatteryLifeTest
    {
        private const string HD_VIDEO_PLAYBACK_DEFAULT_NAME = "BatteryLifeHdVideoPlayback";
        private const string HD_VIDEO_PLAYBACK_DEFAULT_LABEL = "HD Video Playback Workload Battery Life Test";
        private const string HD_VIDEO_PLAYBACK_LOG_NAME = "System";

        [XmlAttribute(AttributeName = "Mode")]
        public string Mode { get; set; }

        [XmlAttribute(AttributeName = "BatteryLowLevel")]
        public string BatteryLowLevel { get; set; }

        [XmlAttribute(AttributeName = "BatteryCriticalLevel")]
        public string BatteryCriticalLevel { get; set; }


        private HdVideoPlaybackBatteryLifeTest()
        {
        }

        public HdVideoPlaybackBatteryLifeTest(IEventLogAccessor e)
            : base(e)
        {
        }

        public HdVideoPlaybackBatteryLifeTest(string name, string label, string mode, 
            string batteryLowLevel, string batteryCriticalLevel)
            : base(name, label)
        {
            Mode = mode;
            BatteryLowLevel = batteryLowLevel;
            BatteryCriticalLevel = batteryCriticalLevel;
        }

        /// <summary>
        /// Uses the default name and label with empty mode and level strings.
        /// </summary>
        public static HdVideoPlaybackBatteryLifeTest Make()
        {
            return Make(HD_VIDEO_PLAYBACK_DEFAULT_NAME, HD_VIDEO_PLAYBACK_DEFAULT_LABEL, "", "", "");
        }

        public static HdVideoPlaybackBatteryLifeTest Make(string name, string label,
            string mode, string batteryLowLevel, string batteryCriticalLevel)
        {
            return new HdVideoPlaybackBatteryLifeTest(name, label, mode, batteryLowLevel, batteryCriticalLevel);
        }

        /// <summary>
        /// Checks that the file exists, then fills a blank instance from it with
        /// DeserializeFromPath; the parameterless constructor sets no status or start time, so
        /// those come from the file.
        /// </summary>
        public static HdVideoPlaybackBatteryLifeTest Make(string fileName)
        {
            ValidateFileName(fileName);

            var bl = new HdVideoPlaybackBatteryLifeTest();
            bl.DeserializeFromPath(fileName);
            return bl;
        }
    }

    /// <summary>
    /// Idle workload variant with no extra fields; its constructors and Make overloads follow the
    /// video test.
    /// </summary>
    [XmlRoot(ElementName = "WinIdleTestResult")]
    public class WinIdleBatteryLifeTest : BatteryLifeTest
    {
        #region Constants
        private const string WinIdleDefaultName = "BatteryLifeWinIdle";
        private const string WinIdleDefaultLabel = "Idle Workload Battery Life Test";
        #endregion


        #region construction

        /// <summary>
        /// Blank instance that Make(fileName) fills by deserializing.
        /// </summary>
        public WinIdleBatteryLifeTest() { }

        public WinIdleBatteryLifeTest(IEventLogAccessor e)
            : base(e)
        {
        }

        private WinIdleBatteryLifeTest(string name, string label)
            : base(name, label)
        {
        }

        public static WinIdleBatteryLifeTest Make()
        {
            return Make(WinIdleDefaultName, WinIdleDefaultLabel);
        }

        public static WinIdleBatteryLifeTest Make(string name, string label)
        {
            return new WinIdleBatteryLifeTest(name, label);
        }

        public static WinIdleBatteryLifeTest Make(string fileName)
        {
            ValidateFileName(fileName);

            var bl = new WinIdleBatteryLifeTest();
            bl.DeserializeFromPath(fileName);
            return bl;
        }

        #endregion
    }
}
