// Stand-in for the Enterprise Library common block (Microsoft.Practices.EnterpriseLibrary.Common): the container
// that gives the validator factory, and the ForEach extension.
using System;
using System.Collections.Generic;
using System.Linq;
using CommonServiceLocator;
using Microsoft.Practices.EnterpriseLibrary.Validation;

namespace Microsoft.Practices.EnterpriseLibrary.Common.Configuration
{
    /// <summary>
    /// The library's own service locator: it knows the validator factory.
    /// </summary>
    public static class EnterpriseLibraryContainer
    {
        private static readonly IServiceLocator current = new LibraryLocator();

        public static IServiceLocator Current
        {
            get { return current; }
        }

        private class LibraryLocator : ServiceLocatorImplBase
        {
            private readonly ValidatorFactory validatorFactory = new ValidatorFactory();

            protected override object DoGetInstance(Type serviceType, string key)
            {
                // Only the validator factory is known here, and asking for any other type throws,
                // whereas the library's container gives the configured objects of every block.
                if (serviceType.IsAssignableFrom(typeof(ValidatorFactory)))
                    return validatorFactory;
                throw new InvalidOperationException(string.Format("The type {0} is not known to the library container.", serviceType));
            }

            protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
            {
                return serviceType.IsAssignableFrom(typeof(ValidatorFactory)) ? new object[] { validatorFactory } : Enumerable.Empty<object>();
            }
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Common.Utility
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> sequence, Action<T> action)
        {
            foreach (var item in sequence)
                action(item);
        }
    }
}
