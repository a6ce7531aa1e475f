/*
 * Operating system tags a script returns from GetTargetOs, with ALL as value zero.
 */
namespace Intel.PVT.ApplicationModel.Script {
    public enum OsTag {
        ALL,
        WIN7,
        WIN8
    }
}
