namespace SyleZo.Core.Dtos;

/// <summary>
/// 分页输出
/// </summary>
/// <typeparam name="T">数据类型</typeparam>
public class PagedOutput<T>
{
    /// <summary>
    /// 当前页数据
    /// </summary>
    public List<T> Items { get; set; } = [];

    /// <summary>
    /// 总记录数
    /// </summary>
    public int TotalCount { get; set; }

    /// <summary>
    /// 当前页码（从1开始）
    /// </summary>
    public int PageIndex { get; set; }

    /// <summary>
    /// 每页条数
    /// </summary>
    public int PageSize { get; set; }

    /// <summary>
    /// 总页数
    /// </summary>
    public int TotalPages => PageSize > 0 ? (int)Math.Ceiling(TotalCount / (double)PageSize) : 0;

    /// <summary>
    /// 创建分页输出
    /// </summary>
    public static PagedOutput<T> Create(IEnumerable<T> items, int totalCount, int pageIndex, int pageSize) => new()
    {
        Items = items.ToList(),
        TotalCount = totalCount,
        PageIndex = pageIndex,
        PageSize = pageSize
    };
}

/// <summary>
/// 游标分页输出
/// </summary>
/// <typeparam name="T">数据类型</typeparam>
public class CursorPagedOutput<T>
{
    /// <summary>
    /// 当前页数据
    /// </summary>
    public List<T> Items { get; set; } = [];

    /// <summary>
    /// 下一页游标（最后一页为 null）
    /// </summary>
    public string? NextCursor { get; set; }

    /// <summary>
    /// 上一页游标
    /// </summary>
    public string? PrevCursor { get; set; }

    /// <summary>
    /// 是否还有更多数据
    /// </summary>
    public bool HasMore { get; set; }

    /// <summary>
    /// 每页条数
    /// </summary>
    public int PageSize { get; set; }

    /// <summary>
    /// 创建游标分页输出
    /// </summary>
    public static CursorPagedOutput<T> Create(IEnumerable<T> items, string? nextCursor, string? prevCursor, bool hasMore, int pageSize) => new()
    {
        Items = items.ToList(),
        NextCursor = nextCursor,
        PrevCursor = prevCursor,
        HasMore = hasMore,
        PageSize = pageSize
    };
}

/// <summary>
/// 列表输出
/// </summary>
/// <typeparam name="T">数据类型</typeparam>
public class ListOutput<T>
{
    /// <summary>
    /// 数据列表
    /// </summary>
    public List<T> Items { get; set; } = [];
}

/// <summary>
/// 分页结果
/// </summary>
/// <typeparam name="T">数据类型</typeparam>
public class PagedResult<T>(IEnumerable<T> items, int total, int page, int pageSize)
{
    /// <summary>
    /// 当前页数据
    /// </summary>
    public List<T> Items { get; } = items.ToList();

    /// <summary>
    /// 总记录数
    /// </summary>
    public int Total { get; } = total;

    /// <summary>
    /// 当前页码（从1开始）
    /// </summary>
    public int Page { get; } = page;

    /// <summary>
    /// 每页条数
    /// </summary>
    public int PageSize { get; } = pageSize;
}
