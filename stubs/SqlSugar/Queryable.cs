// Part of a stand-in for the SqlSugar ORM written for SyleZo.Core.Data (SQLite only, through
// Microsoft.Data.Sqlite); it is not SqlSugar itself.
using System.Linq.Expressions;

namespace SqlSugar;

/// <summary>
/// A query over one entity table. Rows are read with SQL (plus any raw conditions); query filters,
/// expression predicates, key lists, ordering, Skip and Take then run in memory, in that order.
/// Each method changes and returns the same query.
/// </summary>
public interface ISugarQueryable<T>
{
    SqlBuilderProvider SqlBuilder { get; }
    ISugarQueryable<T> Where(Expression<Func<T, bool>> expression);
    ISugarQueryable<T> Where(string whereString, object parameters);
    ISugarQueryable<T> In(List<object> pkValues);
    ISugarQueryable<T> OrderBy(Expression<Func<T, object>> expression, OrderByType type = OrderByType.Asc);
    ISugarQueryable<T> OrderByDescending(Expression<Func<T, object>> expression);
    ISugarQueryable<T> OrderBy(string orderByFields);
    ISugarQueryable<T> Skip(int num);
    ISugarQueryable<T> Take(int num);
    ISugarQueryable<T> Includes(Expression<Func<T, object>> include);
    ISugarQueryable<T> ClearFilter<TInterface>();
    List<T> ToList();
    Task<List<T>> ToListAsync();
    Task<int> CountAsync();
    Task<T?> FirstAsync();
    Task<T?> InSingleAsync(object pkValue);
    Task<List<T>> ToPageListAsync(int pageIndex, int pageSize, RefAsync<int> totalNumber);
}

/// <summary>SQL text helpers.</summary>
public class SqlBuilderProvider
{
    internal static readonly SqlBuilderProvider Instance = new();

    private SqlBuilderProvider()
    {
    }

    /// <summary>The column name quoted for SQLite: Version becomes "Version".</summary>
    public string GetTranslationColumnName(string columnName) => SugarValues.Quote(columnName);
}

internal sealed class QueryableProvider<T>(SqlSugarClient client) : ISugarQueryable<T>
{
    private readonly List<Func<T, bool>> _wheres = new();
    private readonly List<string> _sqlWheres = new();
    private readonly List<SugarParameter> _sqlParameters = new();
    private readonly List<List<object>> _keyLists = new();
    private readonly List<(Func<T, object?> Key, bool Descending)> _orders = new();
    private readonly HashSet<Type> _clearedFilters = new();
    private int? _skip;
    private int? _take;

    public SqlBuilderProvider SqlBuilder => SqlBuilderProvider.Instance;

    private EntityInfo Info => client.Info<T>();

    public ISugarQueryable<T> Where(Expression<Func<T, bool>> expression)
    {
        _wheres.Add(expression.Compile());
        return this;
    }

    public ISugarQueryable<T> Where(string whereString, object parameters)
    {
        _sqlWheres.Add(whereString);
        _sqlParameters.AddRange(SugarValues.ParametersOf(parameters));
        return this;
    }

    public ISugarQueryable<T> In(List<object> pkValues)
    {
        _keyLists.Add(pkValues);
        return this;
    }

    public ISugarQueryable<T> OrderBy(Expression<Func<T, object>> expression, OrderByType type = OrderByType.Asc)
    {
        var key = expression.Compile();
        _orders.Add((row => key(row), type == OrderByType.Desc));
        return this;
    }

    public ISugarQueryable<T> OrderByDescending(Expression<Func<T, object>> expression) =>
        OrderBy(expression, OrderByType.Desc);

    /// <summary>Orders by text such as "Name DESC" or "CreatedAt ASC, Name" (property or column names).</summary>
    public ISugarQueryable<T> OrderBy(string orderByFields)
    {
        // Unlike SqlSugar, which puts this text into the SQL ORDER BY, each comma-separated part
        // here must begin with a mapped property or column name. A second word of DESC, in any
        // case, sorts descending, and any other second word sorts ascending. Further words are
        // ignored, so a SQL expression or function throws from Column.
        foreach (var part in orderByFields.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var words = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var column = Info.Column(words[0]);
            var descending = words.Length > 1 && words[1].Equals("DESC", StringComparison.OrdinalIgnoreCase);
            _orders.Add((row => column.GetValue(row!), descending));
        }
        return this;
    }

