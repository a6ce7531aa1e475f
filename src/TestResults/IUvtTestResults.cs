using System;
using System.Collections.Generic;

namespace Intel.PVT.ApplicationModel.TestResults
{
    /// <summary>
    /// Top-level result for one test run. TestRunComplete, TestPass and TestError are independent,
    /// so a run can finish and still fail.
    /// </summary>
    public interface IUvtTestResults
    {
        string Name { get; }
        string Label { get; }

        // Results Description
        string Message { get; }

        // True is test ran complete over the expected time
        bool TestRunComplete { get; }

        // True if the test case passed
        bool TestPass { get; }

        // True if there is an error.  Default is false.
        bool TestError { get; }

        // The error message returned.  Default is empty string.
        string ErrorMessage { get; }

        DateTime CreationDate { get; }
        IUvtAppInfo GetAppInfo();
        List<IUvtTestResult> GetTestResults();
    }
}
