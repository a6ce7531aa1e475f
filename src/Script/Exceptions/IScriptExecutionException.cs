/*
 * Internal contract exposing a script failure's message, error type, source line, line and column
 * numbers, and category.
 */
namespace Intel.PVT.ApplicationModel.Script.Exceptions
{
    internal interface IScriptExecutionException
    {
        string ScriptErrorMessage { get; }
        string ScriptErrorType { get; }
        string ScriptLine { get; }
        uint ScriptLineNum { get; }
        uint ScriptCol { get; }
        string CategoryInfo { get; }
    }
}
