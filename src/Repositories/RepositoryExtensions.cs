/*
 * Turns repository lookups that can come back empty into calls that either return an entity or
 * throw. Each method reads one entity in one of three ways: by primary key, by the first row
 * matching a predicate, or from an ordered query. A null result becomes EntityNotFoundException.
 * In the EnsureExists variants, a caller-supplied message turns it into a DataException instead.
 * The typed-key overloads require the entity to implement IEntity<TKey> with a struct key, while
 * the object overloads take any id. Every method returns the entity it found, so callers can use
 * the result without a null check.
 */
using SyleZo.Core.Data.Entities;
using SyleZo.Core.Data.Exceptions;
using SqlSugar;

using System.Linq.Expressions;

namespace SyleZo.Core.Data.Repositories;

/// <summary>
/// 仓储扩展方法
/// </summary>
public static class RepositoryExtensions
{
    #region 强制查询方法

    /// <summary>
    /// 根据主键查询实体，如果不存在则抛出异常
    /// </summary>
    /// <typeparam name="TEntity">实体类型</typeparam>
    /// <typeparam name="TKey">主键类型</typeparam>
    /// <param name="repository">仓储实例</param>
    /// <param name="id">主键值</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>实体对象</returns>
    /// <exception cref="EntityNotFoundException">实体不存在时抛出</exception>
    public static async Task<TEntity> GetByIdOrThrowAsync<TEntity, TKey>(
        this ISqlSugarRepository<TEntity> repository,
        TKey id,
        CancellationToken cancellationToken = default)
        where TEntity : class, IEntity<TKey>, new()
        where TKey : struct
    {
        // A null result is the only not-found signal this method looks at; any exception from the
        // lookup itself propagates unchanged.
        TEntity? entity = await repository.GetByIdAsync(id);
        if (entity == null)
        {
            // The key value goes into the exception together with the entity type, so the error
            // can say which id was missing.
            throw new EntityNotFoundException(typeof(TEntity), id);
        }
        return entity;
    }

    /// <summary>
    /// 根据主键查询实体（object类型），如果不存在则抛出异常
    /// </summary>
    /// <typeparam name="TEntity">实体类型</typeparam>
    /// <param name="repository">仓储实例</param>
    /// <param name="id">主键值</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>实体对象</returns>
    /// <exception cref="EntityNotFoundException">实体不存在时抛出</exception>
    public static async Task<TEntity> GetByIdOrThrowAsync<TEntity>(
        this ISqlSugarRepository<TEntity> repository,
        object id,
        CancellationToken cancellationToken = default)
        where TEntity : class, new()
    {
        // The id is boxed as object, so any key type, composite or not, reaches the repository's
        // lookup without a compile-time check against the entity.
        TEntity? entity = await repository.GetByIdAsync(id);
        if (entity == null)
        {
            throw new EntityNotFoundException(typeof(TEntity), id);
        }
        return entity;
    }

    /// <summary>
    /// 根据条件查询第一条记录，如果不存在则抛出异常
    /// </summary>
    /// <typeparam name="TEntity">实体类型</typeparam>
    /// <param name="repository">仓储实例</param>
    /// <param name="where">查询条件</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>实体对象</returns>
    /// <exception cref="EntityNotFoundException">实体不存在时抛出</exception>
    public static async Task<TEntity> FirstOrThrowAsync<TEntity>(
        this ISqlSugarRepository<TEntity> repository,
        Expression<Func<TEntity, bool>> where,
        CancellationToken cancellationToken = default)
        where TEntity : class, new()
    {
        // Only the predicate is passed, so when several rows match, which one is returned is not
        // fixed by this code; use the overload with orderBy when a particular row matters.
        TEntity? entity = await repository.GetFirstAsync(where);
        if (entity == null)
        {
            // There is no id in this path, so the exception is built from the entity type alone.
            throw new EntityNotFoundException(typeof(TEntity));
        }
        return entity;
    }