    public ISugarQueryable<T> Skip(int num)
    {
        _skip = num;
        return this;
    }

    public ISugarQueryable<T> Take(int num)
    {
        _take = num;
        return this;
    }

    /// <summary>Navigation loading: no entity in the project declares a navigation, so nothing to do.</summary>
    public ISugarQueryable<T> Includes(Expression<Func<T, object>> include) => this;

    public ISugarQueryable<T> ClearFilter<TInterface>()
    {
        _clearedFilters.Add(typeof(TInterface));
        return this;
    }

    public List<T> ToList() => Page(Filtered(), _skip, _take);

    public Task<List<T>> ToListAsync() => SugarTask.Run(ToList);

    public Task<int> CountAsync() => SugarTask.Run(() => Filtered().Count);

    public Task<T?> FirstAsync() => SugarTask.Run(() => ToList().FirstOrDefault());

    public Task<T?> InSingleAsync(object pkValue) => SugarTask.Run(() =>
    {
        var key = Info.RequireKeys()[0];
        var value = SugarValues.ToKey(pkValue, key.PropertyInfo.PropertyType);
        return Filtered($"{SugarValues.Quote(key.DbColumnName)} = @InSinglePk", new SugarParameter("@InSinglePk", value))
            .FirstOrDefault();
    });

    public Task<List<T>> ToPageListAsync(int pageIndex, int pageSize, RefAsync<int> totalNumber) => SugarTask.Run(() =>
    {
        var rows = Filtered();
        totalNumber.Value = rows.Count;
        return Page(rows, (pageIndex - 1) * pageSize, pageSize);
    });

    /// <summary>Rows after SQL conditions, query filters, expression predicates and key lists.</summary>
    private List<T> Filtered(string? extraCondition = null, SugarParameter? extraParameter = null)
    {
        var conditions = new List<string>(_sqlWheres);
        var parameters = new List<SugarParameter>(_sqlParameters);
        if (extraCondition != null) conditions.Add(extraCondition);
        if (extraParameter != null) parameters.Add(extraParameter);
        IEnumerable<T> rows = client.LoadRows<T>(conditions, parameters.ToArray());
        foreach (var filter in client.QueryFilter.For(typeof(T), _clearedFilters))
            rows = rows.Where(row => filter(row!));
        foreach (var where in _wheres)
            rows = rows.Where(where);
        if (_keyLists.Count > 0)
        {
            var key = Info.RequireKeys()[0];
            foreach (var keys in _keyLists)
            {
                var wanted = keys.Select(k => SugarValues.ToKey(k, key.PropertyInfo.PropertyType)).ToList();
                rows = rows.Where(row => wanted.Contains(key.GetValue(row!)));
            }
        }
        return rows.ToList();
    }

    private List<T> Page(List<T> rows, int? skip, int? take)
    {
        IEnumerable<T> result = rows;
        if (_orders.Count > 0)
        {
            // Comparer<object?>.Default orders strings by the current culture, so "a" sorts before
            // "B". A SqlSugar ORDER BY runs in SQLite with its binary collation, which these
            // tables never change, and puts "B" first.
            var comparer = Comparer<object?>.Default;
            var (firstKey, firstDescending) = _orders[0];
            var ordered = firstDescending
                ? rows.OrderByDescending(firstKey, comparer)
                : rows.OrderBy(firstKey, comparer);
            foreach (var (key, descending) in _orders.Skip(1))
                ordered = descending ? ordered.ThenByDescending(key, comparer) : ordered.ThenBy(key, comparer);
            result = ordered;
        }
        if (skip is { } s) result = result.Skip(s);
        if (take is { } t) result = result.Take(t);
        return result.ToList();
    }
}
