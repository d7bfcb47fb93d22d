// Stand-in for Unity's container (Microsoft.Practices.Unity): registrations, lifetimes, constructor injection,
// child containers and extensions whose strategies run on every build.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Practices.ObjectBuilder2;
using Microsoft.Practices.Unity.ObjectBuilder;

namespace Microsoft.Practices.Unity
{
    public interface IUnityContainer : IDisposable
    {
        IEnumerable<ContainerRegistration> Registrations { get; }

        IUnityContainer RegisterType(Type from, Type to, string name, LifetimeManager lifetimeManager, params InjectionMember[] injectionMembers);

        IUnityContainer RegisterInstance(Type type, string name, object instance, LifetimeManager lifetime);

        object Resolve(Type type, string name);

        IUnityContainer AddExtension(UnityContainerExtension extension);

        IUnityContainer CreateChildContainer();
    }

    /// <summary>
    /// Holds the object of a registration for as long as its lifetime says.
    /// </summary>
    public abstract class LifetimeManager
    {
        public abstract object GetValue();

        public abstract void SetValue(object newValue);
    }

    /// <summary>
    /// One object per container.
    /// </summary>
    public class ContainerControlledLifetimeManager : LifetimeManager
    {
        /// <summary>
        /// The value sits in a plain field, with no locking, and the manager is not IDisposable;
        /// the library's manager locks in GetValue until SetValue and disposes an IDisposable value
        /// when it is disposed.
        /// </summary>
        private object value;

        public override object GetValue()
        {
            return value;
        }

        public override void SetValue(object newValue)
        {
            value = newValue;
        }
    }

    /// <summary>
    /// A new object on every resolve.
    /// </summary>
    public class TransientLifetimeManager : LifetimeManager
    {
        public override object GetValue()
        {
            return null;
        }

        public override void SetValue(object newValue)
        {
        }
    }

    public abstract class InjectionMember
    {
    }

    /// <summary>
    /// Selects the constructor whose parameters take the given values, and passes them. A <see cref="Type" /> value
    /// for a parameter of another type is resolved from the container.
    /// </summary>
    public class InjectionConstructor : InjectionMember
    {
        public InjectionConstructor(params object[] parameterValues)
        {
            ParameterValues = parameterValues ?? new object[0];
        }

        internal object[] ParameterValues { get; private set; }
    }

    public class ContainerRegistration
    {
        public Type RegisteredType { get; internal set; }

        public Type MappedToType { get; internal set; }

        public string Name { get; internal set; }

        public Type LifetimeManagerType { get { return LifetimeManager.GetType(); } }

        public LifetimeManager LifetimeManager { get; internal set; }

        internal InjectionConstructor Constructor { get; set; }

        internal bool IsInstance { get; set; }
    }

    public class ResolutionFailedException : Exception
    {
        public ResolutionFailedException(Type typeRequested, string nameRequested, string message, Exception innerException)
            : base(string.Format("Resolution of the dependency failed, type = \"{0}\", name = \"{1}\".\r\nException occurred while: {2}", typeRequested, nameRequested ?? "(none)", message), innerException)
        {
        }
    }

    /// <summary>
    /// What an extension gets from its container.
    /// </summary>
    public class ExtensionContext
    {
        internal ExtensionContext(UnityContainer container)
        {
            Container = container;
        }

        public IUnityContainer Container { get; private set; }

        public StagedStrategyChain<UnityBuildStage> Strategies { get { return ((UnityContainer) Container).strategies; } }

        public IPolicyList Policies { get { return ((UnityContainer) Container).policies; } }
    }

    public abstract class UnityContainerExtension
    {
        protected ExtensionContext Context { get; private set; }

        public IUnityContainer Container { get { return Context.Container; } }

        internal void InitializeExtension(ExtensionContext context)
        {
            Context = context;
            Initialize();
        }

        protected abstract void Initialize();
    }

