/*
 * Three outcomes returned by GetAppLaunchStatus, numbered 0 to 2, with RunTestApp as 0.
 */
namespace Intel.PVT.ApplicationModel.S3WakeResponse
{
    public enum S3WakeResponseStatus
    {
        RunTestApp = 0,
        PassOnUnmetPrecondition,
        FailOnUnmetPrecondition
    }
}
