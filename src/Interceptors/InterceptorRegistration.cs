namespace SyleZo.Core.Data.Interceptors;

/// <summary>
/// 单个拦截器的注册信息
/// </summary>
public class InterceptorRegistration
{
    /// <summary>
    /// 拦截器类型
    /// </summary>
    public required Type InterceptorType { get; init; } = typeof(NullSaveInterceptor);

    /// <summary>
    /// 拦截器实例（按类型或工厂注册时为 null）
    /// </summary>
    public object? Instance { get; init; }

    /// <summary>
    /// 由外部工厂创建拦截器实例
    /// <para>参数为 serviceProvider</para>
    /// </summary>
    public Func<IServiceProvider, object>? Factory { get; init; }

    /// <summary>
    /// 执行顺序（数值越小越先执行，相同顺序保持注册顺序；未指定时为 null）
    /// </summary>
    public int? Order { get; init; }

    /// <summary>
    /// 实体类型过滤器，返回 true 表示该实体操作将被此拦截器处理
    /// </summary>
    public Func<Type, bool>? EntityFilter { get; init; }
}
