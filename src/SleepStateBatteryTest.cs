/*
 * Collects raw system-check and S3 sleep battery measurements in static fields, then turns them
 * into a result document made of two named groups of typed entries and decides the overall pass or
 * fail. Callers store data through the static setters, then call GenerateResult on an instance and
 * finally Save to serialize it. GenerateResult rebuilds both entry lists, formats every value as a
 * string, creates a fresh result object that keeps the earlier AppInfo, and then runs an ordered
 * rule chain that sets the pass, error, completion and message fields. Any setter not called
 * before GenerateResult leaves its values at the type defaults.
 */
using System;
using System.Collections.Generic;
using Intel.PVT.ApplicationModel.TestResults;

namespace Intel.PVT.ApplicationModel
{
    /// <summary>
    /// Every measurement field is static, so all instances share and overwrite the same data; only
    /// the result object belongs to one instance.
    /// </summary>
    public class SleepStateBatteryTest
    {
        #region Private properties
        /// <summary>
        /// GenerateResult replaces both lists before filling them, so repeated calls do not pile up
        /// duplicate entries.
        /// </summary>
        private static List<UvtTestData> _systemCheckResultElements = new List<UvtTestData>();
        private static List<UvtTestData> _batteryTestResultElements = new List<UvtTestData>();

        /// <summary>
        /// DateTime.MinValue means no time was stored. The timestamp entries then show the current
        /// time instead, but the duration and battery-life figures still use the unset value.
        /// </summary>
        private static DateTime _starttime;
        private static DateTime _endtime;
        private static double _startBatteryPercentage;
        private static double _endBatteryPercentage;
        private static bool _acPowerAtEndOfTest;

        private static bool _hasIntelSmartConnect;
        private static bool _hasConnectedStandby;
        private static bool _supportsS3;
        private static string _memoryType;
        private static decimal _battery1Capacity;
        private static decimal _battery2Capacity;
        private static bool _batteryLifeMeasurementSkipped;

        private UvtTestResults _uvtTestResults;

        /// <summary>
        /// Compared with the hours between the stored start and end times in the final rule of the
        /// evaluation.
        /// </summary>
        const double MINIMUM_TEST_DURATION_IN_HOURS = 18;
        #endregion


        /// <summary>
        /// Leaves the result object null until GenerateResult creates one, so GenerateResult must
        /// run before Save on an instance built this way.
        /// </summary>
        public SleepStateBatteryTest()
        {

        }

        public SleepStateBatteryTest(string appName, string appVersion)
        {
            // GenerateResult replaces this shell and carries its AppInfo into the new one.
            GenerateResultShell(appName, appVersion);
        }

        /// <summary>
        /// Uses the same two titles as GenerateResult and sets optimistic defaults. Those defaults
        /// are thrown away when the result is regenerated, so only the app name and version set
        /// here last.
        /// </summary>
        private void GenerateResultShell(string appName, string appVersion)
        {
            _uvtTestResults = UvtTestResults.Make("Battery Test - S3 Sleep Test Results", "Battery Test - S3 Sleep Detection Results");
            _uvtTestResults.TestError = false;

            _uvtTestResults.AppInfo = new UvtAppInfo()
                                          {
                                              AppName = appName,
                                              AppVersion = appVersion
                                          };

            _uvtTestResults.TestRunComplete = true; //Changed after test
            _uvtTestResults.TestPass = true; //Changed after test
            _uvtTestResults.Message = "All tests passed."; //Changed after test
        }

