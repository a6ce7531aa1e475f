/*
 * An XML-serializable script record (language, target OS and code text) that runs its code through
 * a private interpreter. Invoke, EvalStr and Eval each require non-empty Code and hand it to the
 * interpreter; with the default PsScriptInterpreter, library code queued through SetScriptLib or
 * AddScript is copied in ahead of the script on every run. BeginInvoke swaps in the interpreter it
 * is given and keeps it, so later StopBeginInvoke, Reset and synchronous calls act on that
 * interpreter. Execution errors are logged with the calling method's name and rethrown, except in
 * EvalStr and AreScriptsEnabled, which turn them into return values.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Language;
using Microsoft.PowerShell;
using Intel.PVT.ApplicationModel.Script.Exceptions;
using Intel.PVT.Common;

namespace Intel.PVT.ApplicationModel.Script
{
    /// <summary>
    /// Serialized under the type name Script: Language and TargetOS become XML attributes and Code
    /// becomes the element's text.
    /// </summary>
    [System.Xml.Serialization.XmlType(AnonymousType = false, TypeName = "Script")]
    public class PowershellScript : Serializeable, IScript, IEquatable<PowershellScript>
    {
        /// <summary>
        /// Holds the queued library scripts and any asynchronous run state;
        /// BeginInvoke(IPsScriptInterpreter, ...) replaces it.
        /// </summary>
        private IPsScriptInterpreter _interpreter;

        /// <summary>
        /// Each instance gets its own interpreter, so queued library code is not shared between
        /// script objects.
        /// </summary>
        public PowershellScript()
        {
            _interpreter = new PsScriptInterpreter();
        }
        ~PowershellScript()
        {
            _interpreter = null;
        }
        [System.Xml.Serialization.XmlAttribute(AttributeName = "Language")]
        public ScriptLanguage Language { get; set; }
        [System.Xml.Serialization.XmlAttribute(AttributeName = "TargetOS")]
        public OsTag TargetOs { get; set; }
        [System.Xml.Serialization.XmlText]
        public string Code { get; set; }

        private const string NO_HANDLERS_ERROR_MSG = "No asynchronous execution handlers supplied.";
        private const string THIS_MODULE = "PowershellScript.cs";
        private const string NO_SCRIPT_ERROR_MSG = "No powershell code to evaluate.";

        /// <summary>
        /// Uses a throwaway interpreter rather than _interpreter, so no queued library code runs.
        /// The policy comes back as text and is parsed into the enum; Enum.Parse throws if the text
        /// matches no member.
        /// </summary>
        public ExecutionPolicy GetExecutionPolicy()
        {
            using (var interpreter = new PsScriptInterpreter())
            {
                string retVal = interpreter.Eval<string>("(get-executionpolicy).ToString()", false);
                return (ExecutionPolicy)Enum.Parse(typeof(ExecutionPolicy), retVal);
            }
        }

        /// <summary>
        /// The command is built from the enum name; for example, RemoteSigned gives
        /// "set-executionPolicy RemoteSigned". Errors are not ignored, so a failing command throws
        /// from Eval.
        /// </summary>
        public void SetExecutionPolicy(ExecutionPolicy val)
        {
            using (var interpreter = new PsScriptInterpreter())
            {
                string cmd = "set-executionPolicy " + val;
                interpreter.Eval<string>(cmd, false);
            }
        }

        /// <summary>
        /// Only Restricted and AllSigned count as disabled. A PsScriptExecutionException while
        /// reading the policy is logged and treated as disabled, while other exceptions, such as a
        /// parse failure, propagate.
        /// </summary>
        public bool AreScriptsEnabled()
        {
            try
            {
                ExecutionPolicy execPolicy = GetExecutionPolicy();
                return execPolicy != ExecutionPolicy.Restricted && execPolicy != ExecutionPolicy.AllSigned;
            }
            catch (PsScriptExecutionException ex)
            {
                string callerMethodName = new StackTrace().GetFrame(1).GetMethod().Name;
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(string.Format("PowershellScript.AreScriptsEnabled called from {0}. Error: {1}", callerMethodName, ex.Message), THIS_MODULE, 1);
                return false;
            }
        }

        public OsTag GetTargetOs()
        {
            return TargetOs;
        }

        public ScriptLanguage GetLanguage()
        {
            return Language;
        }

        public string GetCode()
        {
            return Code;
        }

        /// <summary>
        /// With the default interpreter, true starts from an empty PowerShell and drops the queued
        /// library, while false moves the library onto a new PowerShell.
        /// </summary>
        public void Reset(bool reCreateState)
        {
            _interpreter.Reset(reCreateState);
        }

        /// <summary>
        /// Each call appends another script rather than replacing the previous one, and all of them
        /// run ahead of every later synchronous script.
        /// </summary>
        public void SetScriptLib(string scriptLibCode)
        {
            _interpreter.SetScriptLib(scriptLibCode);
        }

        public void SetScriptLib(FileInfo scriptLibPath)
        {
            _interpreter.SetScriptLib(scriptLibPath);
        }
        public void AddScript(string scriptCode)
        {
            _interpreter.AddScript(scriptCode);
        }
        /// <summary>
        /// Empty Code throws AppLauncherException. Otherwise the code runs with errors not ignored,
        /// so any error record raises PsScriptExecutionException, which is logged with the caller's
        /// name and rethrown unchanged.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            if(string.IsNullOrEmpty(GetCode()))
            {
                throw new AppLauncherException(new ArgumentNullException(NO_SCRIPT_ERROR_MSG));
            }
            try
            {
                return _interpreter.Invoke(GetCode(), false);
            }
            catch (PsScriptExecutionException ex)
            {
                string callerMethodName = new StackTrace().GetFrame(1).GetMethod().Name;
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(string.Format("PowershellScript.Invoke called from {0}. {1}", callerMethodName, ex.Message), THIS_MODULE, 1);
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(ex, THIS_MODULE, 1);
                throw;
            }
        }

        /// <summary>
        /// Makes val available to the script as $VALUE by prefixing an assignment to the code; a
        /// null val becomes an empty string.
        /// </summary>
        public Collection<PSObject> Invoke(string val)
        {
            if (string.IsNullOrEmpty(GetCode()))
            {
                throw new AppLauncherException(new ArgumentNullException(NO_SCRIPT_ERROR_MSG));
            }
            Collection<PSObject> retVal;
            try
            {
                // The value is escaped for a single-quoted PowerShell string; for example, val
                // it's with Code "Write-Output $VALUE" runs "$VALUE = 'it''s'; Write-Output
                // $VALUE".
                string code = "$VALUE = '" + CodeGeneration.EscapeSingleQuotedStringContent(val ?? string.Empty) + "'; " + GetCode();
                retVal = _interpreter.Invoke(code, false);
            }
            catch (PsScriptExecutionException ex)
            {
                string callerMethodName = new StackTrace().GetFrame(1).GetMethod().Name;
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(string.Format("PowershellScript.Invoke called from {0}. {1}", callerMethodName, ex.Message), THIS_MODULE, 1);
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(ex, THIS_MODULE, 1);
                throw;
            }
            return retVal;
        }

        public void Apply()
        {
            Invoke();
        }

        /// <summary>
        /// True only when the text output is exactly "True", which is how a lone boolean $true
        /// renders. Error text or several output lines read as false.
        /// </summary>
        public bool Verify()
        {
            return (EvalStr() == "True");
        }

        public string VerifyRetValue()
        {
            return EvalStr(); 
        }

        public void ApplyValue(string val)
        {
            Invoke(val);
        }
        /// <summary>
        /// Relies on the interpreter's string overload: no output gives "", one object gives its
        /// ToString, and several give one line each. With PsScriptInterpreter, failures already
        /// come back as a "TypeName: message" string, so this catch only runs for interpreters that
        /// throw.
        /// </summary>
        public string EvalStr()
        {
            if(string.IsNullOrEmpty(GetCode()))
            {
                throw new AppLauncherException( new ArgumentNullException(NO_SCRIPT_ERROR_MSG));
            }
            var retVal = string.Empty;
            try
            {
                retVal = _interpreter.Invoke(GetCode(), "");
            }
            catch(PsScriptExecutionException ex)
            {
                string callerMethodName = new StackTrace().GetFrame(1).GetMethod().Name;
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(string.Format("PowershellScript.EvalStr called from {0}. {1}", callerMethodName, ex.Message), THIS_MODULE, 1);
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(ex, THIS_MODULE, 1);
            }
            return retVal;
        }

        /// <summary>
        /// Requires non-empty Code and an interpreter with all three handlers set. The interpreter
        /// then replaces _interpreter for later calls. Returns true when the run did not complete
        /// synchronously, meaning it continues in the background.
        /// </summary>
        public bool BeginInvoke(IPsScriptInterpreter interpreter, bool ignoreErrors = false)
        {
            if (string.IsNullOrEmpty(Code))
            {
                throw new AppLauncherException(new ArgumentNullException(NO_SCRIPT_ERROR_MSG));
            }
            if (!interpreter.CanRunAsynchronous())
            {
                throw new AppLauncherException(new ArgumentException(NO_HANDLERS_ERROR_MSG));
            }
            _interpreter = interpreter;
            try
            {
                return _interpreter.BeginInvoke(Code, ignoreErrors);
            }
            catch (PsScriptExecutionException ex)
            {
                string callerMethodName = new StackTrace().GetFrame(1).GetMethod().Name;
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(string.Format("PowershellScript.BeginInvoke called from {0}. Error: {1}", callerMethodName, ex.Message), THIS_MODULE, 1);
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(ex, THIS_MODULE, 1);
                throw;
            }
        }

        /// <summary>
        /// Installs the three handlers on the current interpreter, creating one if the field is
        /// null, and then delegates. If any handler is null, the other overload throws, because
        /// CanRunAsynchronous checks all three.
        /// </summary>
        public bool BeginInvoke(PsScriptInterpreterOutputHandler outputHandler,
                                         PsScriptInterpreterEndInvokeHandler scriptEndHandler,
                                         PsScriptInterpreterErrorHandler scriptErrorHandler
                                         , bool ignoreErrors = false)
        {
            if (_interpreter == null)
            {
                _interpreter = new PsScriptInterpreter();
            }
            _interpreter.SetEndInvokeHandler(scriptEndHandler);
            _interpreter.SetErrorHandler(scriptErrorHandler);
            _interpreter.SetOutputHandler(outputHandler);
            return BeginInvoke(_interpreter, ignoreErrors);
        }

        /// <summary>
        /// Returns false only when no interpreter exists; otherwise it returns whatever the
        /// interpreter's stop reports.
        /// </summary>
        public bool StopBeginInvoke()
        {
            bool retVal = false;
            if (_interpreter != null)
            {
                retVal = _interpreter.StopBeginInvoke();
            }
            return retVal;
        }

        /// <summary>
        /// Unlike the other entry points, empty Code throws a bare ArgumentNullException whose
        /// parameter name carries the message. The last output object must be exactly of type T, or
        /// PsScriptInvalidReturnTypeException passes straight through; no output gives default(T).
        /// </summary>
        public T Eval<T>()
        {
            if (string.IsNullOrEmpty(GetCode()))
            {
                throw new ArgumentNullException(NO_SCRIPT_ERROR_MSG);
            }
            try
            {
               return _interpreter.Eval<T>(GetCode(), false);
            }
            catch (PsScriptExecutionException ex)
            {
                string callerMethodName = new StackTrace().GetFrame(1).GetMethod().Name;
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(string.Format("PowershellScript.EvalStr called from {0}. {1}", callerMethodName,ex.Message), THIS_MODULE, 1);
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(ex, THIS_MODULE, 1);
                throw;
            }
        }

        #region IEquatable - Equals

        /// <summary>
        /// Value equality over Language, TargetOs and Code; the interpreter and its queued library
        /// code play no part.
        /// </summary>
        public bool Equals(PowershellScript other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return Equals(other.Language, Language) &&
                   Equals(other.TargetOs, TargetOs) &&
                   Equals(other.Code, Code);
        }
        public override bool Equals(object obj)
        {
            // The runtime type must match exactly, so an instance of a derived type never compares
            // equal here.
            if (obj == null || obj.GetType() != typeof(PowershellScript))
                return false;

            var other = obj as PowershellScript;
            return other != null && Equals(other);
        }
        /// <summary>
        /// Two nulls are equal, and a null left side against a non-null right side is unequal; a
        /// null right side is handled by Equals.
        /// </summary>
        public static bool operator ==(PowershellScript p1, PowershellScript p2)
        {
            if (ReferenceEquals(p1, p2))
                return true;

            if (ReferenceEquals(p1, null))
                return false; 

            return p1.Equals(p2);
        }

        public static bool operator !=(PowershellScript p1, PowershellScript p2)
        {
            return (!(p1==p2));
        }

        /// <summary>
        /// Mixes the same three fields that Equals compares, using multiplier 397. unchecked lets
        /// the multiplication wrap instead of overflowing, and a null Code contributes 0.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int result = (Language.GetHashCode() * 397) ^ TargetOs.GetHashCode();
                result = (result*397) ^ (Code != null ? Code.GetHashCode() : 0);
                return result;
            }
        }        
        #endregion IEquatable - Equals
    }
}
