namespace SyleZo.Core.Data.Interceptors;

/// <summary>
/// 保存拦截器接口，用于在实体保存前后执行自定义逻辑
/// </summary>
public partial interface ISaveInterceptor
{
    /// <summary>
    /// 实体插入前处理
    /// </summary>
    Task OnInsertingAsync<TEntity>(TEntity entity, CancellationToken cancellationToken = default) where TEntity : class;

    /// <summary>
    /// 实体插入后处理
    /// </summary>
    Task OnInsertedAsync<TEntity>(TEntity entity, CancellationToken cancellationToken = default) where TEntity : class;

    /// <summary>
    /// 实体更新前处理
    /// </summary>
    Task OnUpdatingAsync<TEntity>(TEntity entity, TEntity original, CancellationToken cancellationToken = default) where TEntity : class;

    /// <summary>
    /// 实体更新后处理
    /// </summary>
    Task OnUpdatedAsync<TEntity>(TEntity entity, TEntity original, CancellationToken cancellationToken = default) where TEntity : class;

    /// <summary>
    /// 实体删除前处理
    /// </summary>
    Task OnDeletingAsync<TEntity>(TEntity entity, CancellationToken cancellationToken = default) where TEntity : class;

    /// <summary>
    /// 实体删除后处理
    /// </summary>
    Task OnDeletedAsync<TEntity>(TEntity entity, CancellationToken cancellationToken = default) where TEntity : class;

    /// <summary>
    /// 拦截器执行顺序，数值越小越先执行
    /// </summary>
    int Order => 0;

    /// <summary>
    /// 批量实体插入前处理
    /// </summary>
    Task OnInsertingBatchAsync<TEntity>(IReadOnlyList<TEntity> entities, CancellationToken cancellationToken = default) where TEntity : class => Task.CompletedTask;

    /// <summary>
    /// 批量实体插入后处理
    /// </summary>
    Task OnInsertedBatchAsync<TEntity>(IReadOnlyList<TEntity> entities, CancellationToken cancellationToken = default) where TEntity : class => Task.CompletedTask;

    /// <summary>
    /// 批量实体更新前处理
    /// </summary>
    Task OnUpdatingBatchAsync<TEntity>(IReadOnlyList<TEntity> entities, CancellationToken cancellationToken = default) where TEntity : class => Task.CompletedTask;

    /// <summary>
    /// 批量实体更新后处理
    /// </summary>
    Task OnUpdatedBatchAsync<TEntity>(IReadOnlyList<TEntity> entities, CancellationToken cancellationToken = default) where TEntity : class => Task.CompletedTask;

    /// <summary>
    /// 批量实体删除前处理
    /// </summary>
    Task OnDeletingBatchAsync<TEntity>(IReadOnlyList<TEntity> entities, CancellationToken cancellationToken = default) where TEntity : class => Task.CompletedTask;

    /// <summary>
    /// 批量实体删除后处理
    /// </summary>
    Task OnDeletedBatchAsync<TEntity>(IReadOnlyList<TEntity> entities, CancellationToken cancellationToken = default) where TEntity : class => Task.CompletedTask;
}

/// <summary>
/// 空拦截器实现
/// </summary>
public class NullSaveInterceptor : ISaveInterceptor
{
    /// <inheritdoc />
    public Task OnInsertingAsync<TEntity>(TEntity entity, CancellationToken cancellationToken = default) where TEntity : class => Task.CompletedTask;

    /// <inheritdoc />
    public Task OnInsertedAsync<TEntity>(TEntity entity, CancellationToken cancellationToken = default) where TEntity : class => Task.CompletedTask;

    /// <inheritdoc />
    public Task OnUpdatingAsync<TEntity>(TEntity entity, TEntity original, CancellationToken cancellationToken = default) where TEntity : class => Task.CompletedTask;

    /// <inheritdoc />
    public Task OnUpdatedAsync<TEntity>(TEntity entity, TEntity original, CancellationToken cancellationToken = default) where TEntity : class => Task.CompletedTask;

    /// <inheritdoc />
    public Task OnDeletingAsync<TEntity>(TEntity entity, CancellationToken cancellationToken = default) where TEntity : class => Task.CompletedTask;

    /// <inheritdoc />
    public Task OnDeletedAsync<TEntity>(TEntity entity, CancellationToken cancellationToken = default) where TEntity : class => Task.CompletedTask;

    /// <inheritdoc />
    public Task OnInsertingBatchAsync<TEntity>(IReadOnlyList<TEntity> entities, CancellationToken cancellationToken = default) where TEntity : class => Task.CompletedTask;

    /// <inheritdoc />
    public Task OnInsertedBatchAsync<TEntity>(IReadOnlyList<TEntity> entities, CancellationToken cancellationToken = default) where TEntity : class => Task.CompletedTask;

    /// <inheritdoc />
    public Task OnUpdatingBatchAsync<TEntity>(IReadOnlyList<TEntity> entities, CancellationToken cancellationToken = default) where TEntity : class => Task.CompletedTask;

    /// <inheritdoc />
    public Task OnUpdatedBatchAsync<TEntity>(IReadOnlyList<TEntity> entities, CancellationToken cancellationToken = default) where TEntity : class => Task.CompletedTask;

    /// <inheritdoc />
    public Task OnDeletingBatchAsync<TEntity>(IReadOnlyList<TEntity> entities, CancellationToken cancellationToken = default) where TEntity : class => Task.CompletedTask;

    /// <inheritdoc />
    public Task OnDeletedBatchAsync<TEntity>(IReadOnlyList<TEntity> entities, CancellationToken cancellationToken = default) where TEntity : class => Task.CompletedTask;

    /// <inheritdoc />
    public int Order => int.MaxValue;
}
