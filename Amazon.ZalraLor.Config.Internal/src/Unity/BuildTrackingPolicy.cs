using System.Collections.Generic;
using Microsoft.Practices.ObjectBuilder2;

namespace Amazon.ZalraLor.Config.Internal.Unity
{
	/// <summary>
	/// An implementation of <see cref="IBuildTrackingPolicy" /> that contains a stack of build keys that represent
	/// the context of the build up.
	/// </summary>
	public class BuildTrackingPolicy : IBuildTrackingPolicy, IBuilderPolicy
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="BuildTrackingPolicy" /> class.
		/// </summary>
		public BuildTrackingPolicy()
		{
			// Starts empty. The private setter keeps this one stack for the policy's whole
			// lifetime.
			this.BuildKeys = new Stack<object>();
		}

		/// <summary>
		/// A stack of build keys.
		/// </summary>
		public Stack<object> BuildKeys { get; private set; }
	}
}
