// Part of a stand-in for the SqlSugar ORM written for SyleZo.Core.Data (SQLite only, through
// Microsoft.Data.Sqlite); it is not SqlSugar itself.
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;

namespace SqlSugar;

/// <summary>The mapping of one entity type to its table.</summary>
public class EntityInfo
{
    public Type Type { get; set; } = typeof(object);
    public string DbTableName { get; set; } = string.Empty;
    public List<EntityColumnInfo> Columns { get; set; } = new();

    internal EntityColumnInfo[] RequireKeys()
    {
        var keys = Columns.Where(c => c.IsPrimarykey).ToArray();
        return keys.Length > 0
            ? keys
            : throw new InvalidOperationException($"{Type.Name} has no primary key column ([SugarColumn(IsPrimaryKey = true)]).");
    }

    /// <summary>Finds a column by property name or column name, case-insensitively.</summary>
    internal EntityColumnInfo Column(string name)
    {
        var n = name.Trim().Trim('"', '`', '[', ']');
        return Columns.FirstOrDefault(c => string.Equals(c.PropertyName, n, StringComparison.OrdinalIgnoreCase))
            ?? Columns.FirstOrDefault(c => string.Equals(c.DbColumnName, n, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"'{name}' is not a mapped column of {Type.Name}.");
    }

    internal string Table => SugarValues.Quote(DbTableName);

    /// <summary>A comparable text form of a row's values in the given columns.</summary>
    internal static string KeyOf(object entity, IEnumerable<EntityColumnInfo> columns) =>
        string.Join("\u001f", columns.Select(c => SugarValues.Normalize(c.GetValue(entity))));
}

/// <summary>The mapping of one property to its column.</summary>
public class EntityColumnInfo
{
    public PropertyInfo PropertyInfo { get; set; } = null!;
    public string PropertyName { get; set; } = string.Empty;
    public string DbColumnName { get; set; } = string.Empty;
    public bool IsPrimarykey { get; set; }
    public bool IsIdentity { get; set; }
    public bool IsIgnore { get; set; }
    public bool IsOnlyIgnoreUpdate { get; set; }
    public bool IsOnlyIgnoreInsert { get; set; }

    internal object? GetValue(object entity) => PropertyInfo.GetValue(entity);

    internal void SetDbValue(object entity, object? raw) =>
        PropertyInfo.SetValue(entity, SugarValues.FromDb(raw, PropertyInfo.PropertyType));
}

/// <summary>Builds and caches entity mappings for one client.</summary>
public class EntityMaintenanceProvider
{
    private readonly ConnectionConfig _config;
    private readonly ConcurrentDictionary<Type, EntityInfo> _cache = new();

    internal EntityMaintenanceProvider(ConnectionConfig config) => _config = config;

    public EntityInfo GetEntityInfo<T>() => GetEntityInfo(typeof(T));

    internal EntityInfo GetEntityInfo(Type type) => _cache.GetOrAdd(type, Build);

    private EntityInfo Build(Type type)
    {
        var table = type.GetCustomAttribute<SugarTable>();
        var info = new EntityInfo
        {
            Type = type,
            DbTableName = table?.TableName is { Length: > 0 } name ? name : type.Name
        };
        var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetIndexParameters().Length == 0
                && p.GetMethod?.IsPublic == true && p.SetMethod?.IsPublic == true
                && SugarValues.IsSimple(p.PropertyType))
            .GroupBy(p => p.Name)
            .Select(g => g.OrderByDescending(p => Depth(p.DeclaringType)).First())
            .OrderBy(p => Depth(p.GetMethod!.GetBaseDefinition().DeclaringType))
            .ThenBy(p => p.MetadataToken);
        foreach (var p in properties)
        {
            var attr = p.GetCustomAttribute<SugarColumn>();
            var column = new EntityColumnInfo
            {
                PropertyInfo = p,
                PropertyName = p.Name,
                DbColumnName = attr?.ColumnName is { Length: > 0 } columnName ? columnName : p.Name,
                IsPrimarykey = attr?.IsPrimaryKey == true,
                IsIdentity = attr?.IsIdentity == true,
                IsIgnore = attr?.IsIgnore == true,
                IsOnlyIgnoreUpdate = attr?.IsOnlyIgnoreUpdate == true,
                IsOnlyIgnoreInsert = attr?.IsOnlyIgnoreInsert == true
            };
            _config.ConfigureExternalServices?.EntityService?.Invoke(p, column);
            if (!column.IsIgnore)
                info.Columns.Add(column);
        }
        return info;
    }

    private static int Depth(Type? type)
    {
        var depth = 0;
        for (; type != null; type = type.BaseType) depth++;
        return depth;
    }
}