        #region Build and add result elements
        /// <summary>
        /// Appends entries in a fixed order, which becomes their order in the output. Booleans are
        /// lowercased to "true" or "false", and numbers use the invariant culture, so the decimal
        /// separator is always a dot. It relies on the caller to have emptied both lists first.
        /// </summary>
        private static void BuildResult()
        {
            _systemCheckResultElements.Add(new UvtTestData
            {
                Name = "BatteryLifeMeasurementSkipped",
                Label = "Battery Life measurement skipped",
                Type = UvtResultType.Boolean,
                ResultValue = _batteryLifeMeasurementSkipped.ToString().ToLower()
            });

            _systemCheckResultElements.Add(new UvtTestData
            {
                Name = "HasIntelSmartConnect",
                Label = "System Has Intel Smart Connect",
                Type = UvtResultType.Boolean,
                ResultValue = _hasIntelSmartConnect.ToString().ToLower()
            });

            _systemCheckResultElements.Add(new UvtTestData
            {
                Name = "HasConnectedStandby",
                Label = "System supports InstantGo (Connected Standby)",
                Type = UvtResultType.Boolean,
                ResultValue = _hasConnectedStandby.ToString().ToLower()
            });

            _systemCheckResultElements.Add(new UvtTestData
            {
                Name = "SupportsS3",
                Label = "System supports S3",
                Type = UvtResultType.Boolean,
                ResultValue = _supportsS3.ToString().ToLower()
            });

            _systemCheckResultElements.Add(new UvtTestData
            {
                Name = "MemoryType",
                Label = "System Memory Type",
                Type = UvtResultType.String,
                ResultValue = _memoryType
            });

            // The decimal capacity goes through double before formatting, so for example 42.5m is
            // written as "42.5".
            _systemCheckResultElements.Add(new UvtTestData
            {
                Name = "Battery1Capacity",
                Label = "Battery 1 Capacity",
                Type = UvtResultType.Double,
                ResultValue = Convert.ToDouble(_battery1Capacity).ToString(System.Globalization.CultureInfo.InvariantCulture)
            });

            _systemCheckResultElements.Add(new UvtTestData
            {
                Name = "Battery2Capacity",
                Label = "Battery 2 Capacity",
                Type = UvtResultType.Double,
                ResultValue = Convert.ToDouble(_battery2Capacity).ToString(System.Globalization.CultureInfo.InvariantCulture)
            });

            // start
            _batteryTestResultElements.Add(new UvtTestData
            {
                Name = "TestStartTimestamp",
                Label = "Test Start Timestamp",
                Type = UvtResultType.DateTime,
                ResultValue = _starttime == DateTime.MinValue ? DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture) :_starttime.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });

            _batteryTestResultElements.Add(new UvtTestData
            {
                Name = "TestStartBatteryPercentage",
                Label = "Test Start Battery Percentage",
                Type = UvtResultType.Double,
                ResultValue = _startBatteryPercentage.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });

            // end
            _batteryTestResultElements.Add(new UvtTestData
            {
                Name = "TestEndTimestamp",
                Label = "Test End Timestamp",
                Type = UvtResultType.DateTime,
                ResultValue = _endtime == DateTime.MinValue ? DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture) : _endtime.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });

            _batteryTestResultElements.Add(new UvtTestData
            {
                Name = "TestEndBatteryPercentage",
                Label = "Test End Battery Percentage",
                Type = UvtResultType.Double,
                ResultValue = _endBatteryPercentage.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });

