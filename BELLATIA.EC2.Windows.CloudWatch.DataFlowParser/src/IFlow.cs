/*
 * Contract implemented by Flow: the step list, start steps, steps leaving an identifier, a non-End
 * step count and validation.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace BELLATIA.EC2.Windows.CloudWatch.DataFlowParser
{
    public interface IFlow
    {
        ValidationStatus Validate();

        IEnumerable<Step> GetStartSteps();

        IEnumerable<Step> GetNextSteps(String stepId);

        Int32 TotalUniqueStepCount { get; }

        IEnumerable<Step> Steps { get; }
    }
}
