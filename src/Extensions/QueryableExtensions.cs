/*
 * Turns a filter object into SqlSugar query conditions by building expression trees at runtime.
 * Field names are resolved against T's public instance properties, mostly case-insensitively. Each
 * condition is appended as another Where, so separate conditions are ANDed together. With a
 * keyword, the listed string fields are OR-searched by Contains; without one, each non-empty field
 * value must equal its property. A rule group is then combined into a single predicate, and page
 * filters add an inclusive date range and ordering. A separate paging helper counts all matching
 * rows before fetching one page.
 */
using SyleZo.Core.Dtos;
using SyleZo.Core.Dtos.Inputs;
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using SyleZo.Core.Data.Entities;
using SqlSugar;

namespace SyleZo.Core.Data.Extensions;

/// <summary>
/// 查询扩展方法
/// 参考 Admin.NET 的 QueryableExtension
/// </summary>
public static class QueryableFilterExtensions
{
    /// <summary>
    /// 应用筛选条件
    /// </summary>
    public static ISugarQueryable<T> ApplyFilter<T>(
        this ISugarQueryable<T> query,
        BaseFilter filter)
        where T : class, new()
    {
        // A null filter leaves the query unchanged.
        if (filter == null) return query;

        // 关键词搜索
        if (!string.IsNullOrEmpty(filter.Keyword))
        {
            // A keyword with no Search fields adds no condition at all.
            if (filter.Search != null && filter.Search.Count > 0)
            {
                var parameter = Expression.Parameter(typeof(T), "x");
                Expression? searchCondition = null;
                
                foreach (var item in filter.Search)
                {
                    // Unknown field names are skipped rather than failing the query.
                    var property = typeof(T).GetProperty(
                        item.Field,
                        BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
                    
                    // Only string properties take part in the keyword search, since the call built
                    // below is string.Contains.
                    if (property == null || property.PropertyType != typeof(string)) continue;
                    
                    var propExpr = Expression.Property(parameter, property);
                    var constant = Expression.Constant(filter.Keyword);
                    // For keyword "ab" over fields Name and Code this builds x.Name.Contains("ab")
                    // || x.Code.Contains("ab").
                    var containsMethod = Expression.Call(propExpr, "Contains", Type.EmptyTypes, constant);
                    searchCondition = searchCondition == null 
                        ? containsMethod 
                        : Expression.OrElse(searchCondition, containsMethod);
                }
                
                // If every field was skipped, no Where is added.
                if (searchCondition != null)
                {
                    var lambda = Expression.Lambda<Func<T, bool>>(searchCondition, parameter);
                    query = query.Where(lambda);
                }
            }
        }
        // 无关键词时，按字段等于条件筛选
        else if (filter.Search != null && filter.Search.Count > 0)
        {
            foreach (var item in filter.Search)
            {
                // Empty values are treated as "no condition" for that field.
                if (string.IsNullOrEmpty(item.Value)) continue;
                
                var property = typeof(T).GetProperty(
                    item.Field,
                    BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
                    
                if (property == null) continue;
                
                // A fresh parameter per field is fine because each field becomes its own separate
                // Where.
                var parameter = Expression.Parameter(typeof(T), "x");
                var propExpr = Expression.Property(parameter, property);
                // Convert.ChangeType throws on text that does not parse, such as "abc" for an int.
                // A nullable property takes its underlying type's value, typed as the property.
                var value = Convert.ChangeType(item.Value, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
                // Typing the constant as the property type keeps Expression.Equal's operand types
                // identical; for an int? property, "5" becomes int 5 held in an int? constant.
                var constant = Expression.Constant(value, property.PropertyType);
                var equal = Expression.Equal(propExpr, constant);
                
                var lambda = Expression.Lambda<Func<T, bool>>(equal, parameter);
                // Successive Where calls AND together, so Status=1 and Type=2 must both hold.
                query = query.Where(lambda);
            }
        }

        // 筛选规则组
        if (filter.Filter?.Filters?.Count > 0)
        {
            // The whole group becomes one Where that is ANDed with the conditions above.
            query = ApplyFilterGroup(query, filter.Filter);
        }

        // 日期范围筛选
        if (filter is BasePageFilter pageFilter)
        {
            // Date range and ordering apply only to page filters; CreateTime is preferred over
            // CreatedAt, and the names must match exactly in case.
            var param = Expression.Parameter(typeof(T), "x");
            var timeProperty = typeof(T).GetProperty("CreateTime") 
                ?? typeof(T).GetProperty("CreatedAt");

            // Both bounds are inclusive, so StartTime and EndTime on the same instant match rows
            // stamped at exactly that instant.
            if (pageFilter.StartTime.HasValue && timeProperty != null)
            {
                var propExpr = Expression.Property(param, timeProperty);
                var constant = Expression.Constant(pageFilter.StartTime.Value);
                var condition = Expression.GreaterThanOrEqual(propExpr, constant);
                var lambda = Expression.Lambda<Func<T, bool>>(condition, param);
                query = query.Where(lambda);
            }

            if (pageFilter.EndTime.HasValue && timeProperty != null)
            {
                var propExpr = Expression.Property(param, timeProperty);
                var constant = Expression.Constant(pageFilter.EndTime.Value);
                var condition = Expression.LessThanOrEqual(propExpr, constant);
                var lambda = Expression.Lambda<Func<T, bool>>(condition, param);
                query = query.Where(lambda);
            }

            // 排序
            if (!string.IsNullOrEmpty(pageFilter.OrderBy))
            {
                // The order field is only used if it names a real public property, checked
                // case-insensitively; the caller's text is passed to OrderBy as given.
                var property = typeof(T).GetProperty(
                    pageFilter.OrderBy,
                    BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
                if (property != null)
                {
                    // For OrderBy "createTime" and IsDescending true this yields "createTime
                    // DESC".
                    query = pageFilter.IsDescending 
                        ? query.OrderBy($"{pageFilter.OrderBy} DESC")
                        : query.OrderBy($"{pageFilter.OrderBy} ASC");
                }
            }
        }

        return query;
    }

    /// <summary>
    /// 应用筛选规则组
    /// </summary>
    private static ISugarQueryable<T> ApplyFilterGroup<T>(
        ISugarQueryable<T> query,
        BaseFilter.FilterGroup group)
        where T : class, new()
    {
        // One parameter is shared so all conditions in the group can be merged into a single
        // lambda.
        var param = Expression.Parameter(typeof(T), "x");
        Expression? combined = null;

        foreach (var condition in group.Filters)
        {
            var property = typeof(T).GetProperty(
                condition.Field,
                BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
            
            // Unknown fields drop out of the group without affecting the other conditions.
            if (property == null) continue;

            var propExpr = Expression.Property(param, property);
            // The value is converted to the property's type before the operator is examined, for
            // every operator.
            var value = Convert.ChangeType(condition.Value, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
            var constant = Expression.Constant(value, property.PropertyType);

            // Operators are matched case-insensitively, so "gte" equals "GTE"; an unrecognised
            // operator falls back to equality.
            Expression expr = condition.Operator.ToUpper() switch
            {
                "EQ" => Expression.Equal(propExpr, constant),
                "NEQ" => Expression.NotEqual(propExpr, constant),
                "GT" => Expression.GreaterThan(propExpr, constant),
                "GTE" => Expression.GreaterThanOrEqual(propExpr, constant),
                "LT" => Expression.LessThan(propExpr, constant),
                "LTE" => Expression.LessThanOrEqual(propExpr, constant),
                "CONTAINS" => Expression.Call(propExpr, "Contains", Type.EmptyTypes, Expression.Constant(condition.Value)),
                _ => Expression.Equal(propExpr, constant)
            };

            // Logic "OR" in any case joins conditions with OrElse; anything else, including null,
            // uses AndAlso. Conditions a, b, c under OR fold left as ((a || b) || c).
            combined = combined == null
                ? expr
                : group.Logic?.ToUpper() == "OR"
                    ? Expression.OrElse(combined, expr)
                    : Expression.AndAlso(combined, expr);
        }

        // A group whose fields all failed to resolve adds no Where.
        if (combined != null)
        {
            var lambda = Expression.Lambda<Func<T, bool>>(combined, param);
            query = query.Where(lambda);
        }

        return query;
    }
}

/// <summary>
/// 分页查询扩展方法
/// 简单直接的版本，不依赖筛选等逻辑
/// </summary>
public static class QueryablePagedExtensions
{
    /// <summary>
    /// 异步执行分页查询并返回 PagedResult（自动计算总数）
    /// </summary>
    public static async Task<PagedResult<T>> ToPagedResultAsync<T>(
        this ISugarQueryable<T> queryable,
        int page,
        int pageSize)
    {
        // Counting before Skip/Take makes the total cover every matching row, not just the page.
        var total = await queryable.CountAsync();
        // Pages are 1-based: page 3 with size 20 skips 40 rows and takes 20.
        var items = await queryable.Skip((page - 1) * pageSize).Take(pageSize).ToListAsync();
        return new PagedResult<T>(items, total, page, pageSize);
    }
}
