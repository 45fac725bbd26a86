/*
 * Generic repository over SqlSugar's SimpleClient for one entity type, adding save interceptors,
 * audit pre/post hooks, soft delete, optimistic concurrency and capped queries. Most write methods
 * follow one sequence: interceptor "before" hook, pre-save-changes call, the database command,
 * interceptor "after" hook, then the post-save-changes call. Updates of entities implementing
 * IVersion, and in UpdateAsync those with a [ConcurrencyToken] property, issue an UPDATE guarded
 * by the old value. When that UPDATE affects no rows, the row is re-read and the entity's
 * IConcurrencyAware callback may ask for retries. Every method of an instance shares one
 * connection scope, picked by CurrentConfigId and replaced by ChangeDatabase. Paging input is
 * clamped, and cursor paging passes the last row's key as Base64-encoded JSON.
 */
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Extensions.Options;
using SqlSugar;
using SyleZo.Core.Auth;
using SyleZo.Core.Data.Audit;
using SyleZo.Core.Data.Exceptions;
using SyleZo.Core.Dtos;
using SyleZo.Core.Exceptions;
using SyleZo.Core.Logging;
using SyleZo.Core.Data.Entities;
using SyleZo.Core.Data.Interceptors;
using SyleZo.Core.Data.Configuration;

namespace SyleZo.Core.Data.Repositories;

/// <summary>
/// SqlSugar 仓储基类 - 内置乐观锁、软删除、数据过滤支持
/// </summary>
public class SqlSugarRepositoryBase<TEntity> : SimpleClient<TEntity>, ISqlSugarRepository<TEntity> where TEntity : class, new()
{
    /// <summary>
    /// Within this class it is read only through GetCurrentUserId, to fill DeletedBy on soft
    /// delete; a null user leaves DeletedBy null.
    /// </summary>
    private readonly ICurrentUser? _currentUser;
    /// <summary>
    /// A null sequence means no hooks run, because GetInterceptors then yields an empty sequence.
    /// </summary>
    private readonly IEnumerable<ISaveInterceptor>? _interceptors;
    /// <summary>
    /// Null options, or ThrowOnInterceptorError not set to true, make interceptor exceptions get
    /// logged and swallowed instead of aborting the write.
    /// </summary>
    private readonly SaveInterceptorOptions? _interceptorOptions;
    /// <summary>
    /// Kept after construction so ChangeDatabase can ask the same tenant for another connection
    /// scope.
    /// </summary>
    private readonly SqlSugar.ITenant _tenant;

    /// <summary>默认并发配置</summary>
    private static readonly ConcurrencyOptions DefaultConcurrencyOptions = new();

    // 静态缓存：实体类型和软删除/版本支持
    private static readonly Type EntityType = typeof(TEntity);
    /// <summary>
    /// Evaluated once per closed type. When false, DeleteByIdAsync, DeleteByIdsAsync and
    /// DeleteAsync hard-delete rows, while SoftDeleteAsync and RestoreAsync throw.
    /// </summary>
    private static readonly bool SupportsSoftDelete = typeof(ISoftDelete).IsAssignableFrom(EntityType);
    /// <summary>
    /// Evaluated once per closed type; it gates the version-checked paths in UpdateAsync,
    /// UpdateColumnsAsync, UpdateIgnoreColumnsAsync and UpdateBatchAsync.
    /// </summary>
    private static readonly bool SupportsVersion = typeof(IVersion).IsAssignableFrom(EntityType);

    /// <summary>
    /// 批量复制操作（高性能，使用 SqlBulkCopy）
    /// </summary>
    /// <remarks>
    /// 比批量插入更快，适用于大批量数据插入场景
    /// 注意：这是原生的 BulkCopy 方法调用，不做封装转换
    /// </remarks>
    /// <example>
    /// <code>
    /// var entities = new List&lt;User&gt; { new User { Name = "张三" } };
    /// var count = await _repository.BulkCopyAsync(entities);
    /// </code>
    /// </example>
    public async Task<int> BulkCopyAsync(List<TEntity> entities)
    {
        // A null or empty list returns 0 without touching the database.
        if (entities == null || entities.Count == 0)
            return 0;

        // A single bulk copy call. Unlike BulkInsertAsync, it runs no interceptor or audit hooks,
        // uses no batching and opens no transaction.
        return await Context.Fastest<TEntity>().BulkCopyAsync(entities);
    }

    /// <summary>
    /// 批量插入操作（支持进度报告和取消）
    /// </summary>
    /// <param name="entities">要插入的实体集合</param>
    /// <param name="options">批量操作配置选项</param>
    /// <returns>插入的记录数</returns>
    /// <example>
    /// <code>
    /// var entities = new List&lt;User&gt; { new User { Name = "张三" } };
    /// var count = await _repository.BulkInsertAsync(entities, new BulkOperationOptions
    /// {
    ///     BatchSize = 500,
    ///     Progress = new Progress&lt;ProgressInfo&gt;(p => Console.WriteLine($"{p.Percentage}%"))
    /// });
    /// </code>
    /// </example>
    public async Task<int> BulkInsertAsync(IEnumerable<TEntity> entities, BulkOperationOptions? options = null)
    {
        // The input is materialized once because it is enumerated by the hooks, by the batching
        // loop and for the count. This keeps every stage looking at the same items even when the
        // source is lazy.
        var entityList = entities?.ToList();
        if (entityList == null || entityList.Count == 0)
            return 0;

        // Without options, the defaults decide batch size, transaction use, progress reporting and
        // cancellation.
        options ??= BulkOperationOptions.Default;

        // Both "before" hooks run ahead of the transaction and outside the try block. If they
        // throw, nothing has been opened that would need a rollback.
        await InvokeBatchInterceptorsAsync(
            i => i.OnInsertingBatchAsync(entityList, options.CancellationToken),
            "OnInsertingBatch");
        await InvokeSaveChangesAsync(true, AuditOperation.Insert, entityList);

        var totalCount = entityList.Count;
        var processedCount = 0;
        // A zero or negative BatchSize falls back to 1000 rows per batch.
        var batchSize = options.BatchSize > 0 ? options.BatchSize : 1000;
        // Ceiling division: 2500 rows with batchSize 1000 gives 2.5, rounded up to 3 batches of
        // 1000, 1000 and 500.
        var totalBatches = (int)Math.Ceiling(totalCount / (double)batchSize);

        // One transaction spans all batches. Without it, batches already copied stay in the table
        // when a later batch fails or the operation is cancelled.
        if (options.UseTransaction)
            await Context.Ado.BeginTranAsync();

        try
        {
            for (var i = 0; i < totalBatches; i++)
            {
                // Cancellation is checked only between batches, so a bulk copy already in progress
                // finishes before the token is seen.
                options.CancellationToken.ThrowIfCancellationRequested();

                // For i = 2 with 2500 rows, Skip(2000).Take(1000) yields the final 500 entities.
                var batch = entityList.Skip(i * batchSize).Take(batchSize).ToList();
                await Context.Fastest<TEntity>().BulkCopyAsync(batch);

                processedCount += batch.Count;
                // After the second of three batches in the 2500-row example, progress reports 2000
                // of 2500 processed, batch 2 of 3.
                options.Progress?.Report(ProgressInfo.Create(processedCount, totalCount, i + 1, totalBatches));
            }

            // The commit happens before the "after" hooks, so those hooks run only once all
            // batches are committed.
            if (options.UseTransaction)
                await Context.Ado.CommitTranAsync();

            await InvokeBatchInterceptorsAsync(
                i => i.OnInsertedBatchAsync(entityList, options.CancellationToken),
                "OnInsertedBatch");
            await InvokeSaveChangesAsync(false, AuditOperation.Insert, entityList);

            // Returns the number of entities sent, not a count reported by the database; the bulk
            // copy's own return value is not used.
            return processedCount;
        }
        catch
        {
            // Rolls back only the transaction this method opened, then rethrows with `throw;` so
            // the original exception and stack trace reach the caller.
            if (options.UseTransaction)
                await Context.Ado.RollbackTranAsync();
            throw;
        }
    }

    /// <summary>
    /// 批量合并操作（支持自动插入或更新）
    /// </summary>
    /// <param name="entities">要合并的实体集合</param>
    /// <param name="options">批量操作配置选项</param>
    /// <returns>受影响的记录数</returns>
    /// <example>
    /// <code>
    /// var entities = new List&lt;User&gt; { new User { Id = 1, Name = "张三" } };
    /// var count = await _repository.BulkMergeAsync(entities);
    /// </code>
    /// </example>
    public async Task<int> BulkMergeAsync(IEnumerable<TEntity> entities, BulkOperationOptions? options = null)
    {
        // Unlike the other bulk methods, the merge runs no interceptor or audit hooks.
        var entityList = entities?.ToList();
        if (entityList == null || entityList.Count == 0)
            return 0;

        options ??= BulkOperationOptions.Default;

        // 使用 SqlSugar 的 Storageable 方法处理合并操作
        var storage = Context.Storageable(entityList).ToStorage();
        
        // The insert/update split is computed by ToStorage on the line above, before this
        // transaction opens.
        if (options.UseTransaction)
            await Context.Ado.BeginTranAsync();

        try
        {
            // 先执行插入操作（不存在的记录）
            var insertCount = await storage.AsInsertable.ExecuteCommandAsync();
            
            // 再执行更新操作（已存在的记录）
            var updateCount = await storage.AsUpdateable.ExecuteCommandAsync();

            if (options.UseTransaction)
                await Context.Ado.CommitTranAsync();

            // Returns inserted rows plus updated rows, as reported by the two commands.
            return insertCount + updateCount;
        }
        catch
        {
            if (options.UseTransaction)
                await Context.Ado.RollbackTranAsync();
            throw;
        }
    }

