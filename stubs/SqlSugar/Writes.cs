// Part of a stand-in for the SqlSugar ORM written for SyleZo.Core.Data (SQLite only, through
// Microsoft.Data.Sqlite); it is not SqlSugar itself.
using System.Linq.Expressions;

namespace SqlSugar;

/// <summary>Inserts one or more entities; a list is inserted atomically.</summary>
public class InsertableProvider<T> where T : class, new()
{
    private readonly SqlSugarClient _client;
    private readonly List<T> _items;

    internal InsertableProvider(SqlSugarClient client, List<T> items)
    {
        _client = client;
        _items = items;
    }

    /// <summary>Rows inserted.</summary>
    public int ExecuteCommand() => Execute(false);

    public Task<int> ExecuteCommandAsync() => SugarTask.Run(ExecuteCommand);

    /// <summary>Inserts and returns the (first) entity, with an IsIdentity key filled in.</summary>
    public Task<T> ExecuteReturnEntityAsync() => SugarTask.Run(() =>
    {
        if (_items.Count == 0) throw new InvalidOperationException("Nothing to insert.");
        Execute(true);
        return _items[0];
    });

    private int Execute(bool fillIdentity) => _items.Count switch
    {
        0 => 0,
        1 => Insert(_items[0], fillIdentity),
        _ => _client.Ado.InTran(() => _items.Sum(item => Insert(item, fillIdentity)))
    };

    private int Insert(T item, bool fillIdentity)
    {
        var info = _client.Info<T>();
        var columns = info.Columns.Where(c => !c.IsOnlyIgnoreInsert && !c.IsIdentity).ToList();
        var parameters = columns.Select((c, i) => new SugarParameter("@p" + i, c.GetValue(item))).ToArray();
        var sql = columns.Count == 0
            ? $"INSERT INTO {info.Table} DEFAULT VALUES"
            : $"INSERT INTO {info.Table} ({string.Join(", ", columns.Select(c => SugarValues.Quote(c.DbColumnName)))}) " +
              $"VALUES ({string.Join(", ", parameters.Select(p => p.ParameterName))})";
        var identity = fillIdentity ? info.Columns.FirstOrDefault(c => c.IsIdentity) : null;
        if (identity == null)
            return _client.Ado.Run(sql, parameters, cmd => cmd.ExecuteNonQuery());
        var id = _client.Ado.Run(sql + "; SELECT last_insert_rowid();", parameters, cmd => cmd.ExecuteScalar());
        identity.SetDbValue(item, id);
        return 1;
    }
}

/// <summary>An UPDATE, of given entities (by key or match columns) or of rows chosen by a predicate.</summary>
public interface IUpdateable<T> where T : class, new()
{
    IUpdateable<T> UpdateColumns(Expression<Func<T, object>> columns);
    IUpdateable<T> UpdateColumns(string[] columns);
    IUpdateable<T> IgnoreColumns(Expression<Func<T, object>> columns);
    IUpdateable<T> SetColumns(Expression<Func<T, T>> columns);
    IUpdateable<T> SetColumns(string columnName, object value);
    IUpdateable<T> Where(Expression<Func<T, bool>> expression);
    IUpdateable<T> Where(string whereSql, object parameters);
    int ExecuteCommand();
    Task<int> ExecuteCommandAsync();
}

internal sealed class UpdateableProvider<T> : IUpdateable<T> where T : class, new()
{
    private readonly SqlSugarClient _client;
    private readonly List<T>? _entities;
    private readonly EntityColumnInfo[]? _matchColumns;
    private readonly EntityInfo _info;
    private HashSet<string>? _onlyColumns;
    private readonly HashSet<string> _ignoredColumns = new();
    private readonly List<(EntityColumnInfo Column, Func<T, object?> Value)> _sets = new();
    private readonly List<Func<T, bool>> _wheres = new();
    private readonly List<string> _sqlWheres = new();
    private readonly List<SugarParameter> _sqlParameters = new();

    /// <param name="entities">The entities to write, or null to update stored rows chosen by Where.</param>
    /// <param name="matchColumns">Columns that identify a row; the primary key when null.</param>
    internal UpdateableProvider(SqlSugarClient client, List<T>? entities, EntityColumnInfo[]? matchColumns = null)
    {
        _client = client;
        _entities = entities;
        _matchColumns = matchColumns;
        _info = client.Info<T>();
    }

    public IUpdateable<T> UpdateColumns(Expression<Func<T, object>> columns) =>
        UpdateColumns(SugarValues.MemberNames(columns).ToArray());

    public IUpdateable<T> UpdateColumns(string[] columns)
    {
        _onlyColumns ??= new HashSet<string>();
        foreach (var name in columns)
            _onlyColumns.Add(_info.Column(name).PropertyName);
        return this;
    }

