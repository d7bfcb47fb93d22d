// Stand-in for the service SDK's Amazon.Runtime credential types.
using System.Configuration;

namespace Amazon.Runtime
{
    /// <summary>
    /// Credentials a client signs its requests with.
    /// </summary>
    public abstract class BELLATIACredentials
    {
        protected BELLATIACredentials(string accessKey, string secretKey, string token)
        {
            AccessKey = accessKey;
            SecretKey = secretKey;
            Token = token;
        }

        public string AccessKey { get; private set; }

        public string SecretKey { get; private set; }

        public string Token { get; private set; }
    }

    public class BasicBELLATIACredentials : BELLATIACredentials
    {
        public BasicBELLATIACredentials(string accessKey, string secretKey)
            : base(accessKey, secretKey, null)
        {
        }
    }

    public class SessionBELLATIACredentials : BELLATIACredentials
    {
        public SessionBELLATIACredentials(string accessKey, string secretKey, string token)
            : base(accessKey, secretKey, token)
        {
        }
    }

    /// <summary>
    /// Finds the credentials of the process: the app settings <c>BELLATIAAccessKey</c> and <c>BELLATIASecretKey</c>.
    /// </summary>
    public static class FallbackCredentialsFactory
    {
        /// <summary>
        /// Only these two app settings are read here, while the SDK's fallback chain also tries
        /// other sources, such as environment variables and profiles, before it fails.
        /// </summary>
        public static BELLATIACredentials GetCredentials()
        {
            var accessKey = ConfigurationManager.AppSettings["BELLATIAAccessKey"];
            var secretKey = ConfigurationManager.AppSettings["BELLATIASecretKey"];
            if (string.IsNullOrEmpty(accessKey) || string.IsNullOrEmpty(secretKey))
                throw new AmazonServiceException("No credentials found in the app settings BELLATIAAccessKey and BELLATIASecretKey.");
            return new BasicBELLATIACredentials(accessKey, secretKey);
        }
    }
}
