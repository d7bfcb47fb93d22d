/*
 * Declares how a named plugin is stopped: blocking waits with timeouts, stop requests with soft
 * and hard timeouts, and cancellation.
 */
using System;

namespace Amazon.ZalraLor.Config.Plugins.Common.Contracts
{
    using System.Threading;
    using Amazon.ZalraLor.Config.Contracts;
    
    public interface IStopPolicy
    {
        bool BlockUntilComplete(string pluginName, TimeSpan timeout);
        bool BlockUntilRequestedToStop(string pluginName, TimeSpan timeout);
        bool BlockUntilRequestedToStop(string pluginName);
        void Cancel();
        bool Reset();
        void RequestStop(string pluginName, StopType stopType, TimeSpan softTimeOut, TimeSpan hardTimeout);
        bool Set();
        void ThrowIfCancellationRequested();
        /// <summary>
        /// ProcessRunner passes this token to its wait, and a cancellation there marks the run as
        /// cancelled.
        /// </summary>
        CancellationToken Token { get; }
        void Dispose();
    }
}
