// Stand-in for the service SDK's systems-management client (Amazon.SimpleSystemsManagement, .Model) on the local
// folder store:
//   <store>/ssm/documents/<name>.json                      the content of a document;
//   <store>/ssm/associations/<instance id>/<document name> an association; its lines "name=value" are the
//                                                          association's parameters (a name may repeat: a list);
//   <store>/ssm/status/<instance id>/<document name>.txt   association status updates, one line each;
//   <store>/ssm/instances/<instance id>.txt                 the last instance information update.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Amazon.Runtime;
using Amazon.SimpleSystemsManagement.Model;

namespace Amazon.SimpleSystemsManagement
{
    /// <summary>
    /// Status of an association. Converts to its wire value.
    /// </summary>
    public sealed class AssociationStatusName
    {
        public static readonly AssociationStatusName Failed = new AssociationStatusName("Failed");
        public static readonly AssociationStatusName Pending = new AssociationStatusName("Pending");
        public static readonly AssociationStatusName Success = new AssociationStatusName("Success");

        private readonly string value;

        /// <summary>
        /// Equality is by reference here, because Equals is not overridden, so new
        /// AssociationStatusName("Failed") differs from Failed. The SDK's constant classes compare
        /// by value and also convert implicitly from a string.
        /// </summary>
        public AssociationStatusName(string value)
        {
            this.value = value;
        }

        public string Value { get { return value; } }

        public override string ToString()
        {
            return value;
        }

        public static implicit operator string(AssociationStatusName status)
        {
            return status == null ? null : status.value;
        }
    }

    /// <summary>
    /// Status of a command on an instance. Converts to its wire value.
    /// </summary>
    public sealed class CommandInvocationStatus
    {
        public static readonly CommandInvocationStatus Cancelled = new CommandInvocationStatus("Cancelled");
        public static readonly CommandInvocationStatus Failed = new CommandInvocationStatus("Failed");
        public static readonly CommandInvocationStatus InProgress = new CommandInvocationStatus("InProgress");
        public static readonly CommandInvocationStatus Pending = new CommandInvocationStatus("Pending");
        public static readonly CommandInvocationStatus Success = new CommandInvocationStatus("Success");
        public static readonly CommandInvocationStatus TimedOut = new CommandInvocationStatus("TimedOut");

        private readonly string value;

        /// <summary>
        /// As with AssociationStatusName, equality here is by reference, unlike the SDK's constant
        /// classes, which compare by value.
        /// </summary>
        public CommandInvocationStatus(string value)
        {
            this.value = value;
        }

        public string Value { get { return value; } }

        public override string ToString()
        {
            return value;
        }

        public static implicit operator string(CommandInvocationStatus status)
        {
            return status == null ? null : status.value;
        }
    }

    /// <summary>
    /// This is an enum here with only InstanceId; in the SDK, AssociationFilterKey is a constant
    /// class with more keys, such as Name.
    /// </summary>
    public enum AssociationFilterKey
    {
        InstanceId
    }

    public class AmazonSimpleSystemsManagementConfig : ClientConfig
    {
    }

    /// <summary>
    /// An association, document or parameter set that is not in the store.
    /// </summary>
    public class AmazonSimpleSystemsManagementException : AmazonServiceException
    {
        public AmazonSimpleSystemsManagementException(string message, string errorCode)
            : base(message, ErrorType.Sender, errorCode, Guid.NewGuid().ToString(), HttpStatusCode.BadRequest)
        {
        }
    }

    public interface IAmazonSimpleSystemsManagement : IDisposable
    {
        ListAssociationsResponse ListAssociations(ListAssociationsRequest request);

        GetDocumentResponse GetDocument(GetDocumentRequest request);

        DescribeAssociationResponse DescribeAssociation(DescribeAssociationRequest request);

        UpdateAssociationStatusResponse UpdateAssociationStatus(UpdateAssociationStatusRequest request);

        UpdateInstanceInformationResponse UpdateInstanceInformation(UpdateInstanceInformationRequest request);
    }

    public class AmazonSimpleSystemsManagementClient : IAmazonSimpleSystemsManagement
    {
        public AmazonSimpleSystemsManagementClient(AmazonSimpleSystemsManagementConfig config)
        {
            Config = config;
        }

        public AmazonSimpleSystemsManagementConfig Config { get; private set; }

        private static string StorePath(params string[] parts)
        {
            return LocalStore.PathOf(new[] { "ssm" }.Concat(parts).ToArray());
        }

        /// <summary>
        /// All matches come back in one list with no NextToken for paging, unlike the SDK's paged
        /// ListAssociations; a MaxResults of 0 or less sets no limit here.
        /// </summary>
        public ListAssociationsResponse ListAssociations(ListAssociationsRequest request)
        {
            var filters = request.AssociationFilterList ?? new List<AssociationFilter>();
            var instanceIds = filters.Where(f => f.Key == AssociationFilterKey.InstanceId).Select(f => f.Value).ToList();
            var root = Path.GetDirectoryName(StorePath("associations", "x"));
            var associations = Directory.GetDirectories(root)
                .Where(d => instanceIds.Count == 0 || instanceIds.Contains(Path.GetFileName(d)))
                .SelectMany(d => Directory.GetFiles(d).OrderBy(f => f, StringComparer.Ordinal)
                    .Select(f => new Association { InstanceId = Path.GetFileName(d), Name = Path.GetFileName(f) }));
            if (request.MaxResults > 0)
                associations = associations.Take(request.MaxResults);
            return new ListAssociationsResponse { Associations = associations.ToList() };
        }

