/*
 * Turns a MobileMark 07 result XML file into a UvtTestResults structure for the PVT results model.
 * The public entry point stores the file in a per-thread static field. Private getters then each
 * run one XPath query against that file, and their answers are gathered into two result groups
 * plus application info. Every query reloads the file from disk and turns a missing node or a load
 * failure into a logged null, so a partly filled file still yields a result. A missing file, or an
 * exception thrown while building the result, produces an error result instead.
 */
namespace Intel.PVT.ApplicationModel
{
    #region

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;
    using System.Xml.XPath;

    using Intel.PVT.ApplicationModel.TestResults;
    using Intel.PVT.Common;
    using Intel.PVT.Common.Exceptions;

    using Microsoft.Practices.EnterpriseLibrary.Logging;

    using Logger = Microsoft.Practices.EnterpriseLibrary.Logging.Logger;

    #endregion

    /// <summary>
    /// All members are static and the only state is _inputFilePath, so callers must go through
    /// GetUvtResultsFromMobileMarkResult, which sets that field before any getter runs.
    /// </summary>
    public class MobileMark07ResultFileParser
    {
        #region Constants

        private static readonly string ThisModule = "MobileMark07ResultFileParser";

        /// <summary>
        /// Used as the Name of both successful and error results, and as the fallback AppName when
        /// the file has no AppName attribute.
        /// </summary>
        public static readonly string MobileMarkTestName = "MobileMark07";

        public static readonly string MobileMarkTestLabel = "MobileMark 07 battery life test";

        public static readonly string MobileMarkFileNotFoundMsg = "Mobile Mark result file not found";

        /// <summary>
        /// Mobile Mark 07 provides two indicators of the pass|fail status of the test.
        /// If the result file exists, then the test completed.  The test pass/fail status
        /// is indicated in the <PassFail> element as either "Pass" or "Fail".  Values of this element
        /// other than "Pass" are interpreted as a test failure.
        /// </summary>
        public static readonly string PassFailElementPassString = "Pass";

        #endregion

        #region Methods

        /// <summary>
        /// State shared by every helper in this class; each thread has its own, so two files can be
        /// parsed at the same time on different threads.
        /// </summary>
        [ThreadStatic]
        private static FileInfo _inputFilePath;

        /// <summary>
        /// The existence of the file marks the run as complete, while the PassFail element alone
        /// decides pass or fail. An absent file or a failure while building gives an error result
        /// rather than an exception.
        /// </summary>
        public static UvtTestResults GetUvtResultsFromMobileMarkResult(FileInfo filepath)
        {
            try
            {
                // Must be assigned before any getter below, because
                // GetValueFromXmlFileWithXPathQuery reads this field instead of taking the path as
                // an argument.
                _inputFilePath = filepath;
                UvtTestResults mobileMarkResults = UvtTestResults.Make(MobileMarkTestName, MobileMarkTestLabel);

                if (filepath.Exists)
                {
                    // A file that cannot be loaded at all is reported as an error result.
                    InitializeNavigatorFromXmlFile(filepath);
                    // The navigator from the load above is thrown away and each getter reloads the
                    // file itself. This path therefore parses the file once up front and then ten
                    // more times, once per query.
                    mobileMarkResults.TheTestResults = GetTheUvtTestResults();
                    mobileMarkResults.AppInfo = GetTheAppInfo();
                    // Attaches the raw result file itself to the result.
                    mobileMarkResults.UvtRawResults = new FileAttachment(MobileMarkTestLabel, filepath, false);

                    // GetPassFail yields null when the element is missing, so a missing PassFail
                    // counts as a failure. The == comparison is ordinal and case-sensitive, so a
                    // value such as "pass" in lower case also fails.
                    mobileMarkResults.TestPass = GetPassFail() == PassFailElementPassString;
                    // A failed test is also flagged as an error, so TestError and TestPass are
                    // always opposites on this path.
                    mobileMarkResults.TestError = !mobileMarkResults.TestPass;
                    // Set even when the test failed, because an existing result file means the run
                    // finished.
                    mobileMarkResults.TestRunComplete = true;
                    return mobileMarkResults;
                }
                else
                {
                    Logger.Write(string.Format("{0} at the path {1}", MobileMarkFileNotFoundMsg, filepath.FullName),
                                 "MobileMarkFileParser", 1);
                    // The not-found case carries no exception, so the fixed message becomes the
                    // result's Message.
                    return UvtResultsError(MobileMarkFileNotFoundMsg);
                }
            }
            catch (Exception e)
            {
                // Reached by exceptions from the initial load, such as malformed XML, or from
                // building the result. The getters swallow their own errors, so a missing element
                // never lands here.
                string errorMessage = string.Format(
                    "Error the getting results from the MobileMark file {0}: Exception type = {1}, Msg = {2}",
                    filepath.FullName,
                    e.GetType(),
                    e.Message);

                Logger.Write(errorMessage, "MobileMarkFileParser", 1);
                return UvtResultsError(errorMessage);
            }
        }

