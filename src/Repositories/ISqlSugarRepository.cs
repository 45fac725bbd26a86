using SyleZo.Core.Data.Entities;
using SyleZo.Core.Dtos;
using SqlSugar;
using System.Linq.Expressions;

namespace SyleZo.Core.Data.Repositories;

/// <summary>
/// SqlSugar 仓储接口
/// <para>仅处理数据库读写操作，不负责主键生成或实体组装</para>
/// <para>Service 层负责：主键生成（Guid.NewGuid()）、审计字段设置、DTO→Entity 映射</para>
/// </summary>
/// <typeparam name="TEntity">实体类型</typeparam>
public interface ISqlSugarRepository<TEntity> where TEntity : class, new()
{
    #region 查询方法

    /// <summary>
    /// 根据ID查询
    /// </summary>
    Task<TEntity?> GetByIdAsync(object id);

    /// <summary>
    /// 根据 Guid ID 查询
    /// </summary>
    Task<TEntity?> GetByIdAsync<TKey>(TKey id) where TKey : struct;

    /// <summary>
    /// 根据ID列表查询
    /// </summary>
    Task<List<TEntity>> GetByIdsAsync(IEnumerable<object> ids);

    /// <summary>
    /// 查询所有
    /// </summary>
    Task<List<TEntity>> GetAllAsync();