        /// <summary>
        /// A missing document throws the general exception with error code InvalidDocument here,
        /// where the SDK throws its InvalidDocumentException.
        /// </summary>
        public GetDocumentResponse GetDocument(GetDocumentRequest request)
        {
            var path = StorePath("documents", request.Name + ".json");
            if (!File.Exists(path))
                throw new AmazonSimpleSystemsManagementException("Document " + request.Name + " does not exist.", "InvalidDocument");
            return new GetDocumentResponse { Name = request.Name, Content = File.ReadAllText(path) };
        }

        /// <summary>
        /// A missing association throws the general exception with error code
        /// AssociationDoesNotExist here, where the SDK throws its AssociationDoesNotExistException.
        /// </summary>
        public DescribeAssociationResponse DescribeAssociation(DescribeAssociationRequest request)
        {
            var path = StorePath("associations", request.InstanceId, request.Name);
            if (!File.Exists(path))
                throw new AmazonSimpleSystemsManagementException(
                    string.Format("No association of document {0} with instance {1}.", request.Name, request.InstanceId), "AssociationDoesNotExist");
            var parameters = new Dictionary<string, List<string>>();
            foreach (var line in File.ReadAllLines(path).Where(l => l.Contains("=")))
            {
                var name = line.Substring(0, line.IndexOf('=')).Trim();
                List<string> values;
                if (!parameters.TryGetValue(name, out values))
                    parameters[name] = values = new List<string>();
                values.Add(line.Substring(line.IndexOf('=') + 1));
            }
            return new DescribeAssociationResponse
            {
                AssociationDescription = new AssociationDescription { InstanceId = request.InstanceId, Name = request.Name, Parameters = parameters }
            };
        }

        public UpdateAssociationStatusResponse UpdateAssociationStatus(UpdateAssociationStatusRequest request)
        {
            if (!File.Exists(StorePath("associations", request.InstanceId, request.Name)))
                throw new AmazonSimpleSystemsManagementException(
                    string.Format("No association of document {0} with instance {1}.", request.Name, request.InstanceId), "AssociationDoesNotExist");
            var status = request.AssociationStatus;
            File.AppendAllText(StorePath("status", request.InstanceId, request.Name + ".txt"), string.Format(CultureInfo.InvariantCulture,
                "{0:o}\t{1}\t{2}\t{3}{4}", status.Date, status.Name, status.Message, status.AdditionalInfo, Environment.NewLine));
            return new UpdateAssociationStatusResponse();
        }

        public UpdateInstanceInformationResponse UpdateInstanceInformation(UpdateInstanceInformationRequest request)
        {
            File.WriteAllLines(StorePath("instances", request.InstanceId + ".txt"), new[]
            {
                "AgentStatus=" + request.AgentStatus,
                "AgentVersion=" + request.AgentVersion,
                "PlatformName=" + request.PlatformName,
                "PlatformType=" + request.PlatformType,
                "PlatformVersion=" + request.PlatformVersion,
                "ComputerName=" + request.ComputerName
            });
            return new UpdateInstanceInformationResponse();
        }

        public void Dispose()
        {
        }
    }
}

namespace Amazon.SimpleSystemsManagement.Model
{
    public class AssociationFilter
    {
        public AssociationFilterKey Key { get; set; }

        public string Value { get; set; }
    }

    public class Association
    {
        public string InstanceId { get; set; }

        public string Name { get; set; }
    }

    public class ListAssociationsRequest : AmazonWebServiceRequest
    {
        public List<AssociationFilter> AssociationFilterList { get; set; }

        public int MaxResults { get; set; }
    }

    public class ListAssociationsResponse : AmazonWebServiceResponse
    {
        public List<Association> Associations { get; set; }
    }

    public class GetDocumentRequest : AmazonWebServiceRequest
    {
        public string Name { get; set; }
    }

    public class GetDocumentResponse : AmazonWebServiceResponse
    {
        public string Name { get; set; }

        public string Content { get; set; }
    }

    public class DescribeAssociationRequest : AmazonWebServiceRequest
    {
        public string InstanceId { get; set; }

        public string Name { get; set; }
    }

    public class AssociationDescription
    {
        public string InstanceId { get; set; }

        public string Name { get; set; }

        public Dictionary<string, List<string>> Parameters { get; set; }
    }

    public class DescribeAssociationResponse : AmazonWebServiceResponse
    {
        public AssociationDescription AssociationDescription { get; set; }
    }

    public class AssociationStatus
    {
        public AssociationStatusName Name { get; set; }

        public string Message { get; set; }

        public DateTime Date { get; set; }

        public string AdditionalInfo { get; set; }
    }

    public class UpdateAssociationStatusRequest : AmazonWebServiceRequest
    {
        public AssociationStatus AssociationStatus { get; set; }

        public string InstanceId { get; set; }

        public string Name { get; set; }
    }

    public class UpdateAssociationStatusResponse : AmazonWebServiceResponse
    {
    }

    public class UpdateInstanceInformationRequest : AmazonWebServiceRequest
    {
        public string AgentStatus { get; set; }

        public string AgentVersion { get; set; }

        public string InstanceId { get; set; }

        public string PlatformName { get; set; }

        public string PlatformType { get; set; }

        public string PlatformVersion { get; set; }

        public string ComputerName { get; set; }
    }

    public class UpdateInstanceInformationResponse : AmazonWebServiceResponse
    {
    }
}
