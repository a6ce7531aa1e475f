using System.Collections.Generic;

namespace Intel.PVT.ApplicationModel.TestResults
{
    /// <summary>
    /// One sub-result within a result set, holding its own data values and its own error flag.
    /// </summary>
    public interface IUvtTestResult
    {
        string Name { get; }
        string Label { get; }
        string Message { get; }

        // True if there is an error.  Default is false.
        bool TestError { get; }

        List<IUvtTestData> GetTestData();
    }
}
