// STAND-IN for Microsoft.Practices.EnterpriseLibrary.Logging.Logger (Enterprise Library Logging),
// which no package registry serves. Only the two Write overloads the library calls are here; each
// entry goes on to System.Diagnostics.Trace as one line carrying its category and priority.
using System.Diagnostics;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    /// <summary>
    /// Writes log entries to the trace listeners of the process.
    /// </summary>
    public static class Logger
    {
        private const string DEFAULT_CATEGORY = "General";
        private const int DEFAULT_PRIORITY = -1;

        public static void Write(object message)
        {
            Write(message, DEFAULT_CATEGORY, DEFAULT_PRIORITY);
        }

        public static void Write(object message, string category, int priority)
        {
            Trace.WriteLine(string.Format("[{0}] {1}", priority, message), category);
        }
    }
}
