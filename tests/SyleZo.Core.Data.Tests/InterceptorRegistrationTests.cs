/*
 * Tests the two ways of assembling save interceptors. InterceptorBuilder holds registrations by
 * instance, factory or type and produces an ordered list, optionally filtered for one entity type.
 * InterceptorManager keeps a mutable set and raises InterceptorChanged for each add, remove and
 * clear. The small nested interceptors differ only in the Order they report through the interface.
 */
using Microsoft.Extensions.DependencyInjection;
using SyleZo.Core.Data.Entities;
using SyleZo.Core.Data.Interceptors;

namespace SyleZo.Core.Data.Tests;

public class InterceptorRegistrationTests
{
    private sealed class Plain
    {
    }

    private sealed class Deletable : BaseEntityWithSoftDelete
    {
    }

    private sealed class FirstInterceptor : NullSaveInterceptor, ISaveInterceptor
    {
        /// <summary>
        /// Implemented explicitly, so the order is seen only through ISaveInterceptor.
        /// </summary>
        int ISaveInterceptor.Order => 1;
    }

    private sealed class ThirdInterceptor : NullSaveInterceptor, ISaveInterceptor
    {
        int ISaveInterceptor.Order => 3;
    }

    private sealed class NinthInterceptor : NullSaveInterceptor, ISaveInterceptor
    {
        int ISaveInterceptor.Order => 9;
    }

    [Fact]
    public void A_registration_order_overrides_the_interceptors_own()
    {
        // The singleton is given order 0 at registration, which puts it ahead of ThirdInterceptor
        // even though its own Order is 9.
        var builder = new InterceptorBuilder()
            .AddFactory(_ => new ThirdInterceptor())
            .AddSingleton(new NinthInterceptor(), order: 0);

        Assert.Equal([typeof(NinthInterceptor), typeof(ThirdInterceptor)], builder.Build().Select(i => i.GetType()));
        Assert.Equal([typeof(NinthInterceptor), typeof(ThirdInterceptor)], builder.BuildForEntity(typeof(Plain)).Select(i => i.GetType()));
    }

    [Fact]
    public void An_added_instance_is_registered_under_its_own_type()
    {
        var manager = new InterceptorManager();
        var events = new List<InterceptorChangedEventArgs>();
        manager.InterceptorChanged += (_, e) => events.Add(e);

        // The instance is keyed by its runtime type, so HasInterceptor and Remove for
        // NinthInterceptor find it and the Removed event names that type.
        manager.AddInstance(new NinthInterceptor());

        Assert.True(manager.HasInterceptor<NinthInterceptor>());
        Assert.True(manager.Remove<NinthInterceptor>());
        Assert.Equal(0, manager.Count);
        Assert.Equal((InterceptorChangeType.Removed, typeof(NinthInterceptor)), (events[^1].ChangeType, events[^1].InterceptorType));
    }

    [Fact]
    public void Builder_resolves_instances_factories_and_types_in_order()
    {
        // Type registrations are resolved from this provider, which is why SoftDeleteInterceptor
        // is registered as transient.
        var provider = new ServiceCollection().AddTransient<SoftDeleteInterceptor>().BuildServiceProvider();
        var first = new FirstInterceptor();
        var builder = new InterceptorBuilder(provider)
            .AddSoftDeleteInterceptor()
            .AddFactory(_ => new NullSaveInterceptor())
            .AddSingleton(first);

        // A singleton's registration takes the instance's own Order, 1 here, while the factory
        // registration has none because no instance exists yet.
        Assert.Equal(1, builder.Registrations[2].Order);
        Assert.Null(builder.Registrations[1].Order);

        var all = builder.Build();
        // Build puts FirstInterceptor, with order 1, ahead of the soft-delete and factory
        // interceptors.
        Assert.Same(first, all[0]);
        Assert.IsType<SoftDeleteInterceptor>(all[1]);
        Assert.IsType<NullSaveInterceptor>(all[2]);

        // Filtering by entity drops SoftDeleteInterceptor for a type that is not soft-deletable
        // and keeps it for one derived from BaseEntityWithSoftDelete.
        var forPlain = builder.BuildForEntity(typeof(Plain));
        Assert.DoesNotContain(forPlain, i => i is SoftDeleteInterceptor);
        Assert.Contains(builder.BuildForEntity(typeof(Deletable)), i => i is SoftDeleteInterceptor);

        // Remove reports whether something was removed, so a second call returns false.
        Assert.True(builder.Remove<SoftDeleteInterceptor>());
        Assert.False(builder.Remove<SoftDeleteInterceptor>());
        Assert.Equal(2, builder.Build().Count);
        // Clear returns the builder, so it can be chained into Build.
        Assert.Empty(builder.Clear().Build());

        // Without a service provider, a type registration is left out of the result.
        Assert.Empty(new InterceptorBuilder().Add<SoftDeleteInterceptor>().Build());
    }

    [Fact]
    public void Manager_tracks_registrations_and_raises_change_events()
    {
        var manager = new InterceptorManager(new ServiceCollection().AddTransient<SoftDeleteInterceptor>().BuildServiceProvider());
        var events = new List<InterceptorChangedEventArgs>();
        manager.InterceptorChanged += (_, e) => events.Add(e);

        // The defaults add one interceptor here, SoftDeleteInterceptor, giving three registrations
        // with the instance and the filtered factory.
        manager.AddDefaultInterceptors();
        var instance = new NullSaveInterceptor();
        manager.AddInstance(instance);
        // The filter limits this factory to Plain, so it appears for Plain but not for Deletable.
        manager.AddFactory(_ => new FirstInterceptor(), filter: t => t == typeof(Plain));

        Assert.Equal(3, manager.Count);
        Assert.True(manager.HasInterceptor<SoftDeleteInterceptor>());
        Assert.Equal([typeof(FirstInterceptor), typeof(NullSaveInterceptor)],
            manager.GetInterceptorsForEntity(typeof(Plain)).Select(i => i.GetType()));
        Assert.Equal([typeof(SoftDeleteInterceptor), typeof(NullSaveInterceptor)],
            manager.GetInterceptorsForEntity(typeof(Deletable)).Select(i => i.GetType()));

        Assert.True(manager.Remove<SoftDeleteInterceptor>());
        Assert.False(manager.Remove<SoftDeleteInterceptor>());
        manager.Clear();

        Assert.Equal(0, manager.Count);
        // Three adds, one remove (the failed second remove raises nothing) and one clear; the
        // clear event carries no interceptor type.
        Assert.Equal(
            [InterceptorChangeType.Added, InterceptorChangeType.Added, InterceptorChangeType.Added, InterceptorChangeType.Removed, InterceptorChangeType.Cleared],
            events.Select(e => e.ChangeType));
        Assert.Same(instance, events[1].Interceptor);
        Assert.Null(events[4].InterceptorType);
    }
}
