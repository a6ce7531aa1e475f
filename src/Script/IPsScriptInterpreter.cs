using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;
using Intel.PVT.ApplicationModel.Script.Exceptions;

namespace Intel.PVT.ApplicationModel.Script
{
    /// <summary>
    /// Wraps a PowerShell runspace. Handlers should be set before BeginInvoke so that output,
    /// errors and completion reach the caller.
    /// </summary>
    public interface IPsScriptInterpreter
    {
        /// <summary>
        ///   Specifies the method to handle powershell output messages.
        /// </summary>
        /// <param name="value"> Method to handle powershll output. </param>
        /// <example>   Called from PowershellInterpreter.  
        ///		When a script invokes a Write-Host or Write-Info commandlet. or reports progress, the OutputProcessor will pass the contents of the message. 
        ///		The handler passed in would have the signature of: void PowershellMethod(string message).
        /// </example> 
        void SetOutputHandler(PsScriptInterpreterOutputHandler value);

        /// <summary>
        ///   Specifies the method to handle completion of a script.
        /// </summary>
        /// <param name="value"> </param>
        void SetEndInvokeHandler(PsScriptInterpreterEndInvokeHandler value);

        /// <summary>
        ///   Specifies the method to handle when an error occurs
        /// </summary>
        /// <param name="value"> </param>
        void SetErrorHandler(PsScriptInterpreterErrorHandler value);

        /// <summary>
        /// Check this before BeginInvoke. An implementation that cannot run asynchronously may not
        /// support BeginInvoke.
        /// </summary>
        bool CanRunAsynchronous();

        void SetScriptLib(string scriptLibCode);
        void SetScriptLib(FileInfo scriptLibPath);
        void AddScript(string scriptCode);
        void Reset(bool reCreate);

        /// <summary>
        /// With ignoreErrors true, script errors are not reported as failures. The result is then
        /// converted to T.
        /// </summary>
        T Eval<T>(string scriptText, bool ignoreErrors = false);
        Collection<PSObject> Invoke(string scriptText, bool ignoreErrors = false);
        /// <summary>
        /// Overload that joins the output into one string with separator. The default separator is
        /// empty, so output items are run together.
        /// </summary>
        string Invoke(string scriptText, string separator = "");

        /// <summary>
        /// Returns at once. Completion is reported through the end-invoke handler and not through
        /// the return value.
        /// </summary>
        bool BeginInvoke(string scriptText, bool ignoreErrors = false);
        bool StopBeginInvoke();
    }

    /// <summary>
    /// Receives one output message, such as host output or progress text, while the script runs.
    /// </summary>
    public delegate void PsScriptInterpreterOutputHandler(string data);

    /// <summary>
    /// Called once when a run ends. ex carries the failure and is expected to be set only when
    /// success is false.
    /// </summary>
    public delegate void PsScriptInterpreterEndInvokeHandler(bool success, PsScriptExecutionException ex);

    /// <summary>
    /// Called for an error reported during a run; the run may go on afterwards.
    /// </summary>
    public delegate void PsScriptInterpreterErrorHandler(PsScriptExecutionException ex);
}
