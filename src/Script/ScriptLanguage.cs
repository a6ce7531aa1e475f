/*
 * Script languages known to the model, where Powershell is the only member.
 */
namespace Intel.PVT.ApplicationModel.Script {
    public enum ScriptLanguage {
        Powershell 
    }
}
