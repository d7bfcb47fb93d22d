/*
 * Works out which region to address a bucket in. If the instance runs in a region listed as
 * special, that region is used directly. Otherwise an unsigned request is sent to the bucket on
 * the us-west-1 endpoint and the error body is scanned. AccessDenied yields us-west-1, and a
 * PermanentRedirect is parsed for the region in its Endpoint element. Any other outcome falls back
 * to us-east-1.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;

namespace Amazon.ZalraLor.Config.Internal.Logs
{
    internal class S3BucketRegionLoader
    {
        private readonly ILogger log = LogFactory.GetLogger(typeof (S3BucketRegionLoader));
        internal enum ErrorMessageType
        {
            PermanentRedirect, AccessDenied
        }

        public S3BucketRegionLoader()
        {
        }

        private static readonly RegionEndpoint requestEndPoint = RegionEndpoint.USWest1;
        private readonly string s3DefaultEndPoint = "https://s3-" + requestEndPoint.SystemName + ".amazonaws.com/";
        private static readonly RegionEndpoint defaultRegionEndPoint = RegionEndpoint.USEast1;

        public RegionEndpoint GetRegion(string bucket)
        {
            string instanceRegion = Model.Constants.Instance.InstanceRegion();
            if (Model.Constants.Instance.SpecialRegions.Contains(instanceRegion))
            {
                return RegionEndpoint.GetBySystemName(instanceRegion);
            }

            try
            {
                // A successful response leaves the method at the us-east-1 default below.
                HttpWebRequest.Create(s3DefaultEndPoint + bucket).GetResponse();
            }
            catch (WebException ex)
            {
                // Failures without a response, such as name-resolution errors, also fall through
                // to the default.
                var responseStream = ex.Response != null ? ex.Response.GetResponseStream() : null;
                if (responseStream != null)
                {
                    using (var reader = new System.IO.StreamReader(responseStream))
                    {
                        var s = reader.ReadToEnd();
                        return AnalysisMessage(s, bucket);
                    }
                }
            }
            catch (Exception ex)
            {
                log.InfoFormat("Failed to load region, {0}", ex);
            }

            log.Debug("Default region to " + defaultRegionEndPoint.SystemName);
            return defaultRegionEndPoint;
        }

        private RegionEndpoint AnalysisMessage(string message, string bucket)
        {
            // AccessDenied is checked first, so a body holding both words yields us-west-1.
            if (message.Contains(ErrorMessageType.AccessDenied.ToString()))
            {
                return requestEndPoint;
            }

            if (message.Contains(ErrorMessageType.PermanentRedirect.ToString()))
            {
                // For bucket "logs", both "logs.s3-eu-west-1.amazonaws.com" and
                // "logs.s3.eu-west-1.amazonaws.com" inside Endpoint tags give group 1 "eu-west-1".
                var regex = new Regex("<Endpoint>"+bucket+".s3[-.]([A-Za-z0-9-]+).amazonaws.com</Endpoint>");
                var match = regex.Match(message);
                if (match.Success)
                {
                    return RegionEndpoint.GetBySystemName(match.Groups[1].Value);
                }

                log.Debug("Redirect message: " + message + " doesn't contain region, default region to " + defaultRegionEndPoint.SystemName);
            }

            return defaultRegionEndPoint;
        }
    }
}
