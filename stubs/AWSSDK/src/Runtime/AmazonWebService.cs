// Stand-in for the service SDK's Amazon.Runtime request and response bases.
using System.Net;

namespace Amazon.Runtime
{
    /// <summary>
    /// Base of every service request.
    /// </summary>
    public abstract class AmazonWebServiceRequest
    {
    }

    /// <summary>
    /// Base of every service response.
    /// </summary>
    public class AmazonWebServiceResponse
    {
        public AmazonWebServiceResponse()
        {
            HttpStatusCode = HttpStatusCode.OK;
        }

        public HttpStatusCode HttpStatusCode { get; set; }
    }
}