    /// <summary>
    /// 根据条件查询第一条记录（带排序），如果不存在则抛出异常
    /// </summary>
    /// <typeparam name="TEntity">实体类型</typeparam>
    /// <param name="repository">仓储实例</param>
    /// <param name="where">查询条件</param>
    /// <param name="orderBy">排序表达式</param>
    /// <param name="isDesc">是否降序</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>实体对象</returns>
    /// <exception cref="EntityNotFoundException">实体不存在时抛出</exception>
    public static async Task<TEntity> FirstOrThrowAsync<TEntity>(
        this ISqlSugarRepository<TEntity> repository,
        Expression<Func<TEntity, bool>> where,
        Expression<Func<TEntity, object>> orderBy,
        bool isDesc = false,
        CancellationToken cancellationToken = default)
        where TEntity : class, new()
    {
        // The filter is applied before the ordering so the first row is taken from the matching
        // rows in the requested order; for example, where Status == 1 ordered by CreatedTime with
        // isDesc true gives the newest matching row.
        var query = repository.AsQueryable();
        query = query.Where(where);

        if (isDesc)
        {
            query = query.OrderByDescending(orderBy);
        }
        else
        {
            query = query.OrderBy(orderBy);
        }

        // An empty result is treated as not found through the null check below.
        TEntity? entity = await query.FirstAsync();
        if (entity == null)
        {
            throw new EntityNotFoundException(typeof(TEntity));
        }
        return entity;
    }

    #endregion

    #region 强制验证扩展

    /// <summary>
    /// 确保实体存在，如果不存在则抛出异常
    /// </summary>
    /// <typeparam name="TEntity">实体类型</typeparam>
    /// <param name="repository">仓储实例</param>
    /// <param name="id">主键值</param>
    /// <param name="errorMessage">自定义错误消息</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>实体对象</returns>
    /// <exception cref="EntityNotFoundException">实体不存在时抛出</exception>
    public static async Task<TEntity> EnsureExistsAsync<TEntity>(
        this ISqlSugarRepository<TEntity> repository,
        object id,
        string? errorMessage = null,
        CancellationToken cancellationToken = default)
        where TEntity : class, new()
    {
        // This is the same lookup as GetByIdOrThrowAsync; the two differ only in which exception a
        // missing row produces.
        TEntity? entity = await repository.GetByIdAsync(id);
        if (entity == null)
        {
            // Any non-null message, even an empty one, switches to DataException, which carries
            // the message and entity type but not the id; a null message keeps
            // EntityNotFoundException with the id.
            if (errorMessage != null)
            {
                throw new DataException(errorMessage, typeof(TEntity));
            }
            throw new EntityNotFoundException(typeof(TEntity), id);
        }
        return entity;
    }

    /// <summary>
    /// 确保实体存在（带主参数类型），如果不存在则抛出异常
    /// </summary>
    /// <typeparam name="TEntity">实体类型</typeparam>
    /// <typeparam name="TKey">主键类型</typeparam>
    /// <param name="repository">仓储实例</param>
    /// <param name="id">主键值</param>
    /// <param name="errorMessage">自定义错误消息</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>实体对象</returns>
    /// <exception cref="EntityNotFoundException">实体不存在时抛出</exception>
    public static async Task<TEntity> EnsureExistsAsync<TEntity, TKey>(
        this ISqlSugarRepository<TEntity> repository,
        TKey id,
        string? errorMessage = null,
        CancellationToken cancellationToken = default)
        where TEntity : class, IEntity<TKey>, new()
        where TKey : struct
    {
        // This is the typed-key twin of the overload above; the struct constraint means id can
        // never be null here.
        TEntity? entity = await repository.GetByIdAsync(id);
        if (entity == null)
        {
            if (errorMessage != null)
            {
                throw new DataException(errorMessage, typeof(TEntity));
            }
            throw new EntityNotFoundException(typeof(TEntity), id);
        }
        return entity;
    }

    #endregion
}