    public IUpdateable<T> IgnoreColumns(Expression<Func<T, object>> columns)
    {
        foreach (var name in SugarValues.MemberNames(columns))
            _ignoredColumns.Add(_info.Column(name).PropertyName);
        return this;
    }

    /// <summary>it => new T { A = expr, ... }; each value is evaluated against the row it updates.</summary>
    public IUpdateable<T> SetColumns(Expression<Func<T, T>> columns)
    {
        if (columns.Body is not MemberInitExpression init)
            throw new NotSupportedException("SetColumns expects it => new T { Column = value, ... }.");
        foreach (var binding in init.Bindings.OfType<MemberAssignment>())
        {
            // SqlSugar turns these assignments into SQL that the database evaluates. Here each one
            // is compiled and run in .NET on the row object, which is either the entity given or
            // the row as loaded, and its result is bound as a parameter.
            var value = Expression.Lambda<Func<T, object?>>(
                Expression.Convert(binding.Expression, typeof(object)), columns.Parameters).Compile();
            _sets.Add((_info.Column(binding.Member.Name), value));
        }
        return this;
    }

    public IUpdateable<T> SetColumns(string columnName, object value)
    {
        _sets.Add((_info.Column(columnName), _ => value));
        return this;
    }

    public IUpdateable<T> Where(Expression<Func<T, bool>> expression)
    {
        _wheres.Add(expression.Compile());
        return this;
    }

    /// <summary>A raw SQL condition ANDed to the row condition of each UPDATE.</summary>
    public IUpdateable<T> Where(string whereSql, object parameters)
    {
        _sqlWheres.Add(whereSql);
        _sqlParameters.AddRange(SugarValues.ParametersOf(parameters));
        return this;
    }

    public int ExecuteCommand()
    {
        var match = _matchColumns ?? _info.RequireKeys();
        List<T> targets;
        if (_entities == null)
        {
            // SqlSugar sends one UPDATE with the predicate as its WHERE. Here every stored row is
            // loaded and the predicates run in memory. Each chosen row then gets its own UPDATE by
            // the match columns, all inside one transaction when there are several.
            targets = _client.LoadRows<T>([], []).Where(row => _wheres.All(w => w(row))).ToList();
        }
        else if (_wheres.Count > 0)
        {
            var chosen = _client.LoadRows<T>([], [])
                .Where(row => _wheres.All(w => w(row)))
                .Select(row => EntityInfo.KeyOf(row, match))
                .ToHashSet();
            targets = _entities.Where(e => chosen.Contains(EntityInfo.KeyOf(e, match))).ToList();
        }
        else
        {
            targets = _entities;
        }

        var entityColumns = _entities == null
            ? []
            : _info.Columns.Where(c => !c.IsPrimarykey && !c.IsIdentity && !c.IsOnlyIgnoreUpdate
                    && !match.Contains(c)
                    && (_onlyColumns == null || _onlyColumns.Contains(c.PropertyName))
                    && !_ignoredColumns.Contains(c.PropertyName)
                    && _sets.All(s => s.Column != c))
                .ToList();
        if (targets.Count == 0 || entityColumns.Count + _sets.Count == 0)
            return 0;
        return targets.Count == 1
            ? Update(targets[0], match, entityColumns)
            : _client.Ado.InTran(() => targets.Sum(t => Update(t, match, entityColumns)));
    }

    public Task<int> ExecuteCommandAsync() => SugarTask.Run(ExecuteCommand);

    private int Update(T target, EntityColumnInfo[] match, List<EntityColumnInfo> entityColumns)
    {
        var parameters = new List<SugarParameter>();
        string Bind(object? value)
        {
            var name = "@p" + parameters.Count;
            parameters.Add(new SugarParameter(name, value));
            return name;
        }

        var assignments = entityColumns
            .Select(c => $"{SugarValues.Quote(c.DbColumnName)} = {Bind(c.GetValue(target))}")
            .Concat(_sets.Select(s => $"{SugarValues.Quote(s.Column.DbColumnName)} = {Bind(s.Value(target))}"))
            .ToList();
        var conditions = match
            .Select(c => $"{SugarValues.Quote(c.DbColumnName)} IS {Bind(c.GetValue(target))}")
            .Concat(_sqlWheres.Select(w => $"({w})"));
        var sql = $"UPDATE {_info.Table} SET {string.Join(", ", assignments)} WHERE {string.Join(" AND ", conditions)}";
        parameters.AddRange(_sqlParameters);
        return _client.Ado.Run(sql, parameters.ToArray(), cmd => cmd.ExecuteNonQuery());
    }
}

/// <summary>A DELETE by keys, by a predicate over the stored rows, or of every row.</summary>
public class DeleteableProvider<T> where T : class, new()
{
    private readonly SqlSugarClient _client;
    private readonly List<List<object>> _keyLists = new();
    private readonly List<Func<T, bool>> _wheres = new();

