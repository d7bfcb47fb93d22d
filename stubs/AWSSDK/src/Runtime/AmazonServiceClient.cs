// Stand-in for the service SDK's client base (Amazon.Runtime.AmazonServiceClient) and the pipeline types it takes
// (Amazon.Runtime.Internal, .Internal.Auth, .Internal.Transform): each request, as the service's own marshaller
// builds it, is sent over HTTP to ClientConfig.ServiceURL, and the reply goes through the service's unmarshaller.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Auth;
using Amazon.Runtime.Internal.Transform;

namespace Amazon.Runtime
{
    /// <summary>
    /// Base of the service clients: marshal, send to <see cref="ClientConfig.ServiceURL" />, retry network and
    /// server errors up to <see cref="ClientConfig.MaxErrorRetry" /> times, unmarshal.
    /// </summary>
    public abstract class AmazonServiceClient : IDisposable
    {
        protected AmazonServiceClient(BELLATIACredentials credentials, ClientConfig config)
        {
            Credentials = credentials;
            Config = config;
            Signer = CreateSigner();
        }

        protected AmazonServiceClient(string accessKey, string secretKey, ClientConfig config)
            : this(new BasicBELLATIACredentials(accessKey, secretKey), config)
        {
        }

        protected AmazonServiceClient(string accessKey, string secretKey, string sessionToken, ClientConfig config)
            : this(new SessionBELLATIACredentials(accessKey, secretKey, sessionToken), config)
        {
        }

        public ClientConfig Config { get; private set; }

        protected BELLATIACredentials Credentials { get; private set; }

        internal AbstractBELLATIASigner Signer { get; private set; }

        protected abstract AbstractBELLATIASigner CreateSigner();

        protected TResponse Invoke<TRequest, TResponse>(TRequest request, IMarshaller<IRequest, AmazonWebServiceRequest> marshaller, ResponseUnmarshaller unmarshaller)
            where TRequest : AmazonWebServiceRequest
            where TResponse : AmazonWebServiceResponse
        {
            var marshalled = marshaller.Marshall(request);
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return (TResponse) Send(marshalled, unmarshaller);
                }
                catch (AmazonServiceException e)
                {
                    var retryable = e.InnerException is WebException || (int) e.StatusCode >= 500;
                    if (!retryable || attempt >= Config.MaxErrorRetry)
                        throw;
                    // Only replies of status 500 or more, and failures that wrap a WebException,
                    // are retried here. With the default four retries the waits are 100, 200, 400
                    // and 800 ms, and no wait exceeds 5000 ms. The SDK's retry policy also retries
                    // throttling errors.
                    Thread.Sleep(Math.Min(100 << attempt, 5000));
                }
            }
        }

        protected IAsyncResult BeginInvoke<TRequest>(TRequest request, IMarshaller<IRequest, AmazonWebServiceRequest> marshaller, ResponseUnmarshaller unmarshaller, AsyncCallback callback, object state)
            where TRequest : AmazonWebServiceRequest
        {
            var task = Task.Factory.StartNew(s => (object) Invoke<TRequest, AmazonWebServiceResponse>(request, marshaller, unmarshaller), state);
            if (callback != null)
                task.ContinueWith(t => callback(t));
            return task;
        }

        protected TResponse EndInvoke<TResponse>(IAsyncResult result) where TResponse : AmazonWebServiceResponse
        {
            try
            {
                return (TResponse) ((Task<object>) result).Result;
            }
            catch (AggregateException e)
            {
                throw e.InnerException;
            }
        }

        private AmazonWebServiceResponse Send(IRequest marshalled, ResponseUnmarshaller unmarshaller)
        {
            // With no ServiceURL this stub fails at once, and the status of 0 means Invoke does
            // not retry. The SDK instead builds the endpoint from RegionEndpoint, which nothing
            // here reads.
            if (string.IsNullOrEmpty(Config.ServiceURL))
                throw new AmazonServiceException("No ServiceURL is configured for " + marshalled.ServiceName, ErrorType.Sender, "MissingEndpoint", null, 0);

            var uri = new Uri(new Uri(Config.ServiceURL), marshalled.ResourcePath ?? string.Empty);
            var http = (HttpWebRequest) WebRequest.Create(uri);
            http.Method = marshalled.HttpMethod ?? "POST";
            http.Proxy = null;
            if (Config.Timeout.HasValue)
                http.Timeout = (int) Config.Timeout.Value.TotalMilliseconds;
            foreach (var header in marshalled.Headers)
            {
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    http.ContentType = header.Value;
                else
                    http.Headers[header.Key] = header.Value;
            }
            Signer.Sign(marshalled, Config, Credentials, http);

            HttpWebResponse response;
            try
            {
                if (marshalled.Content != null)
                {
                    http.ContentLength = marshalled.Content.Length;
                    using (var body = http.GetRequestStream())
                        body.Write(marshalled.Content, 0, marshalled.Content.Length);
                }
                response = (HttpWebResponse) http.GetResponse();
            }
            catch (WebException e)
            {
                response = e.Response as HttpWebResponse;
                if (response == null)
                    throw new AmazonServiceException(e.Message, e, ErrorType.Sender, null, null, 0);
            }

            using (response)
            {
                var context = new UnmarshallerContext(response.StatusCode, ReadAll(response), response.Headers["x-amzn-RequestId"]);
                if ((int) response.StatusCode >= 200 && (int) response.StatusCode < 300)
                    return unmarshaller.Unmarshall(context);
                var inner = new HttpErrorResponseException(context);
                throw unmarshaller.UnmarshallException(context, inner, response.StatusCode);
            }
        }

        private static string ReadAll(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}

