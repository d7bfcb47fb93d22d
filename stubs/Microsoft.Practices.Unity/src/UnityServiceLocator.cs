// Stand-in for Unity's UnityServiceLocator: the common service locator over a container.
using System;
using System.Collections.Generic;
using System.Linq;
using CommonServiceLocator;

namespace Microsoft.Practices.Unity
{
    public class UnityServiceLocator : ServiceLocatorImplBase
    {
        private readonly IUnityContainer container;

        /// <summary>
        /// Unlike Unity's own class, this constructor does not register the locator in the
        /// container as IServiceLocator.
        /// </summary>
        public UnityServiceLocator(IUnityContainer container)
        {
            this.container = container;
        }

        protected override object DoGetInstance(Type serviceType, string key)
        {
            return container.Resolve(serviceType, key);
        }

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            return container.Registrations.Where(r => r.RegisteredType == serviceType && r.Name != null)
                .Select(r => container.Resolve(serviceType, r.Name)).ToList();
        }
    }
}
