/*
 * Maps a type either to a ready instance or to a factory. The first lookup of a factory type runs
 * the factory and caches the result as an instance, so later lookups return that same object.
 * Lookups match the exact registered type only, not base types or interfaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvmeRen.Services.Core;

public class ServiceLocator
{
    private readonly Dictionary<Type, object> _services = new();
    private readonly Dictionary<Type, Func<object>> _factories = new();

    public void RegisterService<T>(T service) where T : class
    {
        var type = typeof(T);
        // Registering the same type again replaces the earlier instance.
        _services[type] = service ?? throw new ArgumentNullException(nameof(service));
    }

    public void RegisterService<T>(Func<T> factory) where T : class
    {
        var serviceType = typeof(T);
        // The wrapper rejects a null result when it is called, not at registration.
        _factories[serviceType] = () =>
        {
            var service = factory();
            if (service == null)
            {
                throw new InvalidOperationException($"Factory for {serviceType.Name} returned null");
            }
            return service;
        };
    }

    public T? GetService<T>() where T : class
    {
        var type = typeof(T);

        // Instances are checked first, so after a factory has run once its cached result is used;
        // the factory entry itself stays registered.
        if (_services.TryGetValue(type, out var service))
        {
            return service as T;
        }

        if (_factories.TryGetValue(type, out var factory))
        {
            var newService = factory();
            _services[type] = newService;
            return newService as T;
        }

        return null;
    }

    /// <summary>The same lookup by a runtime type: the registered instance, or the factory's result.</summary>
    public object? GetService(Type type)
    {
        if (_services.TryGetValue(type, out var service))
        {
            return service;
        }

        if (_factories.TryGetValue(type, out var factory))
        {
            var newService = factory();
            _services[type] = newService;
            return newService;
        }

        return null;
    }

    public T GetRequiredService<T>() where T : class
    {
        var service = GetService<T>();
        if (service == null)
        {
            throw new InvalidOperationException($"Service of type {typeof(T).Name} is not registered");
        }
        return service;
    }

    public bool IsServiceRegistered<T>() where T : class
    {
        var type = typeof(T);
        return _services.ContainsKey(type) || _factories.ContainsKey(type);
    }

    public bool RemoveService<T>() where T : class
    {
        var type = typeof(T);
        // The non-short-circuit | makes both removals run; the result is true if either dictionary
        // held the type.
        return _services.Remove(type) | _factories.Remove(type);
    }

    public void Clear()
    {
        _services.Clear();
        _factories.Clear();
    }

    public IEnumerable<Type> GetRegisteredServiceTypes()
    {
        // Distinct is needed because a factory type sits in both dictionaries after its first
        // lookup.
        return _services.Keys.Concat(_factories.Keys).Distinct();
    }

    /// <summary>
    /// Such a type is counted twice here, unlike in GetRegisteredServiceTypes.
    /// </summary>
    public int ServiceCount => _services.Count + _factories.Count;
}
