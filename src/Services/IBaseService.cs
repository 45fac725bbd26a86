using System.Linq.Expressions;
using SyleZo.Core.Dtos;
using SyleZo.Core.Dtos.Inputs;
using SyleZo.Core.Exceptions;
using SqlSugar;

namespace SyleZo.Core.Data.Services;

/// <summary>
/// 基础服务
/// 提供基础的CRUD方法
/// </summary>
/// <typeparam name="TEntity"></typeparam>
public interface IBaseService<TEntity> where TEntity : class, new()
{
    /// <summary>
    /// 根据Id查询实体
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    Task<TEntity?> GetByIdAsync(object id);
    /// <summary>
    /// 无条件查询列表
    /// </summary>
    /// <returns></returns>
    Task<List<TEntity>> GetListAsync();
    /// <summary>
    /// 列表查询
    /// </summary>
    /// <param name="where"></param>
    /// <returns></returns>
    Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> where);
    /// <summary>
    /// 分页查询
    /// </summary>
    /// <param name="page"></param>
    /// <param name="pageSize"></param>
    /// <returns></returns>
    Task<PagedResult<TEntity>> GetPagedAsync(int page, int pageSize);
    /// <summary>
    /// Paging overload that takes a BasePageFilter instead of separate page and pageSize values, so
    /// callers can pass paging settings as one input object. Like the other overload, it returns a
    /// PagedResult of TEntity. Any further criteria the filter may carry depend on the
    /// implementation. Callers needing an arbitrary condition should use GetListAsync with an
    /// expression, which returns an unpaged list.
    /// </summary>
    Task<PagedResult<TEntity>> GetPagedAsync(BasePageFilter filter);
    /// <summary>
    /// 插入实体
    /// </summary>
    /// <param name="entity"></param>
    /// <returns></returns>
    Task<TEntity> InsertAsync(TEntity entity);
    /// <summary>
    /// 批量插入
    /// </summary>
    /// <param name="entities"></param>
    /// <returns></returns>
    Task<int> InsertRangeAsync(List<TEntity> entities);
    /// <summary>
    /// 更新实体
    /// </summary>
    /// <param name="entity"></param>
    /// <returns></returns>
    Task<int> UpdateAsync(TEntity entity);
    /// <summary>
    /// 根据Id删除实体
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    Task<int> DeleteByIdAsync(object id);
    /// <summary>
    ///    软删除
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    Task<int> SoftDeleteAsync(object id);
}
