/*
 * Exception for a script result whose type differs from the one requested; each constructor logs
 * the type name and message under "PsScript", and the two-argument one also reads the inner
 * exception's message, so it needs a non-null inner exception.
 */
using System;

namespace Intel.PVT.ApplicationModel.Script.Exceptions
{
	public class PsScriptInvalidReturnTypeException : ApplicationException
	{
		private const string THIS_MODULE = "PsScript";
		public PsScriptInvalidReturnTypeException(string message)
			: base(message)
		{
			Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(this.GetType().Name + message, THIS_MODULE, 1);
		}

		public PsScriptInvalidReturnTypeException(string message, Exception innerException)
			: base(message, innerException)
		{
			Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(
                 string.Format("{0}: {1}, InnerExcept Message: {2}", this.GetType().Name, message, innerException.Message), THIS_MODULE, 1);
		}
	}
}