    internal DeleteableProvider(SqlSugarClient client) => _client = client;

    public DeleteableProvider<T> In(List<object> primaryKeyValues)
    {
        _keyLists.Add(primaryKeyValues);
        return this;
    }

    public DeleteableProvider<T> Where(Expression<Func<T, bool>> expression)
    {
        _wheres.Add(expression.Compile());
        return this;
    }

    /// <summary>Rows deleted.</summary>
    public int ExecuteCommand()
    {
        var info = _client.Info<T>();
        if (_keyLists.Count == 0 && _wheres.Count == 0)
            return _client.Ado.Run($"DELETE FROM {info.Table}", [], cmd => cmd.ExecuteNonQuery());

        var key = info.RequireKeys()[0];
        var keyColumn = SugarValues.Quote(key.DbColumnName);
        if (_wheres.Count == 0 && _keyLists.Count == 1)
        {
            if (_keyLists[0].Count == 0) return 0;
            var parameters = _keyLists[0]
                .Select((k, i) => new SugarParameter("@p" + i, SugarValues.ToKey(k, key.PropertyInfo.PropertyType)))
                .ToArray();
            return _client.Ado.Run(
                $"DELETE FROM {info.Table} WHERE {keyColumn} IN ({string.Join(", ", parameters.Select(p => p.ParameterName))})",
                parameters, cmd => cmd.ExecuteNonQuery());
        }

        // SqlSugar translates Where into the DELETE's WHERE clause. Here all stored rows are
        // loaded and filtered in memory, together with any key lists. Each remaining key is then
        // deleted by its own statement inside one transaction.
        IEnumerable<T> rows = _client.LoadRows<T>([], []).Where(row => _wheres.All(w => w(row)));
        foreach (var keys in _keyLists)
        {
            var wanted = keys.Select(k => SugarValues.ToKey(k, key.PropertyInfo.PropertyType)).ToList();
            rows = rows.Where(row => wanted.Contains(key.GetValue(row)));
        }
        var doomed = rows.Select(row => key.GetValue(row)).ToList();
        if (doomed.Count == 0) return 0;
        return _client.Ado.InTran(() => doomed.Sum(id => _client.Ado.Run(
            $"DELETE FROM {info.Table} WHERE {keyColumn} = @p0", [new SugarParameter("@p0", id)],
            cmd => cmd.ExecuteNonQuery())));
    }

    public Task<int> ExecuteCommandAsync() => SugarTask.Run(ExecuteCommand);
}

/// <summary>Splits a list into rows to insert and rows already stored, matched on columns or the key.</summary>
public class StorageableProvider<T> where T : class, new()
{
    private readonly SqlSugarClient _client;
    private readonly List<T> _data;
    private EntityColumnInfo[]? _matchColumns;

    internal StorageableProvider(SqlSugarClient client, List<T> data)
    {
        _client = client;
        _data = data;
    }

    public StorageableProvider<T> WhereColumns(Expression<Func<T, object>> columns)
    {
        var info = _client.Info<T>();
        _matchColumns = SugarValues.MemberNames(columns).Select(info.Column).ToArray();
        return this;
    }

    public StorageableResult<T> ToStorage()
    {
        var match = _matchColumns ?? _client.Info<T>().RequireKeys();
        var stored = _client.LoadRows<T>([], []).Select(row => EntityInfo.KeyOf(row, match)).ToHashSet();
        var existing = _data.Where(item => stored.Contains(EntityInfo.KeyOf(item, match))).ToList();
        var fresh = _data.Where(item => !stored.Contains(EntityInfo.KeyOf(item, match))).ToList();
        return new StorageableResult<T>(
            new InsertableProvider<T>(_client, fresh),
            new UpdateableProvider<T>(_client, existing, match));
    }
}

/// <summary>The two halves of a storageable list.</summary>
public class StorageableResult<T> where T : class, new()
{
    internal StorageableResult(InsertableProvider<T> asInsertable, IUpdateable<T> asUpdateable)
    {
        AsInsertable = asInsertable;
        AsUpdateable = asUpdateable;
    }

    /// <summary>Inserts the rows not yet stored.</summary>
    public InsertableProvider<T> AsInsertable { get; }

    /// <summary>Updates the rows already stored, matched on the storage's match columns.</summary>
    public IUpdateable<T> AsUpdateable { get; }
}

/// <summary>Bulk writes; here plain atomic inserts and updates.</summary>
public class FastestProvider<T> where T : class, new()
{
    private readonly SqlSugarClient _client;

    internal FastestProvider(SqlSugarClient client) => _client = client;

    public Task<int> BulkCopyAsync(List<T> datas) => new InsertableProvider<T>(_client, datas).ExecuteCommandAsync();

    public Task<int> BulkUpdateAsync(List<T> datas) => new UpdateableProvider<T>(_client, datas).ExecuteCommandAsync();
}
