using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Agent.Tests")]
