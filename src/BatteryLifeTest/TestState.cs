/*
 * Enumerates the four states a test can be in, from NotStarted to Error.
 */
namespace Intel.PVT.ApplicationModel.BatteryLifeTest {
    public enum TestState {
        NotStarted,
        Started,
        Completed,
        Error
    }
}