            // If the start time is later than the end time, the result is negative. If only the
            // end time was set, the duration is huge because the start is DateTime.MinValue. For
            // example, a start at 20:00 and an end at 14:00 the next day gives "18.000".
            var duration = (_endtime - _starttime).TotalHours;
            _batteryTestResultElements.Add(new UvtTestData
            {
                Name = "TestDurationInHours",
                Label = "Test Duration in Hours",
                Type = UvtResultType.Double,
                ResultValue = duration.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)
            });

            // Raw difference of the two percentages. For example, 80 minus 62.5 gives "17.5"; the
            // value is negative if the battery gained charge.
            _batteryTestResultElements.Add(new UvtTestData
            {
                Name = "BatteryPercentDischarge",
                Label = "Battery Percent Discharge",
                Type = UvtResultType.Double,
                ResultValue = (_startBatteryPercentage - _endBatteryPercentage).ToString(System.Globalization.CultureInfo.InvariantCulture)
            });

            _batteryTestResultElements.Add(new UvtTestData
            {
                Name = "CalculatedS3BatteryLifeInDays",
                Label = "Calculated S3 Battery Life In Days",
                Type = UvtResultType.Double,
                ResultValue = CalculateBatteryLifeInDays()
            });

            _batteryTestResultElements.Add(new UvtTestData
            {
                Name = "ACPowerConnectedAtEndOfTest",
                Label = "AC power connected when system resumed",
                Type = UvtResultType.Boolean,
                ResultValue = _acPowerAtEndOfTest.ToString().ToLower()
            });
        }

        /// <summary>
        /// Finds the seconds spent per percentage point of drain, multiplies by 95 to get the
        /// seconds to drain 95 points, then divides by 3600 and 24 to convert to days. For example,
        /// 18 hours is 64800 s; with a 2-point drain that is 32400 s per point, times 95 gives
        /// 3,078,000 s, which is 35.625 days.
        /// </summary>
        private static string CalculateBatteryLifeInDays()
        {
            var testDuration = _endtime - _starttime;
            double elapsed = testDuration.TotalSeconds;
            double drain = _startBatteryPercentage - _endBatteryPercentage;

            var batteryLifeInDays = (elapsed/drain)*95/3600/24;

            // A zero drain gives Infinity when time has passed, or NaN when no time has passed,
            // and both are reported as "0". A negative drain gives a finite negative number, which
            // is returned as is.
            if (double.IsNaN(batteryLifeInDays) || double.IsInfinity(batteryLifeInDays))
            {
                return "0";
            }
            else
            {
                return batteryLifeInDays.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        #endregion

        /// <summary>
        /// Overwrites all six system values on every call and checks none of them. A null memory
        /// type becomes a null entry value.
        /// </summary>
        public static void AddSystemCheckTestRawData(bool hasIntelSmartConnect, bool hasConnectedStandby, bool supportsS3, string memoryType, decimal battery1Capacity, decimal battery2Capacity)
        {
            _hasIntelSmartConnect = hasIntelSmartConnect;
            _hasConnectedStandby = hasConnectedStandby;
            _supportsS3 = supportsS3;
            _memoryType = memoryType;
            _battery1Capacity = battery1Capacity;
            _battery2Capacity = battery2Capacity;
        }

        /// <summary>
        /// Stores the times and percentages exactly as given. The evaluation and the calculated
        /// entries depend on the end time being later than the start time.
        /// </summary>
        public static void AddS3BatteryTestRawData(DateTime starttime, DateTime endtime, double startBatteryPercentage, double endBatteryPercentage, bool acPowerAtEndOfTest)
        {
            _starttime = starttime;
            _endtime = endtime;
            _startBatteryPercentage = startBatteryPercentage;
            _endBatteryPercentage = endBatteryPercentage;
            _acPowerAtEndOfTest = acPowerAtEndOfTest;
        }

        /// <summary>
        /// This flag is consulted in the evaluation only after the no-battery and 40 Wh capacity
        /// rules have been passed.
        /// </summary>
        public static void SetBatteryLifeMeasurementSkipped(bool batteryLifeMeasurementSkipped)
        {
            _batteryLifeMeasurementSkipped = batteryLifeMeasurementSkipped;
        }

        /// <summary>
        /// Writes whatever result object GenerateResult last produced; before that it is either the
        /// shell from the two-argument constructor or null.
        /// </summary>
        public void Save(string url)
        {
            _uvtTestResults.Serialize(url);
        }

        public void GenerateResult()
        {
            _systemCheckResultElements = new List<UvtTestData>();
            _batteryTestResultElements = new List<UvtTestData>();
            BuildResult();

            // The new result object keeps any AppInfo set by GenerateResultShell.
            UvtAppInfo appInfo = _uvtTestResults?.AppInfo;
            _uvtTestResults = UvtTestResults.Make("Battery Test - S3 Sleep Test Results", "Battery Test - S3 Sleep Detection Results");
            // When the parameterless constructor was used, there is no earlier AppInfo and
            // whatever Make produced is kept.
            _uvtTestResults.AppInfo = appInfo ?? _uvtTestResults.AppInfo;
            _uvtTestResults.TestError = false;
            // The system-check group is always added before the battery-test group. Each group
            // shares its list with the static field rather than receiving a copy.
            _uvtTestResults.TheTestResults.Add(new UvtTestResult { Name = "SystemCheckResults", Label = "System Check Results", TestError = false,
                TheTestResults = _systemCheckResultElements });
            _uvtTestResults.TheTestResults.Add(new UvtTestResult { Name = "TestResults", Label = "Battery Test Results", TestError = false, 
                TheTestResults = _batteryTestResultElements });

            //These fields need to be changed based on the test outcome!
            EvaluateOverallResultTestPassAndMessage();
        }

        /// <summary>
        /// Rules are tried in order and the first match returns, so an earlier rule hides every
        /// later one. For example, a system with InstantGo passes even without S3 support or a
        /// battery. In every branch TestError is set to the opposite of TestPass.
        /// </summary>
        private void EvaluateOverallResultTestPassAndMessage()
        {
            //Note that the evaluation order is important
            if (_hasConnectedStandby)
            {
                _uvtTestResults.TestPass = true;
                _uvtTestResults.TestError = !_uvtTestResults.TestPass;
                _uvtTestResults.TestRunComplete = true;
                _uvtTestResults.Message = "S3 battery life measurement is not required since system supports InstantGo";
                return;
            }

            if (_hasIntelSmartConnect)
            {
                _uvtTestResults.TestPass = true;
                _uvtTestResults.TestError = !_uvtTestResults.TestPass;
                _uvtTestResults.TestRunComplete = true;
                _uvtTestResults.Message = "S3 battery life measurement is not required since system supports Intel(R) Smart Connect Technology";
                return;
            }


            // The first condition always holds here because InstantGo systems have already
            // returned, so in effect this rule tests S3 support alone.
            if (_hasConnectedStandby == false && _supportsS3 == false)
            {
                _uvtTestResults.TestPass = false;
                _uvtTestResults.TestError = !_uvtTestResults.TestPass;
                _uvtTestResults.TestRunComplete = false;
                _uvtTestResults.Message = "Test has failed since system does not support either InstantGo or the S3 sleep state";
                return;
            }

            // Only a system where both capacities are exactly zero fails here; any nonzero
            // capacity continues to the next rule.
            if (_battery1Capacity == 0 && _battery2Capacity == 0)
            {
                _uvtTestResults.TestPass = false;
                _uvtTestResults.TestError = !_uvtTestResults.TestPass;
                _uvtTestResults.TestRunComplete = false;
                _uvtTestResults.Message = "Test has failed since system does not have a battery";
                return;
            }

            // Capacities are summed, so 25 plus 20 Wh (45) passes without any measurement, while
            // 39.9 Wh continues to the measurement rules.
            if (_battery1Capacity + _battery2Capacity >= 40)
            {
                _uvtTestResults.TestPass = true;
                _uvtTestResults.TestError = !_uvtTestResults.TestPass;
                _uvtTestResults.TestRunComplete = true;
                _uvtTestResults.Message = "S3 battery life measurement is not required since system has battery capacity of 40Wh or above";
                return;
            }

            //This "if" has to be here because the previous statement allows the test to pass by only checking the capacity
            if (_batteryLifeMeasurementSkipped)
            {
                _uvtTestResults.TestPass = true;
                _uvtTestResults.TestError = !_uvtTestResults.TestPass;
                _uvtTestResults.TestRunComplete = true;
                _uvtTestResults.Message = "S3 Battery Life measurement is not required since system has LPDDR3 memory and a battery capacity of 28Wh or more.";
                return;
            }

            // Checked before the percentage rules, so a reading raised by charging is reported as
            // an AC power failure rather than as a rising percentage.
            if(_acPowerAtEndOfTest)
            {
                _uvtTestResults.TestPass = false;
                _uvtTestResults.TestError = !_uvtTestResults.TestPass;
                _uvtTestResults.TestRunComplete = false;
                _uvtTestResults.Message = "Test has failed since the AC power was connected at end of test";
                return;
            }

            //Different or equal
            if (Math.Abs(_endBatteryPercentage - _startBatteryPercentage) < 0.001)
            {
                // Readings within 0.001 points of each other count as equal; for example, 55.0 and
                // 55.0005 fail here.
                _uvtTestResults.TestPass = false;
                _uvtTestResults.TestError = !_uvtTestResults.TestPass;
                _uvtTestResults.TestRunComplete = false;
                _uvtTestResults.Message = "Test has failed since the end battery percentage is equal to the start battery percentage";
                return;
            }

            //Less than or more than
            if (_endBatteryPercentage > _startBatteryPercentage)
            {
                _uvtTestResults.TestPass = false;
                _uvtTestResults.TestError = !_uvtTestResults.TestPass;
                _uvtTestResults.TestRunComplete = false;
                _uvtTestResults.Message = "Test has failed since the end battery percentage is greater than the start battery percentage";
                return;
            }

            //Calculate duration in hours
            var duration = (_endtime - _starttime).TotalHours;

            // With start and end 17.5 hours apart, this rule fails the test. Unlike the
            // three-decimal result entry, the message shows the duration with default double
            // formatting.
            if (duration < MINIMUM_TEST_DURATION_IN_HOURS)
            {
                _uvtTestResults.TestPass = false;
                _uvtTestResults.TestError = !_uvtTestResults.TestPass;
                _uvtTestResults.TestRunComplete = false;
                _uvtTestResults.Message = string.Format("Test has failed because the minimum test duration of {0} hours was not met. Actual duration was {1} hours", MINIMUM_TEST_DURATION_IN_HOURS, duration);
                return;
            }
            // Reaching this point means S3 is supported, total capacity is under 40 Wh, the
            // measurement was not skipped, AC power was off at resume, the battery fell by at
            // least 0.001 points, and at least 18 hours passed.
            _uvtTestResults.TestPass = true;
            _uvtTestResults.TestError = !_uvtTestResults.TestPass;
            _uvtTestResults.TestRunComplete = true;
            _uvtTestResults.Message = "The test ran to completion";
        }
    }
}
