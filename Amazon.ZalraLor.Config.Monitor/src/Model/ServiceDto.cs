/*
 * Per-service state kept in the config file: start attempts counted since HourIntervalTime, and
 * when a start was last tried.
 */
using System;

namespace Amazon.ZalraLor.Config.Monitor.Model
{
    public class ServiceDto
    {

        public string ServiceName { get; set; }

        public int StartAttemptCount { get; set; }

        public DateTimeOffset LastStartedTime { get; set; }

        public DateTimeOffset HourIntervalTime { get; set; }
    }
}
