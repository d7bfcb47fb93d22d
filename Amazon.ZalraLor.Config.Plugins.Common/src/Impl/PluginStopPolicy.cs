/*
 * Coordinates stopping a plugin through two signals. A cancellation token is tripped to ask the
 * plugin to stop, and a manual-reset event is set by the plugin when it has finished. RequestStop
 * picks the timeout and whether to cancel from the stop type, then polls the completion event. The
 * plugin waits on or checks the token and calls Set when done.
 */
namespace Amazon.ZalraLor.Config.Plugins.Common.Impl {
    using System;
    using System.Threading;

    using Amazon.ZalraLor.Config.Contracts;
    using Amazon.ZalraLor.Config.Plugins.Common.Contracts;

    public class PluginStopPolicy : IStopPolicy, IDisposable {
        /// <summary>
        /// Stays signalled after Set until Reset is called, so a wait that begins after completion
        /// returns at once.
        /// </summary>
        private readonly ManualResetEvent isComplete;

        private readonly ILogger log;

        private CancellationToken cancellationToken;

        private volatile CancellationTokenSource cancellationTokenSource;

        public PluginStopPolicy(ILogger log) {
            this.log = log;
            this.cancellationTokenSource = new CancellationTokenSource();
            this.cancellationToken = this.cancellationTokenSource.Token;
            this.isComplete = new ManualResetEvent(false);
        }

        /// <summary>
        /// Lets the caller share a token source. Dispose still disposes it, so the caller must not
        /// use it afterwards.
        /// </summary>
        public PluginStopPolicy(ILogger log, CancellationTokenSource cancellationTokenSource) {
            this.cancellationTokenSource = cancellationTokenSource;
            this.log = log;
            this.cancellationToken = cancellationTokenSource.Token;
            this.isComplete = new ManualResetEvent(false);
        }

        /// <summary>
        /// Waits in 10-second slices and returns true only on timeout. The budget is cut once
        /// before the loop and again after each unsignalled slice. With a 60-second timeout it goes
        /// 50, 40, 30, 20, 10, 0, and it stops after five slices.
        /// </summary>
        public bool BlockUntilComplete(string pluginName, TimeSpan timeout) {
            var remainingWait = timeout;
            var waitInterval = TimeSpan.FromSeconds(10);
            var isTimedOut = false;
            remainingWait = remainingWait.Subtract(waitInterval);
            while (!this.isComplete.WaitOne(waitInterval, false)) {
                remainingWait = remainingWait.Subtract(waitInterval);
                if (remainingWait.TotalSeconds <= 0) {
                    this.log.WarnFormat("waited too long for {0} to complete. Exiting.", pluginName);
                    isTimedOut = true;
                    break;
                }

                this.log.DebugFormat(
                    "waiting for plugin {0} to complete. Will wait another {1} [d.]hh:mm:ss units.",
                    pluginName,
                    remainingWait);
            }

            return isTimedOut;
        }

        public bool BlockUntilRequestedToStop(string pluginName, TimeSpan timeout) {
            this.log.DebugFormat("waiting for plugin {0} until it is requested to stop.", pluginName);
            // Returns true once cancellation is requested, and false if the timeout passes first.
            return this.cancellationToken.WaitHandle.WaitOne(timeout, false);
        }

        public bool BlockUntilRequestedToStop(string pluginName) {
            this.log.DebugFormat("waiting for plugin {0} until it is requested to stop.", pluginName);
            // A timeout of -1 waits indefinitely, so this returns only after cancellation.
            return this.cancellationToken.WaitHandle.WaitOne(-1, false);
        }

        public void Cancel() {
            this.cancellationTokenSource.Cancel();
        }

        public bool Reset() {
            return this.isComplete.Reset();
        }

        public bool Set() {
            return this.isComplete.Set();
        }

        public void ThrowIfCancellationRequested() {
            this.cancellationToken.ThrowIfCancellationRequested();
        }

        public CancellationToken Token
        {
            get { return this.cancellationToken;  }
        }

        /// <summary>
        /// A Shutdown waits up to softTimeOut without cancelling, so the plugin can finish. Any
        /// other stop type cancels the token first and waits up to hardTimeout. The timeout flag
        /// from BlockUntilComplete is discarded.
        /// </summary>
        public void RequestStop(string pluginName, StopType stopType, TimeSpan softTimeOut, TimeSpan hardTimeout) {
            var timeOut = softTimeOut;
            this.log.InfoFormat("{0} requested, blocking until plugin completes.", stopType);
            if (stopType != StopType.Shutdown) {
                // reset wait time for hard stop
                timeOut = hardTimeout;

                // cancel pending operations in the plugin.
                this.Cancel();
            }

            this.BlockUntilComplete(pluginName, timeOut);
        }

        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                if (this.cancellationTokenSource != null) {
                    this.cancellationTokenSource.Dispose();
                }
                if (this.isComplete != null) {
                    this.isComplete.Close();
                }
            }
        }

        public void Dispose() {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