        /// <summary>
        /// Builds two named groups: TestInfo with the five values describing the run, and
        /// OverallResult with the two scores. A value missing from the file keeps its entry with a
        /// null ResultValue.
        /// </summary>
        private static List<UvtTestResult> GetTheUvtTestResults()
        {
            return new List<UvtTestResult>()
                       {   
                           new UvtTestResult() { Name="TestInfo", Label="TestInfo", TheTestResults=GetTestInfoData()}, 
                           new UvtTestResult() { Name = "OverallResult", Label="OverallResult", TheTestResults= GetOverallResultTestData()}
                       };
        }

        private static List<UvtTestData> GetTestInfoData()
        {
            return new List<UvtTestData>
                       {
                           new UvtTestData()
                               {
                                   Name = "TestScenario",
                                   Label = "The test template that was run",
                                   Type = UvtResultType.String,
                                   ResultValue = GetTemplateName()
                               },
                           new UvtTestData()
                               {
                                   Name = "ConditioningRun",
                                   Label = "ConditioningRun",
                                   Type = UvtResultType.String,
                                   ResultValue = GetConditioningRun()
                               },
                           new UvtTestData()
                               {
                                   Name = "PassFail",
                                   Label = "PassFail",
                                   Type = UvtResultType.String,
                                   ResultValue = GetPassFail()
                               },
                           new UvtTestData()
                               {
                                   Name = "TestFailReason",
                                   Label = "TestFailReason",
                                   Type = UvtResultType.String,
                                   ResultValue = GetTestFailReason()
                               },
                           new UvtTestData()
                               {
                                   Name = "NumIter",
                                   Label = "The number of iterations",
                                   Type = UvtResultType.Int64,
                                   ResultValue = GetNumIterations()
                               }
                       };
        }

        /// <summary>
        /// The Int64 type is only a declared label. ResultValue stays the raw text returned by the
        /// XPath query and is not parsed here.
        /// </summary>
        private static List<UvtTestData> GetOverallResultTestData()
        {
            return new List<UvtTestData>()
                       {
                            new UvtTestData()
                               {
                                   Name = "OverallPerformance",
                                   Label = "OverallPerformance",
                                   Type = UvtResultType.Int64,
                                   ResultValue = GetOverallPerformance()
                               },
                            new UvtTestData()
                               {
                                   Name = "OverallBatteryScoreField",
                                   Label = "OverallBatteryScoreField",
                                   Type = UvtResultType.Int64,
                                   ResultValue = GetOverallBatteryScoreField()
                               }
                       };
        }

        /// <summary>
        /// Helper method to fabricate a standard set of data to return when the MM07 result file
        /// is not found.
        /// </summary>
        /// <returns>A UvtTestResults structure with appropriate fields set.</returns>
        private static UvtTestResults UvtResultsError(string errMsg)
        {
            // Make already receives the name and label. The fields below mark the run as
            // incomplete, failed and in error, with no raw attachment.
            var res = UvtTestResults.Make(MobileMarkTestName, MobileMarkTestLabel);
            res.Message = errMsg;
            res.TestError = true;
            res.TestRunComplete = false;
            res.Name = MobileMarkTestName;
            res.Label = MobileMarkTestLabel;
            res.TestPass = false;
            res.UvtRawResults = null;
            return res;
        }

