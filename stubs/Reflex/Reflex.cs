// Stand-in for Reflex (dependency injection): plain in-memory replacement so the game's code runs without it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Reflex.Attributes;
using Reflex.Enums;
using Reflex.Injectors;
using UnityEngine;

namespace Reflex.Enums
{
    public enum Lifetime { Singleton, Transient, Scoped }
    public enum Resolution { Lazy, Eager }
}

namespace Reflex.Attributes
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class InjectAttribute : Attribute { }
}

namespace Reflex.Core
{
    public interface IInstaller { void InstallBindings(ContainerBuilder builder); }

    internal sealed class Binding
    {
        public Type[] Contracts;
        public Func<Container, object> Factory;
        public Lifetime Lifetime;
        public Resolution Resolution;
        public object Instance;
        public bool Created;
    }

    public class ContainerBuilder
    {
        private readonly List<Binding> _bindings = new();

        public ContainerBuilder RegisterType(Type concrete, Type[] contracts, Lifetime lifetime, Resolution resolution)
            => Add(new Binding { Contracts = contracts, Factory = container => container.Construct(concrete), Lifetime = lifetime, Resolution = resolution });

        public ContainerBuilder RegisterFactory<T>(Func<Container, T> factory, Lifetime lifetime, Resolution resolution)
            => Add(new Binding { Contracts = new[] { typeof(T) }, Factory = container => factory(container), Lifetime = lifetime, Resolution = resolution });

        private ContainerBuilder Add(Binding binding) { _bindings.Add(binding); return this; }

        public Container Build()
        {
            var container = new Container(_bindings);
            foreach (var binding in _bindings.Where(b => b.Resolution == Resolution.Eager && b.Lifetime != Lifetime.Transient)) container.Get(binding);
            return container;
        }
    }

    // Singleton and Scoped both keep one instance per container; the last registration of a contract wins.
    public class Container
    {
        private readonly Dictionary<Type, Binding> _byContract = new();

        internal Container(List<Binding> bindings)
        {
            foreach (var binding in bindings) foreach (var contract in binding.Contracts) _byContract[contract] = binding;
        }

        public T Resolve<T>() => (T)Resolve(typeof(T));

        public object Resolve(Type contract)
        {
            if (contract == typeof(Container)) return this;
            return _byContract.TryGetValue(contract, out var binding) ? Get(binding) : throw new InvalidOperationException($"Reflex: cannot resolve contract '{contract.FullName}', nothing is registered for it.");
        }

        internal object Get(Binding binding)
        {
            if (binding.Lifetime == Lifetime.Transient) return binding.Factory(this);
            if (!binding.Created) { binding.Instance = binding.Factory(this); binding.Created = true; }
            return binding.Instance;
        }

        internal object Construct(Type concrete)
        {
            var constructor = concrete.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            var arguments = constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray();
            var instance = constructor.Invoke(BindingFlags.DoNotWrapExceptions, null, arguments, null);
            AttributeInjector.Inject(instance, this);
            return instance;
        }
    }
}

namespace Reflex.Injectors
{
    public static class AttributeInjector
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static void Inject(object obj, Core.Container container)
        {
            for (var type = obj.GetType(); type != null; type = type.BaseType)
                foreach (var field in type.GetFields(Members)) if (field.IsDefined(typeof(InjectAttribute))) field.SetValue(obj, container.Resolve(field.FieldType));
        }
    }

    public static class GameObjectInjector
    {
        // Every MonoBehaviour of the hierarchy, inactive children included.
        public static void InjectRecursive(GameObject gameObject, Core.Container container)
        {
            foreach (var component in gameObject.GetComponentsInChildren<MonoBehaviour>(true)) AttributeInjector.Inject(component, container);
        }
    }
}
