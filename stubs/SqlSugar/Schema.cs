// Part of a stand-in for the SqlSugar ORM written for SyleZo.Core.Data (SQLite only, through
// Microsoft.Data.Sqlite); it is not SqlSugar itself.
namespace SqlSugar;

/// <summary>
/// Creates tables from entity mappings and adds missing columns to existing tables. To stay simple
/// it declares no NOT NULL constraints, no defaults and no indexes (SugarIndex is not applied).
/// </summary>
public class CodeFirstProvider
{
    private readonly SqlSugarClient _client;

    internal CodeFirstProvider(SqlSugarClient client) => _client = client;

    /// <summary>SQLite TEXT has no length, so this changes nothing.</summary>
    public CodeFirstProvider SetStringDefaultLength(int length) => this;

    /// <summary>Split tables are kept as one table in this stand-in.</summary>
    public SplitCodeFirstProvider SplitTables() => new(this);

    public void InitTables<T>() => InitTables(typeof(T));

    public void InitTables(Type entityType)
    {
        var info = _client.EntityMaintenance.GetEntityInfo(entityType);
        var existing = _client.Ado.Read<TableColumn>(
            "SELECT \"name\" FROM pragma_table_info(@p0)", [new SugarParameter("@p0", info.DbTableName)],
            _ => typeof(TableColumn).GetProperty(nameof(TableColumn.Name)));
        if (existing.Count == 0)
        {
            _client.Ado.Run(CreateTableSql(info), [], cmd => cmd.ExecuteNonQuery());
            return;
        }
        foreach (var column in info.Columns.Where(c =>
                     !existing.Any(e => string.Equals(e.Name, c.DbColumnName, StringComparison.OrdinalIgnoreCase))))
        {
            _client.Ado.Run(
                $"ALTER TABLE {info.Table} ADD COLUMN {SugarValues.Quote(column.DbColumnName)} {SugarValues.SqlType(column.PropertyInfo.PropertyType)}",
                [], cmd => cmd.ExecuteNonQuery());
        }
    }

    private static string CreateTableSql(EntityInfo info)
    {
        var keys = info.Columns.Where(c => c.IsPrimarykey).ToList();
        var identity = keys.Count == 1 && keys[0].IsIdentity && SugarValues.IsInteger(keys[0].PropertyInfo.PropertyType)
            ? keys[0]
            : null;
        var definitions = info.Columns
            .Select(c => $"{SugarValues.Quote(c.DbColumnName)} {SugarValues.SqlType(c.PropertyInfo.PropertyType)}"
                + (c == identity ? " PRIMARY KEY AUTOINCREMENT" : ""))
            .ToList();
        if (identity == null && keys.Count > 0)
            definitions.Add($"PRIMARY KEY ({string.Join(", ", keys.Select(k => SugarValues.Quote(k.DbColumnName)))})");
        return $"CREATE TABLE IF NOT EXISTS {info.Table} ({string.Join(", ", definitions)})";
    }

    private sealed class TableColumn
    {
        public string Name { get; set; } = string.Empty;
    }
}

/// <summary>Code first for split-table entities; the same as the plain one here.</summary>
public class SplitCodeFirstProvider
{
    private readonly CodeFirstProvider _codeFirst;

    internal SplitCodeFirstProvider(CodeFirstProvider codeFirst) => _codeFirst = codeFirst;

    public void InitTables(Type entityType) => _codeFirst.InitTables(entityType);
}

/// <summary>Database-level checks.</summary>
public class DbMaintenanceProvider
{
    private readonly SqlSugarClient _client;

    internal DbMaintenanceProvider(SqlSugarClient client) => _client = client;

    /// <summary>Opens the connection, which makes SQLite create the database file.</summary>
    public bool CreateDatabase()
    {
        _client.Ado.Run("SELECT 1", [], cmd => cmd.ExecuteScalar());
        return true;
    }

    /// <summary>Whether the table exists, its name compared case-insensitively as SQLite does.</summary>
    public bool IsAnyTable(string tableName, bool isCache = true) =>
        _client.Ado.Run(
            "SELECT COUNT(*) FROM sqlite_master WHERE \"type\" = @p0 AND \"name\" = @p1 COLLATE NOCASE",
            [new SugarParameter("@p0", "table"), new SugarParameter("@p1", tableName)],
            cmd => Convert.ToInt64(cmd.ExecuteScalar())) > 0;
}
