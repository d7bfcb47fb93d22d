/*
 * Turns one configured Windows performance counter into a CloudWatch metric datum on each poll.
 * Configure must succeed first: it stores the metric name, unit and optional dimension and hands
 * the category, counter and instance names to the reader. Each GetMetricData call then takes the
 * reader's next value, wraps it with the stored settings and a UTC timestamp in a single
 * MetricData item, and passes it to the engine as processed data for this component.
 */
namespace BELLATIA.EC2.Windows.CloudWatch.PerformanceCounterComponent
{
    using System;
    using System.Collections.Generic;
    using Amazon.CloudWatch;
    using Amazon.CloudWatch.Model;
    using BELLATIA.EC2.Windows.CloudWatch;
    using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
    using BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration;
    using System.Linq;

    /// <summary>
    /// The input component of PerformanceCounterComponent
    /// </summary>
    public class PerformanceCounterInputComponent : ComponentBase, IMetricDataInputComponent
    {
        private IPerformanceCounterReader _performanceCounterReader;
        private string _metricName;
        /// <summary>
        /// Built from the configured unit text as given.
        /// </summary>
        private StandardUnit _unit;
        /// <summary>
        /// Dimension name and value are set only together, when both keys are configured; otherwise
        /// both stay null and no dimension is sent.
        /// </summary>
        private string _dimensionName;
        private string _dimensionValue;
        private ILogger _logger;

        /// <summary>
        /// Logger and component type go to ComponentBase; only the reader is checked for null here.
        /// </summary>
        public PerformanceCounterInputComponent(ILogger logger, IPerformanceCounterReader performanceCounterReader) : base(logger, ComponentType.Input)
        {
            if (performanceCounterReader == null)
            {
                throw new ArgumentNullException("performanceCounterReader");
            }

            _performanceCounterReader = performanceCounterReader;
        }

        /// <summary>
        /// Get performance counter value and pass value to data queue
        /// </summary>
        /// <param name="context">Context which contains engine object</param>
        public void GetMetricData(IContext context)
        {
            try
            {
                // The reader throws NullReferenceException if SetParameter was never called, which
                // is not caught here; for counters computed from two samples the first value read
                // is 0.
                float nextValue = _performanceCounterReader.NextValue();
                
                Dimension dimension = null;
                // Empty strings count as absent, so a configured but blank name or value also
                // omits the dimension.
                if (!string.IsNullOrEmpty(_dimensionName) && !string.IsNullOrEmpty(_dimensionValue))
                {
                    dimension = new Dimension
                    {
                        Name = _dimensionName,
                        Value = _dimensionValue
                    };
                }

                // The timestamp is taken in UTC when the value is read; Dimensions is set below
                // only when a dimension exists.
                MetricDatum metricDatum = new MetricDatum
                {
                    MetricName = _metricName,
                    Timestamp = DateTime.UtcNow,
                    Unit = _unit,
                    Value = nextValue
                };

                if (dimension != null)
                {
                    metricDatum.Dimensions = new List<Dimension> { dimension };
                }

                Logger.LogDebugging("MetricDatum Created: MetricName: {0}, Unit: {1}, Value: {2}",
                        metricDatum.MetricName, 
                        metricDatum.Unit,
                        metricDatum.Value);

                CloudWatch.IMetricData performanceCounterMetricData = new CloudWatch.MetricData(metricDatum);
                // forming the IEnumerable of IMetricData
                List<CloudWatch.IMetricData> metrics = new List<CloudWatch.IMetricData> { performanceCounterMetricData };
                Logger.LogDebugging("Metrics size is : {0}", metrics.Count);

                context.Engine.DataProcessed(context, Id, metrics.Cast<IData>());

            }
            catch (InvalidOperationException)
            {
                // When the counter cannot be read, this poll sends nothing to the engine and the
                // exception does not leave the method.
                Logger.LogError("Could not get the performance counter value for the component {0} with the metric name {1} - there is no such performance counter", Id, _metricName);
                Logger.LogError("Aborted to push data for all components in the flow. Please check your configuration.");   
            }
        }

