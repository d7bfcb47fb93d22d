using System;
using System.Reflection;
using Ec2ConfigLibrary.Model;

namespace Ec2ConfigLibrary.Utils
{
    public static class PluginLoader
    {
        /// <summary>
        /// Creates the plug-in when its type carries <c>[Ec2ConfigPluginLoad(Public = true)]</c> and has a
        /// public parameterless constructor.
        /// </summary>
        /// <returns>False, with a null instance, for any other type.</returns>
        public static bool TryCreatePluginInstance(Type pluginType, out object pluginInstance)
        {
            pluginInstance = null;
            var attribute = pluginType.GetCustomAttribute<Ec2ConfigPluginLoadAttribute>(false);
            if (attribute == null || !attribute.Public || pluginType.IsAbstract || pluginType.GetConstructor(Type.EmptyTypes) == null)
                return false;

            pluginInstance = Activator.CreateInstance(pluginType);
            return true;
        }
    }
}
