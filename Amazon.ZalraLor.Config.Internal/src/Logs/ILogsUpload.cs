/*
 * Uploads a directory or a single file to a given bucket and key. Each method returns a string
 * result defined by the implementation.
 */
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Model;
using Amazon.ZalraLor.Config.Retry;
using Amazon.S3;
using Amazon.S3.Model;
using Ec2Config = Amazon.ZalraLor.Config.Contracts;

namespace Amazon.ZalraLor.Config.Internal.Logs
{
    internal interface ILogsUpload
    {
        string UploadDirectory(string bucket, string key, string directoryPath);
        string UploadFile(string bucket, string key, string filepath);
    }
}
