namespace SyleZo.Core.Data.Interceptors;

/// <summary>
/// 拦截器管理器接口
/// <para>支持运行时动态管理拦截器，无需 ServiceProvider 重建</para>
/// </summary>
public interface IInterceptorManager
{
    /// <summary>
    /// 注册拦截器类型
    /// </summary>
    /// <typeparam name="TInterceptor">拦截器类型</typeparam>
    /// <param name="order">执行顺序（可选）</param>
    /// <param name="filter">实体过滤器（可选）</param>
    void Add<TInterceptor>(int? order = default, Func<Type, bool>? filter = null) where TInterceptor : class, ISaveInterceptor;

    /// <summary>
    /// 注册拦截器实例
    /// </summary>
    /// <param name="interceptor">拦截器实例</param>
    /// <param name="order">执行顺序（可选）</param>
    /// <param name="filter">实体过滤器（可选）</param>
    void AddInstance(ISaveInterceptor interceptor, int? order = default, Func<Type, bool>? filter = null);

    /// <summary>
    /// 注册拦截器工厂
    /// </summary>
    /// <typeparam name="TInterceptor">拦截器类型</typeparam>
    /// <param name="factory">拦截器实例工厂</param>
    /// <param name="order">执行顺序（可选）</param>
    /// <param name="filter">实体过滤器（可选）</param>
    void AddFactory<TInterceptor>(Func<IServiceProvider, TInterceptor> factory, int? order = default, Func<Type, bool>? filter = null) where TInterceptor : class, ISaveInterceptor;

    /// <summary>
    /// 移除拦截器
    /// </summary>
    /// <typeparam name="TInterceptor">拦截器类型</typeparam>
    /// <returns>如果找到并移除返回 true，否则返回 false</returns>
    bool Remove<TInterceptor>() where TInterceptor : class, ISaveInterceptor;

    /// <summary>
    /// 清空所有拦截器
    /// </summary>
    void Clear();

    /// <summary>
    /// 获取当前拦截器注册列表
    /// </summary>
    /// <returns>拦截器注册信息列表</returns>
    IReadOnlyList<InterceptorRegistration> GetRegistrations();

    /// <summary>
    /// 获取适用于指定实体类型的拦截器列表
    /// </summary>
    /// <param name="entityType">实体类型</param>
    /// <returns>匹配的拦截器列表</returns>
    IReadOnlyList<ISaveInterceptor> GetInterceptorsForEntity(Type entityType);

    /// <summary>
    /// 检查是否已注册指定类型的拦截器
    /// </summary>
    /// <typeparam name="TInterceptor">拦截器类型</typeparam>
    /// <returns>如果已注册返回 true</returns>
    bool HasInterceptor<TInterceptor>() where TInterceptor : class, ISaveInterceptor;

    /// <summary>
    /// 获取当前拦截器数量
    /// </summary>
    int Count { get; }

    /// <summary>
    /// 拦截器变更事件
    /// </summary>
    event EventHandler<InterceptorChangedEventArgs>? InterceptorChanged;
}
