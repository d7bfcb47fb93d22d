namespace Amazon.ZalraLor.Config.Retry
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    using Impl;

    #endregion

    /// <summary>
    ///     Represents utility methods to retry.
    /// </summary>
    public static class Retryable
    {
        #region Constants

        /// <summary>
        ///     Represents the timeout in millisecond for the retries
        /// </summary>
        private const int DefaultTimeoutMilliseconds = 15000;

        /// <summary>
        ///     Represents the initial delay in millisecond between the retries
        /// </summary>
        private const int DefaultInitialRetryDelayMilliseconds = 100;

        /// <summary>
        ///     Represents the max delay in millisecond between the retries
        /// </summary>
        private const int MaxDelayMilliseconds = 15000;

        /// <summary>
        ///     Represents the upper limit in millisecond for the jitter to add when calculating next
        ///     delay
        /// </summary>
        public const int UpperLimitJitterMilliSeconds = 3000;

        /// <summary>
        ///     Represents the lower limit in millisecond for the jitter to add when calculating next
        ///     delay
        /// </summary>
        public const int LowerLimitJitterMilliSeconds = 1000;

        #endregion

        #region Static Fields

        /// <summary>
        ///     Represents exception names which will be honored by default if Retry method is
        ///     used.
        /// </summary>
        private static readonly HashSet<string> DefaultExceptionsToRetryOn = new HashSet<string>
            {
                @"WebServiceException", @"WebException", @"AmazonServiceException", @"HttpException"
            };

        /// <summary>
        ///     Represents the trace logger for this class.
        /// </summary>
#pragma warning disable 169
        private static readonly Contracts.ILogger Log = LogFactory.GetLogger(typeof(Retryable));
#pragma warning restore 169

        #endregion

        /// <summary>
        ///     Wraps the specified function.
        /// </summary>
        /// <typeparam name="T">Type defining the instance to be returned.</typeparam>
        /// <param name="func">The function.</param>
        /// <returns>The wrapped function.</returns>
        public static Func<T> Wrap<T>(this Func<T> func)
        {
            // Returns the same delegate after the null check; no retry behaviour is added.
            Guard.AgainstNull(func, "func");
            return func;
        }

        /// <summary>
        ///     Wraps the specified action.
        /// </summary>
        /// <param name="action">The function.</param>
        /// <returns>The wrapped function.</returns>
        public static Action Wrap(this Action action)
        {
            // Returns the same delegate after the null check; no retry behaviour is added.
            Guard.AgainstNull(action, "action");
            return action;
        }

        /// <summary>
        ///     Wraps a function with exponential retry re-attempts the function in given time interval.
        /// </summary>
        /// <typeparam name="T"> Type defining the instance to be returned.</typeparam>
        /// <param name="func">The executable function being wrapped within to retry.</param>
        /// <param name="timeoutMilliseconds">Defines maximum time to wait between retry attempts in milliseconds.</param>
        /// <param name="initialRetryMilliseconds">Defines minimum time to wait between retry attempts in milliseconds.</param>
        /// <param name="exceptionsToRetryOn">
        ///     Define exception names to retry on. If passed value is <null> or empty, will retry
        ///     on a generic System.Collection.Exception
        /// </param>
        /// <returns>The object being returned from function passed in the system retry has succeessfully timed out.</returns>
        /// <exception cref="System.ArgumentNullException">
        ///     when the passed function is null,
        ///     or passed timeoutMilliseconds is null,
        ///     or minimum retry interval is nul
        /// </exception>
        /// <exception cref="System.ArgumentException">
        ///     when timeoutMilliseconds is greater than 0,
        ///     or transactionRetryMilliseconds is greater than 0
        /// </exception>
        public static Func<T> WithExponentialRetry<T>(
            this Func<T> func,
            int timeoutMilliseconds,
            int initialRetryMilliseconds,
            HashSet<string> exceptionsToRetryOn)
        {
            Guard.AgainstNull(func);
            // Zero or negative values are rejected before the wrapper is built, not when it runs.
            Guard.AgainstTrue(timeoutMilliseconds <= 0, "timeoutMilliseconds must be positive");
            Guard.AgainstTrue(initialRetryMilliseconds <= 0, "initialRetryMilliseconds must be positive");

            // Names compare case-insensitively, so "webexception" matches WebException.
            var applicableRetryableExceptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The default names are added only alongside caller-supplied names. A null or empty
            // argument leaves the set empty, which means retry on anything.
            if (exceptionsToRetryOn != null && exceptionsToRetryOn.Any())
            {
                applicableRetryableExceptions.UnionWith(exceptionsToRetryOn);
                applicableRetryableExceptions.UnionWith(DefaultExceptionsToRetryOn);
            }

            // Validation runs once here. The deadline, delay and jitter are recreated on each
            // invocation of the returned function, so each call gets its own full timeout.
            return
                () =>
                    {
                        var start = DateTime.UtcNow;
                        var checkInterval = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                        var maxTimeAllowed = start + checkInterval;
                        var nextDelayMilliSeconds = initialRetryMilliseconds;
                        // Seeding from the current millisecond (0 to 999) means wrappers started
                        // in the same millisecond get identical jitter sequences.
                        var jitter = new Random(DateTime.Now.TimeOfDay.Milliseconds);

                        while (true)
                        {
                            try
                            {
                                return func();
                            }
                            catch (Exception exc)
                            {
                                // Is timeout exceeded
                                if (maxTimeAllowed < DateTime.UtcNow)
                                {
                                    throw;
                                }

                                // If the applicable retryable exception list is populated, ensure that the exception type is in the
                                // exception list
                                if (applicableRetryableExceptions.Any() && (!applicableRetryableExceptions.Contains(exc.GetType().Name)))
                                {
                                    throw;
                                }
                                else
                                {
                                    // The exception causes our to retry, let's go ahead and log
                                    Log.Debug(exc.Message, exc);
                                }
                            }

                            // The sleep is the doubling delay plus 1000 to 2999 ms of jitter, and
                            // it is not capped by the time left. With the default 100 ms start,
                            // the first wait falls between 1100 and 3099 ms.
                            Thread.Sleep(GetNextDelayMilliSeconds(nextDelayMilliSeconds, maxTimeAllowed, jitter));
                            // The delay doubles per attempt up to 15000 ms: 100, 200, 400 and so
                            // on. Jitter is added on top, so one sleep can reach about 18000 ms.
                            nextDelayMilliSeconds = Math.Min(nextDelayMilliSeconds * 2, MaxDelayMilliseconds);
                        }
                    };
        }

        /// <summary>
        ///     Wraps a function with exponential retry re-attempts the function in given time interval.
        /// </summary>
        /// <typeparam name="T"> Type defining the instance to be returned.</typeparam>
        /// <param name="func">The executable function being wrapped within to retry.</param>
        /// <param name="timeoutMilliseconds">Defines maximum time to wait between retry attempts in milliseconds.</param>
        /// <param name="initialRetryMilliseconds">Defines minimum time to wait between retry attempts in milliseconds.</param>
        /// <returns>The object being returned from function passed in the system retry has succeessfully timed out.</returns>
        /// <exception cref="System.ArgumentNullException">
        ///     when the passed function is null, or passed timeoutMilliseconds is null, or minimum retry
        ///     interval is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">when timeoutMilliseconds is greater than 0.</exception>
        public static Func<T> WithExponentialRetry<T>(
            this Func<T> func,
            int timeoutMilliseconds,
            int initialRetryMilliseconds)
        {
            return func.WithExponentialRetry(timeoutMilliseconds, initialRetryMilliseconds, null);
        }

        /// <summary>
        ///     Wraps a function with exponential retry re-attempts the function in given time interval.
        /// </summary>
        /// <typeparam name="T"> Type defining the instance to be returned.</typeparam>
        /// <param name="func">The executable function being wrapped within to retry.</param>
        /// <param name="timeoutMilliseconds">Defines maximum time to wait between retry attempts in milliseconds.</param>
        /// <returns>The object being returned from function passed in the system retry has succeessfully timed out.</returns>
        /// <exception cref="System.ArgumentNullException">
        ///     when the passed function is null, or minimum retry
        ///     interval is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">when timeoutMilliseconds is greater than 0.</exception>
        public static Func<T> WithExponentialRetry<T>(this Func<T> func, int timeoutMilliseconds)
        {
            return func.WithExponentialRetry(timeoutMilliseconds, DefaultInitialRetryDelayMilliseconds, null);
        }

        /// <summary>
        ///     Wraps a function with exponential retry re-attempts the function with a standard backoff mechanism.
        /// </summary>
        /// <typeparam name="T"> Type defining the instance to be returned.</typeparam>
        /// <param name="func">The executable function being wrapped within to retry.</param>
        /// <returns>The object being returned from function passed in the system retry has succeessfully timed out.</returns>
        /// <exception cref="System.ArgumentNullException">when the passed function is null.</exception>
        public static Func<T> WithExponentialRetry<T>(this Func<T> func)
        {
            // Defaults: a 15000 ms timeout and a 100 ms initial delay, retrying on any exception.
            return func.WithExponentialRetry(DefaultTimeoutMilliseconds, DefaultInitialRetryDelayMilliseconds, null);
        }

        /// <summary>
        ///     Wraps an action with exponential retry re-attempts the action in given time interval.
        /// </summary>
        /// <param name="action">The executable action being wrapped within to retry.</param>
        /// <param name="timeoutMilliseconds">Defines maximum time to wait between retry attempts in milliseconds.</param>
        /// <param name="initialRetryMilliseconds">Defines minimum time to wait between retry attempts in milliseconds.</param>
        /// <param name="exceptionsToRetryOn">
        ///     Define exception names to retry on. If passed value is <null> or empty, will retry
        ///     on a generic System.Collection.Exception
        /// </param>
        /// <returns>The action will be returned once the retry timeout is completed.</returns>
        /// <exception cref="System.ArgumentNullException">
        ///     when the passed action is null, or passed timeoutMilliseconds is null,
        ///     or minimum retry interval is null 
        ///     or passed timeoutMilliseconds is null, or minimum retry
        ///     interval is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">when timeoutMilliseconds is greater than 0.</exception>
        public static Action WithExponentialRetry(
            this Action action,
            int timeoutMilliseconds,
            int initialRetryMilliseconds,
            HashSet<string> exceptionsToRetryOn)
        {
            Guard.AgainstNull(action);
            Guard.AgainstTrue(timeoutMilliseconds <= 0, "timeoutMilliseconds must be positive");
            Guard.AgainstTrue(initialRetryMilliseconds <= 0, "initialRetryMilliseconds must be positive");

            var applicableRetryableExceptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (exceptionsToRetryOn != null && exceptionsToRetryOn.Any())
            {
                applicableRetryableExceptions.UnionWith(exceptionsToRetryOn);
                applicableRetryableExceptions.UnionWith(DefaultExceptionsToRetryOn);
            }

            return
                () =>
                    {
                        // The deadline is measured from when the returned action is invoked, not
                        // from when it was wrapped.
                        var start = DateTime.UtcNow;
                        var checkInterval = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                        var maxTimeAllowed = start + checkInterval;
                        var nextDelayMilliSeconds = initialRetryMilliseconds;

                        while (true)
                        {
                            try
                            {
                                action();
                                return;
                            }
                            catch (Exception exc)
                            {
                                // Is timeout exceeded
                                if (maxTimeAllowed < DateTime.UtcNow)
                                {
                                    throw;
                                }

                                // If the applicable retryable exception list is populated, ensure that the exception type is in the
                                // exception list
                                if (applicableRetryableExceptions.Any() && (!applicableRetryableExceptions.Contains(exc.GetType().Name)))
                                {
                                    throw;
                                }
                                else
                                {
                                    // The exception causes our to retry, let's go ahead and log
                                    Log.Info(exc.Message, exc);
                                }
                            }

                            // Unlike the function overload, this sleep has no jitter and is
                            // clipped to the time remaining, never below 0. With 300 ms left and a
                            // 400 ms delay it sleeps 300 ms.
                            Thread.Sleep(Math.Max(0, Math.Min(nextDelayMilliSeconds, (int)(maxTimeAllowed - DateTime.UtcNow).TotalMilliseconds)));
                            nextDelayMilliSeconds = Math.Min(nextDelayMilliSeconds * 2, MaxDelayMilliseconds);
                        }
                    };
        }

        /// <summary>
        ///     Wraps an action with exponential retry re-attempts the action in given time interval.
        /// </summary>
        /// <param name="action">The executable action being wrapped within to retry.</param>
        /// <param name="timeoutMilliseconds">Defines maximum time to wait between retry attempts in milliseconds.</param>
        /// <param name="initialRetryMilliseconds">Defines minimum time to wait between retry attempts in milliseconds.</param>
        /// <returns>The action will be returned once the retry timeout is completed.</returns>
        /// <exception cref="System.ArgumentNullException">
        ///     when the passed action is null, or passed timeoutMilliseconds is null, or minimum retry
        ///     interval is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">when timeoutMilliseconds is greater than 0.</exception>
        public static Action WithExponentialRetry(this Action action, int timeoutMilliseconds, int initialRetryMilliseconds)
        {
            return action.WithExponentialRetry(timeoutMilliseconds, initialRetryMilliseconds, null);
        }

        /// <summary>
        ///     Wraps an action with exponential retry re-attempts the action in given time interval.
        /// </summary>
        /// <param name="action">The executable action being wrapped within to retry.</param>
        /// <param name="timeoutMilliseconds">Defines maximum time to wait between retry attempts in milliseconds.</param>
        /// <returns>The action will be returned once the retry timeout is completed.</returns>
        /// <exception cref="System.ArgumentNullException">
        ///     when the passed action is null, or passed timeoutMilliseconds is null,
        ///     or minimum retry interval is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">when timeoutMilliseconds is greater than 0.</exception>
        public static Action WithExponentialRetry(this Action action, int timeoutMilliseconds)
        {
            return action.WithExponentialRetry(timeoutMilliseconds, DefaultInitialRetryDelayMilliseconds, null);
        }

        /// <summary>
        ///     Wraps an action with exponential retry re-attempts the action with a standard backoff mechanism.
        /// </summary>
        /// <param name="action">The executable action being wrapped within to retry.</param>
        /// <returns>The action will be returned once the retry timeout is completed.</returns>
        /// <exception cref="System.ArgumentNullException">when the passed action is null.</exception>
        public static Action WithExponentialRetry(this Action action)
        {
            // Defaults: a 15000 ms timeout and a 100 ms initial delay, retrying on any exception.
            return action.WithExponentialRetry(DefaultTimeoutMilliseconds, DefaultInitialRetryDelayMilliseconds, null);
        }

        /// <summary>
        ///     Gets the next delay in milliseconds with jitter.
        /// </summary>
        /// <param name="nextDelayMilliSeconds">Current delay in milliseconds.</param>
        /// <param name="maxTimeAllowed">Maximum time allowed before giving up retry.</param>
        /// <param name="jitter">Jitter to use.</param>
        /// <returns>Next delay in milliseconds</returns>
        public static int GetNextDelayMilliSeconds(
            int nextDelayMilliSeconds,
            DateTime maxTimeAllowed,
            Random jitter)
        {
            var timeLeft = maxTimeAllowed.Subtract(DateTime.UtcNow);
            // Random.Next excludes its upper bound, so jitter falls in 1000 to 2999 ms.
            var randomizer = jitter.Next(LowerLimitJitterMilliSeconds, UpperLimitJitterMilliSeconds);

            // Once the deadline has passed, only the jitter is returned, so the caller still
            // sleeps at least 1000 ms before its final attempt.
            if (timeLeft.TotalMilliseconds < 0)
            {
                return randomizer;
            }
            // Example: a 400 ms delay plus 1500 ms of jitter gives 1900 ms, even if less time
            // remains.
            return nextDelayMilliSeconds + randomizer;
        }
    }
}
