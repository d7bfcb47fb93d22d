using System;
using Microsoft.Practices.ObjectBuilder2;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Unity.ObjectBuilder;

namespace Amazon.ZalraLor.Config.Internal.Unity
{
	/// <summary>
	/// A Unity extension that provides a <see cref="BuilderStrategy"/> and <see cref="IBuilderPolicy" /> for tracking
	/// the build keys being resolved by the container.
	/// </summary>
	/// <remarks><a href="http://msdn.microsoft.com/en-us/library/dn170419(v=pandp.30).aspx">Unity Container Extensions</a></remarks>
	public class BuildTracking : UnityContainerExtension
	{
		/// <summary>
		/// Adds the BuildTrackingStrategy to the container.
		/// </summary>
		protected override void Initialize()
		{
			// Add a build tracking strategy to the TypeMapping stage
			this.Context.Strategies.AddNew<BuildTrackingStrategy>(UnityBuildStage.TypeMapping);
		}

		/// <summary>
		/// Gets the build tracking policy from the given context.
		/// </summary>
		/// <param name="context">The current build context.</param>
		/// <returns>A <see cref="IBuildTrackingPolicy" /> or null if one is not available.</returns>
		public static IBuildTrackingPolicy GetPolicy(IBuilderContext context)
		{
			if (context == null)
				throw new ArgumentNullException("context");

			// true limits the lookup to the local policy list. The result is null when no tracking
			// policy has been set yet.
			return context.Policies.Get<IBuildTrackingPolicy>(context.BuildKey, true);
		}

		/// <summary>
		/// Sets a new build tracking policy on the given build context overwriting the existing policy.
		/// </summary>
		/// <param name="context">The current build context.</param>
		/// <returns>A new <see cref="IBuildTrackingPolicy" />.</returns>
		public static IBuildTrackingPolicy SetPolicy(IBuilderContext context)
		{
			if (context == null)
				throw new ArgumentNullException("context");

			IBuildTrackingPolicy policy = new BuildTrackingPolicy();
			// SetDefault stores the policy for all build keys, not just the current one, so nested
			// build-ups share one stack.
			context.Policies.SetDefault<IBuildTrackingPolicy>(policy);
			return policy;
		}
	}
}