    /// <summary>
    /// 带条件查询
    /// </summary>
    Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> where);

    /// <summary>
    /// 带条件查询并排序
    /// </summary>
    Task<List<TEntity>> GetListAsync(
        Expression<Func<TEntity, bool>> where,
        Expression<Func<TEntity, object>> orderBy,
        bool isDesc = false);

    /// <summary>
    /// 查询第一条
    /// </summary>
    Task<TEntity?> GetFirstAsync(Expression<Func<TEntity, bool>> where);

    /// <summary>
    /// 分页查询
    /// </summary>
    Task<SqlSugarPagedList<TEntity>> GetPagedListAsync(
        int pageIndex,
        int pageSize,
        Expression<Func<TEntity, bool>>? where = null,
        Expression<Func<TEntity, object>>? orderBy = null,
        bool isDesc = false);

    /// <summary>
    /// 游标分页查询（字符串游标，兼容所有类型）
    /// </summary>
    Task<CursorPagedOutput<TEntity>> GetCursorPagedListAsync(
        string? cursor,
        int pageSize,
        Expression<Func<TEntity, object>> cursorField,
        Expression<Func<TEntity, bool>>? where = null,
        bool ascending = true);

    /// <summary>
    /// 游标分页查询（泛型游标，裸类型支持索引优化）
    /// <para>推荐使用此重载，当 TCursor 为 IComparable 裸类型时触发 SqlSugar CursorPage 索引优化</para>
    /// </summary>
    /// <typeparam name="TCursor">游标字段类型，需实现 IComparable（如 Guid、long、int），不可使用 Nullable 包裹</typeparam>
    Task<CursorPagedOutput<TEntity>> GetCursorPagedListAsync<TCursor>(
        string? cursor,
        int pageSize,
        Expression<Func<TEntity, TCursor>> cursorField,
        Expression<Func<TEntity, bool>>? where = null,
        bool ascending = true) where TCursor : struct;

    /// <summary>
    /// 是否存在满足条件的记录
    /// </summary>
    Task<bool> ExistsAsync(Expression<Func<TEntity, bool>> where);

    /// <summary>
    /// 统计数量
    /// </summary>
    Task<int> CountAsync(Expression<Func<TEntity, bool>>? where = null);

    /// <summary>
    /// 获取可查询对象（用于复杂查询，支持 LeftJoin / InnerJoin 等 SqlSugar 链式语法）
    /// </summary>
    ISugarQueryable<TEntity> AsQueryable();

    #endregion

    #region 新增方法

    /// <summary>
    /// 新增实体
    /// <para>ID 由 Service 层设置，Repository 不参与生成</para>
    /// </summary>
    Task<int> InsertAsync(TEntity entity);

    /// <summary>
    /// 新增实体并返回插入后的实体（含自增 Id）
    /// <para>内部使用 SqlSugar InsertReturnEntity，适用于需要获取 MySQL 自增主键等场景</para>
    /// </summary>
    Task<TEntity> InsertReturnEntityAsync(TEntity entity);

    /// <summary>
    /// 批量新增
    /// <para>ID 由 Service 层设置，Repository 不参与生成</para>
    /// </summary>
    Task<int> InsertBatchAsync(List<TEntity> entities);

    /// <summary>
    /// 批量复制（高性能）
    /// </summary>
    Task<int> BulkCopyAsync(List<TEntity> entities);

    /// <summary>
    /// 批量高速插入（优化版，默认 1000 条/批）
    /// </summary>
    Task<int> BulkInsertAsync(IEnumerable<TEntity> entities, BulkOperationOptions? options = null);

    /// <summary>
    /// 批量合并（Upsert）
    /// </summary>
    Task<int> BulkMergeAsync(IEnumerable<TEntity> entities, BulkOperationOptions? options = null);

    #endregion

    #region 更新方法

    /// <summary>
    /// 更新实体
    /// </summary>
    Task<int> UpdateAsync(TEntity entity);

    /// <summary>
    /// 更新实体指定字段
    /// </summary>
    Task<int> UpdateColumnsAsync(TEntity entity, Expression<Func<TEntity, object>> columns);

    /// <summary>
    /// 排除指定字段更新实体（Service 层 ToEntity 通常只赋值部分字段，直接 UpdateAsync 会覆盖 RecordAt 等时间戳）
    /// </summary>
    Task<int> UpdateIgnoreColumnsAsync(TEntity entity, Expression<Func<TEntity, object>> ignoreColumns);

    /// <summary>
    /// 条件批量更新
    /// </summary>
    Task<int> UpdateAsync(
        Expression<Func<TEntity, TEntity>> columns,
        Expression<Func<TEntity, bool>> where);

    /// <summary>
    /// 批量更新
    /// </summary>
    Task<int> UpdateBatchAsync(List<TEntity> entities);

    /// <summary>
    /// 批量高速更新（优化版）
    /// </summary>
    Task<int> BulkUpdateAsync(List<TEntity> entities);

    /// <summary>
    /// 批量高速更新（带配置）
    /// </summary>
    Task<int> BulkUpdateAsync(IEnumerable<TEntity> entities, BulkOperationOptions? options = null);

    #endregion

    #region 删除方法

    /// <summary>
    /// 根据ID删除
    /// </summary>
    Task<int> DeleteByIdAsync(object id);

    /// <summary>
    /// 根据ID列表删除
    /// </summary>
    Task<int> DeleteByIdsAsync(IEnumerable<object> ids);

    /// <summary>
    /// 条件删除
    /// </summary>
    Task<int> DeleteAsync(Expression<Func<TEntity, bool>> where);

    /// <summary>
    /// 软删除（根据ID）
    /// </summary>
    Task<int> SoftDeleteAsync(object id);

    /// <summary>
    /// 软删除（条件）
    /// </summary>
    Task<int> SoftDeleteAsync(Expression<Func<TEntity, bool>> where);

    /// <summary>
    /// 恢复软删除（根据ID）
    /// </summary>
    Task<int> RestoreAsync(object id);

    /// <summary>
    /// 恢复软删除（条件）
    /// </summary>
    Task<int> RestoreAsync(Expression<Func<TEntity, bool>> where);

    #endregion

    #region 事务方法

    /// <summary>
    /// 在写库事务中执行（使用默认连接）
    /// </summary>
    Task<TResult> UseTransactionAsync<TResult>(Func<Task<TResult>> action);

    /// <summary>
    /// 在写库事务中执行
    /// </summary>
    Task UseTransactionAsync(Func<Task> action);

    #endregion

    #region SQL 方法

    /// <summary>
    /// 执行原生SQL查询（QL查询）
    /// </summary>
    Task<List<TEntity>> SqlQueryAsync(string sql, object? parameters = null);

    /// <summary>
    /// 执行原生SQL（DML）
    /// </summary>
    Task<int> SqlExecuteAsync(string sql, object? parameters = null);

    #endregion
}