        /// <summary>
        /// AppName falls back to MobileMarkTestName when the AppName attribute is absent.
        /// AppVersion has no fallback and may be null.
        /// </summary>
        private static UvtAppInfo GetTheAppInfo()
        {
            return new UvtAppInfo()
                       {
                           AppName = GetAppName() ?? MobileMarkTestName,
                           AppVersion = GetMobileMark07VersionFromResultFile(),
                       };
        }

        private static string GetNumIterations()
        {
            // Paths starting with /MMProject are absolute from the document root, so they match
            // only when MMProject is the root element.
            return GetValueFromXmlFileWithXPathQuery(@"/MMProject/NumIter");
        }

        private static string GetTestFailReason()
        {
            return GetValueFromXmlFileWithXPathQuery(@"/MMProject/TestFailReason");
        }

        private static string GetTemplateName()
        {
            // A query ending in /@TemplateName selects an attribute, whose Value is the attribute
            // text. Element queries instead return the concatenated text of the element and all
            // its descendants.
            return GetValueFromXmlFileWithXPathQuery(@"/MMProject/Results/Project/@TemplateName");
        }

        private static string GetAppName()
        {
            return GetValueFromXmlFileWithXPathQuery(@"/MMProject/Results/Project/@AppName");
        }

        private static string GetPassFail()
        {
            return GetValueFromXmlFileWithXPathQuery(@"/MMProject/Results/PassFail");
        }

        private static string GetMobileMark07VersionFromResultFile()
        {
            return GetValueFromXmlFileWithXPathQuery(@"/MMProject/Results/Project/@AppVersionNum");
        }

        private static string GetOverallPerformance()
        {
            return GetValueFromXmlFileWithXPathQuery(@"/MMProject/Results/OverallPerformance");
        }

        private static string GetOverallBatteryScoreField()
        {
            return GetValueFromXmlFileWithXPathQuery(@"/MMProject/Results/OverallBatteryScoreField");
        }

        private static string GetConditioningRun()
        {
            return GetValueFromXmlFileWithXPathQuery(@"/MMProject/ConditioningRun");
        }

        /// <summary>
        /// Runs one XPath query against the file in _inputFilePath and returns the string value of
        /// the first match. Never throws: missing nodes and load or query failures are logged and
        /// returned as null, which callers pass straight through as result values.
        /// </summary>
        private static string GetValueFromXmlFileWithXPathQuery(string xpathQuery)
        {
            try
            {   
                // Re-reads the whole file on every call, since the document is not kept between
                // queries.
                XPathNavigator navigator = InitializeNavigatorFromXmlFile(_inputFilePath);
                XPathNavigator node = navigator.SelectSingleNode(xpathQuery);
                
                // A missing node is raised as an exception so that it reaches the shared logging
                // in the catch below.
                if (node == null)
                {
                    throw new DetectionException(string.Format("Failed to get value from {0}, with xPath query= {1}", _inputFilePath, xpathQuery));
                }
                return node.Value;
            }
            catch (Exception ex)
            {

                // Placeholders {0} and {1} take the exception message and type, while {2} and {3}
                // take the file path and the query.
                Logger.Write(
                    string.Format(
                        "Error getting data from the MM07 result file at {2}, with xPath query= {3}: ExceptionMsg = {0}, ExceptionType = {1}",
                        ex.Message,
                        ex.GetType(),
                        _inputFilePath,
                        xpathQuery),
                    ThisModule,
                    1);
                return null;
            }
        }

        /// <summary>
        /// Loads the entire file into an XmlDocument and returns a navigator over it. The document
        /// is not cached, so each call re-reads the file from disk.
        /// </summary>
        private static XPathNavigator InitializeNavigatorFromXmlFile(FileInfo xmlResultFilePath)
        {
            var document = new XmlDocument();
            // With no resolver, the load does not fetch external DTDs or entities that the file
            // may reference.
            document.XmlResolver = null;
            // Throws on a missing, unreadable or malformed file. Callers rely on their own catch
            // blocks to turn that into a logged error.
            document.Load(xmlResultFilePath.FullName);
            return document.CreateNavigator();
        }

        #endregion
    }
}
