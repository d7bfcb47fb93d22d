using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Practices.Unity;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;

namespace BELLATIA.EC2.Windows.CloudWatch
{
    /// <summary>
    /// Provides an implementation of the IComponentResolver inteface to resolve component types.
    /// </summary>
    public class ComponentResolver : IComponentResolver
    {
        public ComponentResolver(ILogger logger, IUnityContainer container)
        {
            if (logger == null)
                throw new ArgumentNullException("logger");

            Logger = logger;
            // A null container is accepted, and then only types with a parameterless constructor
            // can be created.
            Container = container;
        }

        protected ILogger Logger { get; private set; }
        protected IUnityContainer Container { get; private set; }

        /// <summary>
        /// Resolves the type for the specified type name and creates an instance of that type.
        /// </summary>
        /// <param name="componentName">The name of the component type to resolve.</param>
        /// <returns></returns>
        public ILogComponent Resolve(string componentName)
        {
            if (String.IsNullOrEmpty(componentName))
                return null;

            try
            {
                // Type.GetType returns null for an unknown name unless an assembly-qualified name
                // is given; null then falls through to the "Unable to create" log.
                Type type = Type.GetType(componentName);
                ILogComponent component = CreateComponentInstance(type);
                if (component == null)
                {
                    Logger.LogError("Unable to create an instance of the component type '{0}'", componentName);
                    return null;
                }
                return component;
            }
            catch (Exception ex)
            {
                Logger.LogError("An error occured creating an instance of the component type '{0}': {1}", componentName, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// If the specified type does not define a default constructor will attempt to retrieve the type's
        /// constructors using the public constructors with the IUnityContainer is configured.
        /// </summary>
        /// <param name="componentType"></param>
        /// <returns></returns>
        protected ILogComponent CreateComponentInstance(Type componentType)
        {
            if (componentType == null)
                return null;

            // A parameterless constructor always wins, even if the container could supply a richer
            // one.
            if (componentType.GetConstructor(Type.EmptyTypes) != null)
            {
                return Activator.CreateInstance(componentType) as ILogComponent;
            }

            // otherwise look for a public constructor to use
            if (Container != null)
            {
                // Constructors are tried in the order reflection returns them, and the first one
                // that resolves and constructs is used.
                foreach (ConstructorInfo constructor in componentType.GetConstructors(BindingFlags.Instance | BindingFlags.Public))
                {
                    object[] constructorParams = GetConstructorParameters(constructor);
                    if (constructorParams != null)
                    {
                        try
                        {
                            return Activator.CreateInstance(componentType, constructorParams) as ILogComponent;
                        }
                        catch (Exception ex)
                        {
                            // A throwing constructor is logged and skipped so the next public
                            // constructor can still be tried.
                            Logger.LogError("Unable to create an instance of '{0}' using one of the public constructors: {1}", componentType.FullName, ex.Message);
                        }
                    }
                }
                return null;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// A helper method to attempt to resolve a public constructor's parameters using an IUntiyContainer instance.
        /// </summary>
        /// <param name="constructor">A public consructor to retrieve parameters for.</param>
        /// <returns></returns>
        protected object[] GetConstructorParameters(ConstructorInfo constructor)
        {
            ParameterInfo[] constructorParams = constructor.GetParameters();
            List<object> resolvedParameters = new List<object>();
            try
            {
                foreach (ParameterInfo param in constructorParams)
                {
                    object value = Container.Resolve(param.ParameterType);
                    if (value == null)
                    {
                        // One unresolved parameter rejects the whole constructor instead of
                        // passing null.
                        return null;
                    }
                    else
                    {
                        resolvedParameters.Add(value);
                    }
                }
                return resolvedParameters.ToArray();
            }
            catch (ResolutionFailedException ex)
            {
                Logger.LogError("Unable to resolve a construtor parameter: {0}", ex.Message);
                return null;
            }
        }
    }
}
