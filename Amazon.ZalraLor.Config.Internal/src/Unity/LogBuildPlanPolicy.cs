using System;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Microsoft.Practices.ObjectBuilder2;

namespace Amazon.ZalraLor.Config.Internal.Unity
{
	/// <summary>
	/// A build plan policy that will automatically supply an <see cref="ILogger" /> instance to the current
	/// build up if none was supplied.
	/// </summary>
	public class LogBuildPlanPolicy : IBuildPlanPolicy
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="LogBuildPlanPolicy" /> class.
		/// </summary>
		/// <param name="logType">The Type to create the log for</param>
		public LogBuildPlanPolicy(Type logType)
		{
			this.LogType = logType;
		}

		/// <summary>
		/// type for log subclass
		/// </summary>
		public Type LogType { get; private set; }

		/// <summary>
		/// Builds up the current policy.
		/// </summary>
		/// <param name="context">The current build context</param>
		public void BuildUp(IBuilderContext context)
		{
			if (context == null)
				throw new ArgumentNullException("context");

			// A logger is created only when the build-up has no instance yet; a supplied one is
			// kept.
			if (context.Existing == null)
			{
                // The logger is named for the LogType given at construction, not for the context's
                // build key.
                ILogger log = LogFactory.GetLogger(this.LogType);
				context.Existing = log;
			}
		}
	}
}
