using Microsoft.Extensions.Logging;
using SyleZo.Core.Logging;

namespace SyleZo.Core.Data.Interceptors;

/// <summary>
/// 拦截器构建器
/// </summary>
/// <remarks>
/// 用于在 Core 层构建拦截器集合，不依赖 ORM 框架。
/// </remarks>
public class InterceptorBuilder
{
    /// <summary>
    /// One logger is shared by every builder instance.
    /// </summary>
    private static readonly ILogger Logger = Log.ForContext<InterceptorBuilder>();

    /// <summary>
    /// Registrations keep the order they were added in. Duplicates are allowed, so adding the same
    /// type twice yields two interceptors at Build time.
    /// </summary>
    private readonly List<InterceptorRegistration> _registrations = [];
    private readonly IServiceProvider? _serviceProvider;

    /// <summary>
    /// 初始化 InterceptorBuilder
    /// </summary>
    public InterceptorBuilder() : this(null)
    {
    }

    /// <summary>
    /// 初始化 InterceptorBuilder
    /// </summary>
    /// <param name="serviceProvider">服务提供者</param>
    public InterceptorBuilder(IServiceProvider? serviceProvider)
    {
        // The provider may be null. Type-only registrations then cannot be resolved and are
        // dropped when building.
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// 注册拦截器类型
    /// </summary>
    /// <typeparam name="TInterceptor">拦截器类型</typeparam>
    /// <param name="order">执行顺序</param>
    /// <param name="filter">实体过滤条件（返回 true 表示应用于该实体类型）</param>
    /// <returns>构建器自身</returns>
    public InterceptorBuilder Add<TInterceptor>(
        int? order = null,
        Func<Type, bool>? filter = null) where TInterceptor : class, ISaveInterceptor
    {
        var interceptorType = typeof(TInterceptor);
        _registrations.Add(new InterceptorRegistration
        {
            InterceptorType = interceptorType,
            Order = order,
            EntityFilter = filter
        });
        // A null order is logged as "default", but the stored Order stays null.
        Logger.Debug("注册拦截器类型: {InterceptorType}, 顺序: {Order}",
            interceptorType.Name, order?.ToString() ?? "default");

        return this;
    }

    /// <summary>
    /// 添加拦截器实例
    /// </summary>
    /// <typeparam name="TInterceptor">拦截器类型</typeparam>
    /// <param name="instance">拦截器实例</param>
    /// <param name="order">执行顺序（覆盖实例的 Order）</param>
    /// <param name="filter">实体过滤条件</param>
    /// <returns>构建器自身</returns>
    /// <exception cref="ArgumentNullException">instance 为 null 时抛出</exception>
    public InterceptorBuilder AddSingleton<TInterceptor>(
        TInterceptor instance,
        int? order = null,
        Func<Type, bool>? filter = null) where TInterceptor : class, ISaveInterceptor
    {
        ArgumentNullException.ThrowIfNull(instance);

        // When no order is passed, the instance's own Order is recorded. For example, a
        // SoftDeleteInterceptor instance is recorded with 20.
        var registration = new InterceptorRegistration
        {
            InterceptorType = instance.GetType(),
            Instance = instance,
            Order = order ?? instance.Order,
            EntityFilter = filter
        };

        _registrations.Add(registration);
        Logger.Debug("注册拦截器实例: {InterceptorType}, 顺序: {Order}",
            typeof(TInterceptor).Name, registration.Order);

        return this;
    }

    /// <summary>
    /// 添加拦截器工厂
    /// </summary>
    /// <typeparam name="TInterceptor">拦截器类型</typeparam>
    /// <param name="factory">工厂方法</param>
    /// <param name="order">执行顺序</param>
    /// <param name="filter">实体过滤条件</param>
    /// <returns>构建器自身</returns>
    /// <exception cref="ArgumentNullException">factory 为 null 时抛出</exception>
    public InterceptorBuilder AddFactory<TInterceptor>(
        Func<IServiceProvider, TInterceptor> factory,
        int? order = null,
        Func<Type, bool>? filter = null) where TInterceptor : class, ISaveInterceptor
    {
        ArgumentNullException.ThrowIfNull(factory);

        _registrations.Add(new InterceptorRegistration
        {
            InterceptorType = typeof(TInterceptor),
            Factory = sp => factory(sp),
            Order = order,
            EntityFilter = filter
        });

        Logger.Debug("注册拦截器工厂: {InterceptorType}, 顺序: {Order}",
            typeof(TInterceptor).Name, order?.ToString() ?? "default");

        return this;
    }

    /// <summary>
    /// 条件添加拦截器
    /// </summary>
    /// <typeparam name="TInterceptor">拦截器类型</typeparam>
    /// <param name="condition">条件是否满足</param>
    /// <param name="order">执行顺序</param>
    /// <param name="filter">实体过滤条件</param>
    /// <returns>构建器自身</returns>
    public InterceptorBuilder AddIf<TInterceptor>(
        bool condition,
        int? order = null,
        Func<Type, bool>? filter = null) where TInterceptor : class, ISaveInterceptor
    {
        // A false condition registers nothing and returns the same builder, so chained calls
        // continue.
        return condition ? Add<TInterceptor>(order, filter) : this;
    }

    /// <summary>
    /// 移除指定类型的拦截器注册
    /// </summary>
    /// <typeparam name="TInterceptor">拦截器类型</typeparam>
    /// <returns>如果找到并移除则返回 true</returns>
    public bool Remove<TInterceptor>() where TInterceptor : class, ISaveInterceptor
    {
        // Every registration whose type equals TInterceptor exactly is removed. Subclasses and
        // other types are kept.
        var removed = _registrations.RemoveAll(r => r.InterceptorType == typeof(TInterceptor));
        return removed > 0;
    }

    /// <summary>
    /// 清除所有拦截器注册
    /// </summary>
    /// <returns>构建器自身</returns>
    public InterceptorBuilder Clear()
    {
        _registrations.Clear();
        return this;
    }

    /// <summary>
    /// 构建拦截器集合
    /// </summary>
    /// <returns>按 Order 排序的拦截器列表</returns>
    public List<ISaveInterceptor> Build()
    {
        // Factory and provider registrations resolve again on each call, so they can give new
        // objects each time. Stored instances are returned as the same object.
        var interceptors = new List<(ISaveInterceptor Interceptor, int Order)>();

        foreach (var reg in _registrations)
        {
            ISaveInterceptor? interceptor = null;

            // 优先使用已有实例
            if (reg.Instance != null)
            {
                interceptor = reg.Instance as ISaveInterceptor;
            }
            // 其次使用工厂
            else if (reg.Factory != null)
            {
                // Resolution order is instance, then factory, then provider. A factory receives
                // the provider as it stands, including null.
                interceptor = reg.Factory(_serviceProvider!) as ISaveInterceptor;
            }
            // 最后尝试从 IoC 容器解析
            else if (_serviceProvider != null)
            {
                interceptor = _serviceProvider.GetService(reg.InterceptorType) as ISaveInterceptor;
            }

            // A registration that resolves to nothing is skipped with a warning rather than
            // failing the whole build.
            if (interceptor != null)
            {
                interceptors.Add((interceptor, reg.Order ?? interceptor.Order));
            }
            else
            {
                Logger.Warning("无法解析拦截器: {InterceptorType}", reg.InterceptorType.Name);
            }
        }

        // 按 Order 排序
        return interceptors.OrderBy(i => i.Order).Select(i => i.Interceptor).ToList();
    }

    /// <summary>
    /// 构建适用于特定实体类型的拦截器集合
    /// </summary>
    /// <param name="entityType">实体类型</param>
    /// <returns>适用于该实体类型的拦截器列表</returns>
    public List<ISaveInterceptor> BuildForEntity(Type entityType)
    {
        var interceptors = new List<(ISaveInterceptor Interceptor, int Order)>();

        foreach (var reg in _registrations)
        {
            // 检查过滤条件
            if (reg.EntityFilter != null && !reg.EntityFilter(entityType))
            {
                // A null filter applies to every entity type. A rejected type is skipped before
                // resolution, so its factory is never invoked.
                continue;
            }

            ISaveInterceptor? interceptor = null;

            if (reg.Instance != null)
            {
                interceptor = reg.Instance as ISaveInterceptor;
            }
            else if (reg.Factory != null)
            {
                interceptor = reg.Factory(_serviceProvider!) as ISaveInterceptor;
            }
            else if (_serviceProvider != null)
            {
                interceptor = _serviceProvider.GetService(reg.InterceptorType) as ISaveInterceptor;
            }

            // Unresolved registrations are dropped here without a warning.
            if (interceptor != null)
            {
                interceptors.Add((interceptor, reg.Order ?? interceptor.Order));
            }
        }

        // Sorting uses the registration's Order where it has one, else the interceptor's own.
        // OrderBy is stable, so equal values keep registration order. For example, two
        // interceptors reporting 0 run in the order they were added.
        return interceptors.OrderBy(i => i.Order).Select(i => i.Interceptor).ToList();
    }

    /// <summary>
    /// 获取所有注册项（只读）
    /// </summary>
    public IReadOnlyList<InterceptorRegistration> Registrations => _registrations.AsReadOnly();
}
