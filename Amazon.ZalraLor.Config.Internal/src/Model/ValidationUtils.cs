using System;
using System.IO;
using System.Text.RegularExpressions;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Repository;
using Microsoft.Practices.EnterpriseLibrary.Validation;

namespace Amazon.ZalraLor.Config.Internal.Model
{
    /// <summary>
    /// utility to extends ec2-config validation framework
    /// </summary>
    public static class ValidationUtils
    {
        public static void ShowValidationResults(this ValidationResults results, ILogger log)
        {
            // Prompt the validation errors.
            foreach (ValidationResult result in results)
            {                
                log.Error(string.Format("{0}::{1} {2}", result.Target, result.Key, result.Message));
            }
        }

        /// <summary>
        /// Validates the source of package, this could be local path or valid url.
        /// </summary>
        public static bool ValidateSource(string source, out string validationMessage)
        {
            if (source.IsNullOrWhiteSpace())
            {
                validationMessage = "Source url must not be null or empty or whitespace";
                return false;
            }

            // Rooted local paths and absolute URIs are the only accepted forms; relative paths
            // fail here.
            if (!Path.IsPathRooted(source) && !Uri.IsWellFormedUriString(source, UriKind.Absolute))
            {
                validationMessage = "Source file must be either rooted local path or valid absolute url ";
                return false;
            }

            //Check if the file exists is accessible and readable
            if (Path.IsPathRooted(source))
            {
                if(!IsFileAccessible(source))
                {
                    validationMessage = "Source file doesn't exist or is not readable";
                    return false;
                }
                    
            }
            else if (!IsValidUrl(source))
            {
                validationMessage = "Source url is not in expected format of (http|ftp|https|ssh)://";
                return false;
            }

            validationMessage = "Source is valid";
            return true;
        }

        public static bool ValidateVersion(Version version, out string validationMessage)
        {
            //NA for version since version ids don't take on a prescribed shape or form and there is no possible validation
            //of their correctness since those come from updates package which we will download and check against trusted cert
            if(version == null)
            {
                validationMessage = "version is null";
                return false;
            }

            // Unset parts (-1) compare below 0, so only a version of zeros ("0.0", "0.0.0.0") fails.
            if (version <= new Version(0, 0, 0, 0))
            {
                validationMessage = "Version needs to be greater than zero";
                return false;
            }
            
            validationMessage = "Version is valid";
            return true;
        }

        public static bool IsFileAccessible(string file)
        {
            try
            {
                // Attempt to open the file for reading.
                // FileShare.ReadWrite since in some instances ec2config service 
                // already has opened the bellatia.config and an exclusive open throws "Sharing violation" IOException
                using (File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return true;
                }
            }
            catch
            {
                // Any failure, including a missing file or denied access, is reported as not
                // accessible.
                return false;
            }
        }

        public static bool IsValidUrl(string text)
        {
	    // Amazon already sends a http url which fails this check because it expects a + sign 
	    // in front of https, the only way to make it more generic is to check for http
	    var regex = new Regex(@"^(ht|f)tp(s?)\:\/\/[0-9a-zA-Z]([-.\w]*[0-9a-zA-Z])*(:(0-9)*)*(\/?)([a-zA-Z0-9\-\.\?\,\'\/\\\+&amp;%\$#_]*)?$");
            // Only http, https, ftp and ftps schemes can match.
            return regex.IsMatch(text);
        }

        public static bool HasTrustedCertificate(string localPathToFileToBeVerified)
        {
            return PluginFinderHelper.HasTrustedCertificate(localPathToFileToBeVerified);
        }
    }
}
