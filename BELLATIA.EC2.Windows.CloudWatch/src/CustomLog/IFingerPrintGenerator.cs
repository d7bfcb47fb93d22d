/*
 * Contract for building a fingerprint string from a file's first lineCount lines in an encoding,
 * with an optional algorithm name.
 */
using System.Text;

namespace BELLATIA.EC2.Windows.CloudWatch.CustomLog
{
    public interface IFingerPrintGenerator
    {
        string GenerateFingerPrint(string fullPath, int lineCount, Encoding encoding);

        string GenerateFingerPrint(string fullPath, int lineCount, Encoding encoding, string algorithm);
    }
}
