using Intel.PVT.Detection.Platform.PlatformLib.Graphics;
using System;
using System.Collections.Generic;
using Intel.PVT.ApplicationModel.TestResults;
using Intel.PVT.Detection;
using Intel.PVT.Detection.PlatformInfo;

namespace Intel.PVT.ApplicationModel.S3WakeResponse {

    /// <summary>
    /// This class provides the primary functionality for the S3WakeResponse App.
    /// This class can be utlilized to make this functionality available to other
    /// managed Windows-based applications.
    /// </summary>
    public class S3WakeResponse : IS3WakeResponse {

        /// <summary>
        /// Each detection result is computed once per instance on first use and cached here; null
        /// means not yet queried, so later calls never re-probe hardware or power state.
        /// </summary>
        private bool? _hasConnectedStandby;
        private bool? _hasIGFxDriverEnabled;
        private bool? _hasIGFxSupported;
        private bool? _hasS3SleepStateAvailable;
        private bool? _hasModernStandby;
        /// <summary>
        /// Checks if the S3 Wake Response App should be launched.
        /// The App may not be launched if the system is not amenable to the testing.
        /// </summary>
        /// <returns>
        /// RunTestApp if the System is eligible to be tested,
        /// otherwise whether the unmet precondition counts as a pass or a fail.
        ///</returns>
        public S3WakeResponseStatus GetAppLaunchStatus() {
            // No integrated graphics passes outright; with graphics but no enabled driver it
            // fails. S3 support is checked before either standby kind, so S3 wins when several are
            // reported.
            if (GetHasIntegratedGraphics()) {
                if (GetHasIntegratedGraphicsDriverEnabled()) {
                    if (GetHasS3StateSupported()) {
                        return S3WakeResponseStatus.RunTestApp;
                    } else if (GetHasModernStandbySupported()) {
                        return S3WakeResponseStatus.PassOnUnmetPrecondition;
                    } else if (GetHasConnectedStandbySupported()) {
                        return S3WakeResponseStatus.PassOnUnmetPrecondition;
                    } else {
                        // Graphics and driver are present but the system offers neither S3 nor a
                        // standby alternative, so the missing S3 state counts against it.
                        return S3WakeResponseStatus.FailOnUnmetPrecondition;
                    }
                } else {
                    return S3WakeResponseStatus.FailOnUnmetPrecondition;
                }
            } else {
                return S3WakeResponseStatus.PassOnUnmetPrecondition;
            }
        }

        /// <summary>
        /// Generates the default result for the test.
        /// This is both before a test runs as the default, and
        /// when there is a negative or conditional precondition result.
        /// </summary>
        /// <param name="resultType"></param>
        /// <returns>
        /// The test results.
        /// If the test was run, the actual results of the test, otherwise the default system info.
        /// </returns>
        public UvtTestResults GenerateDefaultResult(S3WakeResponseStatus resultType) {
            UvtTestResults s3WakeResponseTestResults = UvtTestResults.Make("Responsiveness Wake Up Test Results",
                "Wake from S3 Sleep response");
            // These defaults stand until a real run replaces them: no error, not run, and pass
            // only when the precondition counts as a pass.
            s3WakeResponseTestResults.TestError = false;
            s3WakeResponseTestResults.AppInfo = new UvtAppInfo();
            List<UvtTestData> prereqData = new List<UvtTestData>
            {
                new UvtTestData
                {
                    // Each value is formatted with the invariant culture, so it always reads
                    // "True" or "False" whatever the user's locale.
                    Name = "IntegratedGraphics",
                    Label = "IntegratedGraphics",
                    Type = UvtResultType.Boolean,
                    ResultValue =
                        GetHasIntegratedGraphics()
                            .ToString(
                                System.Globalization.CultureInfo.InvariantCulture)
                },
                new UvtTestData
                {
                    Name = "ConnectedStandbySupported",
                    Label = "ConnectedStandbySupported",
                    Type = UvtResultType.Boolean,
                    ResultValue =
                        GetHasConnectedStandbySupported()
                            .ToString(
                                System.Globalization.CultureInfo.InvariantCulture)
                },
                new UvtTestData
                {
                    Name = "S3StateSupported",
                    Label = "S3StateSupported",
                    Type = UvtResultType.Boolean,
                    ResultValue =
                        GetHasS3StateSupported()
                            .ToString(
                                System.Globalization.CultureInfo.InvariantCulture)
                },
                new UvtTestData
                {
                    Name = "ModernStandbySupported",
                    Label = "ModernStandbySupported",
                    Type = UvtResultType.Boolean,
                    ResultValue =
                        GetHasModernStandbySupported()
                            .ToString(
                                System.Globalization.CultureInfo.InvariantCulture)
                }
            };

            // precondition: "Has a System Info object" is respresented by the following INCORRECT approach
            s3WakeResponseTestResults.TheTestResults.Add(new UvtTestResult
            {
                Name = "SystemInfo",
                Label = "SystemInfo",
                TestError = false,
                TheTestResults = prereqData
            });
            s3WakeResponseTestResults.TestRunComplete = false;
            // RunTestApp and FailOnUnmetPrecondition both leave TestPass false; only
            // PassOnUnmetPrecondition sets it true.
            s3WakeResponseTestResults.TestPass =
                resultType == S3WakeResponseStatus.PassOnUnmetPrecondition;
            // The message is empty for RunTestApp and for any combination not matched in
            // GenerateResultMessage.
            s3WakeResponseTestResults.Message = GenerateResultMessage(resultType);
            return s3WakeResponseTestResults;
        }

