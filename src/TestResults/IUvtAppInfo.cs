/*
 * Read-only name, version and path of the application that produced test results.
 */
namespace Intel.PVT.ApplicationModel.TestResults
{
    public interface IUvtAppInfo
    {
        string AppName { get; }
        string AppVersion { get; }
        string AppPath { get; }
    }
}
