using System;
using Amazon.ZalraLor.Config.Contracts;

namespace Amazon.ZalraLor.Config.Tools.Execute
{
    public class ExceptionLoggingExecutor
    {
        private readonly ILogger log;

        public ExceptionLoggingExecutor(ILogger log)
        {
            this.log = log;
        }

        /// <summary>
        /// Runs a task, logging exceptions if they occur and then rethrowing
        /// </summary>
        public void TryExecuteWithRethrow(Action f)
        {
            // Wrapped as a Func returning null so both overloads share one logging path.
            TryExecuteWithRethrow<object>(() =>
            {
                f();
                return null;
            });
        }

        /// <summary>
        /// Runs a task, logging exceptions if they occur and then rethrowing
        /// </summary>
        public T TryExecuteWithRethrow<T>(Func<T> f)
        {
            try
            {
                return f();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Runs a task, catching exceptions
        /// </summary>
        public bool TryExecute(Action f)
        {
            // Returns true on success and false after logging a failure.
            return TryExecute(() =>
            {
                f();
                return true;
            }, false);
        }

        /// <summary>
        /// Runs a task, catching exceptions and returning the passed in value if an error occurs
        /// </summary>
        public T TryExecute<T>(Func<T> f, T resultOnError)
        {
            try
            {
                return f();
            }
            catch (Exception ex)
            {
                // Every exception type is caught; the message and exception are logged as an
                // error.
                log.Error(ex.Message, ex);
                return resultOnError;
            }
        }
    }
}
