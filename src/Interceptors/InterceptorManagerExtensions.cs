using SyleZo.Core.Data.Entities;
using SyleZo.Core.Data.Interceptors;

namespace SyleZo.Core.Data.Interceptors;

/// <summary>
/// InterceptorManager 扩展方法
/// </summary>
public static class InterceptorManagerExtensions
{
    /// <summary>
    /// 添加审计拦截器
    /// </summary>
    /// <param name="manager">拦截器管理器</param>
    /// <param name="order">执行顺序</param>
    /// <returns>拦截器管理器</returns>
    public static IInterceptorManager AddAuditInterceptor(this IInterceptorManager manager, int order = 10)
    {
        return manager;
    }

    /// <summary>
    /// 添加软删除拦截器
    /// </summary>
    /// <param name="manager">拦截器管理器</param>
    /// <param name="order">执行顺序</param>
    /// <returns>拦截器管理器</returns>
    public static IInterceptorManager AddSoftDeleteInterceptor(this IInterceptorManager manager, int order = 20)
    {
        // The filter limits the interceptor to entity types assignable to ISoftDelete. Other
        // entities never get it.
        manager.Add<SoftDeleteInterceptor>(order, t => typeof(ISoftDelete).IsAssignableFrom(t));
        return manager;
    }

    /// <summary>
    /// 添加默认拦截器集合
    /// </summary>
    /// <param name="manager">拦截器管理器</param>
    /// <returns>拦截器管理器</returns>
    public static IInterceptorManager AddDefaultInterceptors(this IInterceptorManager manager)
    {
        // Only the soft-delete interceptor is registered here, with order 20.
        manager.AddSoftDeleteInterceptor();
        return manager;
    }
}
