// Part of the replacement for the maker's Braroro.Elvovia libraries (written from their callers):
// the dependency factory and its Unity container adapter.
namespace Braroro.Elvovia.Libs.DependencyInjection
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>The container a factory hands its registrations to (see UseDependencyInjectionUnity).</summary>
    public interface IDependencyContainer
    {
        void RegisterInstance(Type type, object instance, string name = null);
        void RegisterSingleton(Type type, Func<object> create, string name = null);
        object Resolve(Type type);
        IEnumerable<object> ResolveAll(Type type);
    }

    /// <summary>
    /// A composition root. Use* extension methods record registrations; Initialize runs them in
    /// recorded order against the selected container.
    /// </summary>
    public interface IDependencyFactory
    {
        IDependencyContainer Container { get; }
        bool IsInitialized { get; }
        IDependencyFactory UseContainer(IDependencyContainer container);
        IDependencyFactory AddRegistration(Action<IDependencyFactory> registration);
        IDependencyFactory Initialize();
        IDependencyFactory RegisterInstance<T>(T instance, string name = null);
        IDependencyFactory RegisterSingleton<T>(Func<IDependencyFactory, T> create, string name = null);
        T Resolve<T>();
        IEnumerable<T> ResolveAll<T>();
    }

    /// <summary>Base class of a service's composition root; override OnInitialize for its own registrations.</summary>
    public abstract class DependencyFactoryBase<T> : IDependencyFactory where T : DependencyFactoryBase<T>
    {
        private readonly List<Action<IDependencyFactory>> registrations = new List<Action<IDependencyFactory>>();

        public IDependencyContainer Container { get; private set; }

        public bool IsInitialized { get; private set; }

        public IDependencyFactory UseContainer(IDependencyContainer container)
        {
            this.Container = container ?? throw new ArgumentNullException(nameof(container));
            return this;
        }

        public IDependencyFactory AddRegistration(Action<IDependencyFactory> registration)
        {
            if (this.IsInitialized)
            {
                registration(this);
            }
            else
            {
                this.registrations.Add(registration ?? throw new ArgumentNullException(nameof(registration)));
            }

            return this;
        }

        /// <summary>Runs the recorded registrations, then OnInitialize; returns this factory.</summary>
        public IDependencyFactory Initialize()
        {
            if (this.Container == null)
            {
                throw new InvalidOperationException("No container selected: call UseDependencyInjectionUnity() before Initialize().");
            }

            if (this.IsInitialized)
            {
                throw new InvalidOperationException("The dependency factory is already initialized.");
            }

            this.IsInitialized = true;
            foreach (var registration in this.registrations)
            {
                registration(this);
            }

            this.registrations.Clear();
            this.OnInitialize();
            return this;
        }

        public IDependencyFactory RegisterInstance<TService>(TService instance, string name = null)
        {
            this.RequireContainer().RegisterInstance(typeof(TService), instance, name);
            return this;
        }

        public IDependencyFactory RegisterSingleton<TService>(Func<IDependencyFactory, TService> create, string name = null)
        {
            this.RequireContainer().RegisterSingleton(typeof(TService), () => create(this), name);
            return this;
        }

        public TService Resolve<TService>() => (TService)this.RequireContainer().Resolve(typeof(TService));

        public IEnumerable<TService> ResolveAll<TService>() => this.RequireContainer().ResolveAll(typeof(TService)).Cast<TService>().ToList();

        /// <summary>Called by Initialize after the recorded registrations.</summary>
        protected virtual void OnInitialize()
        {
        }

        private IDependencyContainer RequireContainer() =>
            this.Container ?? throw new InvalidOperationException("No container selected: call UseDependencyInjectionUnity() first.");
    }
}

namespace Braroro.Elvovia.Libs.DependencyInjection.Unity
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using global::Unity;
    using global::Unity.Lifetime;

    /// <summary>IDependencyContainer over a Unity container.</summary>
    public sealed class UnityDependencyContainer : IDependencyContainer
    {
        public UnityDependencyContainer(IUnityContainer container = null)
        {
            this.UnityContainer = container ?? new UnityContainer();
        }

        public IUnityContainer UnityContainer { get; }

        public void RegisterInstance(Type type, object instance, string name = null) =>
            this.UnityContainer.RegisterInstance(type, name, instance, new ContainerControlledLifetimeManager());

        public void RegisterSingleton(Type type, Func<object> create, string name = null) =>
            this.UnityContainer.RegisterFactory(type, name, (c, t, n) => create(), new ContainerControlledLifetimeManager());

        public object Resolve(Type type) => this.UnityContainer.Resolve(type, null);

        public IEnumerable<object> ResolveAll(Type type) => this.UnityContainer.ResolveAll(type).ToList();
    }

    public static class DependencyFactoryUnityExtensions
    {
        /// <summary>Selects a new Unity container as the factory's container.</summary>
        public static IDependencyFactory UseDependencyInjectionUnity(this IDependencyFactory dependencyFactory) =>
            dependencyFactory.UseContainer(new UnityDependencyContainer());
    }
}
