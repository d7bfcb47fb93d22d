/*
 * Represents one edge of a flow from SourceId to TargetId, where a missing source marks a Start
 * step and a missing target an End step; the type is fixed at construction.
 */
using System;

namespace BELLATIA.EC2.Windows.CloudWatch.DataFlowParser
{
    public enum StepType
    {
        Start,
        Process,
        End
    }

    public class Step
    {
        /// <summary>
        /// Either id may be null or empty, but not both, and a non-empty id must pass IsValidId.
        /// The source is checked before the target, so when both are invalid the source error is
        /// thrown.
        /// </summary>
        public Step(string sourceId, string targetId) 
        {
            if (String.IsNullOrEmpty(sourceId) && String.IsNullOrEmpty(targetId))
            {
                throw new ArgumentException("At least one of sourceId or targetId must be specified", "sourceId");
            }

            if (!String.IsNullOrEmpty(sourceId) && !Parser.IsValidId(sourceId))
            {
                throw new ArgumentException("The specified source id is not a valid id", "sourceId");
            }

            if (!String.IsNullOrEmpty(targetId) && !Parser.IsValidId(targetId))
            {
                throw new ArgumentException("The specified target id is not a valid id", "targetId");
            }

            // Empty strings are stored as null, the value Validator tests for.
            SourceId = String.IsNullOrEmpty(sourceId) ? null : sourceId;
            TargetId = String.IsNullOrEmpty(targetId) ? null : targetId;
            StepType = GetStepType();
        }

        public String SourceId { get; private set; }
        public String TargetId { get; private set; }
        public StepType StepType { get; private set; }

        /// <summary>
        /// Reads SourceId and TargetId, so the constructor must assign them before calling this.
        /// </summary>
        private StepType GetStepType()
        {
            if (String.IsNullOrEmpty(SourceId))
            {
                return StepType.Start;
            }
            else if (String.IsNullOrEmpty(TargetId))
            {
                return StepType.End;
            }
            return StepType.Process;
        }
    }
}
