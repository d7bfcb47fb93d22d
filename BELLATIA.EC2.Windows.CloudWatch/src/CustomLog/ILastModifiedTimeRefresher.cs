/*
 * Contract for refreshing last-modified times of the files in a folder that match a filter.
 */
namespace BELLATIA.EC2.Windows.CloudWatch.CustomLog
{
    public interface ILastModifiedTimeRefresher
    {
        void RefreshLastModifiedTimeInFolder(string folderPath, string filter);
    }
}