namespace Amazon.Runtime.Internal
{
    /// <summary>
    /// A marshalled request: where and how to send it, and its body.
    /// </summary>
    public interface IRequest
    {
        string ServiceName { get; }

        string HttpMethod { get; set; }

        string ResourcePath { get; set; }

        IDictionary<string, string> Headers { get; }

        byte[] Content { get; set; }
    }

    public class DefaultRequest : IRequest
    {
        /// <summary>
        /// The request argument is ignored here, while the SDK's DefaultRequest keeps it as
        /// OriginalRequest.
        /// </summary>
        public DefaultRequest(AmazonWebServiceRequest request, string serviceName)
        {
            ServiceName = serviceName;
            HttpMethod = "POST";
            ResourcePath = string.Empty;
            Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public string ServiceName { get; private set; }

        public string HttpMethod { get; set; }

        public string ResourcePath { get; set; }

        public IDictionary<string, string> Headers { get; private set; }

        public byte[] Content { get; set; }
    }
}

namespace Amazon.Runtime.Internal.Auth
{
    /// <summary>
    /// Signs requests. The local services take requests as they come, so signing adds only the credential's
    /// access key, for the record.
    /// </summary>
    public abstract class AbstractBELLATIASigner
    {
        public abstract void Sign(IRequest request, ClientConfig config, BELLATIACredentials credentials, HttpWebRequest httpRequest);
    }

    public class BELLATIA4Signer : AbstractBELLATIASigner
    {
        public override void Sign(IRequest request, ClientConfig config, BELLATIACredentials credentials, HttpWebRequest httpRequest)
        {
            if (credentials != null && !string.IsNullOrEmpty(credentials.AccessKey))
                httpRequest.Headers["X-Bellatia-Access-Key"] = credentials.AccessKey;
        }
    }
}

namespace Amazon.Runtime.Internal.Transform
{
    public interface IMarshaller<TOutput, TInput>
    {
        TOutput Marshall(TInput input);
    }

    /// <summary>
    /// The reply to a request as the unmarshallers read it.
    /// </summary>
    public class UnmarshallerContext
    {
        public UnmarshallerContext(HttpStatusCode statusCode, string responseBody, string requestId)
        {
            StatusCode = statusCode;
            ResponseBody = responseBody;
            RequestId = requestId;
        }

        public HttpStatusCode StatusCode { get; private set; }

        public string ResponseBody { get; private set; }

        public string RequestId { get; private set; }
    }

    /// <summary>
    /// Turns a reply into a response, or an error reply into the service's exception.
    /// </summary>
    public abstract class ResponseUnmarshaller
    {
        public abstract AmazonWebServiceResponse Unmarshall(UnmarshallerContext context);

        public abstract AmazonServiceException UnmarshallException(UnmarshallerContext context, Exception innerException, HttpStatusCode statusCode);
    }

    /// <summary>
    /// An error reply of a service, carried as the inner exception of the service's exception.
    /// </summary>
    public class HttpErrorResponseException : Exception
    {
        /// <summary>
        /// The context only shapes the message here; the SDK's HttpErrorResponseException keeps the
        /// reply itself as its Response property.
        /// </summary>
        public HttpErrorResponseException(UnmarshallerContext context)
            : base(string.Format("The remote server returned an error: ({0}) {1}.", (int) context.StatusCode, context.StatusCode))
        {
        }
    }
}
