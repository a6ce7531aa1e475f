#region ReSharper Warnings
//ReSharper disable LocalizableElement
#endregion ReSharper Warnings
using System;
using System.Management.Automation;

namespace Intel.PVT.ApplicationModel.Script.Exceptions
{
    /// <summary>
    /// Flattens one PowerShell ErrorRecord into plain properties that say what failed and where in
    /// the script it failed.
    /// </summary>
    public class PsScriptExecutionException : ApplicationException, IScriptExecutionException
    {
        public string ScriptErrorMessage { get; private set; }
        public string ScriptErrorType { get; private set; }
        public string ScriptLine { get; private set; }
        public uint ScriptLineNum { get; private set; }
        public uint ScriptCol { get; private set; }
        public string CategoryInfo { get; private set; }
        private PsScriptExecutionException() {}
        /// <summary>
        /// err, its Exception and its CategoryInfo are all read, so none of them may be null; the
        /// base message is the script exception's own message.
        /// </summary>
        public PsScriptExecutionException(ErrorRecord err) : base(err.Exception.Message)
        {
            // Without invocation info, the line number, column and line text keep their defaults
            // of 0, 0 and null.
            if (err.InvocationInfo != null)
            {
                ScriptCol = (uint)err.InvocationInfo.OffsetInLine;
                ScriptLineNum = (uint)err.InvocationInfo.ScriptLineNumber;
                ScriptLine = err.InvocationInfo.Line;
            }
            ScriptErrorType = err.CategoryInfo.Reason;
            ScriptErrorMessage = err.Exception.Message;
            // Category and reason are joined by "::"; for example, InvalidOperation and
            // RuntimeException give "InvalidOperation::RuntimeException".
            CategoryInfo = err.CategoryInfo.Category + "::" + err.CategoryInfo.Reason;
        }
        /// <summary>
        /// Renders as Type(line, col) followed by tab-indented Category, Script and Message lines.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}({1}, {2})\n\tCategory: {3}\n\tScript: {4}\n\tMessage: {5}",
                 ScriptErrorType, ScriptLineNum, ScriptCol ,CategoryInfo, ScriptLine, ScriptErrorMessage);
        }
    }
}
