using System.Data;
using System.IO;

namespace Ec2ConfigLibrary.DataSets
{
    /// <summary>
    /// Writes data sets to their XML files.
    /// </summary>
    public static class DataSetXmlFile
    {
        /// <summary>
        /// Writes the data set to a temporary file beside <paramref name="path"/> and then puts it in
        /// place, so a crash never leaves a half-written file.
        /// </summary>
        public static void WriteToFileSafely(DataSet dataSet, string path)
        {
            string tempPath = path + ".tmp";
            dataSet.WriteXml(tempPath);
            if (File.Exists(path))
                File.Replace(tempPath, path, null);
            else
                File.Move(tempPath, path);
        }
    }
}
