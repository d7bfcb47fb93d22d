using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BELLATIA.EC2.Windows.CloudWatch.IisLog
{
    public class IisLogInputComponent : InputComponentBase
    {
        /// <summary>
        /// The struct defines the parameter names of configuration for the input component.
        /// </summary>
        public struct ParameterNames
        {
            public const string LogDirectoryPath = "LogDirectoryPath";
        }

        protected string LogDirectoryPath { get; private set; }

        private IIisLogReaderHelper _iisLogReaderHelper;
        public IisLogInputComponent(ILogger logger, 
            ITimestampTracker timestampTracker,
            IIisLogReaderHelper iisLogReaderHelper) : base(logger, timestampTracker)
        {
            if (iisLogReaderHelper == null)
            {
                throw new ArgumentNullException("iisLogReaderHelper");
            }

            _iisLogReaderHelper = iisLogReaderHelper;
        }

        /// <summary>
        /// Get new picked up log record from log file(s) and store them to the data queue of engine
        /// </summary>
        /// <param name="context">The execution context of component flow</param>
        public override void GetLogData(IContext context)
        {
            IEnumerable<ILogData> iisLogEvents = null;
            // May return null when the directory is missing or unreadable, in which case no
            // data is reported.
            iisLogEvents = _iisLogReaderHelper.Read(LogDirectoryPath, Id, _timestampTracker);
            context.Engine.DataProcessed(context, Id, (iisLogEvents ?? Enumerable.Empty<ILogData>()).Cast<IData>());
        }

        /// <summary>
        /// Configure input component with configuration. 
        /// This method is expected to be called before any other methods.
        /// </summary>
        /// <param name="configuration">The configuration of input component</param>
        /// <returns>True if configuring succeeded; otherwise, false.</returns>
        public override bool Configure(IComponentConfiguration configuration)
        {
            if (!base.Configure(configuration))
            {
                return false;
            }
            
            // Reads from Configuration, which base.Configure has already stored, rather than from
            // the argument.
            if (Configuration.Parameters.ContainsKey(ParameterNames.LogDirectoryPath))
            {
                LogDirectoryPath = Configuration.Parameters[ParameterNames.LogDirectoryPath];
                return true;
            }

            Logger.LogError("The directory path of IIS log to monitor is not defined for the component with id '{0}'", Id);
            return false;
        }
    }
}
