/*
 * Builder policy that keeps build keys on a last-in, first-out stack.
 */
using System.Collections.Generic;

using Microsoft.Practices.ObjectBuilder2;

namespace Amazon.ZalraLor.Config.Internal.Unity
{
    public interface IBuildTrackingPolicy : IBuilderPolicy
    {
        Stack<object> BuildKeys { get; }
    }
}
