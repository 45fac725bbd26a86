/*
 * Gives services a default set of CRUD and query operations that forward to one
 * ISqlSugarRepository<TEntity>. Every member is virtual, so a derived service can replace it. The
 * second class adds an IObjectMapper: it reads entities the same way and maps them to DTOs
 * afterwards. Paging comes in two forms. A page/pageSize pair counts and slices in two separate
 * queries. A BasePageFilter hands both filtering and paging to ApplyFilter and ToPagedResultAsync.
 */
using SyleZo.Core.Data.Entities;
using SyleZo.Core.Data.Extensions;
using SyleZo.Core.Data.Repositories;
using SyleZo.Core.DependencyInjection.Interfaces;
using SyleZo.Core.Dtos;
using SyleZo.Core.Dtos.Inputs;
using SyleZo.Core.Mapping;

using System.Linq.Expressions;

namespace SyleZo.Core.Data.Services;

/// <summary>
/// 基础服务抽象类
/// 封装仓储操作，提供通用业务方法
/// </summary>
/// <typeparam name="TEntity">实体类型</typeparam>
public abstract class BaseService<TEntity> : IBaseService<TEntity>, IScoped, IApplicationService
    where TEntity : class, new()
{
    /// <summary>
    /// Derived services build their own queries from this repository; it is assigned once, in the
    /// constructor.
    /// </summary>
    protected readonly ISqlSugarRepository<TEntity> Repository;

    protected BaseService(ISqlSugarRepository<TEntity> repository)
    {
        Repository = repository;
    }

    public virtual Task<TEntity?> GetByIdAsync(object id)
    {
        return Repository.GetByIdAsync(id);
    }

    public virtual Task<List<TEntity>> GetListAsync()
    {
        return Repository.AsQueryable().ToListAsync();
    }

    public virtual Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> where)
    {
        return Repository.AsQueryable().Where(where).ToListAsync();
    }

    public virtual async Task<PagedResult<TEntity>> GetPagedAsync(int page, int pageSize)
    {
        int total = await Repository.AsQueryable().CountAsync();
        // Pages are 1-based: page 3 with pageSize 20 skips (3 - 1) * 20 = 40 rows and takes the
        // next 20, while total counts every row.
        List<TEntity> items = await Repository.AsQueryable()
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        return new PagedResult<TEntity>(items, total, page, pageSize);
    }

    /// <summary>
    /// 基于 BasePageFilter 的分页查询（推荐用于控制器）
    /// 控制器使用示例：
    /// [HttpGet]
    /// public async Task&lt;BaseResult&lt;PagedResult&lt;Person&gt;&gt;&gt; GetPagedAsync([FromQuery] BasePageFilter filter)
    /// </summary>
    public virtual async Task<PagedResult<TEntity>> GetPagedAsync(BasePageFilter filter)
    {
        // A null filter is replaced by a default BasePageFilter, so Page and PageSize come from
        // its defaults.
        filter ??= new BasePageFilter();
        return await Repository.AsQueryable()
            .ApplyFilter(filter)
            .ToPagedResultAsync(filter.Page, filter.PageSize);
    }

    public virtual async Task<TEntity> InsertAsync(TEntity entity)
    {
        await Repository.InsertAsync(entity);
        // Returns the same instance the caller passed in, not the repository's return value.
        return entity;
    }

    public virtual Task<int> InsertRangeAsync(List<TEntity> entities)
    {
        return Repository.InsertBatchAsync(entities);
    }

    public virtual Task<int> UpdateAsync(TEntity entity)
    {
        return Repository.UpdateAsync(entity);
    }

    public virtual Task<int> DeleteByIdAsync(object id)
    {
        return Repository.DeleteByIdAsync(id);
    }

    public virtual Task<int> SoftDeleteAsync(object id)
    {
        // Forwards to the repository's soft delete; how the row is marked as deleted is decided
        // there.
        return Repository.SoftDeleteAsync(id);
    }
}

/// <summary>
/// 基础服务抽象类（带DTO映射）
/// </summary>
/// <typeparam name="TEntity">实体类型</typeparam>
/// <typeparam name="TDto">Dto类型</typeparam>
public abstract class BaseService<TEntity, TDto> : BaseService<TEntity>
    where TEntity : class, new()
    where TDto : class, new()
{
    protected readonly IObjectMapper Mapper;

    protected BaseService(ISqlSugarRepository<TEntity> repository, IObjectMapper mapper)
        : base(repository)
    {
        Mapper = mapper;
    }

    public virtual async Task<PagedResult<TDto>> GetPagedDtoAsync(int page, int pageSize)
    {
        int total = await Repository.AsQueryable().CountAsync();
        List<TEntity> entities = await Repository.AsQueryable()
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        // The whole page is mapped in one call after the slice is read, so mapping work follows
        // pageSize rather than total.
        IEnumerable<TDto> dtos = Mapper.Map<IEnumerable<TDto>>(entities);
        return new PagedResult<TDto>(dtos, total, page, pageSize);
    }

    public virtual async Task<TDto?> GetDtoByIdAsync(object id)
    {
        TEntity? entity = await Repository.GetByIdAsync(id);
        // A missing entity yields null without calling the mapper.
        return entity == null ? default : Mapper.Map<TDto>(entity);
    }

    public virtual async Task<List<TDto>> GetDtoListAsync()
    {
        List<TEntity> entities = await Repository.AsQueryable().ToListAsync();
        return Mapper.Map<List<TDto>>(entities);
    }
}
