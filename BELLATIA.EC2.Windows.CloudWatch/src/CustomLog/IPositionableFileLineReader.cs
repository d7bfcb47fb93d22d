/*
 * Contract for a disposable line reader whose byte position can be read and set.
 */
using System;

namespace BELLATIA.EC2.Windows.CloudWatch.CustomLog
{
    public interface IPositionableFileLineReader : IDisposable
    {
        long Position { get; set; }

        string ReadLine();
    }
}
