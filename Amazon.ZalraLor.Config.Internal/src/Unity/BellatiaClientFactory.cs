/*
 * Builds and probes the two service clients this agent uses: one for Simple Systems Manager and
 * one for EC2 Messaging. The create methods return clients set up for the instance region, with an
 * endpoint override when one is configured. The validate methods build a short-lived client, make
 * one call scoped to this instance, and report status, region and credential state to the log and
 * the console. Both validators shape a service error the same way: the credential-lookup text is
 * replaced with a clearer message, and long messages are cut to 1000 characters.
 */
using System;
using System.Collections.Generic;
using Amazon.EC2Messaging;
using Amazon.EC2Messaging.Model;
using Amazon.Runtime;
using Amazon.SimpleSystemsManagement;
using Amazon.SimpleSystemsManagement.Model;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Framework;
using Amazon.ZalraLor.Config.Internal.Model;

namespace Amazon.ZalraLor.Config.Internal.Unity
{
    public class BellatiaClientFactory
    {
        /// <summary>
        /// Page size for the ListAssociations probe; the response is discarded, so only whether the
        /// call succeeds matters.
        /// </summary>
        private const int DefaultMaxResults = 10;
        /// <summary>
        /// Substring searched for in a service exception message; on a match the message becomes
        /// the text below and request details are left out.
        /// </summary>
        private const string UnableToFindCredentials = "Unable to find credentials";
        private const string UnableToFindCredentialsBetterMessage = @"No IAM role defined for the instance and/or no BELLATIA credentials provided";

        private static readonly ILogger Log = LogFactory.GetLogger(typeof(BellatiaClientFactory));

