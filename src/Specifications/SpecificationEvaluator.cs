/*
 * Turns a Specification into SqlSugar query calls in a fixed order: criteria, includes, ordering,
 * then skip and take. Each part is applied only when the specification set it, so an empty
 * specification returns the query unchanged.
 */
using SqlSugar;

namespace SyleZo.Core.Data.Specifications;

/// <summary>
/// 查询规格评估器
/// 将Specification应用到ISugarQueryable
/// </summary>
public static class SpecificationEvaluator
{
    /// <summary>
    /// 应用查询规格
    /// </summary>
    /// <typeparam name="T">实体类型</typeparam>
    /// <param name="query">查询对象</param>
    /// <param name="specification">查询规格</param>
    /// <returns>应用规格后的查询对象</returns>
    public static ISugarQueryable<T> Apply<T>(this ISugarQueryable<T> query, Specification<T> specification)
    {
        // 应用查询条件
        if (specification.Criteria != null)
        {
            query = query.Where(specification.Criteria);
        }

        // 应用关联实体
        foreach (var include in specification.Includes)
        {
            query = query.Includes(include);
        }

        // 应用排序
        if (specification.OrderBy != null)
        {
            // Only one ordering is applied; OrderByDescending picks OrderByType.Desc, otherwise
            // the default direction is used.
            query = specification.OrderByDescending
                ? query.OrderBy(specification.OrderBy, OrderByType.Desc)
                : query.OrderBy(specification.OrderBy);
        }

        // 应用分页
        if (specification.Skip.HasValue)
        {
            // Skip and Take come after the ordering, so a page is cut from the already sorted
            // rows.
            query = query.Skip(specification.Skip.Value);
        }

        if (specification.Take.HasValue)
        {
            query = query.Take(specification.Take.Value);
        }

        return query;
    }
}