    /// <summary>
    /// 批量更新操作（使用 SqlSugar Fastest 方法）
    /// </summary>
    /// <param name="entities">要更新的实体集合</param>
    /// <returns>受影响的记录数</returns>
    /// <example>
    /// <code>
    /// var entities = new List&lt;User&gt; { new User { Id = 1, Name = "张三" } };
    /// var count = await _repository.BulkUpdateAsync(entities);
    /// </code>
    /// </example>
    public async Task<int> BulkUpdateAsync(List<TEntity> entities)
    {
        // A null or empty list returns 0. This overload has no batching, transaction, progress or
        // cancellation support.
        if (entities == null || entities.Count == 0)
            return 0;

        // The hooks are called through their overloads without a cancellation token, since this
        // overload takes none.
        await InvokeBatchInterceptorsAsync(
            i => i.OnUpdatingBatchAsync(entities), "OnUpdatingBatch");
        await InvokeSaveChangesAsync(true, AuditOperation.Update, entities);

        // The whole list goes to one bulk update call, and its return value becomes the method's
        // result.
        var result = await Context.Fastest<TEntity>().BulkUpdateAsync(entities);

        await InvokeBatchInterceptorsAsync(
            i => i.OnUpdatedBatchAsync(entities), "OnUpdatedBatch");
        await InvokeSaveChangesAsync(false, AuditOperation.Update, entities);

        return result;
    }

    /// <summary>
    /// 批量更新操作（支持进度报告和取消）
    /// </summary>
    /// <param name="entities">要更新的实体集合</param>
    /// <param name="options">批量操作配置选项</param>
    /// <returns>受影响的记录数</returns>
    /// <example>
    /// <code>
    /// var entities = new List&lt;User&gt; { new User { Id = 1, Name = "张三" } };
    /// var count = await _repository.BulkUpdateAsync(entities, new BulkOperationOptions
    /// {
    ///     BatchSize = 500,
    ///     Progress = new Progress&lt;ProgressInfo&gt;(p => Console.WriteLine($"{p.Percentage}%"))
    /// });
    /// </code>
    /// </example>
    public async Task<int> BulkUpdateAsync(IEnumerable<TEntity> entities, BulkOperationOptions? options = null)
    {
        // Same flow as BulkInsertAsync, but each batch goes through a bulk update instead of a
        // bulk copy.
        var entityList = entities?.ToList();
        if (entityList == null || entityList.Count == 0)
            return 0;

        options ??= BulkOperationOptions.Default;

        // The "before" hooks run ahead of the transaction, so a hook exception leaves nothing to
        // roll back.
        await InvokeBatchInterceptorsAsync(
            i => i.OnUpdatingBatchAsync(entityList, options.CancellationToken),
            "OnUpdatingBatch");
        await InvokeSaveChangesAsync(true, AuditOperation.Update, entityList);

        var totalCount = entityList.Count;
        var processedCount = 0;
        // A BatchSize of zero or less becomes 1000.
        var batchSize = options.BatchSize > 0 ? options.BatchSize : 1000;
        // For example, 1200 entities with batchSize 500 give ceiling(2.4) = 3 batches.
        var totalBatches = (int)Math.Ceiling(totalCount / (double)batchSize);

        if (options.UseTransaction)
            await Context.Ado.BeginTranAsync();

        try
        {
            for (var i = 0; i < totalBatches; i++)
            {
                // Cancellation is observed only between batches.
                options.CancellationToken.ThrowIfCancellationRequested();

                // For i = 1, Skip(500).Take(500) picks entities 500 through 999.
                var batch = entityList.Skip(i * batchSize).Take(batchSize).ToList();
                // The per-batch affected-row count is not used; the result counts the entities
                // submitted.
                await Context.Fastest<TEntity>().BulkUpdateAsync(batch);

                processedCount += batch.Count;
                options.Progress?.Report(ProgressInfo.Create(processedCount, totalCount, i + 1, totalBatches));
            }

            // The commit happens before the "after" hooks run.
            if (options.UseTransaction)
                await Context.Ado.CommitTranAsync();

            await InvokeBatchInterceptorsAsync(
                i => i.OnUpdatedBatchAsync(entityList, options.CancellationToken),
                "OnUpdatedBatch");
            await InvokeSaveChangesAsync(false, AuditOperation.Update, entityList);

            // Returns the number of entities processed, for example 1200 in the example above.
            return processedCount;
        }
        catch
        {
            // Rolls back only when this method began the transaction, then rethrows the original
            // exception.
            if (options.UseTransaction)
                await Context.Ado.RollbackTranAsync();
            throw;
        }
    }

    #region 辅助方法

    /// <summary>
    /// Runs a batch hook on each applicable interceptor in ascending Order. Each interceptor gets
    /// its own try block, so one failure does not stop the rest unless errors are configured to
    /// throw. hookName is used only in the log message.
    /// </summary>
    private async Task InvokeBatchInterceptorsAsync(Func<ISaveInterceptor, Task> action, string hookName)
    {
        foreach (var interceptor in GetInterceptors())
        {
            try
            {
                await action(interceptor);
            }
            catch (Exception ex)
            {
                // `== true` treats null options the same as false, so the exception is logged and
                // swallowed.
                if (_interceptorOptions?.ThrowOnInterceptorError == true)
                    throw;

                // The logged message names both the interceptor type and the hook that failed.
                Log.Warning<SqlSugarRepositoryBase<TEntity>>(ex, "拦截器 {InterceptorType}.{Hook} 执行失败",
                    interceptor.GetType().Name, hookName);
            }
        }
    }

    #endregion

    /// <summary>当前配置标识(用于多数据库连接)</summary>
    protected string CurrentConfigId { get; private set; } = SqlSugarConst.MainConfigId;

    /// <summary>构造函数，支持注入当前用户 + 拦截器</summary>
    public SqlSugarRepositoryBase(
        ISqlSugarClientFactory factory,
        ICurrentUser? currentUser = null,
        IEnumerable<ISaveInterceptor>? interceptors = null,
        IOptions<SaveInterceptorOptions>? interceptorOptions = null)
    {
        // Every injected dependency except the factory is optional. Missing interceptors or
        // options simply turn the hooks into no-ops.
        _currentUser = currentUser;
        _interceptors = interceptors;
        // Only the options' Value is kept, so options are read once, at construction.
        _interceptorOptions = interceptorOptions?.Value;
        _tenant = factory.GetTenant();
        // CurrentConfigId still holds its initializer value here, SqlSugarConst.MainConfigId,
        // because property initializers run before the constructor body.
        base.Context = _tenant.GetConnectionScope(CurrentConfigId);
    }

    /// <summary>获取当前数据库上下文(兼容别名,指向base.Context)</summary>
    protected ISqlSugarClient Db => base.Context;

    /// <summary>获取当前登录用户ID</summary>
    protected Guid? GetCurrentUserId()
    {
        // Returns null when no ICurrentUser was injected or it carries no UserId.
        return _currentUser?.UserId;
    }

    /// <summary>获取所有拦截器(按 Order 排序)</summary>
    protected IEnumerable<ISaveInterceptor> GetInterceptors()
    {
        // Only interceptors whose SupportsEntity accepts this entity type are kept. OrderBy is
        // stable, so interceptors with equal Order keep their registration order. The query is
        // lazy and is re-evaluated each time it is enumerated.
        return _interceptors?.Where(i => i.SupportsEntity(EntityType)).OrderBy(i => i.Order) ?? Enumerable.Empty<ISaveInterceptor>();
    }

    /// <summary>调用所有拦截器的指定方法</summary>
    /// <param name="action">拦截器方法调用</param>
    private async Task InvokeInterceptorsAsync(Func<ISaveInterceptor, Task> action)
    {
        // Single-entity counterpart of InvokeBatchInterceptorsAsync, with the same error rule but
        // no hook name in the log.
        foreach (var interceptor in GetInterceptors())
        {
            try
            {
                await action(interceptor);
            }
            catch (Exception ex)
            {
                // Null options count as "do not throw", so failures are logged and the remaining
                // interceptors still run.
                if (_interceptorOptions?.ThrowOnInterceptorError == true)
                    throw;

                Log.Warning<SqlSugarRepositoryBase<TEntity>>(ex, "拦截器 {InterceptorType} 执行失败", interceptor.GetType().Name);
            }
        }
    }

