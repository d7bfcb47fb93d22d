/*
 * Wraps the Systems Manager client for the instance this agent runs on. It finds the single
 * document associated with the instance, downloads its content and association parameters, and
 * reports association status and agent information back. Every call goes through exponential retry
 * limited to CoralUtil.RetryableExceptions. The lookup and download methods throw on missing or
 * unusable results, while the two update methods log and swallow failures. The instance id is
 * captured once at construction, though UpdateAssociationStatus reads it again from Constants for
 * each request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ec2Logger = Amazon.ZalraLor.Config.Impl;
using Ec2Config = Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Framework;
using Amazon.ZalraLor.Config.Internal.Model;
using Amazon.ZalraLor.Config.Retry;
using Amazon.SimpleSystemsManagement;
using Amazon.SimpleSystemsManagement.Model;

namespace Amazon.ZalraLor.Config.Internal.Client.Coral
{
    public class SsmAdapter
    {
        /// <summary>
        /// Sent as the platform type in every UpdateInstanceInformation request.
        /// </summary>
        private const string PlatformType = "Windows";
        private readonly string instanceId;
        private readonly IAmazonSimpleSystemsManagement ssmClient;
        private readonly Ec2Config.ILogger log = Ec2Logger.LogFactory.GetLogger(typeof(SsmAdapter));

        public SsmAdapter(IAmazonSimpleSystemsManagement ssmClient)
        {
            this.ssmClient = ssmClient;
            // Read once. GetCurrentDocumentId, GetParameters and UpdateInstanceInfo all use this
            // cached value.
            this.instanceId = Constants.Instance.InstanceId();
        }

        /// <summary>
        /// Returns an empty Optional when no association exists and the association's Name when
        /// there is exactly one. Two or more associations throw. Only one page of up to 25 results
        /// is requested, so the count is what that page returned.
        /// </summary>
        public Optional<string> GetCurrentDocumentId()
        {
            log.DebugFormat("Getting document for instanceId = '{0}'", instanceId);

            var request =
                new ListAssociationsRequest
                    {
                        AssociationFilterList = new List<AssociationFilter>
                        {
                            new AssociationFilter { Key = AssociationFilterKey.InstanceId, Value = instanceId }
                        },
                        MaxResults = 25
                    };

            var response =
                Retryable.WithExponentialRetry(
                    Retryable.Wrap(() => ssmClient.ListAssociations(request)),
                    45000, 1000,
                    CoralUtil.RetryableExceptions).Invoke();

            Optional<string> optional;
            if (response.Associations.Any())
            {
                // For example, two associations throw TooManyDocumentsException carrying 2.
                if (1 < response.Associations.Count)
                {
                    throw new TooManyDocumentsException(response.Associations.Count);
                }

                optional = new Optional<string>(response.Associations.Single().Name);

                this.log.DebugFormat("documentName for instance '{0}' is '{1}'.", instanceId, optional);
            }
            else
            {
                // An Optional wrapping null stands for "no document".
                optional = new Optional<string>(null);

                this.log.DebugFormat("No documents are associated with instance '{0}'", instanceId);
            }
            return optional;
        }

        /// <summary>
        /// Returns the raw document content. A null, empty or whitespace body throws
        /// InvalidDocumentException, so callers never receive a blank document.
        /// </summary>
        public string GetDocument(string documentName)
        {
            var request = new GetDocumentRequest
            {
                Name = documentName
            };
            var response =
                Retryable.WithExponentialRetry(
                    Retryable.Wrap(() => ssmClient.GetDocument(request)),
                    45000, 1000,
                    CoralUtil.RetryableExceptions).Invoke();

            log.DebugFormat("Document '{0}' downloaded.", response.Name);

            if (response.Content.IsNullOrWhiteSpace())
            {
                throw new InvalidDocumentException("Downloaded document is null, empty, or whitespace.");
            }

            return response.Content;
        }

        /// <summary>
        /// Returns the association's parameter map for this instance and document. A null
        /// description throws rather than returning null, but the Parameters map itself is passed
        /// through as it is.
        /// </summary>
        public Dictionary<string, List<string>> GetParameters(string documentName)
        {
            log.DebugFormat("Describing document for instanceId = '{0}' documentName = '{1}'", instanceId, documentName);

            var request = new DescribeAssociationRequest
            {
                InstanceId = instanceId,
                Name = documentName
            };

            var response =
                Retryable.WithExponentialRetry(
                    Retryable.Wrap(() => ssmClient.DescribeAssociation(request)),
                    45000, 1000,
                    CoralUtil.RetryableExceptions).Invoke();

            this.log.DebugFormat("Document desciption returned.");

            if (response.AssociationDescription == null)
            {
                throw new InvalidDocumentException("Downloaded description is null.");
            }

            return response.AssociationDescription.Parameters;
        }

        /// <summary>
        /// Posts status for a document association. It splits the message with SplitBy(980) and
        /// sends one UpdateAssociationStatus request per piece, in order.
        /// </summary>
        public void UpdateAssociationStatus(string documentId, AssociationStatusName associationStatusName, string statusMessage)
        {
            // When status updates are disabled, nothing is sent and no error is raised.
            if (!Constants.Instance.DesiredStateDocumentUpdateEnabled)
            {
                this.log.DebugFormat("Updating association status is disabled for document {0}", documentId);

                return;
            }

            // A failure on any piece skips the remaining pieces and is only logged, never
            // rethrown.
            try
            {
                this.log.InfoFormat("Updating document '{0}' status with {1}.", documentId, statusMessage);

                var messages = statusMessage.SplitBy(980);

                foreach (var message in messages)
                {
                    // Each piece gets its own UtcNow timestamp and the current service info
                    // serialized as JSON.
                    var statusUpdateRequest =
                        new UpdateAssociationStatusRequest
                        {
                            AssociationStatus =
                                new AssociationStatus
                                {
                                    Name = associationStatusName,
                                    Message = message,
                                    Date = DateTime.UtcNow,
                                    AdditionalInfo = Constants.Instance.ServiceInfo.ToJsonString(),
                                },
                            InstanceId = Constants.Instance.InstanceId(),
                            Name = documentId,
                        };

                    Retryable.WithExponentialRetry(
                        Retryable.Wrap(() => ssmClient.UpdateAssociationStatus(statusUpdateRequest)),
                        45000, 1000,
                        CoralUtil.RetryableExceptions).Invoke();
                }
            }
            catch (Exception ex)
            {
                CoralUtil.LogException(ex, "Failed to upload configuration status.");
            }
        }
        
        /// <summary>
        /// Reports agent status, version, OS details and the fully qualified computer name for this
        /// instance. Failures are logged and not rethrown.
        /// </summary>
        public void UpdateInstanceInfo(string healthInfo)
        {
            var version = Constants.Instance.ServiceInfo.Version;
            var platformName = Constants.Instance.ServiceInfo.OsName;
            var platformVersion = Constants.Instance.ServiceInfo.OsVersion;
            // Resolved on every call, so each report carries the name as it is at that moment.
            var computerName = Platform.GetFullyQualifiedDomainName(log);

            this.log.DebugFormat(
                "Updating instance information of '{0}' version: {1}"
                + " status: {2} platformName: {3} platformType: {4} platformVersion: {5} computerName: {6}",
                this.instanceId, version, healthInfo, platformName, PlatformType, platformVersion, computerName);

            var request =
                new UpdateInstanceInformationRequest
                {
                    AgentStatus = healthInfo,
                    AgentVersion = version,
                    InstanceId = this.instanceId,
                    PlatformName = platformName,
                    PlatformType = PlatformType,
                    PlatformVersion = platformVersion,
                    ComputerName = computerName
                };

            try
            {
                Retryable.WithExponentialRetry(
                    Retryable.Wrap(() => ssmClient.UpdateInstanceInformation(request)),
                    45000, 1000,
                    CoralUtil.RetryableExceptions).Invoke();
            }
            catch (Exception ex)
            {
                CoralUtil.LogException(ex, "Failed to update instance information.");
            }
        }
    }// Class
    
    /// <summary>
    /// Thrown by GetCurrentDocumentId when more than one association comes back. The message embeds
    /// that count.
    /// </summary>
    [Serializable]
    public class TooManyDocumentsException : Ec2ConfigAgentException
    {
        private const string MessageFormat = @"The ec2config currently supports one document to be associated per instance but {0} documents are associated.  Please check the latest documentation for supported scenarios or contact BELLATIA support for assistance.";

        /// <summary>
        /// Exception thrown when there are too many configurations (more than one).
        /// </summary>
        /// <param name="configCount">The number of configurations.</param>
        public TooManyDocumentsException(int configCount)
            : base(string.Format(MessageFormat, configCount))
        {
        }

        /// <summary>
        /// Deserialization constructor, which a [Serializable] exception needs so it can be rebuilt
        /// after serialization.
        /// </summary>
        public TooManyDocumentsException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
