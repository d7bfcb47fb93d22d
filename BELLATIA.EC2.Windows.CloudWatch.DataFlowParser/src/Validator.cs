using System;
using System.Collections.Generic;
using System.Linq;

namespace BELLATIA.EC2.Windows.CloudWatch.DataFlowParser
{
    public enum ValidationStatus
    {
        Valid,
        ContainsLoop,
        ContainsNoStart,
        IncompletePath,
    }

    public class Validator
    {
        Flow _flowToValidate;

        public Validator(Flow flowToValidate)
        {
            _flowToValidate = flowToValidate;
        }

        /// <summary>
        /// The checks run in order and only the first failure is reported.
        /// </summary>
        public ValidationStatus Validate()
        {
            if (IdentifierIsReferencedMoreThanOnce())
            {
                return ValidationStatus.ContainsLoop;
            }

            if (!DataFlowHasAtLeastOneStart())
            {
                return ValidationStatus.ContainsNoStart;
            }

            if (!AllPathsTerminate())
            {
                return ValidationStatus.IncompletePath;
            }

            return ValidationStatus.Valid;
        }

        private bool AllPathsTerminate()
        {
            // GetDataFlowStages stops when it meets an id it has already seen, so the last stage
            // found is checked to contain only End steps.
            var stages = GetDataFlowStages();

            foreach (var step in stages.Last())
            {
                if (step.StepType != StepType.End)
                {
                    return false;
                }
            }

            return true;
        }

        private bool DataFlowHasAtLeastOneStart()
        {
            return _flowToValidate.GetStartSteps().Count() > 0;
        }

        /// <summary>
        /// If a target id appears again in any later stage, the flow counts as a loop, even when
        /// two branches only merge.
        /// </summary>
        private bool IdentifierIsReferencedMoreThanOnce()
        {
            var previousIds = new HashSet<String>(StringComparer.InvariantCultureIgnoreCase);
            var stages = GetDataFlowStages();
            foreach (var stage in stages)
            {
                // Distinct removes repeats within one stage, so a fan-in such as (a,b) feeding c
                // is not flagged. The null targets of End steps are collected as well.
                var targetIds = stage.Select(s => s.TargetId).Distinct();
                foreach (var id in targetIds)
                {
                    if (previousIds.Contains(id))
                    {
                        return true;
                    }
                    previousIds.Add(id);
                }
            }
            return false;
        }

        /// <summary>
        /// Walks breadth-first from the Start steps. Each list holds the steps that can be reached
        /// one hop further than the list before it.
        /// </summary>
        private List<List<Step>> GetDataFlowStages()
        {
            // Let's get the flow on paper.
            // The standard BFS algorithm marks all nodes as unvisited, and then loops over all nodes (discover new nodes as you go).
            // In this case we are not so much interested in visiting the nodes as we are in discovering new nodes, so we don't bother marking the nodes
            // (also we can't assume all nodes have the same predecessors in our particular rep, because the source node can be the predecessor of
            // more than one node). Instead we discover new nodes from the starting points. And store a list of all nodes as a stage.


            var dataFlowStages = new List<List<Step>>();
            var steps = _flowToValidate.GetStartSteps().ToList();
            HashSet<string> previousIds = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

            dataFlowStages.Add(steps);
            AddToPreviousIds(previousIds, steps);

            while (steps.Count() > 0)
            {
                var discoveredNodes = new List<Step>();

                foreach (var step in steps)
                {
                    if (step.TargetId != null)
                    {
                        discoveredNodes.AddRange(_flowToValidate.GetNextSteps(step.TargetId));
                    }
                }
                if (discoveredNodes.Count > 0)
                {
                    dataFlowStages.Add(discoveredNodes);
                }

                steps = discoveredNodes;
                // Stops at the first target id that has already been seen. Without this, a loop
                // would repeat for ever.
                if (!AddToPreviousIds(previousIds, steps))
                {
                    return dataFlowStages;
                }
            }

            return dataFlowStages;
        }

        private bool AddToPreviousIds(HashSet<string> previousIds, IEnumerable<Step> currentSteps)
        {
            var targetIds = currentSteps.Where(s => s.TargetId != null).Select(s => s.TargetId).Distinct();
            foreach (var id in targetIds)
            {
                if (previousIds.Contains(id))
                {
                    return false;
                }
                previousIds.Add(id);
            }
            return true;
        }
    }
}
