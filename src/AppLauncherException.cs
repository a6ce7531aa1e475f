/*
 * Logs a message through the Enterprise Library logger as soon as the exception is constructed, so
 * every creation is logged whether or not it is later caught. Each entry carries the module name
 * and priority held in the two constants.
 */
using System;

namespace Intel.PVT.ApplicationModel
{
    public class AppLauncherException : System.ApplicationException
    {

        #region Private properties

        private const string THIS_MODULE = "AppLauncher";
        private const int LOG_PRIORITY = 1;

        #endregion

        #region Constructors

        /// <summary>
        /// Log the message
        /// </summary>
        /// <param name="msg"></param>
        public AppLauncherException(string msg) : base(msg)
        {
            // Frame 0 is this constructor, so frame 1 is the method that created the exception,
            // and its name is added to the logged text.
            string method = new System.Diagnostics.StackTrace().GetFrame(1).GetMethod().Name;
            Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(
                msg + ".  Called from " + method, THIS_MODULE, LOG_PRIORITY);
        }

        /// <summary>
        /// Log the message
        /// </summary>
        /// <param name="ex"></param>
        public AppLauncherException(Exception ex) : base(ex.Message, ex)
        {
            // The wrapped exception's message becomes this exception's message and the original is
            // kept as the inner exception. The log line names the wrapped exception's type and the
            // creating method.
            string method = new System.Diagnostics.StackTrace().GetFrame(1).GetMethod().Name;
            Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(
                string.Format("{0} in {1}.  {2}", ex.GetType().Name, method, ex.Message), THIS_MODULE, LOG_PRIORITY);
        }


        #endregion
    }
}
