/*
 * Renders a template to a string using a list of value providers.
 */
using System.Collections.Generic;

namespace Amazon.ZalraLor.Config.Internal.ParameterResolution.JsonTemplate
{
    public interface ITemplate<T>
    {
        string Render(IList<IParameterValueProvider<T>> valueProviders);
    }
}
