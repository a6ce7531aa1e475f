using Intel.PVT.Forms;
using Intel.PVT.ApplicationModel.TestResults;

namespace Intel.PVT.ApplicationModel.S3WakeResponse
{
    /// <summary>
    /// Lets the sleep-wake test decide up front whether the test app runs, or whether a result is
    /// written without running it.
    /// </summary>
    public interface IS3WakeResponse
    {
        // @brief: Determine if the app should run or not. Return as soon as possible.
        // It's used to fail fast if we know the app can't run.
        // return: Status {0, 1, 2}
        S3WakeResponseStatus GetAppLaunchStatus();

        // @brief: Return the default result to write to the result file if GetAppLaunchStatus()
        //          return either FailOnUnmetPreCondition or PassOnUnmetPreCondition. The caller can apply
        //          any modification to the result.
        UvtTestResults GenerateDefaultResult(S3WakeResponseStatus resultType);
    }
}
