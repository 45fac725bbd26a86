using SyleZo.Core.Dtos;
using SqlSugar;

namespace SyleZo.Core.Data.Repositories;

/// <summary>
/// 分页列表（SqlSugar专用）
/// 包含分页数据的列表对象
/// </summary>
/// <typeparam name="T">列表项类型</typeparam>
public class SqlSugarPagedList<T>
{
    /// <summary>
    /// 当前页数据
    /// </summary>
    public List<T> Items { get; set; } = [];

    /// <summary>
    /// 当前页码（从1开始）
    /// </summary>
    public int PageIndex { get; set; }

    /// <summary>
    /// 每页条数
    /// </summary>
    public int PageSize { get; set; }

    /// <summary>
    /// 总记录数
    /// </summary>
    public int TotalCount { get; set; }

    /// <summary>
    /// 总页数
    /// </summary>
    public int TotalPages { get; set; }

    /// <summary>
    /// 是否有上一页
    /// </summary>
    public bool HasPrevious => PageIndex > 1;

    /// <summary>
    /// 是否有下一页
    /// </summary>
    public bool HasNext => PageIndex < TotalPages;

    /// <summary>
    /// 是否为空（没有数据）
    /// </summary>
    public bool IsEmpty => TotalCount == 0;

    /// <summary>
    /// 创建空的分页列表
    /// </summary>
    public static SqlSugarPagedList<T> Empty(int pageIndex = 1, int pageSize = 20) =>
        new()
        {
            PageIndex = pageIndex,
            PageSize = pageSize,
            TotalCount = 0,
            TotalPages = 0,
            Items = []
        };
}

/// <summary>
/// SqlSugar分页扩展
/// </summary>
public static class SqlSugarPagedExtensions
{
    /// <summary>
    /// 分页查询
    /// </summary>
    /// <typeparam name="T">实体类型</typeparam>
    /// <param name="query">查询对象</param>
    /// <param name="pageIndex">页码（从1开始）</param>
    /// <param name="pageSize">每页数量</param>
    /// <returns>分页列表</returns>
    public static async Task<SqlSugarPagedList<T>> ToPagedListAsync<T>(
        this ISugarQueryable<T> query,
        int pageIndex,
        int pageSize)
    {
        var total = new RefAsync<int>();
        // SqlSugar fills the total through RefAsync, alongside the page query.
        List<T> items = await query.ToPageListAsync(pageIndex, pageSize, total);

        // This rounds up, and a zero page size gives 0 pages instead of dividing by zero. Example:
        // 45 rows with pageSize 20 gives 3 pages.
        int totalPages = pageSize > 0
            ? (int)Math.Ceiling(total.Value / (double)pageSize)
            : 0;

        return new SqlSugarPagedList<T>
        {
            PageIndex = pageIndex,
            PageSize = pageSize,
            TotalCount = total.Value,
            TotalPages = totalPages,
            Items = items
        };
    }

    /// <summary>
    /// 转换为PagedOutput
    /// </summary>
    /// <typeparam name="T">实体类型</typeparam>
    /// <param name="pagedList">分页列表</param>
    /// <returns>PagedOutput</returns>
    public static PagedOutput<T> ToPagedOutput<T>(this SqlSugarPagedList<T> pagedList)
    {
        // Only the items, total, index and size are passed on. TotalPages is not forwarded, so
        // PagedOutput works it out itself.
        return PagedOutput<T>.Create(
            pagedList.Items,
            pagedList.TotalCount,
            pagedList.PageIndex,
            pagedList.PageSize);
    }

    /// <summary>
    /// 分页列表映射（类型转换）
    /// </summary>
    /// <typeparam name="TSource">源类型</typeparam>
    /// <typeparam name="TResult">目标类型</typeparam>
    /// <param name="source">源分页列表</param>
    /// <param name="selector">转换表达式</param>
    /// <returns>转换后的分页列表</returns>
    public static SqlSugarPagedList<TResult> Map<TSource, TResult>(
        this SqlSugarPagedList<TSource> source,
        Func<TSource, TResult> selector)
    {
        // Paging metadata is copied unchanged, and only the items are projected.
        return new SqlSugarPagedList<TResult>
        {
            Items = source.Items.Select(selector).ToList(),
            TotalCount = source.TotalCount,
            PageIndex = source.PageIndex,
            PageSize = source.PageSize,
            TotalPages = source.TotalPages
        };
    }
}
