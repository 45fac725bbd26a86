// Part of a stand-in for the SqlSugar ORM written for SyleZo.Core.Data (SQLite only, through
// Microsoft.Data.Sqlite); it is not SqlSugar itself.
using System.Linq.Expressions;
using System.Reflection;

namespace SqlSugar;

/// <summary>Database kinds; only Sqlite works in this stand-in.</summary>
public enum DbType
{
    MySql,
    SqlServer,
    Sqlite,
    Oracle,
    PostgreSQL
}

public enum InitKeyType
{
    Attribute
}

/// <summary>One database connection's settings.</summary>
public class ConnectionConfig
{
    public string? ConfigId { get; set; }
    public string ConnectionString { get; set; } = string.Empty;
    public DbType DbType { get; set; }
    public bool IsAutoCloseConnection { get; set; }
    public InitKeyType InitKeyType { get; set; }
    public ConfigureExternalServices? ConfigureExternalServices { get; set; }
}

/// <summary>Host hooks; EntityService may adjust each column while a mapping is built.</summary>
public class ConfigureExternalServices
{
    public Action<PropertyInfo, EntityColumnInfo>? EntityService { get; set; }
}

/// <summary>A value filled in by an asynchronous call, such as a page query's total.</summary>
public class RefAsync<T>
{
    public T Value { get; set; } = default!;
}

/// <summary>Query filters, shared by every client of one scope.</summary>
public class QueryFilterProvider
{
    private readonly List<(Type Interface, Func<object, bool> Predicate)> _filters = new();

    /// <summary>Applies the filter to every query of an entity type that implements TInterface.</summary>
    public QueryFilterProvider AddTableFilter<TInterface>(Expression<Func<TInterface, bool>> expression)
    {
        // The filter is compiled to a delegate that runs on loaded objects. SqlSugar instead
        // translates a table filter into the SQL of the query.
        var compiled = expression.Compile();
        lock (_filters) _filters.Add((typeof(TInterface), row => compiled((TInterface)row)));
        return this;
    }

    internal List<Func<object, bool>> For(Type entityType, ICollection<Type> cleared)
    {
        lock (_filters)
            return _filters
                .Where(f => f.Interface.IsAssignableFrom(entityType) && !cleared.Contains(f.Interface))
                .Select(f => f.Predicate)
                .ToList();
    }
}

/// <summary>The operations the project runs against a database.</summary>
public interface ISqlSugarClient
{
    AdoProvider Ado { get; }
    QueryFilterProvider QueryFilter { get; }
    CodeFirstProvider CodeFirst { get; }
    DbMaintenanceProvider DbMaintenance { get; }
    EntityMaintenanceProvider EntityMaintenance { get; }
    ISugarQueryable<T> Queryable<T>();
    InsertableProvider<T> Insertable<T>(T insertObj) where T : class, new();
    InsertableProvider<T> Insertable<T>(List<T> insertObjs) where T : class, new();
    IUpdateable<T> Updateable<T>(T updateObj) where T : class, new();
    IUpdateable<T> Updateable<T>(List<T> updateObjs) where T : class, new();
    IUpdateable<T> Updateable<T>() where T : class, new();
    DeleteableProvider<T> Deleteable<T>() where T : class, new();
    StorageableProvider<T> Storageable<T>(List<T> dataList) where T : class, new();
    FastestProvider<T> Fastest<T>() where T : class, new();
}

/// <summary>Access to the connections of a multi-connection scope.</summary>
public interface ITenant
{
    ISqlSugarClient GetConnectionScope(string configId);
    bool IsAnyConnection(string? configId);
}

/// <summary>A client bound to one connection config and one SQLite connection.</summary>
public class SqlSugarClient : ISqlSugarClient, IDisposable
{
    /// <summary>
    /// The constructor is internal, so in this stub clients come only from a SqlSugarScope.
    /// SqlSugar's SqlSugarClient has a public constructor that takes a ConnectionConfig.
    /// </summary>
    internal SqlSugarClient(ConnectionConfig config, QueryFilterProvider queryFilter)
    {
        Config = config;
        QueryFilter = queryFilter;
        EntityMaintenance = new EntityMaintenanceProvider(config);
        Ado = new AdoProvider(config, Aop, EntityMaintenance);
        CodeFirst = new CodeFirstProvider(this);
        DbMaintenance = new DbMaintenanceProvider(this);
    }

    internal ConnectionConfig Config { get; }

    public AopProvider Aop { get; } = new();
    public AdoProvider Ado { get; }
    public QueryFilterProvider QueryFilter { get; }
    public CodeFirstProvider CodeFirst { get; }
    public DbMaintenanceProvider DbMaintenance { get; }
    public EntityMaintenanceProvider EntityMaintenance { get; }

    public ISugarQueryable<T> Queryable<T>() => new QueryableProvider<T>(this);

