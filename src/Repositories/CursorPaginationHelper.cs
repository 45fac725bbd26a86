using SyleZo.Core.Dtos;

using SqlSugar;

using System.Globalization;
using System.Linq.Expressions;
using System.Text;

namespace SyleZo.Core.Data.Repositories;

/// <summary>
/// 游标分页辅助类
/// </summary>
public static class CursorPaginationHelper
{
    /// <summary>
    /// 执行游标分页查询
    /// </summary>
    /// <typeparam name="TEntity">实体类型</typeparam>
    /// <typeparam name="TKey">游标字段类型</typeparam>
    /// <param name="query">查询对象</param>
    /// <param name="cursor">游标值（base64编码）</param>
    /// <param name="pageSize">每页数量</param>
    /// <param name="cursorField">游标字段表达式</param>
    /// <param name="where">附加查询条件</param>
    /// <param name="ascending">是否升序</param>
    /// <returns>游标分页结果</returns>
    public static async Task<CursorPagedOutput<TEntity>> ExecuteAsync<TEntity, TKey>(ISugarQueryable<TEntity> query,
        string? cursor,
        int pageSize,
        Expression<Func<TEntity, TKey>> cursorField,
        Expression<Func<TEntity, bool>>? where = null,
        bool ascending = true)
        where TEntity : class, new()
        where TKey : struct
    {
        // 限制pageSize
        if (pageSize < 1)
        {
            // A non-positive page size becomes 10, and anything above 1000 is capped at 1000.
            pageSize = 10;
        }

        if (pageSize > 1000)
        {
            pageSize = 1000;
        }

        // 应用附加查询条件
        if (where != null)
        {
            query = query.Where(where);
        }

        // 游标条件
        TKey? decodedCursor = DecodeCursor<TKey>(cursor);
        if (decodedCursor.HasValue)
        {
            // This is keyset paging: only rows past the last cursor value are returned. The cursor
            // field should be unique, or rows with equal values may be skipped.
            Expression<Func<TEntity, bool>> cursorCondition = BuildComparisonExpression(cursorField, decodedCursor.Value, ascending);
            query = query.Where(cursorCondition);
        }

        // 添加排序
        string fieldName = (cursorField.Body as MemberExpression)?.Member.Name ?? "Id";
        ParameterExpression param = cursorField.Parameters[0];
        Expression<Func<TEntity, object>> orderBy = Expression.Lambda<Func<TEntity, object>>(Expression.Convert(Expression.Property(param, fieldName), typeof(object)), param);

        query = ascending ? query.OrderBy(orderBy) : query.OrderByDescending(orderBy);

        // 执行查询（多取一条用于判断是否有下一页）
        List<TEntity> items = await query.Take(pageSize + 1).ToListAsync();
        // One extra row is fetched to learn whether another page exists. Example: pageSize 20
        // fetches 21 rows, and if 21 come back, hasMore is true and 20 are returned.
        bool hasMore = items.Count > pageSize;

        if (hasMore)
        {
            items = items.Take(pageSize).ToList();
        }

        // 生成下一页游标
        string? nextCursor = null;
        // The next cursor is the last returned row's key. It stays null on the final page.
        if (hasMore && items.Count > 0)
        {
            TEntity lastItem = items[^1];
            nextCursor = EncodeCursor(GetPropertyValue(lastItem, cursorField));
        }

        return CursorPagedOutput<TEntity>.Create(items, nextCursor, null, hasMore, pageSize);
    }

