/*
 * Defines a book entity derived from FullEntity, its input and output shapes, a service for books,
 * and an IObjectMapper backed by Mapster. BookService passes its repository and mapper through its
 * primary constructor to BaseService. Its paging method fetches a page of entities through the
 * inherited GetPagedAsync. It then maps only that page's items to BookDto and carries the total,
 * page number and page size across unchanged.
 */
using Mapster;
using SyleZo.Core.Data.Entities;
using SyleZo.Core.Data.Repositories;
using SyleZo.Core.Data.Services;
using SyleZo.Core.Dtos;
using SyleZo.Core.Dtos.Inputs;
using SyleZo.Core.Mapping;

namespace SyleZo.Core.Data.Example;

/// <summary>
/// 图书（软删除 + 多租户）
/// </summary>
public class Book : FullEntity
{
    public string Title { get; set; } = string.Empty;

    public string Author { get; set; } = string.Empty;

    public decimal Price { get; set; }
}

/// <summary>
/// 图书输入
/// </summary>
public class BookInput
{
    public string Title { get; set; } = string.Empty;

    public string Author { get; set; } = string.Empty;

    public decimal Price { get; set; }
}

/// <summary>
/// 图书输出
/// </summary>
public class BookDto
{
    public Guid Id { get; set; }

    public string Title { get; set; } = string.Empty;

    public string Author { get; set; } = string.Empty;

    public decimal Price { get; set; }
}

/// <summary>
/// 图书服务
/// </summary>
public class BookService(ISqlSugarRepository<Book> repository, IObjectMapper mapper) : BaseService<Book, BookDto>(repository, mapper)
{
    /// <summary>
    /// 分页查询并映射为输出
    /// </summary>
    public async Task<PagedResult<BookDto>> GetPagedDtoAsync(BasePageFilter filter)
    {
        var page = await GetPagedAsync(filter);
        return new PagedResult<BookDto>(Mapper.MapEnumerable<Book, BookDto>(page.Items), page.Total, page.Page, page.PageSize);
    }
}

/// <summary>
/// 由 Mapster 完成的对象映射
/// </summary>
public class MapsterObjectMapper : IObjectMapper
{
    public TDestination Map<TDestination>(object source) => source.Adapt<TDestination>();

    /// <summary>
    /// Adapt into List creates the whole list at once, so callers receive mapped objects rather
    /// than a lazily mapped sequence.
    /// </summary>
    public IEnumerable<TDestination> MapEnumerable<TSource, TDestination>(IEnumerable<TSource> source) => source.Adapt<List<TDestination>>();
}
