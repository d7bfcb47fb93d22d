using System;
using Amazon.ZalraLor.Config.ConsoleLogger;

namespace Ec2ConfigLibrary.Utils
{
    public static class ExceptionHandlerHelper
    {
        /// <summary>
        /// Logs the exception after the prefix. Does not rethrow; callers that must, do.
        /// </summary>
        public static void CheckExceptionAndLog(Exception ex, string prefix)
        {
            LogWriter.Instance().WriteToLog(prefix + ex);
        }
    }
}
