/*
 * Expands parsed stages into Step edges: every identifier of a stage is joined to every identifier
 * of the next one, with a null source before the first stage and a null target after the last. For
 * stages [a,b] and [c] the steps are (null,a), (null,b), (a,c), (b,c) and (c,null).
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BELLATIA.EC2.Windows.CloudWatch.DataFlowParser
{
    public static class FlowStagesToStepsConverter
    {
        public static IEnumerable<Step> Convert(List<IEnumerable<String>> flowStages)
        {
            var steps = new List<Step>();

            // No stages give no steps, which the Flow constructor would reject.
            if (flowStages.Count == 0)
            {
                return steps;
            }

            // The inclusive bound gives n stages n + 1 layers of edges, the last pairing the final
            // stage with a null target.
            for (var i = 0; i <= flowStages.Count; i++)
            {
                steps.AddRange(ConvertStageToSteps(flowStages, i));
            }

            return steps;
        }

        private static IEnumerable<Step> ConvertStageToSteps(List<IEnumerable<String>> flowStages, int stageIndex)
        {
            var steps = new List<Step>();
            var sourceIdentifiers = GetSourceIdentifiers(flowStages, stageIndex);
            var targetIdentifiers = GetTargetIdentifiers(flowStages, stageIndex);
            // Cross product of sources and targets; a group of two followed by a group of three
            // gives six Process steps.
            foreach (var sourceId in sourceIdentifiers)
            {
                foreach (var targetId in targetIdentifiers)
                {
                    steps.Add(new Step(sourceId, targetId));
                }
            }
            return steps;
        }

        private static IEnumerable<String> GetSourceIdentifiers(List<IEnumerable<String>> flowStages, Int32 stageIndex)
        {
            if (stageIndex == 0)
            {
                // first stage, we need to insert a null for the source.
                return new String[1];
            }
            return flowStages[stageIndex - 1];
        }

        private static IEnumerable<String> GetTargetIdentifiers(List<IEnumerable<String>> flowStages, Int32 stageIndex)
        {
            if (stageIndex == flowStages.Count)
            {
                // last stage, we need to insert a null for the target.
                return new String[1];
            }
            return flowStages[stageIndex];
        }
    }
}