        public static IAmazonSimpleSystemsManagement CreateAmazonSimpleSystemsManagementClient()
        {
            // These values change only after the client is constructed, and nothing after that can
            // throw, so the catch always reports the initial Inactive/0 values.
            int status = FrameworkStateEnum.Inactive.ToInt();
            string region = Constants.Instance.InstanceRegion();
            int iamrole = 0;
            int authorized = 0;
            try
            {
                Log.Debug("Creating IEC2Config");

                // With MaxErrorRetry 0, calls made through the returned client fail on the first
                // error instead of retrying.
                AmazonSimpleSystemsManagementConfig c = new AmazonSimpleSystemsManagementConfig
                {
                    MaxErrorRetry = 0,
                    RegionEndpoint = RegionEndpoint.GetBySystemName(Constants.Instance.InstanceRegion())
                };

                // A non-empty SsmUrl replaces the endpoint derived from the region.
                if (!string.IsNullOrEmpty(Constants.Instance.SsmUrl))
                {
                    c.ServiceURL = Constants.Instance.SsmUrl;
                }

                IAmazonSimpleSystemsManagement simpleSystemsManagementClient = new AmazonSimpleSystemsManagementClient(c);
                status = FrameworkStateEnum.Active.ToInt();
                iamrole = 1;
                authorized = 1;
                return simpleSystemsManagementClient;
            }
            catch (Exception)
            {
                // The caller receives only this summary text; the original exception is not passed
                // on.
                string msg = string.Format(@"Info EC2Config configuration: status:{0}; region:{1}; iam:{2}; authz:{3}", status, region, iamrole, authorized);
                Log.Error(msg);
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Returns nothing and throws nothing: success or failure shows up only in the log and
        /// console output.
        /// </summary>
        internal static void ValidateAmazonSimpleSystemsManagementClient()
        {
            FrameworkStateEnum status = FrameworkStateEnum.Inactive;
            string region = Constants.Instance.InstanceRegion();
            BellatiaCredentialsEnum iamrole = BellatiaCredentialsEnum.No;
            SsmAccessEnum authorized = SsmAccessEnum.No;
            try
            {
                Log.Debug("Validating IEC2Config");

                ConsoleLogger.Ec2ConsoleLog.Instance.WriteToConsole("Amazon EC2 Simple Systems Manager (SSM) is an optional service for custom configuration of instances.", true);

                // Unlike the client handed out by the create method, this probe client retries up
                // to twice.
                AmazonSimpleSystemsManagementConfig c = new AmazonSimpleSystemsManagementConfig
                {
                    MaxErrorRetry = 2,
                    RegionEndpoint = RegionEndpoint.GetBySystemName(Constants.Instance.InstanceRegion())
                };

                if (!string.IsNullOrEmpty(Constants.Instance.SsmUrl))
                {
                    c.ServiceURL = Constants.Instance.SsmUrl;
                }

                // The client exists only for this probe and is disposed as the using block exits.
                using (IAmazonSimpleSystemsManagement simpleSystemsManagementClient = new AmazonSimpleSystemsManagementClient(c))
                {
                    // Set once construction succeeds, so a failing ListAssociations call is
                    // reported as iam Yes with authz No.
                    iamrole = BellatiaCredentialsEnum.Yes;

                    var req = new ListAssociationsRequest
                    {
                        AssociationFilterList = new List<AssociationFilter>
                        {
                            new AssociationFilter
                            {
                                Key = AssociationFilterKey.InstanceId,
                                Value = Constants.Instance.InstanceId()
                            }
                        },

                        MaxResults = DefaultMaxResults
                    };

                    // Getting past this call means the instance's credentials may list SSM
                    // associations filtered to this instance id.
                    simpleSystemsManagementClient.ListAssociations(req);
                }

                authorized = SsmAccessEnum.Yes;
                status = FrameworkStateEnum.Active;
                Log.Info(string.Format(@"Info EC2Config configuration: status:{0}; region:{1}; iam:{2}; authz:{3}",
                    status, region, iamrole, authorized));
                // The console line gives numeric codes via ToInt, while the Log.Info line above
                // prints enum names.
                ConsoleLogger.Ec2ConsoleLog.Instance.WriteToConsole(string.Format(@"Info EC2Config configuration: status:{0}; region:{1}; iam:{2}; authz:{3}",
                    status.ToInt(), region, iamrole.ToInt(), authorized.ToInt()), true);
                ConsoleLogger.Ec2ConsoleLog.Instance.WriteToConsole(string.Format(@"SSM Config: status:{0}; iam:{1}", status, iamrole), true);
            }
            catch (Exception ex)
            {
                // The summary is written first with whatever flags were reached before the
                // failure, and the detail line follows.
                ConsoleLogger.Ec2ConsoleLog.Instance.WriteToConsole(string.Format(@"Info EC2Config configuration: status:{0}; region:{1}; iam:{2}; authz:{3}",
                    status.ToInt(), region, iamrole.ToInt(), authorized.ToInt()), true);
                string message = string.Format(@"SSM Config: status:{0}; iam:{1}", status, iamrole);
                string detailMsg;
                // Service exceptions carry request id, error code, type and HTTP status, which go
                // into the detail line when they are useful.
                if (ex is AmazonServiceException)
                {
                    // handle lack of credentials
                    AmazonServiceException ase = ex as AmazonServiceException;
                    string messageFromAse = ase.Message;
                    bool includeAdditionalSseFields = true;
                    if (!string.IsNullOrEmpty(messageFromAse))
                    {
                        // A missing-credentials failure has no meaningful request fields, so only
                        // the replacement message is kept.
                        if (messageFromAse.Contains(UnableToFindCredentials))
                        {
                            messageFromAse = UnableToFindCredentialsBetterMessage;
                            includeAdditionalSseFields = false;
                        }
                        // Caps the message at 1000 characters: a 1500-character message keeps its
                        // first 1000, and one of exactly 1000 is kept whole.
                        if (messageFromAse.Length >= 1001)
                        {
                            messageFromAse = messageFromAse.Substring(0, 1000);
                        }
                    }

                    // This validator separates fields with colons; the messaging validator uses
                    // equals signs.
                    if (includeAdditionalSseFields)
                    {
                        detailMsg = string.Format(@"{0}; Message:[[{1}]]; RequestId:{2}; Code:{3}; Type:{4}; StatusCode:{5}",
                            message, messageFromAse, ase.RequestId, ase.ErrorCode, ase.ErrorType, ase.StatusCode);
                    }
                    else
                    {
                        detailMsg = string.Format(@"{0}; Message:[[{1}]];", message, messageFromAse);
                    }
                }
                else
                {
                    detailMsg = string.Format(@"{0}; Message=[[{1}]]; Type={2}",
                        message, ex.Message, ex.GetType());
                }
                // Logged as a warning, not an error, matching the console note that SSM is
                // optional.
                Log.Warn(detailMsg, ex);
                ConsoleLogger.Ec2ConsoleLog.Instance.WriteToConsole(detailMsg, true);
            }
        }

        /// <summary>
        /// Unlike the validator, any construction failure here is rethrown to the caller as a
        /// generic exception.
        /// </summary>
        internal static IAmazonEC2Messaging CreateAmazonEC2MessagingClient()
        {
            Log.Debug("Creating EC2Messaging client");
            try
            {
                // The timeout comes from configuration, and failed calls are retried once.
                AmazonEC2MessagingConfig mdsClientConfig = new AmazonEC2MessagingConfig
                {
                    MaxErrorRetry = 1,
                    RegionEndpoint = RegionEndpoint.GetBySystemName(Constants.Instance.InstanceRegion()),
                    Timeout = TimeSpan.FromSeconds(Constants.Instance.AmazonEc2MessagingClientConfigTimeoutSeconds)
                }; 

                // A non-empty MdsEndpoint replaces the endpoint derived from the region.
                if (!string.IsNullOrEmpty(Constants.Instance.MdsEndpoint))
                {
                    mdsClientConfig.ServiceURL = Constants.Instance.MdsEndpoint;
                } 

                return new AmazonEC2MessagingClient(mdsClientConfig);
            }
            catch (Exception)
            {
                Log.ErrorFormat("Error encountered in creating AmazonEC2MessagingClient. Either SSM agent does not exist in your region or it might be down.");
                throw new Exception("Error creating AmazonEc2Messaging Client");
            }
        }

        /// <summary>
        /// Returns true when the endpoint lookup succeeds or offline mode is on, and false on any
        /// exception; errors are logged, never thrown.
        /// </summary>
        internal static bool ValidateAmazonEC2MessagingClient()
        {
            bool isMdsReachable = false;
            string instanceId = Constants.Instance.InstanceId();
            FrameworkStateEnum status = FrameworkStateEnum.Inactive;
            BellatiaCredentialsEnum iamrole = BellatiaCredentialsEnum.No;

            if (!Constants.Instance.OfflineModeEnabled)
            {
                Log.Debug("Validating EC2Messaging client");
                try
                {
                    AmazonEC2MessagingConfig mdsClientConfig = new AmazonEC2MessagingConfig
                    {
                        MaxErrorRetry = 1,
                        RegionEndpoint = RegionEndpoint.GetBySystemName(Constants.Instance.InstanceRegion()),
                        Timeout = TimeSpan.FromSeconds(20)  // Tuned for fast failure in offline scenario!
                    }; 

                    if (!string.IsNullOrEmpty(Constants.Instance.MdsEndpoint))
                    {
                        mdsClientConfig.ServiceURL = Constants.Instance.MdsEndpoint;
                    }

                    using (IAmazonEC2Messaging amazonEc2MessagingClient = new AmazonEC2MessagingClient(mdsClientConfig))
                    {
                        // Set before the call, so a failing GetEndpoint is reported as iam Yes
                        // with status Inactive.
                        iamrole = BellatiaCredentialsEnum.Yes;

                        // The instance id is the destination; the returned endpoint is only logged
                        // at debug level.
                        GetEndpointRequest req = new GetEndpointRequest {Destination = instanceId};
                        GetEndpointResponse res = amazonEc2MessagingClient.GetEndpoint(req);
                        Log.DebugFormat("Mds endpoint for instance - {0} is {1}", instanceId, res.Endpoint);
                    }

                    isMdsReachable = true;
                    status = FrameworkStateEnum.Active;
                    ConsoleLogger.Ec2ConsoleLog.Instance.WriteToConsole(string.Format(@"SSM Command: status:{0}; iam:{1}", status, iamrole), true);
                }
                catch (Exception ex)
                {
                    string message = string.Format(@"SSM Command: status:{0}; iam:{1}", status, iamrole);
                    string detailMsg;
                    if (ex is AmazonServiceException)
                    {
                        // handle lack of credentials
                        AmazonServiceException ase = ex as AmazonServiceException;
                        string messageFromAse = ase.Message;
                        bool includeAdditionalSseFields = true;
                        // Same shaping as the SSM validator: the credential text is replaced, then
                        // the message is capped at 1000 characters.
                        if (!string.IsNullOrEmpty(messageFromAse))
                        {
                            if (messageFromAse.Contains(UnableToFindCredentials))
                            {
                                messageFromAse = UnableToFindCredentialsBetterMessage;
                                includeAdditionalSseFields = false;
                            }
                            if (messageFromAse.Length >= 1001)
                            {
                                messageFromAse = messageFromAse.Substring(0, 1000);
                            }
                        }

                        if (includeAdditionalSseFields)
                        {
                            detailMsg = string.Format(@"{0}; Message=[[{1}]]; RequestId={2}; Code={3}; Type={4}; StatusCode={5}",
                                message, messageFromAse, ase.RequestId, ase.ErrorCode, ase.ErrorType, ase.StatusCode);
                        }
                        else
                        {
                            detailMsg = string.Format(@"{0}; Message=[[{1}]];", message, messageFromAse);
                        }
                    }
                    else
                    {
                        detailMsg = string.Format(@"{0}; Message=[[{1}]]; Type={2}",
                            message, ex.Message, ex.GetType());
                    }
                    // Logged at error level, unlike the SSM validator's warning, and the method
                    // reports the service as unreachable.
                    Log.Error(detailMsg);
                    ConsoleLogger.Ec2ConsoleLog.Instance.WriteToConsole(detailMsg, true);
                    isMdsReachable = false;
                }
            }
            else
            {
                Log.Debug("Skipping validation of EC2Messaging client in offline mode");
                // In offline mode no network call is made and the service counts as reachable, so
                // callers proceed as if it were.
                isMdsReachable = true;
            }
            return isMdsReachable;
        }
    }
}