    public InsertableProvider<T> Insertable<T>(T insertObj) where T : class, new() => new(this, [insertObj]);

    public InsertableProvider<T> Insertable<T>(List<T> insertObjs) where T : class, new() => new(this, insertObjs);

    public IUpdateable<T> Updateable<T>(T updateObj) where T : class, new() => new UpdateableProvider<T>(this, [updateObj]);

    public IUpdateable<T> Updateable<T>(List<T> updateObjs) where T : class, new() => new UpdateableProvider<T>(this, updateObjs);

    public IUpdateable<T> Updateable<T>() where T : class, new() => new UpdateableProvider<T>(this, null);

    public DeleteableProvider<T> Deleteable<T>() where T : class, new() => new(this);

    public StorageableProvider<T> Storageable<T>(List<T> dataList) where T : class, new() => new(this, dataList);

    public FastestProvider<T> Fastest<T>() where T : class, new() => new(this);

    internal EntityInfo Info<T>() => EntityMaintenance.GetEntityInfo(typeof(T));

    /// <summary>Loads the rows of T's table (no query filters), with an optional raw SQL condition.</summary>
    internal List<T> LoadRows<T>(IReadOnlyCollection<string> conditions, SugarParameter[] parameters)
    {
        var info = Info<T>();
        var sql = $"SELECT * FROM {info.Table}";
        if (conditions.Count > 0)
            sql += " WHERE " + string.Join(" AND ", conditions.Select(c => $"({c})"));
        return Ado.Read<T>(sql, parameters, name =>
            info.Columns.FirstOrDefault(c => string.Equals(c.DbColumnName, name, StringComparison.OrdinalIgnoreCase))?.PropertyInfo);
    }

    public void Dispose()
    {
        Ado.Close();
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// A set of clients, one per connection config, that acts as the client of its first config.
/// All clients share one query-filter object.
/// </summary>
public class SqlSugarScope : ISqlSugarClient, ITenant, IDisposable
{
    private readonly List<SqlSugarClient> _clients = new();

    public SqlSugarScope(ConnectionConfig config, Action<SqlSugarClient>? configure = null)
        : this([config], configure)
    {
    }

    /// <summary>
    /// Each config gets one client, built and passed to configure once, and every caller shares it.
    /// SqlSugar's SqlSugarScope instead gives each async context its own client and runs the
    /// configure action for each client it creates.
    /// </summary>
    public SqlSugarScope(List<ConnectionConfig> configs, Action<SqlSugarClient>? configure = null)
    {
        if (configs.Count == 0)
            throw new ArgumentException("At least one connection config is required.", nameof(configs));
        var filter = new QueryFilterProvider();
        foreach (var config in configs)
        {
            var client = new SqlSugarClient(config, filter);
            configure?.Invoke(client);
            _clients.Add(client);
        }
    }

    private SqlSugarClient Main => _clients[0];

    public AdoProvider Ado => Main.Ado;
    public QueryFilterProvider QueryFilter => Main.QueryFilter;
    public CodeFirstProvider CodeFirst => Main.CodeFirst;
    public DbMaintenanceProvider DbMaintenance => Main.DbMaintenance;
    public EntityMaintenanceProvider EntityMaintenance => Main.EntityMaintenance;

    public ISugarQueryable<T> Queryable<T>() => Main.Queryable<T>();

    public InsertableProvider<T> Insertable<T>(T insertObj) where T : class, new() => Main.Insertable(insertObj);

    public InsertableProvider<T> Insertable<T>(List<T> insertObjs) where T : class, new() => Main.Insertable(insertObjs);

    public IUpdateable<T> Updateable<T>(T updateObj) where T : class, new() => Main.Updateable(updateObj);

    public IUpdateable<T> Updateable<T>(List<T> updateObjs) where T : class, new() => Main.Updateable(updateObjs);

    public IUpdateable<T> Updateable<T>() where T : class, new() => Main.Updateable<T>();

    public DeleteableProvider<T> Deleteable<T>() where T : class, new() => Main.Deleteable<T>();

    public StorageableProvider<T> Storageable<T>(List<T> dataList) where T : class, new() => Main.Storageable(dataList);

    public FastestProvider<T> Fastest<T>() where T : class, new() => Main.Fastest<T>();

    /// <summary>The client of that ConfigId; the same instance every time.</summary>
    public ISqlSugarClient GetConnectionScope(string configId) =>
        _clients.FirstOrDefault(c => c.Config.ConfigId == configId)
        ?? throw new InvalidOperationException($"No connection config has ConfigId '{configId}'.");

    public bool IsAnyConnection(string? configId) =>
        configId != null && _clients.Any(c => c.Config.ConfigId == configId);

    public void Dispose()
    {
        foreach (var client in _clients)
            client.Dispose();
        GC.SuppressFinalize(this);
    }
}
