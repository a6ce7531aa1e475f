using System;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Intel.PVT.Common.Exceptions
{
    /// <summary>
    /// Base of the library's own errors. Each one is logged under its module when it is created.
    /// </summary>
    public class ConformanceEngineException : ApplicationException
    {
        private const int LOG_PRIORITY = 1;

        public ConformanceEngineException(string message, string module, Exception innerException = null)
            : base(message, innerException)
        {
            Logger.Write(message, module, LOG_PRIORITY);
        }
    }

    /// <summary>
    /// An XML text or file that cannot be read as the expected type.
    /// </summary>
    public class XmlSerializeException : ConformanceEngineException
    {
        private const string THIS_MODULE = "Serializeable";

        public XmlSerializeException(string message, Exception innerException)
            : base(message, THIS_MODULE, innerException)
        {
        }
    }

    public class ImportExportException : ConformanceEngineException
    {
        public ImportExportException(string message, string module)
            : base(message, module)
        {
        }
    }

    /// <summary>
    /// A fact about the system, such as a shutdown time or a result value, that cannot be found.
    /// </summary>
    public class DetectionException : ConformanceEngineException
    {
        private const string THIS_MODULE = "Detection";

        public DetectionException(string message)
            : base(message, THIS_MODULE)
        {
        }
    }

    public class InvalidPathException : ConformanceEngineException
    {
        private const string THIS_MODULE = "Path";

        public InvalidPathException(string message)
            : base(message, THIS_MODULE)
        {
        }
    }
}
