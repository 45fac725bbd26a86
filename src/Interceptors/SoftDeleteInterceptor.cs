/*
 * Registers and implements soft deletion for entities that implement ISoftDelete. The builder
 * extension adds SoftDeleteInterceptor by type with a filter, so BuildForEntity includes it only
 * for matching entity types, and it must be resolvable from the builder's service provider. Of the
 * hooks, only OnDeletingAsync does anything: it sets the deletion flag and a UTC timestamp on the
 * passed entity. The batch hooks fall back to the interface's default no-op bodies.
 */
using SyleZo.Core.Data.Entities;

namespace SyleZo.Core.Data.Interceptors;

/// <summary>
/// 软删除拦截器扩展方法，便于在应用程序启动时注册
/// </summary>
public static class InterceptorBuilderExtensions
{
    /// <summary>
    /// 添加软删除拦截器，仅影响实现了 ISoftDelete 的实体类型
    /// </summary>
    /// <param name="builder">拦截器构建器</param>
    /// <param name="order">拦截器执行顺序</param>
    /// <returns>构建器自身</returns>
    public static InterceptorBuilder AddSoftDeleteInterceptor(this InterceptorBuilder builder, int order = 20)
    {
        // IsAssignableFrom also matches types that get ISoftDelete through a base class. The
        // explicit order stored here overrides the interceptor's own Order when sorting, even
        // though both default to 20.
        return builder.Add<SoftDeleteInterceptor>(
            order: order,
            filter: t => typeof(ISoftDelete).IsAssignableFrom(t));
    }
}

/// <summary>
/// 软删除拦截器，提供实体软删除能力
/// </summary>
public class SoftDeleteInterceptor : ISaveInterceptor
{
    /// <summary>
    /// 拦截器执行顺序
    /// </summary>
    public int Order => 20;

    /// <summary>
    /// 实体插入前处理，软删除无需特殊处理
    /// </summary>
    public Task OnInsertingAsync<TEntity>(TEntity entity, CancellationToken cancellationToken = default) where TEntity : class => Task.CompletedTask;

    /// <summary>
    /// 实体插入后处理，软删除无需特殊处理
    /// </summary>
    public Task OnInsertedAsync<TEntity>(TEntity entity, CancellationToken cancellationToken = default) where TEntity : class => Task.CompletedTask;

    /// <summary>
    /// 实体更新前处理，软删除无需特殊处理
    /// </summary>
    public Task OnUpdatingAsync<TEntity>(TEntity entity, TEntity original, CancellationToken cancellationToken = default) where TEntity : class => Task.CompletedTask;

    /// <summary>
    /// 实体更新后处理，软删除无需特殊处理
    /// </summary>
    public Task OnUpdatedAsync<TEntity>(TEntity entity, TEntity original, CancellationToken cancellationToken = default) where TEntity : class => Task.CompletedTask;

    /// <summary>
    /// 处理软删除：标记为已删除并设置时间戳
    /// </summary>
    public Task OnDeletingAsync<TEntity>(TEntity entity, CancellationToken cancellationToken = default) where TEntity : class
    {
        // 软删除：设置 IsDeleted = true，DeletedAt = 当前时间
        if (entity is ISoftDelete softDelete)
        {
            // The pattern match leaves non-ISoftDelete entities untouched, even through Build,
            // which ignores the filter. Only the in-memory entity changes here; persisting it is
            // left to the caller.
            softDelete.IsDeleted = true;
            // The timestamp is always UTC.
            softDelete.DeletedAt = DateTime.UtcNow;
        }

        // All the work is synchronous, so an already-completed task is returned.
        return Task.CompletedTask;
    }

    /// <summary>
    /// 实体删除后处理，软删除无需特殊处理
    /// </summary>
    public Task OnDeletedAsync<TEntity>(TEntity entity, CancellationToken cancellationToken = default) where TEntity : class => Task.CompletedTask;
}
