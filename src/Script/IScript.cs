using System.Collections.ObjectModel;
using System.Management.Automation;
using Microsoft.PowerShell;
using Intel.PVT.ApplicationModel.Script.Exceptions;

namespace Intel.PVT.ApplicationModel.Script
{
    /// <summary>
    /// A script bound to one target OS and one language, run through a PowerShell interpreter.
    /// Code, script library and added scripts are all supplied to it before it is evaluated,
    /// invoked or applied.
    /// </summary>
    public interface IScript
    {
        OsTag GetTargetOs();
        ScriptLanguage GetLanguage();
        string GetCode();

        /// <summary>
        ///   Gets the POWERSHELL execution policy for the script.
        /// </summary>
        /// <returns> </returns>
        ExecutionPolicy GetExecutionPolicy();

        /// <summary>
        ///   Set the POWERSHELL execution policy for the script.
        /// </summary>
        void SetExecutionPolicy(ExecutionPolicy val);

        /// <summary>
        ///   Determines if the scripts for this system are enabled. to be executed.
        /// </summary>
        /// <returns> </returns>
        bool AreScriptsEnabled();

        /// <summary>
        /// The library can come either as code text or as a file. Both overloads set the same
        /// library, so a call is expected to replace an earlier one rather than add to it.
        /// </summary>
        void SetScriptLib(string scriptLibCode);
        void SetScriptLib(System.IO.FileInfo scriptLibPath);
        /// <summary>
        /// Adds script text on top of the library. It is not run until one of Eval, Invoke, Apply,
        /// Verify or BeginInvoke is called.
        /// </summary>
        void AddScript(string scriptCode);

        /// <summary>
        ///   Evaluates an expression.
        /// </summary>
        /// <typeparam name="T"> Type of expected return value. </typeparam>
        /// <returns> </returns>
        T Eval<T>();

        /// <summary>
        ///   Invokes the script.
        /// </summary>
        /// <returns> </returns>
        Collection<PSObject> Invoke();

        /// <summary>
        ///   Applies the script.
        /// </summary>
        void Apply();

        /// <summary>
        ///   Executes the Verify routine within the scriptText.
        /// </summary>
        /// <returns> </returns>
        bool Verify();

        /// <summary>
        ///   Executes the Verify routine within the scriptText.
        /// </summary>
        /// <returns> </returns>
        string VerifyRetValue();

        /// <summary>
        ///   Invokes the script with the given parameter value.
        /// </summary>
        /// <param name="val"> </param>
        void ApplyValue(string val);

        /// <summary>
        ///   Evaluates the script and returns the result as a string.
        /// </summary>
        /// <returns> </returns>
        string EvalStr();

        /// <summary>
        /// reCreateState chooses between clearing the current state and rebuilding it. Call it
        /// between runs that must not share PowerShell variables.
        /// </summary>
        void Reset(bool reCreateState);

        /// <summary>
        ///   Begins the execution of the script asynchronously.
        ///   Handlers should be fast to avoid stalling of Powershell.
        /// </summary>
        /// <param name="outputHandler"> Optional method to handle Information messages generated from the script. </param>
        /// <param name="scriptEndHandler"> Optional method to handle the script completion. </param>
        /// <param name="scriptErrorHandler"> Optional method to handle an error reported by the script. </param>
        /// <param name="ignoreErrors"> if set to <c>true</c> ignores errors. </param>
        /// <returns> True for success. </returns>
        bool BeginInvoke(
            PsScriptInterpreterOutputHandler outputHandler, PsScriptInterpreterEndInvokeHandler scriptEndHandler,
            PsScriptInterpreterErrorHandler scriptErrorHandler, bool ignoreErrors = false);

        /// <summary>
        /// Overload that runs on a caller-supplied interpreter. Its handlers come from that
        /// interpreter's Set*Handler calls, not from parameters.
        /// </summary>
        bool BeginInvoke(IPsScriptInterpreter interpreter, bool ignoreErrors = false);

        /// <summary>
        /// Stops a run started by BeginInvoke. Pair it with a BeginInvoke call.
        /// </summary>
        bool StopBeginInvoke();
    }
}