    /// <summary>
    /// 构建比较表达式
    /// 升序：游标字段 > 游标值；降序：游标字段 < 游标值
    /// </summary>
    private static Expression<Func<TEntity, bool>> BuildComparisonExpression<TEntity, TKey>(Expression<Func<TEntity, TKey>> cursorField, TKey cursorValue, bool ascending)
        where TEntity : class, new()
    {
        ParameterExpression parameter = cursorField.Parameters[0];

        // 获取属性名称用于简化比较
        Expression bodyExpression = GetMemberExpression(cursorField.Body);
        string fieldName = (bodyExpression as MemberExpression)?.Member.Name ?? "Id";

        // The property is rebuilt by name, so a computed cursor expression is not honoured here.
        MemberExpression member = Expression.Property(parameter, fieldName);

        // 根据字段类型创建常量
        ConstantExpression constantExpression = Expression.Constant(Convert.ChangeType(cursorValue!, member.Type));

        Expression comparison = ascending
            ? Expression.GreaterThan(member, constantExpression)
            : Expression.LessThan(member, constantExpression);

        return Expression.Lambda<Func<TEntity, bool>>(comparison, parameter);
    }

    /// <summary>
    /// 获取成员表达式
    /// </summary>
    private static Expression GetMemberExpression(Expression expression)
    {
        return expression switch
        {
            MemberExpression member => member,
            UnaryExpression unary => GetMemberExpression(unary.Operand),
            _ => expression
        };
    }

    /// <summary>
    /// 获取实体的属性值
    /// </summary>
    private static object? GetPropertyValue<TEntity, TKey>(TEntity entity, Expression<Func<TEntity, TKey>> propertyExpression)
        where TEntity : class, new()
    {
        if (entity == null) return null;

        MemberExpression? member = GetMemberExpression(propertyExpression.Body) as MemberExpression;
        if (member == null) return null;

        return typeof(TEntity).GetProperty(member.Member.Name)?.GetValue(entity);
    }

    /// <summary>
    /// 编码游标（Base64 URL 安全格式）
    /// </summary>
    public static string? EncodeCursor(object? value)
    {
        if (value == null) return null;

        // The value is encoded as its ToString text (a DateTime in round-trip form, to keep the
        // fraction of a second). DecodeCursor must be able to parse that same text back.
        string raw = (value is DateTime dateTime ? dateTime.ToString("O") : value.ToString()) ?? "";
        byte[] bytes = Encoding.UTF8.GetBytes(raw);

        // Base64 URL 安全编码：+ -> -, / -> _, 移除 =
        return Convert.ToBase64String(bytes)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }

    /// <summary>
    /// 解码游标（Base64 URL 安全格式）
    /// </summary>
    public static TKey? DecodeCursor<TKey>(string? cursor)
        where TKey : struct
    {
        if (string.IsNullOrEmpty(cursor))
            return null;

        try
        {
            // 恢复标准 Base64：- -> +, _ -> /, 补齐 =
            string standardBase64 = cursor.Replace('-', '+').Replace('_', '/');
            // Padding is restored from the length. A remainder of 1 is not valid Base64 and is
            // left to throw FormatException.
            switch (standardBase64.Length % 4)
            {
                case 2: standardBase64 += "=="; break;
                case 3: standardBase64 += "="; break;
            }

            byte[] bytes = Convert.FromBase64String(standardBase64);
            string raw = Encoding.UTF8.GetString(bytes);

            // 根据类型转换
            Type type = typeof(TKey);

            if (type == typeof(Guid) && Guid.TryParse(raw, out Guid guid))
                return (TKey)(object)guid;

            if (type == typeof(long) && long.TryParse(raw, out long longVal))
                return (TKey)(object)longVal;

            if (type == typeof(int) && int.TryParse(raw, out int intVal))
                return (TKey)(object)intVal;

            if (type == typeof(DateTime) && DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime dateVal))
                return (TKey)(object)dateVal;

            // Types not listed above, or values that fail TryParse, fall through to ChangeType.
            // Format, cast and overflow failures are caught below and yield null, so a bad cursor
            // means starting from the first page. Other exception types are not caught here.
            return (TKey)Convert.ChangeType(raw, type);
        }
        catch (FormatException)
        {
            return null;
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
        catch (InvalidCastException)
        {
            return null;
        }
        catch (OverflowException)
        {
            return null;
        }
    }
}