    public class UnityContainer : IUnityContainer
    {
        private readonly UnityContainer parent;
        private readonly object lockObject = new object();
        private readonly Dictionary<Tuple<Type, string>, ContainerRegistration> registrations = new Dictionary<Tuple<Type, string>, ContainerRegistration>();
        // Lifetimes are kept per mapped (concrete) type: resolving the concrete type of a singleton registered by
        // its interface gives the same object.
        private readonly Dictionary<Tuple<Type, string>, LifetimeManager> lifetimes = new Dictionary<Tuple<Type, string>, LifetimeManager>();
        internal readonly StagedStrategyChain<UnityBuildStage> strategies;
        internal readonly PolicyList policies;

        public UnityContainer()
            : this(null)
        {
        }

        private UnityContainer(UnityContainer parent)
        {
            this.parent = parent;
            // A child uses its parent's chain object, so strategies that an extension adds through
            // the child also run in the parent's builds; in the library a child gets a chain of
            // its own that falls back to the parent's.
            strategies = parent == null ? new StagedStrategyChain<UnityBuildStage>() : parent.strategies;
            policies = new PolicyList(parent == null ? null : parent.policies);
        }

        public IEnumerable<ContainerRegistration> Registrations
        {
            get
            {
                lock (lockObject)
                {
                    var own = registrations.Values.ToList();
                    if (parent != null)
                        own.AddRange(parent.Registrations.Where(r => !registrations.ContainsKey(Tuple.Create(r.RegisteredType, r.Name))));
                    return own;
                }
            }
        }

        public IUnityContainer RegisterType(Type from, Type to, string name, LifetimeManager lifetimeManager, params InjectionMember[] injectionMembers)
        {
            to = to ?? from;
            var registration = new ContainerRegistration
            {
                RegisteredType = from ?? to,
                MappedToType = to,
                Name = name,
                LifetimeManager = lifetimeManager ?? new TransientLifetimeManager(),
                Constructor = (injectionMembers ?? new InjectionMember[0]).OfType<InjectionConstructor>().LastOrDefault()
            };
            lock (lockObject)
            {
                registrations[Tuple.Create(registration.RegisteredType, name)] = registration;
                // The same lifetime manager instance may be passed to several registrations here,
                // while the library throws when a lifetime manager is reused.
                lifetimes[Tuple.Create(to, name)] = registration.LifetimeManager;
            }
            return this;
        }

        public IUnityContainer RegisterInstance(Type type, string name, object instance, LifetimeManager lifetime)
        {
            // A null lifetime becomes a container-controlled one, and a null instance is stored so
            // that resolving it gives null; the library's RegisterInstance throws
            // ArgumentNullException for either.
            lifetime = lifetime ?? new ContainerControlledLifetimeManager();
            lifetime.SetValue(instance);
            lock (lockObject)
            {
                registrations[Tuple.Create(type, name)] = new ContainerRegistration
                {
                    RegisteredType = type,
                    MappedToType = instance == null ? type : instance.GetType(),
                    Name = name,
                    LifetimeManager = lifetime,
                    IsInstance = true
                };
            }
            return this;
        }

        public IUnityContainer AddExtension(UnityContainerExtension extension)
        {
            extension.InitializeExtension(new ExtensionContext(this));
            return this;
        }

        public IUnityContainer CreateChildContainer()
        {
            return new UnityContainer(this);
        }

        public object Resolve(Type type, string name)
        {
            try
            {
                return BuildUp(new BuilderContext(new NamedTypeBuildKey(type, name), new PolicyList(policies)));
            }
            catch (ResolutionFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new ResolutionFailedException(type, name, e.Message, e);
            }
        }

        /// <summary>
        /// This does nothing, whereas the library's container disposes its lifetime managers here,
        /// so that IDisposable singletons are disposed with it.
        /// </summary>
        public void Dispose()
        {
        }

        private ContainerRegistration FindRegistration(Type type, string name)
        {
            lock (lockObject)
            {
                ContainerRegistration registration;
                if (registrations.TryGetValue(Tuple.Create(type, name), out registration))
                    return registration;
            }
            return parent == null ? null : parent.FindRegistration(type, name);
        }

