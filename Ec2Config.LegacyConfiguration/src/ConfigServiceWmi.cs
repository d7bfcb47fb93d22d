using System;
using System.Management.Instrumentation;
using Amazon.ZalraLor.Config.ConsoleLogger;

namespace Ec2Config.LegacyConfiguration
{
    /// <summary>
    /// The service's WMI instance, which tells management tools whether configuration is complete.
    /// </summary>
    [InstrumentationClass(InstrumentationType.Instance)]
    public class ConfigServiceInstance
    {
        private static readonly ConfigServiceInstance instance = new ConfigServiceInstance();

        private ConfigServiceInstance()
        {
            Id = Guid.NewGuid().ToString();
        }

        public static ConfigServiceInstance Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Identifies this run of the service; also written to the service's registry parameters.
        /// </summary>
        public string Id { get; private set; }

        public bool ConfigurationComplete { get; set; }

        /// <summary>
        /// Publishes the instance to WMI.
        /// </summary>
        public static void Publish()
        {
            Instrumentation.Publish(instance);
        }
    }

    /// <summary>
    /// WMI event fired when the service reaches a milestone.
    /// </summary>
    [InstrumentationClass(InstrumentationType.Event)]
    public class Ec2ConfigServiceEvent : BaseEvent
    {
        public string EventType { get; set; }

        public string InstanceId { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Fires the event. A failure is logged, never thrown.
        /// </summary>
        public static void Publish(Ec2ConfigServiceEventType eventType, string instanceId, string message)
        {
            try
            {
                new Ec2ConfigServiceEvent { EventType = eventType.ToString(), InstanceId = instanceId, Message = message }.Fire();
            }
            catch (Exception ex)
            {
                LogWriter.Instance().WriteToLog("Warning: Unable to fire WMI event " + eventType + ": " + ex.Message);
            }
        }
    }
}