    /// <summary>读取实体在库中的原始行，供更新钩子比较变更字段（审计）</summary>
    private async Task<TEntity?> GetOriginalAsync(TEntity entity) =>
        GetEntityId(entity) is { } id ? await GetByIdAsync(id) : null;

    /// <summary>调用支持该实体的拦截器的保存前/保存后钩子</summary>
    private Task InvokeSaveChangesAsync(bool isPre, AuditOperation operation, IEnumerable<TEntity> entities)
    {
        // One context object is built per call and shared by all interceptors in that call. The
        // entities are copied into a new List<object>, but the entity instances themselves are the
        // caller's.
        var context = new SaveChangesContext { EntityType = EntityType, Entities = entities.ToList<object>(), Operation = operation };
        // isPre picks PreSaveChangesAsync or PostSaveChangesAsync; both go through the same
        // per-interceptor error handling.
        return InvokeInterceptorsAsync(i => isPre ? i.PreSaveChangesAsync(context) : i.PostSaveChangesAsync(context));
    }

    /// <summary>
    /// 切换数据库连接
    /// </summary>
    public void ChangeDatabase(string configId)
    {
        // Both the id and the scope are replaced, so every later call on this instance, queries
        // and writes alike, runs against the new connection.
        CurrentConfigId = configId;
        base.Context = _tenant.GetConnectionScope(configId);
    }

    #region Query

    /// <inheritdoc />
    public async Task<TEntity?> GetByIdAsync(object id) => await base.GetByIdAsync(id);

    /// <inheritdoc />
    public async Task<TEntity?> GetByIdAsync<TKey>(TKey id) where TKey : struct
        => await base.GetByIdAsync(id);

    /// <inheritdoc />
    public async Task<List<TEntity>> GetByIdsAsync(IEnumerable<object> ids)
    {
        // A null or empty id list returns an empty list without a query.
        var idList = ids?.ToList();
        if (idList == null || idList.Count == 0)
            return new List<TEntity>();

        // In(...) matches the ids against the entity's primary key.
        return await Context.Queryable<TEntity>().In(idList).ToListAsync();
    }

    /// <inheritdoc />
    /// <remarks>
    /// ⚠️ 安全警告: 此方法会返回表中所有记录,可能导致内存溢出!
    /// 已自动限制最大返回 1000 条记录,建议使用分页方法代替。
    /// </remarks>
    public async Task<List<TEntity>> GetAllAsync()
    {
        Log.Warning<SqlSugarRepositoryBase<TEntity>>("[Repository] GetAllAsync 已废弃,请使用分页方法. 自动限制返回 {MaxCount} 条记录", 1000);
        // Returns at most 1000 rows, in whatever order the database produces.
        return await Context.Queryable<TEntity>().Take(1000).ToListAsync();
    }

    /// <inheritdoc />
    /// <remarks>
    /// ⚠️ 安全警告: 此方法已废弃,maxCount 无效时默认返回 1000 条,
    /// 建议使用分页方法避免内存问题
    /// </remarks>
    public async Task<List<TEntity>> GetAllAsync(int maxCount)
    {
        // Zero or negative values become 1000. Larger values are not capped, so 50000 is passed
        // through as-is.
        if (maxCount <= 0) maxCount = 1000;
        Log.Warning<SqlSugarRepositoryBase<TEntity>>("[Repository] GetAllAsync 已废弃,请使用分页方法. 自动限制返回 {MaxCount} 条记录", maxCount);

        return await Context.Queryable<TEntity>().Take(maxCount).ToListAsync();
    }