        private LifetimeManager FindLifetime(Type type, string name)
        {
            lock (lockObject)
            {
                LifetimeManager lifetime;
                if (lifetimes.TryGetValue(Tuple.Create(type, name), out lifetime))
                    return lifetime;
            }
            return parent == null ? null : parent.FindLifetime(type, name);
        }

        /// <summary>
        /// Runs one build: the strategies' PreBuildUp in stage order around the container's own mapping, lifetime
        /// and creation steps, then PostBuildUp in reverse order.
        /// </summary>
        private object BuildUp(BuilderContext context)
        {
            var requested = (NamedTypeBuildKey) context.BuildKey;
            // The mapping is chosen before any strategy runs, Setup ones included, so a strategy
            // that changes the build key does not change which mapping or constructor is used; in
            // the library, mapping is itself a TypeMapping-stage strategy.
            var registration = FindRegistration(requested.Type, requested.Name);
            if (registration != null && !registration.IsInstance && registration.MappedToType != requested.Type)
                context.BuildKey = new NamedTypeBuildKey(registration.MappedToType, requested.Name);

            var steps = strategies.InOrder();
            var done = new Stack<BuilderStrategy>();
            try
            {
                var i = 0;
                for (; i < steps.Count && steps[i].Key < UnityBuildStage.Lifetime && !context.BuildComplete; i++)
                    Run(steps[i].Value, context, done);
                if (!context.BuildComplete)
                    CheckLifetime(context, registration);
                for (; i < steps.Count && steps[i].Key < UnityBuildStage.Creation && !context.BuildComplete; i++)
                    Run(steps[i].Value, context, done);
                if (!context.BuildComplete)
                {
                    // A strategy that supplied the object before creation ends the build with it.
                    Create(context, registration);
                    for (; i < steps.Count && !context.BuildComplete; i++)
                        Run(steps[i].Value, context, done);
                }
            }
            finally
            {
                while (done.Count > 0)
                    done.Pop().PostBuildUp(context);
            }
            return context.Existing;
        }

        private static void Run(BuilderStrategy strategy, IBuilderContext context, Stack<BuilderStrategy> done)
        {
            strategy.PreBuildUp(context);
            done.Push(strategy);
        }

        private void CheckLifetime(BuilderContext context, ContainerRegistration registration)
        {
            var key = (NamedTypeBuildKey) context.BuildKey;
            if (key.Type == typeof(IUnityContainer) || key.Type == typeof(UnityContainer))
            {
                context.Existing = this;
                context.BuildComplete = true;
                return;
            }
            var lifetime = registration != null && registration.IsInstance ? registration.LifetimeManager : FindLifetime(key.Type, key.Name);
            context.Lifetime = lifetime;
            var value = lifetime == null ? null : lifetime.GetValue();
            if (value != null || (registration != null && registration.IsInstance))
            {
                context.Existing = value;
                context.BuildComplete = true;
            }
        }

        private void Create(BuilderContext context, ContainerRegistration registration)
        {
            var key = (NamedTypeBuildKey) context.BuildKey;
            var plan = context.Policies.Get<IBuildPlanPolicy>(context.BuildKey, false);
            if (plan != null)
                plan.BuildUp(context);
            if (context.Existing == null)
            {
                lock (context.Lifetime ?? new object())
                {
                    var existing = context.Lifetime == null ? null : context.Lifetime.GetValue();
                    context.Existing = existing ?? Construct(key.Type, registration == null ? null : registration.Constructor, context);
                }
            }
            if (context.Lifetime != null)
                context.Lifetime.SetValue(context.Existing);
        }

        private object Construct(Type type, InjectionConstructor injection, BuilderContext context)
        {
            if (type.IsInterface || type.IsAbstract)
                throw new InvalidOperationException(string.Format("The type {0} does not have an accessible constructor.", type));