        /// <summary>
        /// Configure the input component, saving configuration and setting performance counter reader
        /// </summary>
        /// <param name="configuration">The configuration of input component</param>
        /// <returns>True for configuring successfully, false for fail to configure</returns>
        public override bool Configure(IComponentConfiguration configuration)
        {
            // On a base configuration failure nothing else is stored.
            if (!base.Configure(configuration))
            {
                Logger.LogError("Failed to configure PerformanceCounterInputComponent because of invalid configuration data.");
                return false;
            }

            // All five keys are required; the two dimension keys are optional and used only as a
            // pair, so one without the other is ignored.
            if (configuration.Parameters.ContainsKey(ParameterNames.CategoryName) &&
                configuration.Parameters.ContainsKey(ParameterNames.CounterName) &&
                configuration.Parameters.ContainsKey(ParameterNames.InstanceName) &&
                configuration.Parameters.ContainsKey(ParameterNames.MetricName) &&
                configuration.Parameters.ContainsKey(ParameterNames.Unit))
            {
                var category = configuration.Parameters[ParameterNames.CategoryName];
                var counter = configuration.Parameters[ParameterNames.CounterName];
                var instance = configuration.Parameters[ParameterNames.InstanceName];
                _metricName = configuration.Parameters[ParameterNames.MetricName];
                _unit = new StandardUnit(configuration.Parameters[ParameterNames.Unit]);

                if(configuration.Parameters.ContainsKey(ParameterNames.DimensionName) && 
                    configuration.Parameters.ContainsKey(ParameterNames.DimensionValue))
                {
                    _dimensionName = configuration.Parameters[ParameterNames.DimensionName];
                    _dimensionValue = configuration.Parameters[ParameterNames.DimensionValue];
                }

                try
                {
                    // The counter is created here, so bad names surface at configuration time
                    // rather than on the first poll; if this throws, Configure returns false while
                    // the metric name, unit and dimension already stored stay set.
                    _performanceCounterReader.SetParameter(category, counter, instance);
                }
                catch (System.InvalidOperationException ex)
                {
                    Logger.LogError("Invalid category name {0}, counter name {1}, instance name {2}. {3}", category, counter, instance, ex.Message);
                    return false;
                }
                return true;
            }

            // Lists every missing required key, e.g. with CounterName and Unit absent the text is
            // "Missing Parameter: CounterName.Missing Parameter: Unit." with no space between
            // entries.
            var parameterMissing = new System.Text.StringBuilder();
            if (!configuration.Parameters.ContainsKey(ParameterNames.CategoryName))
            {
                parameterMissing.Append("Missing Parameter: ");
                parameterMissing.Append(ParameterNames.CategoryName);
                parameterMissing.Append(@".");
                
            }

            if (!configuration.Parameters.ContainsKey(ParameterNames.CounterName))
            {
                parameterMissing.Append("Missing Parameter: ");
                parameterMissing.Append(ParameterNames.CounterName);
                parameterMissing.Append(@".");
            }

            if (!configuration.Parameters.ContainsKey(ParameterNames.InstanceName))
            {
                parameterMissing.Append( "Missing Parameter: ");
                parameterMissing.Append(ParameterNames.InstanceName);
                parameterMissing.Append(@".");
            }
            if (!configuration.Parameters.ContainsKey(ParameterNames.MetricName))
            {
                parameterMissing.Append( "Missing Parameter: ");
                parameterMissing.Append(ParameterNames.MetricName);
                parameterMissing.Append(@".");
            }
            if (!configuration.Parameters.ContainsKey(ParameterNames.Unit))
            {
                parameterMissing.Append( "Missing Parameter: ");
                parameterMissing.Append(ParameterNames.Unit);
                parameterMissing.Append(@".");
            }

            // No field changes on this path; if the reader was never set up, a later GetMetricData
            // throws from its NextValue guard.
            Logger.LogError("Missing parameters for PerformanceCounterInputComponent: {0}", parameterMissing.ToString());
            return false;
        }

        /// <summary>
        /// Struct containing the various parameter names
        /// </summary>
        public struct ParameterNames
        {
            /// <summary>
            /// These strings are the keys looked up in configuration.Parameters; renaming one
            /// changes the configuration key that is required.
            /// </summary>
            public const string CategoryName = "CategoryName";
            public const string CounterName = "CounterName";
            public const string InstanceName = "InstanceName";
            public const string MetricName = "MetricName";
            public const string Unit = "Unit";
            public const string DimensionName = "DimensionName";
            public const string DimensionValue = "DimensionValue";
        }
    }
}
