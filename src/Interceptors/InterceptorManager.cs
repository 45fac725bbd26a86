/*
 * Wraps one InterceptorBuilder so save interceptors can be registered, removed and looked up per
 * entity type, raising InterceptorChanged after each change. Add, AddInstance, AddFactory, Remove
 * and Clear each update the builder's registration list first, then log, then fire the event, so a
 * handler that reads GetRegistrations already sees the change. Lookups do not cache anything:
 * GetInterceptorsForEntity calls BuildForEntity every time, which reruns the entity filters and
 * calls factories or the service provider afresh. Count and HasInterceptor read registrations, not
 * resolved interceptors, so they include entries that may later fail to resolve.
 */
using Microsoft.Extensions.Logging;
using SyleZo.Core.Data.Entities;
using SyleZo.Core.DependencyInjection.Interfaces;
using SyleZo.Core.Logging;

namespace SyleZo.Core.Data.Interceptors;

/// <summary>
/// 拦截器管理器
/// </summary>
/// <remarks>
/// 用于在 Core 层管理 SaveableDbContext 拦截器。
/// </remarks>
public class InterceptorManager(IServiceProvider? serviceProvider = null) : IInterceptorManager, ISingleton, IPrivateDependency
{
    /// <summary>
    /// A single static logger is shared by every manager instance.
    /// </summary>
    private static readonly ILogger Logger = Log.ForContext<InterceptorManager>();

    private readonly IServiceProvider? _serviceProvider = serviceProvider;

    /// <summary>
    /// The builder gets the same provider. It uses it to resolve type-only registrations and passes
    /// it to factories. When the provider is null, type-only registrations resolve to nothing and
    /// are skipped in GetInterceptorsForEntity without a warning.
    /// </summary>
    private readonly InterceptorBuilder _builder = new(serviceProvider);

    /// <summary>
    /// 拦截器变更事件
    /// </summary>
    public event EventHandler<InterceptorChangedEventArgs>? InterceptorChanged;

    /// <inheritdoc />
    public void Add<TInterceptor>(int? order = null, Func<Type, bool>? filter = null)
        where TInterceptor : class, ISaveInterceptor
    {
        // Only the type is recorded here. Whether an instance can be created is not known until
        // GetInterceptorsForEntity runs.
        _builder.Add<TInterceptor>(order, filter);
        Logger.Information("[Data] 拦截器已添加: {InterceptorType}, Order={Order}",
            typeof(TInterceptor).Name, order?.ToString() ?? "default");

        OnInterceptorChanged(new InterceptorChangedEventArgs
        {
            ChangeType = InterceptorChangeType.Added,
            InterceptorType = typeof(TInterceptor)
        });
    }

    /// <inheritdoc />
    public void AddInstance(ISaveInterceptor interceptor, int? order = null, Func<Type, bool>? filter = null)
    {
        ArgumentNullException.ThrowIfNull(interceptor);

        // AddSingleton stores order ?? interceptor.Order at this point. For example, a null order
        // with an interceptor whose Order is 20 stores 20, and the log below prints the same
        // value.
        _builder.AddSingleton(interceptor, order, filter);
        Logger.Information("[Data] 拦截器实例已添加: {InterceptorType}, Order={Order}",
            interceptor.GetType().Name, order ?? interceptor.Order);

        // Only this path puts the instance into the event arguments. The type-based adds leave
        // Interceptor null.
        OnInterceptorChanged(new InterceptorChangedEventArgs
        {
            ChangeType = InterceptorChangeType.Added,
            InterceptorType = interceptor.GetType(),
            Interceptor = interceptor
        });
    }

    /// <inheritdoc />
    public void AddFactory<TInterceptor>(
        Func<IServiceProvider, TInterceptor> factory,
        int? order = null,
        Func<Type, bool>? filter = null) where TInterceptor : class, ISaveInterceptor
    {
        ArgumentNullException.ThrowIfNull(factory);

        _builder.AddFactory(factory, order, filter);
        Logger.Information("[Data] 拦截器工厂已添加: {InterceptorType}, Order={Order}",
            typeof(TInterceptor).Name, order?.ToString() ?? "default");

        OnInterceptorChanged(new InterceptorChangedEventArgs
        {
            ChangeType = InterceptorChangeType.Added,
            InterceptorType = typeof(TInterceptor)
        });
    }

    /// <inheritdoc />
    public bool Remove<TInterceptor>() where TInterceptor : class, ISaveInterceptor
    {
        // This lookup only allows an early false return. Matching is on the exact registered type,
        // and AddInstance records the instance's runtime type, so a base type will not match it.
        var registration = _builder.Registrations.FirstOrDefault(r => r.InterceptorType == typeof(TInterceptor));
        if (registration == null)
            return false;

        // The builder removes every registration of this type, so a type added twice disappears
        // entirely while the Removed event fires once.
        var result = _builder.Remove<TInterceptor>();
        if (result)
        {
            Logger.Information("[Data] 拦截器已移除: {InterceptorType}", typeof(TInterceptor).Name);

            OnInterceptorChanged(new InterceptorChangedEventArgs
            {
                ChangeType = InterceptorChangeType.Removed,
                InterceptorType = typeof(TInterceptor)
            });
        }
        return result;
    }

    /// <inheritdoc />
    public void Clear()
    {
        // The Cleared event carries no InterceptorType or Interceptor.
        _builder.Clear();
        Logger.Information("[Data] 所有拦截器已清除");

        OnInterceptorChanged(new InterceptorChangedEventArgs
        {
            ChangeType = InterceptorChangeType.Cleared
        });
    }

    /// <inheritdoc />
    public IReadOnlyList<InterceptorRegistration> GetRegistrations() => _builder.Registrations;

    /// <inheritdoc />
    public IReadOnlyList<ISaveInterceptor> GetInterceptorsForEntity(Type entityType) => _builder.BuildForEntity(entityType);

    /// <inheritdoc />
    public bool HasInterceptor<TInterceptor>() where TInterceptor : class, ISaveInterceptor =>
        _builder.Registrations.Any(r => r.InterceptorType == typeof(TInterceptor));

    /// <inheritdoc />
    public int Count => _builder.Registrations.Count;

    /// <summary>
    /// 触发拦截器变更事件
    /// </summary>
    private void OnInterceptorChanged(InterceptorChangedEventArgs e)
    {
        // Handlers run synchronously on the calling thread. An exception from a handler reaches
        // the caller of Add, Remove or Clear after the registration change has already been
        // applied.
        InterceptorChanged?.Invoke(this, e);
    }
}

/// <summary>
/// 拦截器变更事件参数
/// </summary>
public class InterceptorChangedEventArgs : EventArgs
{
    /// <summary>
    /// 变更类型
    /// </summary>
    public required InterceptorChangeType ChangeType { get; init; }

    /// <summary>
    /// 拦截器类型（添加/移除时；Cleared 时为 null）
    /// </summary>
    public Type? InterceptorType { get; init; }

    /// <summary>
    /// 拦截器实例（添加/移除时）
    /// </summary>
    public ISaveInterceptor? Interceptor { get; init; }

    /// <summary>
    /// 变更时间
    /// </summary>
    public DateTime ChangedAt { get; init; } = DateTime.UtcNow;
}
