/*
 * Holds the saved read state for one log file: its fingerprint, name, byte offset, last read time
 * and a sequence token, stored as JSON by LogFileState.
 */
using System;

namespace BELLATIA.EC2.Windows.CloudWatch.CustomLog
{
    public class StateInfo : IStateInfo
    {
        /// <summary>
        /// Rejects an empty fingerprint or file name and a negative offset; SequenceToken is left
        /// null here.
        /// </summary>
        public StateInfo(string fingerPrint, string fileName, long offset, DateTimeOffset lastReadTime)
        {
            if (string.IsNullOrEmpty(fingerPrint))
            {
                throw new ArgumentNullException("fingerPrint");
            }

            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName");
            }

            if (offset < 0)
            {
                throw new ArgumentException("offset should be greater or equal to zero.");
            }

            FingerPrint = fingerPrint;
            FileName = fileName;
            Offset = offset;
            LastReadTime = lastReadTime;
        }

        public string FingerPrint { get; set; }

        public string FileName { get; set; }

        public long Offset { get; set; }

        public string SequenceToken { get; set; }

        public DateTimeOffset LastReadTime { get; set; }
    }
}
