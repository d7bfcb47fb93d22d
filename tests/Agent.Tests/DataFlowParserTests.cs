/*
 * Checks the flow syntax: commas chain ids into steps, and a bracketed group sends each of its
 * members into the next id.
 */
using System.Linq;
using BELLATIA.EC2.Windows.CloudWatch.DataFlowParser;
using Xunit;

namespace Agent.Tests
{
    public class DataFlowParserTests
    {
        [Fact]
        public void GroupFeedingOneStepBecomesValidSteps()
        {
            Flow flow;
            Assert.True(Parser.TryParseDataFlowDefinition("(A,B),C", out flow));
            // Each step is shown as source>target, with "-" for a null end; "->A" is an entry step
            // and "C>-" an end step.
            var steps = flow.Steps.Select(s => (s.SourceId ?? "-") + ">" + (s.TargetId ?? "-")).ToArray();
            Assert.Equal(new[] { "->A", "->B", "A>C", "B>C", "C>-" }, steps);
            Assert.Equal(ValidationStatus.Valid, flow.Validate());
        }

        [Fact]
        public void LoopingFlowIsRejected()
        {
            Flow flow;
            Assert.True(Parser.TryParseDataFlowDefinition("A,B,A", out flow));
            // A appears twice in the chain, so the flow loops back on itself.
            Assert.Equal(ValidationStatus.ContainsLoop, flow.Validate());
        }

        [Theory]
        [InlineData("(A,B")]      // group not closed
        [InlineData("A,B$")]      // character not allowed in an id
        [InlineData("(A,B)C")]    // text after a closed group
        public void MalformedFlowIsNotParsed(string definition)
        {
            Flow flow;
            // Parse failures return false rather than throwing.
            Assert.False(Parser.TryParseDataFlowDefinition(definition, out flow));
        }
    }
}
