using System.Linq;
using Amazon.ZalraLor.Config.Contracts;
using Microsoft.Practices.ObjectBuilder2;

namespace Amazon.ZalraLor.Config.Internal.Unity
{
	/// <summary>
	/// A builder strategy that supplies an <see cref="ILogger" /> named for the type that requests it. The
	/// requester is the build key under the top of the <see cref="BuildTracking" /> stack; a logger resolved
	/// directly has no requester and is named for this strategy.
	/// </summary>
	public class LogCreationStrategy : BuilderStrategy
	{
		public override void PreBuildUp(IBuilderContext context)
		{
			var key = context.BuildKey as NamedTypeBuildKey;
			if (key == null || key.Type != typeof(ILogger) || context.Existing != null)
				return;

			var policy = BuildTracking.GetPolicy(context);
			var requester = policy == null ? null : policy.BuildKeys.Skip(1).OfType<NamedTypeBuildKey>().FirstOrDefault();
			new LogBuildPlanPolicy(requester == null ? typeof(LogCreationStrategy) : requester.Type).BuildUp(context);
		}
	}
}
