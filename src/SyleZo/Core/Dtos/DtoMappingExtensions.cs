/*
 * Converts paged, cursor-paged and plain list results from one element type to another through an
 * IObjectMapper, copying paging fields unchanged. It also builds tree and selection outputs from
 * entity sequences using caller-supplied selectors.
 */
using SyleZo.Core.Data.Repositories;
using SyleZo.Core.Exceptions;
using SyleZo.Core.Mapping;

namespace SyleZo.Core.Dtos;

/// <summary>
/// DTO 映射扩展方法
/// </summary>
public static class DtoMappingExtensions
{
    /// <summary>
    /// 将 PagedOutput 映射到目标类型
    /// </summary>
    public static PagedOutput<TDestination> MapTo<TSource, TDestination>(
        this PagedOutput<TSource> source,
        IObjectMapper mapper)
    {
        Throw.IfNull(source);
        Throw.IfNull(mapper);

        // ToList enumerates the mapped sequence right away, so mapping errors surface here rather
        // than when Items is read later. TotalCount, PageIndex and PageSize are copied as they
        // are.
        return new PagedOutput<TDestination>
        {
            Items = mapper.MapEnumerable<TSource, TDestination>(source.Items).ToList(),
            TotalCount = source.TotalCount,
            PageIndex = source.PageIndex,
            PageSize = source.PageSize
        };
    }

    /// <summary>
    /// 将 CursorPagedOutput 映射到目标类型
    /// </summary>
    public static CursorPagedOutput<TDestination> MapTo<TSource, TDestination>(
        this CursorPagedOutput<TSource> source,
        IObjectMapper mapper)
    {
        Throw.IfNull(source);
        Throw.IfNull(mapper);

        // Cursor values and HasMore pass through unchanged, so the next page is requested with the
        // same cursors as for the source type.
        return new CursorPagedOutput<TDestination>
        {
            Items = mapper.MapEnumerable<TSource, TDestination>(source.Items).ToList(),
            NextCursor = source.NextCursor,
            PrevCursor = source.PrevCursor,
            HasMore = source.HasMore,
            PageSize = source.PageSize
        };
    }

    /// <summary>
    /// 将 ListOutput 映射到目标类型
    /// </summary>
    public static ListOutput<TDestination> MapTo<TSource, TDestination>(
        this ListOutput<TSource> source,
        IObjectMapper mapper)
    {
        Throw.IfNull(source);
        Throw.IfNull(mapper);

        // Only Items exists to carry over for a plain list.
        return new ListOutput<TDestination>
        {
            Items = mapper.MapEnumerable<TSource, TDestination>(source.Items).ToList()
        };
    }

    /// <summary>
    /// 将 SqlSugarPagedList 转换为 PagedOutput
    /// </summary>
    public static PagedOutput<TDestination> ToPagedOutput<TSource, TDestination>(
        this SqlSugarPagedList<TSource> source,
        IObjectMapper mapper)
    {
        Throw.IfNull(source);
        Throw.IfNull(mapper);

        // Same shape as the PagedOutput overload, so a SqlSugarPagedList goes straight to the
        // output type in one step.
        return new PagedOutput<TDestination>
        {
            Items = mapper.MapEnumerable<TSource, TDestination>(source.Items).ToList(),
            TotalCount = source.TotalCount,
            PageIndex = source.PageIndex,
            PageSize = source.PageSize
        };
    }

    /// <summary>
    /// 将 SqlSugarPagedList 转换为 PagedOutput（别名方法）
    /// </summary>
    public static PagedOutput<TDestination> MapTo<TSource, TDestination>(
        this SqlSugarPagedList<TSource> source,
        IObjectMapper mapper)
    {
        // Delegates to ToPagedOutput, so both names give the same result.
        return source.ToPagedOutput<TSource, TDestination>(mapper);
    }

    /// <summary>
    /// 将实体列表转换为树形输出（简单版）
    /// </summary>
    public static List<TreeOutput<TId>> ToTreeOutput<TEntity, TId>(
        this IEnumerable<TEntity> entities,
        Func<TEntity, TId> idSelector,
        Func<TEntity, string> nameSelector,
        Func<TEntity, TId?> parentIdSelector,
        TId? rootParentId = default)
        where TId : struct
    {
        // A null sequence gives an empty list instead of throwing.
        if (entities == null) return new List<TreeOutput<TId>>();

        // Entities are projected lazily into TreeItem values, so the selectors run only when
        // FromList enumerates the projection.
        return TreeOutput<TId>.FromList(
            entities.Select(e => new TreeItem<TId>
            {
                Id = idSelector(e),
                Name = nameSelector(e),
                ParentId = parentIdSelector(e)
            }),
            rootParentId,
            100);
    }

    /// <summary>
    /// 将实体列表转换为选择输出
    /// </summary>
    public static List<SelectionOutput<TValue>> ToSelectionOutput<TEntity, TValue>(
        this IEnumerable<TEntity> entities,
        Func<TEntity, TValue> valueSelector,
        Func<TEntity, string> labelSelector)
    {
        // Unlike ToTreeOutput, there is no null guard here; null handling is left to
        // SelectionOutput.FromEntities.
        return SelectionOutput<TValue>.FromEntities(entities, valueSelector, labelSelector);
    }
}
