/*
 * Per-message counters of queued and acknowledged counts, keyed by message id, with a way to drop
 * entries older than a cutoff time.
 */
using System;
using System.Collections.Concurrent;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;

namespace Amazon.ZalraLor.Config.Internal.MessageDispatcher
{
    using System.Diagnostics.CodeAnalysis;

    internal interface IMessageLogBook
    {
        int GetQueuedCount(string messageId);

        int GetAckCount(string messageId);

        void IncrementAckCount(string messageId);

        void IncrementQueuedCount(string messageId);

        void RemoveOlderLogEntries(DateTime cutOffTime);

    }
}