            var constructors = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance);
            ConstructorInfo chosen;
            object[] arguments;
            if (injection != null)
            {
                var values = injection.ParameterValues;
                chosen = constructors.FirstOrDefault(c => Accepts(c.GetParameters(), values));
                if (chosen == null)
                    throw new InvalidOperationException(string.Format("The type {0} has no constructor taking the given values.", type));
                arguments = chosen.GetParameters().Select((p, i) => values[i] is Type && p.ParameterType != typeof(Type)
                    ? ResolveDependency((Type) values[i], context) : values[i]).ToArray();
            }
            else
            {
                // The [InjectionConstructor] attribute is ignored, and a tie between the longest
                // constructors goes to the first one returned; the library honours the attribute
                // and throws on such a tie.
                chosen = constructors.OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
                if (chosen == null)
                    throw new InvalidOperationException(string.Format("The type {0} does not have an accessible constructor.", type));
                // Only constructor parameters are injected, each resolved without a name;
                // [Dependency] properties and [InjectionMethod] methods, which the library also
                // fills, are left alone.
                arguments = chosen.GetParameters().Select(p => ResolveDependency(p.ParameterType, context)).ToArray();
            }
            try
            {
                return chosen.Invoke(arguments);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        private static bool Accepts(ParameterInfo[] parameters, object[] values)
        {
            if (parameters.Length != values.Length)
                return false;
            for (var i = 0; i < values.Length; i++)
            {
                var p = parameters[i].ParameterType;
                var v = values[i];
                if (v == null ? p.IsValueType : !(p.IsInstanceOfType(v) || (v is Type && p.IsAssignableFrom((Type) v))))
                    return false;
            }
            return true;
        }

        private object ResolveDependency(Type type, BuilderContext parentContext)
        {
            return BuildUp(new BuilderContext(new NamedTypeBuildKey(type, null), parentContext.Policies));
        }

        private class BuilderContext : IBuilderContext
        {
            internal BuilderContext(object buildKey, IPolicyList policies)
            {
                BuildKey = buildKey;
                Policies = policies;
            }

            public object BuildKey { get; set; }

            public object Existing { get; set; }

            public IPolicyList Policies { get; private set; }

            public bool BuildComplete { get; set; }

            internal LifetimeManager Lifetime { get; set; }
        }
    }

    /// <summary>
    /// The generic and short forms of the container's calls.
    /// </summary>
    public static class UnityContainerExtensions
    {
        public static IUnityContainer AddNewExtension<TExtension>(this IUnityContainer container) where TExtension : UnityContainerExtension, new()
        {
            return container.AddExtension(new TExtension());
        }

        public static IUnityContainer RegisterType<T>(this IUnityContainer container, params InjectionMember[] injectionMembers)
        {
            return container.RegisterType(typeof(T), typeof(T), null, null, injectionMembers);
        }

        public static IUnityContainer RegisterType<TFrom, TTo>(this IUnityContainer container, params InjectionMember[] injectionMembers) where TTo : TFrom
        {
            return container.RegisterType(typeof(TFrom), typeof(TTo), null, null, injectionMembers);
        }

        public static IUnityContainer RegisterType<TFrom, TTo>(this IUnityContainer container, LifetimeManager lifetimeManager, params InjectionMember[] injectionMembers) where TTo : TFrom
        {
            return container.RegisterType(typeof(TFrom), typeof(TTo), null, lifetimeManager, injectionMembers);
        }

        public static IUnityContainer RegisterInstance<TInterface>(this IUnityContainer container, TInterface instance)
        {
            return container.RegisterInstance(typeof(TInterface), null, instance, new ContainerControlledLifetimeManager());
        }

        public static IUnityContainer RegisterInstance<TInterface>(this IUnityContainer container, TInterface instance, LifetimeManager lifetimeManager)
        {
            return container.RegisterInstance(typeof(TInterface), null, instance, lifetimeManager);
        }

        public static T Resolve<T>(this IUnityContainer container)
        {
            return (T) container.Resolve(typeof(T), null);
        }

        public static object Resolve(this IUnityContainer container, Type type)
        {
            return container.Resolve(type, null);
        }
    }
}