        /// <summary>
        /// returns true if the system has integrated graphics components.
        /// </summary>
        /// <returns></returns>
        public bool GetHasIntegratedGraphics() {
            if (!_hasIGFxSupported.HasValue) {
                using (
                    GraphicsAdapters graphicsAdapters =
                        new GraphicsAdapters(DetectionEngine.PciExpressCfg)) {
                    // Integrated graphics counts only if it is supported, usable and enabled
                    // together; any one false caches false.
                    _hasIGFxSupported = graphicsAdapters.IsIGfxSupported &&
                                        graphicsAdapters.IsUsable &&
                                        graphicsAdapters.IsIGfxEnabled;
                }
            }
            return (bool)_hasIGFxSupported;
        }

        /// <summary>
        /// Checks if the Intel Graphics Device Driver is installed and enabled.
        /// This assumes that the adapter is enabled but driver is not.
        /// </summary>
        /// <returns></returns>
        public bool GetHasIntegratedGraphicsDriverEnabled() {
            // Cached apart from the graphics check, so each check makes its own adapter query and
            // disposes it.
            if (!_hasIGFxDriverEnabled.HasValue) {
                using (
                    GraphicsAdapters graphicsAdapters =
                        new GraphicsAdapters(DetectionEngine.PciExpressCfg)) {
                    _hasIGFxDriverEnabled = graphicsAdapters.IsIGFxDriverEnabled;
                }
            }
            return (bool)_hasIGFxDriverEnabled;
        }

        public bool GetHasConnectedStandbySupported() {
            if (!_hasConnectedStandby.HasValue) {
                _hasConnectedStandby = DetectionEngine.PowerInfoApi.IsConnectedStandbySupported();
            }
            return (bool)_hasConnectedStandby;
        }
        public bool GetHasModernStandbySupported() {
           if (!_hasModernStandby.HasValue) {
                _hasModernStandby = DetectionEngine.PowerInfoApi.IsModernStandbySupported();
            }
            return (bool)_hasModernStandby;

        }
        public bool GetHasS3StateSupported() {
            if (!_hasS3SleepStateAvailable.HasValue) {
                _hasS3SleepStateAvailable = DetectionEngine.PowerInfoApi.HasS3State;
            }
            return (bool)_hasS3SleepStateAvailable;
        }

        /// <summary>
        /// Generate a textual explanation based on a failed or passed precondition check.
        /// </summary>
        // ReSharper disable once RedundantNameQualifier
        private string GenerateResultMessage(S3WakeResponseStatus resultType) {
            string msg = string.Empty;
            if (resultType == S3WakeResponseStatus.PassOnUnmetPrecondition) {
                if (!GetHasIntegratedGraphics()) {
                    msg = "Since this system does not have integrated graphics, the Responsiveness Wake Up Test is not applicable.";
                }
                else if (GetHasIntegratedGraphics() && GetHasIntegratedGraphicsDriverEnabled() && !GetHasS3StateSupported() && GetHasConnectedStandbySupported()) {
                    msg = "Since this system supports Windows Connected Standby and does not support the ACPI S3 Sleep state, the Responsiveness Wake Up Test is not applicable.";
                }
                else if (GetHasIntegratedGraphics() && GetHasIntegratedGraphicsDriverEnabled() && !GetHasS3StateSupported() && GetHasModernStandbySupported()) {
                    msg = "Since this system supports Windows Modern Standby and does not support the ACPI S3 Sleep state, the Responsiveness Wake Up Test is not applicable.";
                }
            } else if (resultType == S3WakeResponseStatus.FailOnUnmetPrecondition) {
                // This branch only covers systems with integrated graphics;
                // FailOnUnmetPrecondition given for a system without it yields an empty message.
                if (GetHasIntegratedGraphics() && !GetHasIntegratedGraphicsDriverEnabled()) {
                    msg =
                        "Since the Intel graphics driver for the integrated graphics is not installed, the Responsiveness Wake Up Test is unable to proceed. Please install the graphics driver " +
                        "and then retry running the test.";
                }
                else if (!GetHasS3StateSupported() && !GetHasConnectedStandbySupported() && GetHasIntegratedGraphics() && GetHasIntegratedGraphicsDriverEnabled()) {
                    msg =
                        "Since the system as configured does not support the ACPI S3 Sleep state, the Responsiveness Wake Up Test is unable to proceed." +
                        " Please take corrective action to allow the system to support the S3 sleep state, and then retry running the test.";
                }
            }
            return msg;
        }
    }
}
