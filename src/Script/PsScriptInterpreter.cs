/*
 * Wraps one long-lived PowerShell object whose command list acts as a script library. SetScriptLib
 * and AddScript append to that list; each synchronous Eval or Invoke copies it into a fresh
 * PowerShell, appends the caller's script, runs it and disposes the copy, so the library runs
 * first every time while the original list stays unchanged. BeginInvoke instead runs on the
 * long-lived object itself: it snapshots the list, appends the script and restores the snapshot
 * when the run completes, fails or is stopped. Output, error and end-of-run events go to three
 * handlers, with defaults filled in for any that are unset.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;
using System.Text;
using Intel.PVT.ApplicationModel.Script.Exceptions;

namespace Intel.PVT.ApplicationModel.Script
{
    public class PsScriptInterpreter : IDisposable, IPsScriptInterpreter
    {
        private const string THIS_MODULE = "PowershellScriptInterpreter.cs";

        /// <summary>
        /// Long-lived instance whose Commands hold the queued library and, during an asynchronous
        /// run, the running script too; it is null after Dispose.
        /// </summary>
        private PowerShell _powershell;
        /// <summary>
        /// Command list saved by BeginInvoke before the script is appended; it is non-null only
        /// while a run is outstanding.
        /// </summary>
        PSCommand _powershellSavedCommands;
        /// <summary>
        /// Filled by the default output handler; for example, outputs a and b give ";a;b".
        /// </summary>
        private StringBuilder _asyncResults;
        private IAsyncResult _asyncResult;
        private string _scriptLibCode;
        private string _addedScriptCode;

        private PsScriptInterpreterOutputHandler _outputHandler;
        private PsScriptInterpreterEndInvokeHandler _endInvokeHandler;
        private PsScriptInterpreterErrorHandler _errorHandler;

        /// <summary>
        /// The event callbacks read handlers through these guarded getters, so a callback raises
        /// PsScriptException if its handler is null at that moment.
        /// </summary>
        private PsScriptInterpreterOutputHandler OutputHandler
        {
            get
            {
                if(_outputHandler == null)
                {
                    throw new PsScriptException("_outputHandler not set.");
                }
                return _outputHandler;
            }
        }

        private PsScriptInterpreterEndInvokeHandler EndInvokeHandler 
        {
            get
            {
                if(_endInvokeHandler == null)
                {
                    throw new PsScriptException("_endInvokeHandler not set.");
                }
                return _endInvokeHandler;
            }
        }

        private PsScriptInterpreterErrorHandler ErrorHandler
        {
            get
            {
                if(_errorHandler == null)
                {
                    throw new PsScriptException("_errorHandler not set.");
                }
                return _errorHandler;
            }
        }

        public PsScriptInterpreter()
        {
            _powershell = PowerShell.Create();
        }
        ~PsScriptInterpreter()
        {
            Dispose();
        }
        /// <summary>
        /// Creates the builder on first use and prefixes each output line with ";".
        /// </summary>
        private void DefaultOutputHandler(string data)
        {
            if (_asyncResults == null)
            {
                _asyncResults = new StringBuilder();
            }
            _asyncResults.Append(";" + data);
        }

        /// <summary>
        /// A failure that carries an error record is wrapped and thrown on the thread raising the
        /// state event. Success, or a failure without a record, is only logged.
        /// </summary>
        private static void DefaultEndInvokeHandler(bool success, PsScriptExecutionException ex)
        {
            if(ex != null)
            {
                throw new PsScriptException(ex);
            }
            Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write("DefaultEndResult::" + success + ", no errors.", THIS_MODULE, 3);
        }

        /// <summary>
        /// Throws each error record as soon as the error stream reports it.
        /// </summary>
        private static void DefaultErrorHandler(PsScriptExecutionException ex)
        {
            throw ex;
        }

        /// <summary>
        /// A second call does nothing, because the field is already null.
        /// </summary>
        public void Dispose()
        {
            if (_powershell != null)
            {
                _powershell.Dispose();
            }
            _powershell = null;
        }

        public void SetOutputHandler(PsScriptInterpreterOutputHandler value)
        {
            _outputHandler = value;
        }

        public void SetEndInvokeHandler(PsScriptInterpreterEndInvokeHandler value)
        {
            _endInvokeHandler = value;
        }

        public void SetErrorHandler(PsScriptInterpreterErrorHandler value)
        {
            _errorHandler = value;
        }

        /// <summary>
        /// PowershellScript's BeginInvoke(IPsScriptInterpreter, ...) refuses to start unless this
        /// is true.
        /// </summary>
        public bool CanRunAsynchronous()
        {
            return ((_outputHandler!=null) && (_endInvokeHandler!=null)&&(_errorHandler!=null));
        }

        /// <summary>
        /// Null or empty code throws. Otherwise the script is appended, so two calls queue both
        /// libraries ahead of every later script.
        /// </summary>
        public void SetScriptLib(string scriptLibCode)
        {
            if(string.IsNullOrEmpty(scriptLibCode))
            {
                throw new PsScriptException("AddScript error.  Null or empty script code.");
            }
            _scriptLibCode = scriptLibCode;
            _powershell.AddScript(_scriptLibCode);
        }

        /// <summary>
        /// A missing file throws PsScriptException; otherwise the file's text goes through the
        /// string overload, which also rejects an empty file.
        /// </summary>
        public void SetScriptLib(FileInfo scriptLibPath)
        {
            if(!scriptLibPath.Exists)
            {
                throw new PsScriptException("AddScript error.  Invalid script file.");
            }
            string code = System.IO.File.ReadAllText(scriptLibPath.FullName);
            SetScriptLib(code);
        }

        /// <summary>
        /// Queues the script on the shared command list just as SetScriptLib does, but without the
        /// empty check.
        /// </summary>
        public void AddScript(string scriptCode)
        {
            _addedScriptCode = scriptCode;
            _powershell.AddScript(_addedScriptCode);
        }

        /// <summary>
        /// true starts from an empty PowerShell and drops the queued library; false copies the
        /// command list onto a new PowerShell and then disposes the old one, so the library
        /// survives.
        /// </summary>
        public void Reset(bool reCreate = false)
        {
            if (reCreate)
            {
                _powershell.Dispose();
                _powershell = PowerShell.Create();
            }
            else
            {
                // The copy must be made before the old instance is disposed, because the copy
                // reads its Commands.
                PowerShell previous = _powershell;
                _powershell = DuplicatePowershellState(previous);
                previous.Dispose();
            }
        }

        /// <summary>
        /// Throws only when error records exist and either errors are not ignored or there is no
        /// output. For example, 2 errors with 3 results and ignoreErrors true pass, while the same
        /// run with ignoreErrors false throws. Every record is logged first, and the first record
        /// becomes the exception.
        /// </summary>
        static void CheckForErrors(PowerShell ps, bool ignoreErrors, Collection<PSObject> res)
        {
            if (ps.Streams.Error.Count > 0)
            {
                if (!ignoreErrors || res.Count == 0)
                {
                    foreach (var err in ps.Streams.Error)
                    {
                        string ex = (err.Exception != null) ? GetExceptionProgeny(err.Exception) : "Unknown exception.";
                        string where = (err.InvocationInfo != null) ? err.InvocationInfo.PositionMessage : "Unknown error";
                        Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(string.Format("{0}.  {1}", ex, where),
                                                                                   THIS_MODULE, 1);
                    }
                    throw new PsScriptExecutionException(ps.Streams.Error[0]);
                }
            }
        }
        /// <summary>
        /// Builds a dotted chain of type names down the inner exceptions; for example, a
        /// RuntimeException wrapping an IOException gives "RuntimeException.IOException".
        /// </summary>
        private static string GetExceptionProgeny(Exception ex)
        {
            if (ex == null)
            {
                return string.Empty;
            }
            string retVal = ex.GetType().Name;
            if (ex.InnerException != null)
            {
                retVal = retVal + "." + GetExceptionProgeny(ex.InnerException);
            }
            return retVal;
        }

        /// <summary>
        /// Requires an exact runtime type match with no conversion, so an Int32 output requested as
        /// Int64 throws.
        /// </summary>
        private static T GetPsValue<T>(PSObject obj)
        {
            T retVal;
            if (obj.BaseObject.GetType() == typeof(T))
            {
                retVal = (T)obj.BaseObject;
            }
            else
            {
                throw new PsScriptInvalidReturnTypeException(
                    string.Format("Script expected return type ({0} differs from type returned by script ({1}.",
                                  typeof (T).Name, obj.BaseObject.GetType().Name) + "::PowershellScriptInterpreter.cs");
            }
            return retVal;
        }

        /// <summary>
        /// Returns the last output object, not the first, so earlier outputs from the library or
        /// the script are dropped; no output gives default(T), such as null for string.
        /// </summary>
        public T Eval<T>(string scriptText, bool ignoreErrors = false)
        {
            try
            {
                using PowerShell psEval = DuplicatePowershellState(_powershell);
                // psEval is disposed when the try block exits, after the value is extracted; it
                // starts with a copy of the library commands, and the script is appended after
                // them.
                psEval.AddScript(scriptText);
                Collection<PSObject> res = psEval.Invoke();
                CheckForErrors(psEval, ignoreErrors, res);
                if (res.Count == 0)
                {
                   return default(T);
                }
                return GetPsValue<T>(res[res.Count - 1]);
            }
            catch (PsScriptInvalidReturnTypeException ex)
            {
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(ex.Message, THIS_MODULE, 1);
                throw;
            }
            catch(PsScriptExecutionException ex)
            {
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(ex, THIS_MODULE, 1);
                throw;
            }
        }

        /// <summary>
        /// Run failures never escape: an execution error becomes "PsScriptExecutionException: "
        /// plus the script's message, and any other exception becomes its type name and message.
        /// Several output objects are joined with one line break after each.
        /// </summary>
        public string Invoke(string scriptText, string separator)
        {
            string retVal;
            try
            {
                Collection<PSObject> res = Invoke(scriptText, false);
                if (res.Count == 0)
                {
                    retVal = string.Empty;
                }
                else if (res.Count == 1)
                {
                    retVal = res[0].ToString();
                }
                else
                {
                    var sb = new StringBuilder();
                    foreach (var v in res)
                    {
                        sb.AppendLine(v.ToString());
                    }
                    retVal = sb.ToString();
                }
            }
            catch (PsScriptExecutionException ex)
            {
                retVal = ex.GetType().Name + ": " + ex.ScriptErrorMessage;
            }
            catch (Exception ex)
            {
                retVal = ex.GetType().Name + ": " + ex.Message;
            }
            return retVal;
        }

        /// <summary>
        /// Runs on a disposable copy, so nothing done here changes the shared command list.
        /// </summary>
        public Collection<PSObject> Invoke(string scriptText, bool ignoreErrors = false)
        {
            try
            {
                using PowerShell psEval = DuplicatePowershellState(_powershell);
                psEval.AddScript(scriptText);
                Collection<PSObject> res = psEval.Invoke();
                CheckForErrors(psEval, ignoreErrors, res);
                return res;
            }
            catch(PsScriptExecutionException ex)
            {
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(ex, THIS_MODULE, 1);
                throw;
            }
        }

        /// <summary>
        /// Handlers that are still unset get defaults, and a disposed instance gets a new, empty
        /// PowerShell without the earlier library. Returns true when the run did not complete
        /// synchronously.
        /// </summary>
        public bool BeginInvoke(string scriptText, bool ignoreErrors = false)
        {
            if (_outputHandler == null)
            {
                SetOutputHandler(DefaultOutputHandler);
            }

            if (_endInvokeHandler == null)
            {
                SetEndInvokeHandler(DefaultEndInvokeHandler);
            }

            if (_errorHandler == null)
            {
                SetErrorHandler(DefaultErrorHandler);
            }

            if (_powershell == null)
            {
                _powershell = PowerShell.Create();
            }
            
            // The snapshot is taken before the script is appended, so restoring it leaves only the
            // library.
            SavePowershellState();

            _powershell.AddScript(scriptText);
            var outputCollection = new PSDataCollection<PSObject>();
            outputCollection.DataAdded += OutputDataAdded;
            // Removing before adding keeps a single subscription when BeginInvoke is called again
            // on the same PowerShell object.
            _powershell.InvocationStateChanged -= PowershellInvocationStateChanged;
            _powershell.InvocationStateChanged += PowershellInvocationStateChanged;
            _powershell.Streams.Error.DataAdded -= ErrorDataAdded;
            _powershell.Streams.Error.DataAdded += ErrorDataAdded;
            // No input is supplied, and every output object lands in outputCollection and triggers
            // OutputDataAdded.
            _asyncResult = _powershell.BeginInvoke<PSObject, PSObject>(null, outputCollection);
            return !_asyncResult.CompletedSynchronously;
        }

        /// <summary>
        /// ReadAll drains the collection, so each object reaches the handler once even though the
        /// event fires for each item.
        /// </summary>
        private void OutputDataAdded(object sender, DataAddedEventArgs e)
        {
            var psObjects = sender as PSDataCollection<PSObject>;
            if (!(sender is PSDataCollection<PSObject>))
            {
                throw new PsScriptException("OutputDataAdded, unable to get PSDataCollection<PSObject>.");
            }
            foreach (var v in psObjects.ReadAll())
            {
                OutputHandler(v.ToString());
            }
        }

        /// <summary>
        /// Each drained error record is wrapped and handed to the error handler; the default
        /// handler throws it.
        /// </summary>
        private void ErrorDataAdded(object sender, DataAddedEventArgs e)
        {
            var errorCollection = sender as PSDataCollection<ErrorRecord>;
            if (!(sender is PSDataCollection<ErrorRecord>))
            {
                throw new PsScriptException("ErrorDataAdded, unable to get PSDataCollection<ErrorRecord>.");
            }

            foreach (var errorRecord in errorCollection.ReadAll())
            {
                var errorException = new PsScriptExecutionException(errorRecord);
                ErrorHandler(errorException);
            }
        }

        /// <summary>
        /// Only Completed and Failed trigger the end handler, and both restore the command list
        /// first, so the handler sees the library-only list; other states are only logged.
        /// </summary>
        private void PowershellInvocationStateChanged(object sender, PSInvocationStateChangedEventArgs e)
        {
            if(e == null)
            {
                throw new PsScriptException("Powershell_InvocationStateChanged: null");
            }
            Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write("Powershell_InvocationStateChanged: state: " + e.InvocationStateInfo.State, THIS_MODULE, 3);
            if (e.InvocationStateInfo.State == PSInvocationState.Completed)
            {
                RestorePowershellState();
                EndInvokeHandler(true, null);
            }
            else if (e.InvocationStateInfo.State == PSInvocationState.Failed)
            {
                PsScriptExecutionException psScriptExecutionException = null;
                var ps = sender as PowerShell;
                if(ps == null)
                {
                    throw new PsScriptException("PowershellInvocationStateChanged, unable to get PowerShell.");
                }
                // When error records remain in the stream, the first one is passed on; otherwise
                // the end handler receives null.
                if (ps.Streams.Error.Count > 0)
                {
                    psScriptExecutionException = new PsScriptExecutionException(ps.Streams.Error[0]);
                }
                RestorePowershellState();
                EndInvokeHandler(false, psScriptExecutionException);
            }
        }

        /// <summary>
        /// Stop halts the pipeline before the command list is restored. Exceptions other than
        /// PsScriptExecutionException pass through without this log entry.
        /// </summary>
        public bool StopBeginInvoke()
        {
            try
            {
                _powershell.Stop();
                RestorePowershellState();
                return true;
            }
            catch(PsScriptExecutionException ex)
            {
                string callerMethodName = new System.Diagnostics.StackTrace().GetFrame(1).GetMethod().Name;
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(
                    string.Format("StopBeginInvoke error: {0}.  Called from {1}", ex.Message, callerMethodName), THIS_MODULE, 1);
                throw;
            }
        }

        private void SavePowershellState()
        {
             // A clone, so that appending the script to _powershell does not also change the
             // snapshot.
             _powershellSavedCommands = _powershell.Commands.Clone();
        }

        /// <summary>
        /// Assigning the snapshot back drops the appended script. Clearing the field turns a second
        /// restore, such as one after Stop followed by the state event, into a no-op.
        /// </summary>
        private void RestorePowershellState()
        {
            if (_powershellSavedCommands != null)
            {
                _powershell.Commands = _powershellSavedCommands;
                _powershellSavedCommands = null;
            }
        }

        /// <summary>
        /// Only the command list is copied; event subscriptions and other state of the source are
        /// not carried over.
        /// </summary>
        private static PowerShell DuplicatePowershellState(PowerShell psSrc)
        {
           var psDest = PowerShell.Create();
           psDest.Commands = psSrc.Commands.Clone();
           return psDest;
        }
    }
}
