using System.Management.Instrumentation;
using System.Runtime.CompilerServices;

// The WMI namespace of ConfigServiceInstance and Ec2ConfigServiceEvent.
[assembly: Instrumented(@"root\Ec2Config")]
[assembly: InternalsVisibleTo("Agent.Tests")]
