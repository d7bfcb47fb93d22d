using Microsoft.Practices.Unity;
using Microsoft.Practices.Unity.ObjectBuilder;

namespace Amazon.ZalraLor.Config.Internal.Unity
{
	/// <summary>
	/// A Unity extension that provides the builder strategy that instantiates a logger
	/// instance if one wasn't already supplied to the current build up.
	/// </summary>
	/// <remarks><a href="http://msdn.microsoft.com/en-us/library/dn170419(v=pandp.30).aspx">Unity Container Extensions</a></remarks>
	public class LogCreation : UnityContainerExtension
	{
		/// <summary>
		/// Adds the LogCreationStrategy to the container.
		/// </summary>
		protected override void Initialize()
		{
			// Add a log building strategy to the PreCreation stage.
			this.Context.Strategies.AddNew<LogCreationStrategy>(UnityBuildStage.PreCreation);
		}
	}
}