/// <summary>Value conversion, quoting and parameter helpers shared by the stand-in.</summary>
internal static class SugarValues
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static readonly HashSet<Type> Integral =
    [
        typeof(bool), typeof(byte), typeof(sbyte), typeof(short), typeof(ushort),
        typeof(int), typeof(uint), typeof(long), typeof(ulong)
    ];

    private static readonly HashSet<Type> OtherSimple =
    [
        typeof(string), typeof(char), typeof(float), typeof(double), typeof(decimal), typeof(Guid),
        typeof(DateTime), typeof(DateTimeOffset), typeof(TimeSpan), typeof(byte[])
    ];

    internal static bool IsSimple(Type type)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        return t.IsEnum || Integral.Contains(t) || OtherSimple.Contains(t);
    }

    internal static bool IsInteger(Type type)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        return t.IsEnum || Integral.Contains(t);
    }

    internal static string SqlType(Type type)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        if (IsInteger(t)) return "INTEGER";
        if (t == typeof(float) || t == typeof(double)) return "REAL";
        if (t == typeof(decimal)) return "DECIMAL";
        return t == typeof(byte[]) ? "BLOB" : "TEXT";
    }

    internal static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    /// <summary>The value as it is bound to a SQLite parameter.</summary>
    internal static object ToDb(object? value) => value switch
    {
        null => DBNull.Value,
        Guid g => g.ToString("D"),
        Enum e => Convert.ToInt64(e, Inv),
        bool b => b ? 1L : 0L,
        _ => value
    };

    /// <summary>A text form used to match values read back against values in memory.</summary>
    internal static string Normalize(object? value) => ToDb(value) switch
    {
        DBNull => "\0",
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", Inv),
        byte[] b => Convert.ToBase64String(b),
        IFormattable f => f.ToString(null, Inv),
        var v => v.ToString() ?? string.Empty
    };

    /// <summary>Converts a value read from SQLite (long, double, string, byte[]) to a property type.</summary>
    internal static object? FromDb(object? raw, Type target)
    {
        var t = Nullable.GetUnderlyingType(target);
        if (raw is null or DBNull)
            return target.IsValueType && t == null ? Activator.CreateInstance(target) : null;
        t ??= target;
        if (t.IsInstanceOfType(raw)) return raw;
        var text = raw as string;
        if (t == typeof(Guid))
            return raw is byte[] { Length: 16 } bytes ? new Guid(bytes) : Guid.Parse(text ?? Convert.ToString(raw, Inv)!);
        if (t.IsEnum)
            return text != null ? Enum.Parse(t, text, true) : Enum.ToObject(t, Convert.ToInt64(raw, Inv));
        if (t == typeof(bool))
            return text != null
                ? text.Trim() == "1" || text.Trim().Equals("true", StringComparison.OrdinalIgnoreCase)
                : Convert.ToDouble(raw, Inv) != 0;
        if (t == typeof(DateTime) && text != null) return DateTime.Parse(text, Inv, DateTimeStyles.RoundtripKind);
        if (t == typeof(DateTimeOffset)) return DateTimeOffset.Parse(text ?? Convert.ToString(raw, Inv)!, Inv);
        if (t == typeof(TimeSpan))
            return text != null ? TimeSpan.Parse(text, Inv) : TimeSpan.FromDays(Convert.ToDouble(raw, Inv));
        if (t == typeof(decimal) && text != null) return decimal.Parse(text, NumberStyles.Float, Inv);
        return Convert.ChangeType(raw, t, Inv);
    }

    /// <summary>A key converted to the key property's type; left as given when it cannot be (it then matches nothing).</summary>
    internal static object? ToKey(object? key, Type keyType)
    {
        try { return FromDb(key, keyType); }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or ArgumentException) { return key; }
    }

    /// <summary>Parameters from an anonymous object's public properties: new { id = 1 } binds @id.</summary>
    internal static SugarParameter[] ParametersOf(object? parameters) => parameters == null
        ? []
        : parameters.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
            .Select(p => new SugarParameter("@" + p.Name, p.GetValue(parameters)))
            .ToArray();

    /// <summary>Property names in <c>it => it.A</c> or <c>it => new { it.A, it.B }</c>.</summary>
    internal static IEnumerable<string> MemberNames(LambdaExpression expression) => Strip(expression.Body) switch
    {
        MemberExpression m => [m.Member.Name],
        NewExpression n => n.Arguments.Select(a => Strip(a) is MemberExpression m
            ? m.Member.Name
            : throw new NotSupportedException($"Unsupported column expression: {a}")),
        var other => throw new NotSupportedException($"Unsupported column expression: {other}")
    };

    private static Expression Strip(Expression e) =>
        e is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked } u ? Strip(u.Operand) : e;
}

/// <summary>Runs synchronous work (Microsoft.Data.Sqlite is synchronous) as a completed task.</summary>
internal static class SugarTask
{
    internal static Task<T> Run<T>(Func<T> work)
    {
        try { return Task.FromResult(work()); }
        catch (Exception ex) { return Task.FromException<T>(ex); }
    }

    internal static Task Run(Action work)
    {
        try { work(); return Task.CompletedTask; }
        catch (Exception ex) { return Task.FromException(ex); }
    }
}
