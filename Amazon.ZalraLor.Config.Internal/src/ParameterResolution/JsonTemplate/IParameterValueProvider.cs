/*
 * Parameter contracts for JSON templates: providers look up a value by name using the Try pattern,
 * and definitions report whether a parameter exists along with its type, default and description.
 */
namespace Amazon.ZalraLor.Config.Internal.ParameterResolution.JsonTemplate
{
    public interface IParameterValueProvider<T>
    {
        bool TryGetStringValue(string parameter, out T value);
    }

    public interface IParameterDefinition<out T>
    {
        bool HasParameter(string parameter);

        IParameterDetail<T> GetParameterInfo(string parameter);
    }
    public interface IParameterDetail<out T>
    {
        ParameterType Type { get; }

        T DefaultValue { get; }

        string Description { get; }
    }

    public enum ParameterType
    {
        None,
        String,
        StringList
    }
}
