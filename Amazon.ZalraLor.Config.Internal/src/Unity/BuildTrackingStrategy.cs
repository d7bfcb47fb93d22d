using System.Diagnostics.CodeAnalysis;
using Microsoft.Practices.ObjectBuilder2;

namespace Amazon.ZalraLor.Config.Internal.Unity
{
	/// <summary>
	/// A builder strategy that tracks the build keys being passed into the various build plans. When running
	/// this strategy will attempt to retrieve an existing policy or otherwise create a new policy before
	/// tracking the build ups.
	/// </summary>
	public class BuildTrackingStrategy : BuilderStrategy
	{
		/// <summary>
		/// Starts tracking the build key before doing the actual build up.
		/// </summary>
		/// <param name="context">The current build context.</param>
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "The context parameter is validated in Get/SetPolicy")]
		public override void PreBuildUp(IBuilderContext context)
		{
			// The policy is created lazily on the first build-up that finds none.
			var policy = BuildTracking.GetPolicy(context);

			if (policy == null)
			{
				policy = BuildTracking.SetPolicy(context);
			}

			// Pushed here and popped in PostBuildUp, so during nested resolves the innermost build
			// key is on top.
			policy.BuildKeys.Push(context.BuildKey);
		}

		/// <summary>
		/// Stops tracking the build key after the actual build up.
		/// </summary>
		/// <param name="context">The current build context.</param>
		public override void PostBuildUp(IBuilderContext context)
		{
			var policy = BuildTracking.GetPolicy(context);

			// The count check keeps Pop from throwing InvalidOperationException on an empty stack.
			if (policy != null && policy.BuildKeys.Count > 0)
			{
				policy.BuildKeys.Pop();
			}
		}
	}
}
