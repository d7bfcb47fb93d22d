// Stand-in for Unity's build pipeline (Microsoft.Practices.ObjectBuilder2, Microsoft.Practices.Unity.ObjectBuilder):
// strategies run stage by stage on a build context that carries the build key, the object and the policies.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Practices.Unity.ObjectBuilder
{
    /// <summary>
    /// The stages of a build, in the order they run.
    /// </summary>
    public enum UnityBuildStage
    {
        Setup,
        TypeMapping,
        Lifetime,
        PreCreation,
        Creation,
        Initialization,
        PostInitialization
    }
}

namespace Microsoft.Practices.ObjectBuilder2
{
    /// <summary>
    /// Marker of the policies a build reads.
    /// </summary>
    public interface IBuilderPolicy
    {
    }

    /// <summary>
    /// A policy that creates the object of a build key.
    /// </summary>
    public interface IBuildPlanPolicy : IBuilderPolicy
    {
        void BuildUp(IBuilderContext context);
    }

    /// <summary>
    /// The key of a build: the requested type and the registration name.
    /// </summary>
    public class NamedTypeBuildKey
    {
        public NamedTypeBuildKey(Type type, string name)
        {
            Type = type;
            Name = name;
        }

        public Type Type { get; private set; }

        public string Name { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as NamedTypeBuildKey;
            return other != null && other.Type == Type && other.Name == Name;
        }

        public override int GetHashCode()
        {
            return Type.GetHashCode() ^ (Name ?? string.Empty).GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("Build Key[{0}, {1}]", Type, Name ?? "null");
        }
    }

    /// <summary>
    /// Policies by type and build key, with defaults that answer for every key.
    /// </summary>
    public interface IPolicyList
    {
        TPolicy Get<TPolicy>(object buildKey, bool localOnly) where TPolicy : IBuilderPolicy;

        void Set<TPolicy>(TPolicy policy, object buildKey) where TPolicy : IBuilderPolicy;

        void SetDefault<TPolicy>(TPolicy policy) where TPolicy : IBuilderPolicy;
    }

    internal class PolicyList : IPolicyList
    {
        private readonly IPolicyList parent;
        private readonly Dictionary<Tuple<Type, object>, IBuilderPolicy> policies = new Dictionary<Tuple<Type, object>, IBuilderPolicy>();
        private readonly Dictionary<Type, IBuilderPolicy> defaults = new Dictionary<Type, IBuilderPolicy>();

        internal PolicyList(IPolicyList parent)
        {
            this.parent = parent;
        }

        public TPolicy Get<TPolicy>(object buildKey, bool localOnly) where TPolicy : IBuilderPolicy
        {
            lock (policies)
            {
                IBuilderPolicy policy;
                if (policies.TryGetValue(Tuple.Create(typeof(TPolicy), buildKey), out policy) || defaults.TryGetValue(typeof(TPolicy), out policy))
                    return (TPolicy) policy;
            }
            return localOnly || parent == null ? default(TPolicy) : parent.Get<TPolicy>(buildKey, false);
        }

        public void Set<TPolicy>(TPolicy policy, object buildKey) where TPolicy : IBuilderPolicy
        {
            lock (policies)
                policies[Tuple.Create(typeof(TPolicy), buildKey)] = policy;
        }

        public void SetDefault<TPolicy>(TPolicy policy) where TPolicy : IBuilderPolicy
        {
            lock (policies)
                defaults[typeof(TPolicy)] = policy;
        }
    }

    /// <summary>
    /// The state of one build.
    /// </summary>
    public interface IBuilderContext
    {
        object BuildKey { get; set; }

        object Existing { get; set; }

        IPolicyList Policies { get; }

        bool BuildComplete { get; set; }
    }

    /// <summary>
    /// One step of the build pipeline.
    /// </summary>
    public abstract class BuilderStrategy
    {
        public virtual void PreBuildUp(IBuilderContext context)
        {
        }

        public virtual void PostBuildUp(IBuilderContext context)
        {
        }
    }

    /// <summary>
    /// Strategies grouped by stage; they run in stage order, and in the order added within a stage.
    /// </summary>
    public class StagedStrategyChain<TStage>
    {
        private readonly List<KeyValuePair<TStage, BuilderStrategy>> strategies = new List<KeyValuePair<TStage, BuilderStrategy>>();

        public void Add(BuilderStrategy strategy, TStage stage)
        {
            lock (strategies)
                strategies.Add(new KeyValuePair<TStage, BuilderStrategy>(stage, strategy));
        }

        public void AddNew<TStrategy>(TStage stage) where TStrategy : BuilderStrategy, new()
        {
            Add(new TStrategy(), stage);
        }

        internal List<KeyValuePair<TStage, BuilderStrategy>> InOrder()
        {
            lock (strategies)
                return strategies.Select((s, i) => new { s, i }).OrderBy(x => x.s.Key).ThenBy(x => x.i).Select(x => x.s).ToList();
        }
    }
}
