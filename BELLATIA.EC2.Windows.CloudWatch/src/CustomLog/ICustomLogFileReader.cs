/*
 * Contract for reading log lines from a file into log data, starting at a saved position.
 */
using System.Collections.Generic;
using System.Text;

namespace BELLATIA.EC2.Windows.CloudWatch.CustomLog
{
    public interface ICustomLogFileReader
    {
        /// <summary>
        /// currentPosition is passed by ref, so the reader can return the position it stopped at.
        /// hasReachedEOF reports end of file, and the three limits cap the event count, the batch
        /// size and the size of one event.
        /// </summary>
        List<Interfaces.ILogData> Read(
            string fileName, 
            Encoding encoding, 
            string timeFormat, 
            TimeZoneKind timeZoneKind, 
            System.Globalization.CultureInfo cultureInfo, 
            ref long currentPosition, 
            out bool hasReachedEOF, 
            int logBatchCountLimit, 
            int logBatchSizeLimit, 
            int logEventSizeLimit
            );
    }
}
