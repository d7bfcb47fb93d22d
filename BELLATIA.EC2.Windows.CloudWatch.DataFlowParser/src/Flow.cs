/*
 * Wraps the steps produced from a parsed definition and answers graph queries on them: the start
 * steps, the steps leaving a given identifier, and a count of non-End steps; Validate passes the
 * flow to Validator.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BELLATIA.EC2.Windows.CloudWatch.DataFlowParser
{
    public class Flow : IFlow
    {
        IEnumerable<Step> _steps;

        /// <summary>
        /// Rejects a null or empty sequence and stores the given sequence.
        /// </summary>
        public Flow(IEnumerable<Step> steps)
        {
            if (steps == null)
            {
                throw new ArgumentNullException("steps");
            }

            if (steps.Count() == 0)
            {
                throw new ArgumentException("There must be at least one step in the data flow.", "steps");
            }
            _steps = steps;
        }

        public ValidationStatus Validate()
        {
            var validator = new Validator(this);
            return validator.Validate();
        }

        public IEnumerable<Step> GetStartSteps()
        {
            return _steps.Where(step => step.StepType == StepType.Start);
        }

        public IEnumerable<Step> GetNextSteps(String stepId)
        {
            // An empty id is rejected here with ArgumentNullException as well as null.
            if (String.IsNullOrEmpty(stepId))
            {
                throw new ArgumentNullException("stepId");
            }

            // Matches SourceId ignoring case, so "A" finds steps from "a"; Start steps have a null
            // SourceId and never match.
            return _steps.Where(step => String.Compare(stepId, step.SourceId, StringComparison.OrdinalIgnoreCase) == 0);
        }

        /// <summary>
        /// Counts the steps whose type is End and subtracts them from the total; for stages [a,b]
        /// and [c] the five steps minus one End step give 4.
        /// </summary>
        public Int32 TotalUniqueStepCount
        {
            get
            {
                var nonEndStepCount = 0;
                foreach (var step in _steps)
                {
                    if (step.StepType == StepType.End)
                    {
                        nonEndStepCount++;
                    }
                }
                return _steps.Count() - nonEndStepCount;
            }
        }

        public IEnumerable<Step> Steps { get { return _steps; } }
    }
}
