/*
 * Defines the library's exceptions and a helper that formats any exception as text. The two
 * specialized SimplDeploy exceptions derive from SimplDeployException, so one catch of that type
 * takes them as well. The null-or-empty argument exception derives from ArgumentException instead,
 * and that catch does not take it.
 */
using System;

namespace SimplDeploy.Exceptions
{
    public class SimplDeployException : Exception
    {
        public SimplDeployException(string message) : base(message)
        {
        }

        public SimplDeployException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class ProductBuildAbortedException : SimplDeployException
    {
        public ProductBuildAbortedException(string message) : base(message)
        {
        }
    }

    public class SimplDeployPackageTemplateMayCorruptedException : SimplDeployException
    {
        public SimplDeployPackageTemplateMayCorruptedException(string message) : base(message)
        {
        }

        public SimplDeployPackageTemplateMayCorruptedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The message is fixed and only the parameter name varies, so callers can tell cases apart
    /// only by paramName.
    /// </summary>
    public class ArgumentSuccessorOrFieldIsNullOrEmptyException : ArgumentException
    {
        public ArgumentSuccessorOrFieldIsNullOrEmptyException(string paramName)
            : base("The argument, its successor or field is null or empty", paramName)
        {
        }
    }

    public static class ExceptionExtensions
    {
        /// <summary>
        /// The type, message and stack trace of the exception and of each inner exception
        /// </summary>
        public static string GetFullTechnicalExceptionMessage(this Exception exception)
        {
            // Exception.ToString already includes the inner exceptions, so no loop over
            // InnerException is needed here.
            return exception.ToString();
        }
    }
}