    /// <inheritdoc />
    /// <remarks>
    /// ⚠️ 安全警告: 无条件限制会查询大量记录,可能导致内存溢出!
    /// 建议使用带分页的 GetPagedListAsync 方法。
    /// </remarks>
    public async Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> where)
    {
        Log.Warning<SqlSugarRepositoryBase<TEntity>>("[Repository] GetListAsync(where) 未分页，自动限制 {MaxRows} 条。建议使用 GetPagedListAsync", 10000);
        // Results are capped at 10000 rows with no ordering applied.
        return await Context.Queryable<TEntity>().Where(where).Take(10000).ToListAsync();
    }

    /// <inheritdoc />
    /// <remarks>
    /// ⚠️ 安全警告: 无条件限制会查询大量记录,可能导致内存溢出!
    /// 建议使用带分页的 GetPagedListAsync 方法。
    /// </remarks>
    public async Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> where, Expression<Func<TEntity, object>> orderBy, bool isDesc = false)
    {
        Log.Warning<SqlSugarRepositoryBase<TEntity>>("[Repository] GetListAsync(where, orderBy) 未分页，自动限制 {MaxRows} 条。建议使用 GetPagedListAsync", 10000);
        var query = Context.Queryable<TEntity>().Where(where);
        // isDesc only picks the direction. The 10000-row cap is applied after ordering, so the
        // first 10000 rows in that order are returned.
        query = isDesc ? query.OrderByDescending(orderBy) : query.OrderBy(orderBy);
        return await query.Take(10000).ToListAsync();
    }

    /// <inheritdoc />
    public async Task<TEntity?> GetFirstAsync(Expression<Func<TEntity, bool>> where) => await base.GetFirstAsync(where);

    // 分页参数验证辅助方法
    private void ValidatePaginationParameters(ref int pageIndex, ref int pageSize)
    {
        // Clamps in place through ref: pageIndex 0 becomes 1, pageSize 0 becomes 10, pageSize 5000
        // becomes 1000. Each correction is logged.
        if (pageIndex < 1)
        {
            Log.Warning<SqlSugarRepositoryBase<TEntity>>("分页参数 pageIndex={PageIndex}<1 已自动修正为1", pageIndex);
            pageIndex = 1;
        }
        if (pageSize < 1)
        {
            Log.Warning<SqlSugarRepositoryBase<TEntity>>("分页参数 pageSize={PageSize}<1 已自动修正为10", pageSize);
            pageSize = 10;
        }
        if (pageSize > 1000)
        {
            Log.Warning<SqlSugarRepositoryBase<TEntity>>("分页参数 pageSize={PageSize}>1000 已自动修正为1000", pageSize);
            pageSize = 1000;
        }
    }

    /// <summary>
    /// Same pageSize clamp as above without a page index, for cursor paging, which has no page
    /// number.
    /// </summary>
    private void ValidatePageSize(ref int pageSize)
    {
        if (pageSize < 1)
        {
            Log.Warning<SqlSugarRepositoryBase<TEntity>>("分页参数 pageSize={PageSize}<1 已自动修正为10", pageSize);
            pageSize = 10;
        }
        if (pageSize > 1000)
        {
            Log.Warning<SqlSugarRepositoryBase<TEntity>>("分页参数 pageSize={PageSize}>1000 已自动修正为1000", pageSize);
            pageSize = 1000;
        }

    }

    /// <inheritdoc />
    public async Task<SqlSugarPagedList<TEntity>> GetPagedListAsync(int pageIndex, int pageSize, 
        Expression<Func<TEntity, bool>>? where = null, 
        Expression<Func<TEntity, object>>? orderBy = null, 
        bool isDesc = false)
    {
        // Clamping happens before the query is built, so out-of-range input never reaches the
        // database.
        ValidatePaginationParameters(ref pageIndex, ref pageSize);

        var query = Context.Queryable<TEntity>();
        
        if (where != null) 
            query = query.Where(where);

        // Without orderBy, no ORDER BY is added and page contents follow the database's default
        // order.
        if (orderBy != null) 
            query = isDesc ? query.OrderByDescending(orderBy) : query.OrderBy(orderBy);

        // The clamped pageIndex and pageSize are passed to ToPagedListAsync, which builds the
        // paged result.
        return await query.ToPagedListAsync(pageIndex, pageSize);
    }

    /// <inheritdoc />
    public async Task<CursorPagedOutput<TEntity>> GetCursorPagedListAsync(
        string? cursor,
        int pageSize,
        Expression<Func<TEntity, object>> cursorField,
        Expression<Func<TEntity, bool>>? where = null,
        bool ascending = true)
    {
        // Keyset paging: rows come after (or before) the last key the client saw, instead of using
        // an offset.
        ValidatePageSize(ref pageSize);

        var query = Context.Queryable<TEntity>();
        if (where != null)
            query = query.Where(where);
        
        // 获取游标字段名
        var cursorFieldName = GetPropertyName(cursorField);
        
        // 获取游标字段的属性信息
        var propertyInfo = typeof(TEntity).GetProperty(cursorFieldName);
        
        // 如果有游标，查询大于(或小于)该游标的记录
        if (!string.IsNullOrEmpty(cursor))
        {
            // Any failure while decoding or applying the cursor is logged, and the query continues
            // without a cursor filter, returning the first page.
            try
            {
                // 解析游标
                var cursorBytes = Convert.FromBase64String(cursor);
                // The cursor is Base64 of UTF-8 JSON, the same format built for nextCursor further
                // down.
                var cursorJson = System.Text.Encoding.UTF8.GetString(cursorBytes);
                // This untyped deserialization only decides whether a filter is added: the JSON
                // literal null produces null, which skips the filter.
                var cursorValue = System.Text.Json.JsonSerializer.Deserialize<object>(cursorJson);
                
                // propertyInfo is null when the resolved name is not a public instance property,
                // for example the "Id" fallback on an entity without an Id property.
                if (cursorValue != null && propertyInfo != null)
                {
                    // Builds the lambda e => e.<cursor field> compared against the cursor value,
                    // so the filter can be translated to SQL.
                    var parameter = Expression.Parameter(typeof(TEntity), "e");
                    var property = Expression.Property(parameter, cursorFieldName);
                    
                    // 获取属性类型
                    var propertyType = Nullable.GetUnderlyingType(property.Type) ?? property.Type;
                    // The JSON is deserialized again into the property's non-nullable type, and
                    // the constant is typed as the property itself, so nullable columns compare
                    // correctly. For example, JSON "42" on an int property gives the constant 42.
                    var constantValue = Expression.Constant(System.Text.Json.JsonSerializer.Deserialize(cursorJson, propertyType), property.Type);
                    // 字符串没有比较运算符，改为比较 CompareTo 的结果与 0
                    var isString = property.Type == typeof(string);
                    // For strings, the comparison becomes e.Field.CompareTo(cursor) > 0 (or < 0),
                    // because strings have no greater-than operator in expression trees.
                    Expression left = isString
                        ? Expression.Call(property, typeof(string).GetMethod(nameof(string.CompareTo), [typeof(string)])!, constantValue)
                        : property;
                    // The right-hand side is 0 for strings and the cursor constant otherwise.
                    Expression right = isString ? Expression.Constant(0) : constantValue;
                    
                    Expression<Func<TEntity, bool>> cursorWhere;
                    // Ascending paging keeps rows strictly greater than the cursor and descending
                    // keeps rows strictly less, so the row the cursor came from is not repeated.
                    if (ascending)
                    {
                        cursorWhere = Expression.Lambda<Func<TEntity, bool>>(
                            Expression.GreaterThan(left, right), parameter);
                    }
                    else
                    {
                        cursorWhere = Expression.Lambda<Func<TEntity, bool>>(
                            Expression.LessThan(left, right), parameter);
                    }
                    
                    // The cursor filter is combined with any caller-supplied where.
                    query = query.Where(cursorWhere);
                }
            }
            catch (Exception ex)
            {
                Log.Warning<SqlSugarRepositoryBase<TEntity>>(ex, "游标解析失败，使用无游标查询: {Cursor}", cursor);
            }
        }
        
        // 按游标字段排序
        query = ascending 
            ? query.OrderBy(cursorFieldName + " ASC") 
            : query.OrderBy(cursorFieldName + " DESC");
        
        // 获取 pageSize + 1 条记录，用于判断是否有更多数据
        var resultList = await query.Take(pageSize + 1).ToListAsync();
        
        // One extra row is fetched only to detect more data. With pageSize 20, a result of 21 rows
        // sets hasMore and is trimmed back to 20.
        var hasMore = resultList.Count > pageSize;
        if (hasMore)
        {
            // The probe row is dropped so the page never exceeds pageSize.
            resultList = resultList.Take(pageSize).ToList();
        }
        
        // 构建下一页游标
        string? nextCursor = null;
        // nextCursor is produced only when more rows exist, so the last page returns a null
        // cursor.
        if (hasMore && resultList.Count > 0 && propertyInfo != null)
        {
            // The last row of the trimmed page supplies the cursor. For example, an int key of 57
            // serializes to the JSON "57", which is Base64-encoded as "NTc=".
            var lastEntity = resultList[^1];
            var lastValue = propertyInfo.GetValue(lastEntity);
            nextCursor = Convert.ToBase64String(
                System.Text.Encoding.UTF8.GetBytes(
                    System.Text.Json.JsonSerializer.Serialize(lastValue)));
        }
        
        // The previous-page cursor is always null here; only forward navigation is supported.
        return CursorPagedOutput<TEntity>.Create(resultList, nextCursor, null, hasMore, pageSize);
    }

    /// <summary>
    /// 游标分页查询（泛型版本，性能更高）
    /// </summary>
    public async Task<CursorPagedOutput<TEntity>> GetCursorPagedListAsync<TCursor>(
        string? cursor,
        int pageSize,
        Expression<Func<TEntity, TCursor>> cursorField,
        Expression<Func<TEntity, bool>>? where = null,
        bool ascending = true)
        where TCursor : struct
    {
        // Clamps pageSize the same way as the untyped overload.
        ValidatePageSize(ref pageSize);

        // The unfiltered query is passed on together with where, so CursorPaginationHelper applies
        // the filter and the cursor logic.
        var query = Context.Queryable<TEntity>();

        // 使用优化后的游标分页辅助类
        return await CursorPaginationHelper.ExecuteAsync(
            query,
            cursor,
            pageSize,
            cursorField,
            where,
            ascending);
    }

    /// <summary>
    /// Resolves a cursor-field lambda to a property name.
    /// </summary>
    private static string GetPropertyName<TProperty>(Expression<Func<TEntity, TProperty>> expression)
    {
        // Handles direct member access such as e => e.Name.
        if (expression.Body is MemberExpression memberExpression)
        {
            return memberExpression.Member.Name;
        }

        // Handles value-type members in an object-typed lambda, such as e => e.Id, which the
        // compiler wraps in a Convert node.
        if (expression.Body is UnaryExpression unaryExpression &&
            unaryExpression.Operand is MemberExpression unaryMemberExpression)
        {
            return unaryMemberExpression.Member.Name;
        }

        // Any other expression shape falls back to the name "Id" without checking that such a
        // property exists.
        return "Id"; // 默认使用 Id
    }

    /// <inheritdoc />
    public async Task<bool> ExistsAsync(Expression<Func<TEntity, bool>> where) => await base.IsAnyAsync(where);

    /// <inheritdoc />
    public async Task<int> CountAsync(Expression<Func<TEntity, bool>>? where = null)
    {
        // A null predicate counts every row of the table.
        if (where == null)
            return await Context.Queryable<TEntity>().CountAsync();
        return await base.CountAsync(where);
    }

    /// <inheritdoc />
    public ISugarQueryable<TEntity> AsQueryable()
    {
        // 默认查询应该过滤已删除的记录（软删除）
        var query = Context.Queryable<TEntity>();

        // 如果实体支持软删除，添加过滤条件
        if (SupportsSoftDelete)
        {
            // Adds a raw-SQL condition on the IsDeleted column with a parameter. This assumes the
            // column is named IsDeleted in the database.
            query = query.Where("IsDeleted = @isDeleted", new { isDeleted = false });
        }

        return query;
    }

    /// <summary>
    /// 获取不附加软删除过滤条件的查询对象
    /// </summary>
    /// <returns>未过滤的查询对象</returns>
    public ISugarQueryable<TEntity> AsQueryableNoFilter()
    {
        // Removes SqlSugar's registered ISoftDelete query filter for this query only, so
        // soft-deleted rows come back too.
        return Context.Queryable<TEntity>().ClearFilter<ISoftDelete>();
    }

    #endregion

    #region Transaction

    /// <inheritdoc />
    public async Task<TResult> UseTransactionAsync<TResult>(Func<Task<TResult>> action)
    {
        // 如果当前已经在事务中，直接执行
        if (Context.Ado.Transaction != null)
        {
            // When a transaction is already open on this connection, the action simply joins it,
            // with no savepoint. Its exceptions propagate to whoever opened that transaction.
            return await action();
        }

        // 开始新事务
        try
        {
            // Begin, run, commit: the transaction opened here covers every repository call made
            // inside the action on the same connection scope.
            await Context.Ado.BeginTranAsync();
            var result = await action();
            await Context.Ado.CommitTranAsync();
            return result;
        }
        catch
        {
            // Rolls back and rethrows the original exception, so the caller sees the action's
            // error.
            await Context.Ado.RollbackTranAsync();
            throw;
        }
    }

    /// <inheritdoc />
    public async Task UseTransactionAsync(Func<Task> action)
    {
        // 如果当前已经在事务中，直接执行
        if (Context.Ado.Transaction != null)
        {
            // Joins the already-open transaction and returns, leaving commit or rollback to
            // whoever opened it.
            await action();
            return;
        }

        // 开始新事务
        try
        {
            // Same begin/run/commit sequence as the generic overload, for actions that return no
            // value.
            await Context.Ado.BeginTranAsync();
            await action();
            await Context.Ado.CommitTranAsync();
        }
        catch
        {
            // Rolls back and rethrows the original exception.
            await Context.Ado.RollbackTranAsync();
            throw;
        }
    }

    #endregion

    #region SQL

    /// <inheritdoc />
    public async Task<List<TEntity>> SqlQueryAsync(string sql, object? parameters = null)
        => await Context.Ado.SqlQueryAsync<TEntity>(sql, parameters);

    /// <inheritdoc />
    public async Task<int> SqlExecuteAsync(string sql, object? parameters = null)
        => await Context.Ado.ExecuteCommandAsync(sql, parameters);


    #endregion

    #region ========== 基础执行方法 ==========

    /// <inheritdoc />
    public async Task<int> InsertAsync(TEntity entity)
    {
        // The "before" hooks run first, so any changes interceptors make to the entity are
        // included in the insert.
        await InvokeInterceptorsAsync(i => i.OnInsertingAsync(entity));
        await InvokeSaveChangesAsync(true, AuditOperation.Insert, [entity]);
        var result = await base.InsertAsync(entity);
        await InvokeInterceptorsAsync(i => i.OnInsertedAsync(entity));
        await InvokeSaveChangesAsync(false, AuditOperation.Insert, [entity]);
        // SimpleClient's InsertAsync returns a bool, mapped here to 1 or 0 affected rows.
        return result ? 1 : 0;
    }

    /// <inheritdoc />
    public async Task<TEntity> InsertReturnEntityAsync(TEntity entity)
    {
        await InvokeInterceptorsAsync(i => i.OnInsertingAsync(entity));
        await InvokeSaveChangesAsync(true, AuditOperation.Insert, [entity]);
        // Returns the entity produced by ExecuteReturnEntityAsync. The "after" hooks receive the
        // caller's instance, not this returned one.
        var result = await Context.Insertable(entity).ExecuteReturnEntityAsync();
        await InvokeInterceptorsAsync(i => i.OnInsertedAsync(entity));
        await InvokeSaveChangesAsync(false, AuditOperation.Insert, [entity]);
        return result;
    }

    /// <inheritdoc />
    public async Task<int> InsertBatchAsync(List<TEntity> entities)
    {
        // A null or empty list returns 0 and no hooks run.
        if (entities == null || entities.Count == 0)
            return 0;

        await InvokeBatchInterceptorsAsync(i => i.OnInsertingBatchAsync(entities), "OnInsertingBatch");
        await InvokeSaveChangesAsync(true, AuditOperation.Insert, entities);
        // One Insertable for the whole list; the database's affected-row count becomes the result.
        var result = await Context.Insertable(entities).ExecuteCommandAsync();
        await InvokeBatchInterceptorsAsync(i => i.OnInsertedBatchAsync(entities), "OnInsertedBatch");
        await InvokeSaveChangesAsync(false, AuditOperation.Insert, entities);
        return result;
    }

    /// <inheritdoc />
    public async Task<int> UpdateAsync(TEntity entity)
    {
        // The stored row is loaded before any hook runs so interceptors can compare old and new
        // values. This costs one extra SELECT, and original is null when the entity has no Guid,
        // long or int Id or the row is missing.
        var original = await GetOriginalAsync(entity);
        await InvokeInterceptorsAsync(i => i.OnUpdatingAsync(entity, original));
        await InvokeSaveChangesAsync(true, AuditOperation.Update, [entity]);

        // 检查并发配置
        var options = GetConcurrencyOptions();
        // With optimistic locking switched off, neither a version nor a token is checked, even for
        // IVersion entities.
        if (!options.EnableOptimisticLock)
        {
            // 乐观锁未启用，直接更新
            var updateResult = await base.UpdateAsync(entity);
            await InvokeInterceptorsAsync(i => i.OnUpdatedAsync(entity, original));
            await InvokeSaveChangesAsync(false, AuditOperation.Update, [entity]);
            return updateResult ? 1 : 0;
        }

        // 优先检查版本乐观锁（IVersion 接口）
        if (SupportsVersion && entity is IVersion versionedEntity)
        {
            // The version check takes priority, so a [ConcurrencyToken] property on an IVersion
            // entity is not checked by this method.
            var result = await UpdateWithVersionCheckAsync(entity, versionedEntity);
            await InvokeInterceptorsAsync(i => i.OnUpdatedAsync(entity, original));
            await InvokeSaveChangesAsync(false, AuditOperation.Update, [entity]);
            return result;
        }

        // 兼容旧版本：检查令牌乐观锁（[ConcurrencyToken] 特性）
        var tokenProperty = GetConcurrencyTokenProperty();
        // The token property is located by reflection on every call, and only the first one found
        // is used.
        if (tokenProperty != null)
        {
            // The attribute may be null in principle; the token path then skips automatic token
            // generation and only checks the token in the WHERE clause.
            var tokenAttribute = tokenProperty.GetCustomAttribute<ConcurrencyTokenAttribute>();
            // On a conflict that is not resolved, this call throws, so the "after" hooks below run
            // only after a successful update.
            var result = await UpdateWithConcurrencyTokenAsync(entity, tokenProperty, tokenAttribute);
            await InvokeInterceptorsAsync(i => i.OnUpdatedAsync(entity, original));
            await InvokeSaveChangesAsync(false, AuditOperation.Update, [entity]);
            return result;
        }

        // 默认更新
        var noLockResult = await base.UpdateAsync(entity);
        // Reached when locking is enabled but the entity has neither a version nor a token
        // property: a plain update.
        await InvokeInterceptorsAsync(i => i.OnUpdatedAsync(entity, original));
        await InvokeSaveChangesAsync(false, AuditOperation.Update, [entity]);
        return noLockResult ? 1 : 0;
    }

    /// <summary>
    /// 使用版本号检查的更新（IVersion 接口）
    /// </summary>
    private async Task<int> UpdateWithVersionCheckAsync(TEntity entity, IVersion versionedEntity)
    {
        // The identity configuration leaves the Updateable as is, so every column is written.
        return await UpdateWithVersionCheckCoreAsync(entity, versionedEntity, updateable => updateable);
    }

    /// <summary>
    /// 更新指定列（带 IVersion 版本检查）
    /// </summary>
    private async Task<int> UpdateColumnsWithVersionCheckAsync(TEntity entity, Expression<Func<TEntity, object>> columns, IVersion versionedEntity)
    {
        // The version column is written with the chosen columns, so the row gets its new version.
        return await UpdateWithVersionCheckCoreAsync(entity, versionedEntity, updateable => updateable.UpdateColumns(columns).UpdateColumns(new[] { nameof(IVersion.Version) }));
    }

    /// <summary>
    /// 忽略指定列更新（带 IVersion 版本检查）
    /// </summary>
    private async Task<int> UpdateIgnoreColumnsWithVersionCheckAsync(TEntity entity, Expression<Func<TEntity, object>> ignoreColumns, IVersion versionedEntity)
    {
        // Only the given columns are skipped. The version column is still written unless it is
        // among them.
        return await UpdateWithVersionCheckCoreAsync(entity, versionedEntity, updateable => updateable.IgnoreColumns(ignoreColumns));
    }

    /// <summary>
    /// 带 IVersion 版本检查的核心更新逻辑（支持配置驱动）
    /// </summary>
    private async Task<int> UpdateWithVersionCheckCoreAsync(
        TEntity entity,
        IVersion versionedEntity,
        Func<IUpdateable<TEntity>, IUpdateable<TEntity>> configureUpdateable)
    {
        // 获取配置选项（实体配置优先于全局配置）
        var concurrencyAware = entity as IConcurrencyAware;
        // An entity implementing IConcurrencyAware supplies its own retry limit; otherwise the
        // global MaxRetryCount applies.
        var maxRetry = concurrencyAware?.MaxRetryCount ?? GetConcurrencyOptions().MaxRetryCount;
        var retryCount = 0;
        int currentVersion;
        object? entityId;
        IVersion? dbVersioned;

        // Each pass re-reads the in-memory Version and issues an UPDATE that writes that value + 1,
        // guarded by "version column = that value". Zero affected rows means another writer got
        // there first, or that the row is gone.
        while (true)
        {
            // Each pass starts from the in-memory Version, which a retry will have replaced with
            // the stored value.
            currentVersion = versionedEntity.Version;
            // The name is resolved and quoted for the current database on every pass.
            var versionColumnName = GetVersionColumnName();

            // 构建带版本号条件的更新（写入新版本号，条件校验旧版本号）
            versionedEntity.Version = currentVersion + 1;
            // Example: in-memory Version 5 is sent as 6, and the UPDATE only matches rows whose
            // version column is still 5.
            var updateable = configureUpdateable(Context.Updateable(entity));
            var updateResult = await updateable
                .Where($"{versionColumnName} = @version", new { version = currentVersion })
                .ExecuteCommandAsync();

            // On success the entity keeps the new version, 6 in the example, matching the stored
            // row.
            if (updateResult > 0)
            {
                // 版本匹配，更新成功
                return updateResult;
            }

            // On failure the in-memory version goes back to 5, so the exception and any retry
            // start from the caller's value.
            versionedEntity.Version = currentVersion;

            // 版本不匹配，查询数据库当前版本
            entityId = GetEntityId(entity);
            // The entity is re-read by primary key; without a resolvable id there is nothing to
            // compare against.
            var existingEntity = entityId != null ? await GetByIdAsync(entityId) : null;

            dbVersioned = existingEntity as IVersion;
            // A missing row, or no id, throws at once: no retry and no conflict log. The database
            // version is reported as 0.
            if (dbVersioned == null)
            {
                throw new DataConcurrencyException(EntityType, entityId ?? "unknown", 0, currentVersion);
            }

            // The context carries the stored version, the expected one and the retry count, for
            // the entity's callback.
            var conflictContext = new ConcurrencyConflictContext(
                entityType: EntityType,
                entityId: entityId,
                currentVersion: dbVersioned.Version,
                expectedVersion: currentVersion,
                retryCount: retryCount);

            // An entity without IConcurrencyAware never retries, whatever MaxRetryCount says.
            if (concurrencyAware == null)
            {
                // 没有回调接口，使用配置
                break;
            }

            // 调用实体的冲突处理回调
            concurrencyAware.OnConcurrencyConflict(conflictContext);

            // A retry needs both the callback's ShouldRetry and room under the limit. With
            // maxRetry 3 there are at most 3 retries, so 4 UPDATE attempts.
            if (!conflictContext.ShouldRetry || retryCount >= maxRetry)
            {
                break;
            }

            // 重试
            retryCount++;
            // Waits first, then takes the stored Version from the row loaded above. The caller's
            // changes are kept, and the next pass writes them against that version.
            await Task.Delay(CalculateRetryDelay(concurrencyAware, retryCount));
            // existingEntity is non-null here because dbVersioned was checked above. Example: the
            // stored Version 7 is copied in, and the next pass writes 8 WHERE version = 7.
            RefreshEntityFromDatabase(entity, existingEntity!);
        }

        // 记录冲突日志
        LogConcurrencyConflict(EntityType, entityId, dbVersioned.Version, currentVersion, retryCount);

        // 根据配置决定是否抛出异常
        if (GetConcurrencyOptions().ThrowDbUpdateConcurrencyException)
        {
            // Which exception is thrown depends on ThrowDbUpdateConcurrencyException in the
            // options, not on the entity.
            throw new DbUpdateConcurrencyException(
                ConcurrencyConflictEntryExtensions.CreateVersionEntry(EntityType, entityId, dbVersioned.Version, currentVersion));
        }

        // Default outcome: DataConcurrencyException carrying the stored version and the version
        // the caller expected.
        throw new DataConcurrencyException(EntityType, entityId, dbVersioned.Version, currentVersion);
    }

    /// <summary>
    /// 使用令牌乐观锁的更新（兼容旧版本 [ConcurrencyToken] 特性）
    /// </summary>
    private async Task<int> UpdateWithConcurrencyTokenAsync(TEntity entity, PropertyInfo tokenProperty, ConcurrencyTokenAttribute? tokenAttribute)
    {
        // 获取配置选项（实体配置优先于全局配置）
        var concurrencyAware = entity as IConcurrencyAware;
        // Same retry-limit rule as the version path: the entity's value wins when it implements
        // IConcurrencyAware.
        var maxRetry = concurrencyAware?.MaxRetryCount ?? GetConcurrencyOptions().MaxRetryCount;
        var retryCount = 0;
        string? currentToken;
        object? entityId;
        string? databaseToken;

        while (true)
        {
            // The raw token is kept so it can be restored when the guarded UPDATE fails.
            var originalToken = tokenProperty.GetValue(entity);
            // The WHERE clause compares against the token's string form, so tokens must round-trip
            // through ToString.
            currentToken = originalToken?.ToString();
            // The token column is looked up through SqlSugar's mapping and quoted for the current
            // database.
            var tokenColumnName = GetColumnName(tokenProperty);

            // The row is written with the new token while the WHERE checks the current one.
            if (tokenAttribute?.AutoGenerate == true)
            {
                // 生成新令牌并更新
                var newToken = tokenAttribute.GenerateToken(originalToken);
                // Only AutoGenerate writes a new token. Otherwise the row keeps its token value
                // and the token serves purely as the WHERE guard.
                tokenProperty.SetValue(entity, newToken);
            }

            // 构建带令牌条件的更新
            var updateResult = await Context.Updateable(entity)
                .Where($"{tokenColumnName} = @token", new { token = currentToken })
                .ExecuteCommandAsync();

            // A positive count means the stored token matched and the row was written.
            if (updateResult > 0)
            {
                // 令牌匹配，更新成功
                return updateResult;
            }

            // The caller's token goes back on the entity, undoing any generated value.
            tokenProperty.SetValue(entity, originalToken);

            // 令牌不匹配，查询数据库当前令牌
            entityId = GetEntityId(entity);
            // Unlike the version path, a missing row does not throw here; databaseToken stays null
            // and the conflict still goes to the callback.
            var existingEntity = entityId != null ? await GetByIdAsync(entityId) : null;
            databaseToken = existingEntity != null ? tokenProperty.GetValue(existingEntity)?.ToString() : null;

            // Versions are passed as 0 because this conflict is about tokens, not versions.
            var conflictContext = new ConcurrencyConflictContext(
                entityType: EntityType,
                entityId: entityId,
                currentVersion: 0,
                expectedVersion: 0,
                currentToken: databaseToken,
                expectedToken: currentToken,
                retryCount: retryCount);

            // 调用实体的冲突处理回调
            if (concurrencyAware != null)
            {
                // The callback runs only for entities implementing IConcurrencyAware; other
                // entities go straight to the break below.
                concurrencyAware.OnConcurrencyConflict(conflictContext);

                // Retries while the callback asks for one and the count is under the limit, the
                // same rule as the version path.
                if (conflictContext.ShouldRetry && retryCount < maxRetry)
                {
                    // 重试
                    retryCount++;
                    // The delay grows with retryCount when exponential backoff is enabled.
                    await Task.Delay(CalculateRetryDelay(concurrencyAware, retryCount));
                    // The token is refreshed only when the row still exists; otherwise the retry
                    // reuses the same token.
                    if (existingEntity != null)
                    {
                        RefreshEntityFromDatabase(entity, existingEntity);
                    }
                    // Goes back to read the refreshed token and try the guarded UPDATE again.
                    continue;
                }
            }

            // Reached when no retry is allowed; the conflict is then logged and an exception is
            // thrown.
            break;
        }

        // 记录冲突日志
        LogConcurrencyConflict(EntityType, entityId, databaseToken ?? "null", currentToken ?? "null", retryCount);

        // 根据配置决定是否抛出异常
        if (GetConcurrencyOptions().ThrowDbUpdateConcurrencyException)
        {
            // The entry records the token property name with the stored and expected token values.
            throw new DbUpdateConcurrencyException(
                ConcurrencyConflictEntryExtensions.CreateTokenEntry(EntityType, entityId, tokenProperty.Name, databaseToken, currentToken));
        }
        else
        {
            // The message names the entity, its id and both token values; "null" is not
            // substituted into this message.
            throw new DataConcurrencyException($"Concurrency conflict detected for entity '{EntityType.Name}' with ID '{entityId}'. " +
                $"Token property '{tokenProperty.Name}': database='{databaseToken}', original='{currentToken}'");
        }
    }

    /// <summary>
    /// 获取版本字段名称
    /// </summary>
    private string GetVersionColumnName()
    {
        // Looks up the column mapped to the Version property, falling back to the literal
        // "Version".
        var columnInfo = Context.EntityMaintenance.GetEntityInfo<TEntity>()
            .Columns.FirstOrDefault(c => c.PropertyName == nameof(IVersion.Version));
        var columnName = columnInfo?.DbColumnName ?? "Version";
        // GetTranslationColumnName quotes the name for the current database, so the raw WHERE text
        // stays valid for that dialect.
        return Context.Queryable<object>().SqlBuilder.GetTranslationColumnName(columnName);
    }

    /// <summary>
    /// 获取实体主键ID
    /// </summary>
    private static object? GetEntityId(TEntity entity)
    {
        // Key types are tried in the order Guid, long, int.
        if (entity is IEntity<Guid> g) return g.Id;
        if (entity is IEntity<long> l) return l.Id;
        if (entity is IEntity<int> i) return i.Id;
        // Any other key type gives null, which turns off original-row loading for audit and the
        // conflict re-read.
        return null;
    }

    /// <inheritdoc />
    public async Task<int> UpdateColumnsAsync(TEntity entity, Expression<Func<TEntity, object>> columns)
    {
        // The stored row is loaded before the hooks so interceptors can compare old and new
        // values.
        var original = await GetOriginalAsync(entity);
        await InvokeInterceptorsAsync(i => i.OnUpdatingAsync(entity, original));
        await InvokeSaveChangesAsync(true, AuditOperation.Update, [entity]);

        // The version check here does not depend on EnableOptimisticLock, and [ConcurrencyToken]
        // properties are not checked.
        if (SupportsVersion && entity is IVersion versionedEntity)
        {
            var result = await UpdateColumnsWithVersionCheckAsync(entity, columns, versionedEntity);
            await InvokeInterceptorsAsync(i => i.OnUpdatedAsync(entity, original));
            await InvokeSaveChangesAsync(false, AuditOperation.Update, [entity]);
            return result;
        }

        // Without a version, only the chosen columns are written, with no concurrency guard.
        var updateResult = await Context.Updateable(entity).UpdateColumns(columns).ExecuteCommandAsync();
        await InvokeInterceptorsAsync(i => i.OnUpdatedAsync(entity, original));
        await InvokeSaveChangesAsync(false, AuditOperation.Update, [entity]);
        return updateResult;
    }

    /// <inheritdoc />
    public async Task<int> UpdateIgnoreColumnsAsync(TEntity entity, Expression<Func<TEntity, object>> ignoreColumns)
    {
        // Same hook sequence as UpdateColumnsAsync.
        var original = await GetOriginalAsync(entity);
        await InvokeInterceptorsAsync(i => i.OnUpdatingAsync(entity, original));
        await InvokeSaveChangesAsync(true, AuditOperation.Update, [entity]);

        // As in UpdateColumnsAsync, versioned entities are checked even when optimistic locking is
        // disabled.
        if (SupportsVersion && entity is IVersion versionedEntity)
        {
            var result = await UpdateIgnoreColumnsWithVersionCheckAsync(entity, ignoreColumns, versionedEntity);
            await InvokeInterceptorsAsync(i => i.OnUpdatedAsync(entity, original));
            await InvokeSaveChangesAsync(false, AuditOperation.Update, [entity]);
            return result;
        }

        // All columns except the ignored ones are written, unguarded.
        var updateResult = await Context.Updateable(entity).IgnoreColumns(ignoreColumns).ExecuteCommandAsync();
        await InvokeInterceptorsAsync(i => i.OnUpdatedAsync(entity, original));
        await InvokeSaveChangesAsync(false, AuditOperation.Update, [entity]);
        return updateResult;
    }

    /// <inheritdoc />
    public async Task<int> UpdateAsync(Expression<Func<TEntity, TEntity>> columns, Expression<Func<TEntity, bool>> where)
    {
        // A set-based UPDATE driven by expressions: no entity is loaded, and no interceptor, audit
        // or version logic runs.
        return await Context.Updateable<TEntity>()
            .SetColumns(columns)
            .Where(where)
            .ExecuteCommandAsync();
    }

    /// <inheritdoc />
    public async Task<int> UpdateBatchAsync(List<TEntity> entities)
    {
        // A null or empty list returns 0 and no hooks run.
        if (entities == null || entities.Count == 0)
            return 0;

        await InvokeBatchInterceptorsAsync(i => i.OnUpdatingBatchAsync(entities), "OnUpdatingBatch");
        await InvokeSaveChangesAsync(true, AuditOperation.Update, entities);

        // 如果实体有版本号字段，需要逐个检查并发
        if (SupportsVersion)
        {
            // Each entity gets its own guarded UPDATE with no enclosing transaction. If one
            // conflict ends in a throw, the entities before it are already written and the "after"
            // hooks do not run.
            var totalAffected = await UpdateBatchWithVersionSequentialAsync(entities);
            await InvokeBatchInterceptorsAsync(i => i.OnUpdatedBatchAsync(entities), "OnUpdatedBatch");
            await InvokeSaveChangesAsync(false, AuditOperation.Update, entities);
            return totalAffected;
        }

        // 无版本号时批量更新
        var result = await Context.Updateable<TEntity>(entities).ExecuteCommandAsync();
        await InvokeBatchInterceptorsAsync(i => i.OnUpdatedBatchAsync(entities), "OnUpdatedBatch");
        await InvokeSaveChangesAsync(false, AuditOperation.Update, entities);
        return result;
    }

    /// <summary>
    /// 批量逐个更新实现（有版本号时使用）
    /// </summary>
    private async Task<int> UpdateBatchWithVersionSequentialAsync(List<TEntity> entities, int maxDegreeOfParallelism = 4)
    {
        // 注意：SqlSugar 的事务需要顺序执行，并行执行可能会导致连接池竞争
        int totalAffected = 0;

        // Entities are processed one after another, in list order.
        foreach (var entity in entities)
        {
            // When TEntity implements IVersion, every entity matches here; the else branch runs a
            // plain, unguarded update.
            if (entity is IVersion v)
            {
                var result = await UpdateWithVersionCheckAsync(entity, v);
                // Affected rows are summed; every successful guarded update adds its count.
                totalAffected += result;
            }
            else
            {
                var result = await Context.Updateable(entity).ExecuteCommandAsync();
                totalAffected += result;
            }
        }

        return totalAffected;
    }

    /// <inheritdoc />
    public async Task<int> DeleteByIdAsync(object id)
    {
        // For soft-delete entities, deleting by id becomes an update of three columns, preceded by
        // a read to obtain the entity for the hooks.
        if (SupportsSoftDelete)
        {
            var entity = await GetByIdAsync(id);
            // A missing id returns 0 without running any hook.
            if (entity == null)
                return 0;

            await InvokeInterceptorsAsync(i => i.OnDeletingAsync(entity));
            await InvokeSaveChangesAsync(true, AuditOperation.Delete, [entity]);

            if (entity is ISoftDelete soft)
            {
                soft.IsDeleted = true;
                // The timestamp is UTC, and DeletedBy is null when no user is known.
                soft.DeletedAt = DateTime.UtcNow;
                soft.DeletedBy = GetCurrentUserId();
            }
            // Only these three columns are written, addressed by property name, so other pending
            // changes on the entity are not saved.
            var result = await Context.Updateable(entity).UpdateColumns(new[] { "IsDeleted", "DeletedAt", "DeletedBy" }).ExecuteCommandAsync();

            await InvokeInterceptorsAsync(i => i.OnDeletedAsync(entity));
            await InvokeSaveChangesAsync(false, AuditOperation.Delete, [entity]);
            return result;
        }
        // The hard-delete path runs no interceptor or audit hooks.
        var deleteResult = await base.DeleteByIdAsync(id);
        return deleteResult ? 1 : 0;
    }

    /// <inheritdoc />
    public async Task<int> DeleteByIdsAsync(IEnumerable<object> ids)
    {
        // A null or empty id list returns 0 without a query.
        var idList = ids?.ToList();
        if (idList == null || idList.Count == 0)
            return 0;

        if (SupportsSoftDelete)
        {
            // Only rows that exist are loaded, so unknown ids are silently ignored and the count
            // reflects rows found.
            var entities = await Context.Queryable<TEntity>().In(idList).ToListAsync();
            if (entities.Count == 0)
                return 0;

            await InvokeBatchInterceptorsAsync(i => i.OnDeletingBatchAsync(entities), "OnDeletingBatch");
            await InvokeSaveChangesAsync(true, AuditOperation.Delete, entities);

            // The user id is read once and shared by every entity in the batch.
            var currentUserId = GetCurrentUserId();
            foreach (var entity in entities)
            {
                if (entity is ISoftDelete soft)
                {
                    soft.IsDeleted = true;
                    // DateTime.UtcNow is read per entity, so timestamps in one batch can differ
                    // slightly.
                    soft.DeletedAt = DateTime.UtcNow;
                    soft.DeletedBy = currentUserId;
                }
            }
            // One Updateable for the whole list, limited to the three soft-delete columns.
            var result = await Context.Updateable(entities).UpdateColumns(new[] { "IsDeleted", "DeletedAt", "DeletedBy" }).ExecuteCommandAsync();

            await InvokeBatchInterceptorsAsync(i => i.OnDeletedBatchAsync(entities), "OnDeletedBatch");
            await InvokeSaveChangesAsync(false, AuditOperation.Delete, entities);
            return result;
        }
        // The hard-delete path runs without any hooks.
        return await Context.Deleteable<TEntity>().In(idList).ExecuteCommandAsync();
    }

    /// <inheritdoc />
    public async Task<int> DeleteAsync(Expression<Func<TEntity, bool>> where)
    {
        if (SupportsSoftDelete)
        {
            // For soft-delete entities, delete-by-predicate becomes SoftDeleteAsync(where), with
            // its hooks.
            return await SoftDeleteAsync(where);
        }
        // Otherwise rows are physically deleted with no hooks.
        return await Context.Deleteable<TEntity>().Where(where).ExecuteCommandAsync();
    }

    /// <inheritdoc />
    public async Task<int> SoftDeleteAsync(object id)
    {
        if (!SupportsSoftDelete)
        {
            // Called on an entity without ISoftDelete, it throws rather than falling back to a
            // physical delete.
            throw new DataException(DatabaseErrorCode.DeleteNotSupported, $"实体 {typeof(TEntity).Name} 未实现 ISoftDelete，不支持软删除");
        }

        // The entity is loaded first so the hooks receive it; a missing id returns 0.
        var entity = await GetByIdAsync(id);
        if (entity == null)
            return 0;

        await InvokeInterceptorsAsync(i => i.OnDeletingAsync(entity));
        await InvokeSaveChangesAsync(true, AuditOperation.Delete, [entity]);

        if (entity is ISoftDelete soft)
        {
            soft.IsDeleted = true;
            soft.DeletedAt = DateTime.UtcNow;
            soft.DeletedBy = GetCurrentUserId();
        }
        // Only the three soft-delete columns are written.
        var result = await Context.Updateable(entity).UpdateColumns(new[] { "IsDeleted", "DeletedAt", "DeletedBy" }).ExecuteCommandAsync();

        await InvokeInterceptorsAsync(i => i.OnDeletedAsync(entity));
        await InvokeSaveChangesAsync(false, AuditOperation.Delete, [entity]);
        return result;
    }

    /// <inheritdoc />
    public async Task<int> SoftDeleteAsync(Expression<Func<TEntity, bool>> where)
    {
        if (!SupportsSoftDelete)
        {
            throw new DataException(DatabaseErrorCode.DeleteNotSupported, $"实体 {typeof(TEntity).Name} 未实现 ISoftDelete，不支持软删除");
        }

        // The matching rows are loaded only so the hooks receive them; the update itself is
        // set-based.
        var entities = await Context.Queryable<TEntity>().Where(where).ToListAsync();
        if (entities.Count == 0)
            return 0;

        await InvokeBatchInterceptorsAsync(i => i.OnDeletingBatchAsync(entities), "OnDeletingBatch");
        await InvokeSaveChangesAsync(true, AuditOperation.Delete, entities);

        var currentUserId = GetCurrentUserId();
        // The UPDATE sets values directly instead of writing entities, so any changes hooks made
        // to the loaded entities are not saved.
        var update = Context.Updateable<TEntity>()
            .SetColumns("IsDeleted", true)
            .SetColumns("DeletedAt", DateTime.UtcNow);
            
        // With no current user, DeletedBy is left as stored, whereas the per-entity paths write
        // null.
        if (currentUserId.HasValue)
        {
            update = update.SetColumns("DeletedBy", currentUserId.Value);
        }
        
        // The same predicate is evaluated again by the UPDATE. The returned count comes from that
        // command and can differ from the number of rows loaded above.
        var result = await update.Where(where).ExecuteCommandAsync();

        await InvokeBatchInterceptorsAsync(i => i.OnDeletedBatchAsync(entities), "OnDeletedBatch");
        await InvokeSaveChangesAsync(false, AuditOperation.Delete, entities);
        return result;
    }

    /// <inheritdoc />
    public async Task<int> RestoreAsync(object id)
    {
        if (!SupportsSoftDelete)
        {
            // Restoring requires ISoftDelete; other entities make this throw.
            throw new DataException(DatabaseErrorCode.UpdateNotSupported, $"实体 {typeof(TEntity).Name} 未实现 ISoftDelete，不支持恢复");
        }

        // The soft-delete filter is cleared so already-deleted rows can be found by primary key.
        var deletedEntity = await Context.Queryable<TEntity>().ClearFilter<ISoftDelete>().InSingleAsync(id);
        if (deletedEntity == null)
            return 0;

        // Restoring clears all three soft-delete fields. No interceptor or audit hooks run.
        if (deletedEntity is ISoftDelete soft)
        {
            soft.IsDeleted = false;
            soft.DeletedAt = null;
            soft.DeletedBy = null;
        }
        
        // Writes only IsDeleted, DeletedAt and DeletedBy.
        return await Context.Updateable(deletedEntity).UpdateColumns(new[] { "IsDeleted", "DeletedAt", "DeletedBy" }).ExecuteCommandAsync();
    }

    /// <inheritdoc />
    public async Task<int> RestoreAsync(Expression<Func<TEntity, bool>> where)
    {
        if (!SupportsSoftDelete)
        {
            throw new DataException(DatabaseErrorCode.UpdateNotSupported, $"实体 {typeof(TEntity).Name} 未实现 ISoftDelete，不支持恢复");
        }

        // The filter is cleared so deleted rows match; rows that were never deleted but match the
        // predicate are loaded too.
        var deletedEntities = await Context.Queryable<TEntity>().ClearFilter<ISoftDelete>().Where(where).ToListAsync();
        if (deletedEntities.Count == 0)
            return 0;

        foreach (var entity in deletedEntities)
        {
            if (entity is ISoftDelete soft)
            {
                soft.IsDeleted = false;
                soft.DeletedAt = null;
                soft.DeletedBy = null;
            }
        }
        
        // All loaded rows are written back with cleared soft-delete fields, in one command,
        // without hooks.
        return await Context.Updateable(deletedEntities).UpdateColumns(new[] { "IsDeleted", "DeletedAt", "DeletedBy" }).ExecuteCommandAsync();
    }

    #endregion

    #region ========== 辅助方法 ==========

    /// <summary>
    /// 获取并发配置选项（默认实现）
    /// </summary>
    /// <remarks>
    /// 子类可以重写此方法以提供自定义配置，例如从依赖注入容器获取配置。
    /// 实体级别的 <see cref="IConcurrencyAware"/> 接口配置具有更高优先级。
    /// </remarks>
    protected virtual ConcurrencyOptions GetConcurrencyOptions()
    {
        // Returns the shared per-type defaults. Override it to supply options from configuration.
        return DefaultConcurrencyOptions;
    }

    /// <summary>
    /// 计算重试延迟（支持指数退避）
    /// </summary>
    /// <param name="concurrencyAware">并发感知接口（实体级配置）</param>
    /// <param name="retryCount">当前重试次数</param>
    /// <returns>延迟毫秒数</returns>
    private int CalculateRetryDelay(IConcurrencyAware? concurrencyAware, int retryCount)
    {
        var options = GetConcurrencyOptions();
        // An entity implementing IConcurrencyAware supplies its own base delay, but the backoff
        // settings always come from the options.
        var baseDelayMs = concurrencyAware?.RetryDelayMs ?? options.RetryDelayMs;

        // Without backoff, every retry waits the same base delay.
        if (!options.UseExponentialBackoff)
            return baseDelayMs;

        // 指数退避: baseDelay * 2^retryCount
        return (int)Math.Min(baseDelayMs * Math.Pow(2, retryCount), options.MaxRetryDelayMs);
    }

    /// <summary>
    /// 从数据库刷新实体的版本号和并发令牌，保留调用方的修改（用于并发冲突后重试）
    /// </summary>
    private static void RefreshEntityFromDatabase(TEntity target, TEntity source)
    {
        // Only public, readable and writable instance properties are considered.
        foreach (var property in typeof(TEntity).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Copies just the Version property (for IVersion targets) and any [ConcurrencyToken]
            // properties. Every other value on the target keeps the caller's change.
            if (property.CanRead && property.CanWrite &&
                (target is IVersion && property.Name == nameof(IVersion.Version) || property.IsDefined(typeof(ConcurrencyTokenAttribute))))
            {
                // The stored value overwrites the in-memory one, so the next guarded UPDATE checks
                // against the current database state.
                var value = property.GetValue(source);
                property.SetValue(target, value);
            }
        }
    }

    /// <summary>
    /// 获取属性对应的数据库列名
    /// </summary>
    private string GetColumnName(PropertyInfo property)
    {
        // Falls back to the property name when no mapped column is found.
        var columnInfo = Context.EntityMaintenance.GetEntityInfo<TEntity>()
            .Columns.FirstOrDefault(c => c.PropertyName == property.Name);
        var columnName = columnInfo?.DbColumnName ?? property.Name;
        // Quoted for the current database, like the version column name.
        return Context.Queryable<object>().SqlBuilder.GetTranslationColumnName(columnName);
    }

    /// <summary>
    /// 记录并发冲突日志（根据配置动态调整日志级别）
    /// </summary>
    private void LogConcurrencyConflict(Type entityType, object? entityId, object databaseValue, object originalValue, int retryCount)
    {
        var options = GetConcurrencyOptions();
        // With logging set to None, conflicts are thrown without any log entry.
        if (options.ConflictLogLevel == ConcurrencyLogLevel.None)
            return;

        // The message is built by interpolation, so values appear in the text rather than as
        // structured log properties.
        var message = $"Concurrency conflict for entity '{entityType.Name}' with ID '{entityId}'. " +
            $"Database value: {databaseValue}, Original value: {originalValue}, Retry count: {retryCount}";

        // Only the four listed levels write an entry; any other value logs nothing.
        switch (options.ConflictLogLevel)
        {
            case ConcurrencyLogLevel.Debug:
                Log.Debug<SqlSugarRepositoryBase<TEntity>>(message);
                break;
            case ConcurrencyLogLevel.Information:
                Log.Information<SqlSugarRepositoryBase<TEntity>>(message);
                break;
            case ConcurrencyLogLevel.Warning:
                Log.Warning<SqlSugarRepositoryBase<TEntity>>(message);
                break;
            case ConcurrencyLogLevel.Error:
                Log.Error<SqlSugarRepositoryBase<TEntity>>(message);
                break;
        }
    }

    /// <summary>
    /// Reflection runs on every call with no caching, and the first attributed property in
    /// declaration order wins.
    /// </summary>
    private static PropertyInfo? GetConcurrencyTokenProperty()
    {
        return EntityType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(p => p.GetCustomAttribute<ConcurrencyTokenAttribute>() != null);
    }

    /// <summary>
    /// 检查实体是否支持并发令牌
    /// </summary>
    private static bool SupportsConcurrencyToken()
    {
        return GetConcurrencyTokenProperty() != null;
    }

    #endregion
}
