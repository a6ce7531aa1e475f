/*
 * Application exception for script failures that writes a log entry in the "PsScript" category as
 * soon as it is built. Both public constructors look up the method that constructed the exception
 * (stack frame 1, one above the constructor) and put its name into the logged text.
 */
using System;
using System.Diagnostics;
using System.Management.Automation;

namespace Intel.PVT.ApplicationModel.Script.Exceptions
{
    public class PsScriptException : ApplicationException
    {
        private const string THIS_MODULE = "PsScript";
        private PsScriptException() { }
        public PsScriptException(string inMsg)
            : base(inMsg)
        {
            string callerMethodName = new StackTrace().GetFrame(1).GetMethod().Name;
            Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(inMsg + "Called from " + callerMethodName, THIS_MODULE, 1);
        }

        public PsScriptException(Exception innerEx)
            : base(innerEx != null ? innerEx.Message : null, innerEx)
        {
            string callerMethodName = new StackTrace().GetFrame(1).GetMethod().Name;
            Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(string.Format("{0} error in {1}.  {2}.", innerEx.GetType().Name, callerMethodName, innerEx.Message), THIS_MODULE, 1);
        }      
    }
}
