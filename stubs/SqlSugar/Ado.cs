// Part of a stand-in for the SqlSugar ORM written for SyleZo.Core.Data (SQLite only, through
// Microsoft.Data.Sqlite); it is not SqlSugar itself.
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Transactions;
using Microsoft.Data.Sqlite;
using IsolationLevel = System.Data.IsolationLevel;

namespace SqlSugar;

/// <summary>A command parameter as passed to the AOP log callbacks.</summary>
public class SugarParameter
{
    /// <summary>
    /// SqlSugar's SugarParameter also carries settings such as DbType, Direction and Size; this
    /// stub keeps only the name and value.
    /// </summary>
    public SugarParameter(string name, object? value)
    {
        ParameterName = name;
        Value = value;
    }

    public string ParameterName { get; set; }
    public object? Value { get; set; }
}

/// <summary>Log callbacks run around every command.</summary>
public class AopProvider
{
    public Action<string, SugarParameter[]>? OnLogExecuting { get; set; }
    public Action<string, SugarParameter[]>? OnLogExecuted { get; set; }
}

/// <summary>The connection, transactions and raw SQL of one client.</summary>
public class AdoProvider
{
    private readonly ConnectionConfig _config;
    private readonly AopProvider _aop;
    private readonly EntityMaintenanceProvider _entities;
    private SqliteConnection? _connection;
    private SqliteTransaction? _tran;
    private System.Transactions.Transaction? _ambient;
    private int _depth;

    internal AdoProvider(ConnectionConfig config, AopProvider aop, EntityMaintenanceProvider entities)
    {
        _config = config;
        _aop = aop;
        _entities = entities;
    }

    /// <summary>The duration of the last command.</summary>
    public TimeSpan SqlExecutionTime { get; private set; }

    /// <summary>The open transaction begun through this object; null inside an ambient transaction.</summary>
    public IDbTransaction? Transaction => _ambient == null ? _tran : null;

    public void BeginTran() => BeginTran(IsolationLevel.Unspecified);

    /// <summary>Begins a transaction, or joins the open one (only the outermost commit commits).</summary>
    public void BeginTran(IsolationLevel isolationLevel)
    {
        var connection = Open();
        // Nested BeginTran calls are counted here so that only the outermost CommitTran commits.
        // In SqlSugar, a second BeginTran leaves the open transaction alone, and the first
        // CommitTran commits it.
        if (_tran != null)
        {
            _depth++;
            return;
        }
        // SQLite offers only serializable transactions, plus read-uncommitted on a shared cache.
        _tran = connection.BeginTransaction(isolationLevel == IsolationLevel.ReadUncommitted
            ? IsolationLevel.ReadUncommitted
            : IsolationLevel.Serializable);
        _depth = 0;
    }

    public Task BeginTranAsync() => SugarTask.Run(BeginTran);

    public void CommitTran()
    {
        if (_tran == null) return;
        if (_depth > 0)
        {
            _depth--;
            return;
        }
        if (_ambient != null) return; // the ambient transaction decides
        var tran = _tran;
        _tran = null;
        try { tran.Commit(); }
        finally
        {
            tran.Dispose();
            CloseIfAuto();
        }
    }

    public Task CommitTranAsync() => SugarTask.Run(CommitTran);

    /// <summary>Rolls the whole transaction back, however deeply it was joined.</summary>
    public void RollbackTran()
    {
        if (_tran == null) return;
        var tran = _tran;
        _tran = null;
        _depth = 0;
        try { tran.Rollback(); }
        finally
        {
            tran.Dispose();
            CloseIfAuto();
        }
    }

    public Task RollbackTranAsync() => SugarTask.Run(RollbackTran);

    public int ExecuteCommand(string sql, object? parameters = null) =>
        Run(sql, SugarValues.ParametersOf(parameters), cmd => cmd.ExecuteNonQuery());

    public Task<int> ExecuteCommandAsync(string sql, object? parameters = null) =>
        SugarTask.Run(() => ExecuteCommand(sql, parameters));

    /// <summary>Rows mapped to T by column name: mapped column names first, then property names.</summary>
    public Task<List<T>> SqlQueryAsync<T>(string sql, object? parameters = null) => SugarTask.Run(() =>
    {
        var info = _entities.GetEntityInfo(typeof(T));
        var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanWrite && p.GetIndexParameters().Length == 0).ToList();
        return Read<T>(sql, SugarValues.ParametersOf(parameters), name =>
            info.Columns.FirstOrDefault(c => string.Equals(c.DbColumnName, name, StringComparison.OrdinalIgnoreCase))?.PropertyInfo
            ?? properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)));
    });

    public Task<DataTable> GetDataTableAsync(string sql, CancellationToken cancellationToken = default) => SugarTask.Run(() =>
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Run(sql, [], cmd =>
        {
            using var reader = cmd.ExecuteReader();
            var table = new DataTable();
            table.Load(reader);
            return table;
        });
    });

    /// <summary>The single path of every command: open or enlist, log, time, close if auto-close.</summary>
    internal TResult Run<TResult>(string sql, SugarParameter[] parameters, Func<SqliteCommand, TResult> execute)
    {
        var connection = Open();
        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.Transaction = _tran;
            foreach (var p in parameters)
                cmd.Parameters.AddWithValue(p.ParameterName, SugarValues.ToDb(p.Value));
            _aop.OnLogExecuting?.Invoke(sql, parameters);
            var watch = Stopwatch.StartNew();
            var result = execute(cmd);
            SqlExecutionTime = watch.Elapsed;
            _aop.OnLogExecuted?.Invoke(sql, parameters);
            return result;
        }
        finally
        {
            CloseIfAuto();
        }
    }

    /// <summary>Reads rows into new T objects; map gives the property of a result column, or null.</summary>
    internal List<T> Read<T>(string sql, SugarParameter[] parameters, Func<string, PropertyInfo?> map) =>
        Run(sql, parameters, cmd =>
        {
            using var reader = cmd.ExecuteReader();
            var targets = Enumerable.Range(0, reader.FieldCount).Select(i => map(reader.GetName(i))).ToArray();
            var rows = new List<T>();
            while (reader.Read())
            {
                var row = Activator.CreateInstance<T>();
                for (var i = 0; i < targets.Length; i++)
                {
                    if (targets[i] is { } property)
                        property.SetValue(row, SugarValues.FromDb(reader.GetValue(i), property.PropertyType));
                }
                rows.Add(row);
            }
            return rows;
        });

    /// <summary>Runs work atomically inside this client's (possibly joined) transaction.</summary>
    internal TResult InTran<TResult>(Func<TResult> work)
    {
        BeginTran();
        try
        {
            var result = work();
            CommitTran();
            return result;
        }
        catch
        {
            RollbackTran();
            throw;
        }
    }

    private SqliteConnection Open()
    {
        // This stub runs only on SQLite and throws for any other DbType, whereas SqlSugar itself
        // works with many databases such as SQL Server and MySQL.
        if (_config.DbType != DbType.Sqlite)
            throw new NotSupportedException(
                $"This SqlSugar stand-in supports only Sqlite; DbType.{_config.DbType} is not supported.");
        _connection ??= new SqliteConnection(_config.ConnectionString);
        if (_connection.State != ConnectionState.Open)
            _connection.Open();

        var ambient = System.Transactions.Transaction.Current;
        if (ambient != null && _tran == null && !ambient.Equals(_ambient))
        {
            var tran = _connection.BeginTransaction();
            try
            {
                ambient.EnlistVolatile(new AmbientEnlistment(this, tran), EnlistmentOptions.None);
            }
            catch
            {
                tran.Dispose();
                throw;
            }
            _tran = tran;
            _ambient = ambient;
            _depth = 0;
        }
        return _connection;
    }

    private void EndAmbient(SqliteTransaction tran, bool commit)
    {
        try
        {
            if (ReferenceEquals(_tran, tran))
            {
                if (commit) tran.Commit();
                else tran.Rollback();
            }
        }
        finally
        {
            if (ReferenceEquals(_tran, tran))
                _tran = null;
            tran.Dispose();
            _ambient = null;
            _depth = 0;
            CloseIfAuto();
        }
    }

    private void CloseIfAuto()
    {
        if (_config.IsAutoCloseConnection && _tran == null && _connection?.State == ConnectionState.Open)
            _connection.Close();
    }

    internal void Close()
    {
        _tran?.Dispose();
        _tran = null;
        _ambient = null;
        _depth = 0;
        _connection?.Dispose();
        _connection = null;
    }

    /// <summary>Commits or rolls back the SQLite transaction when the ambient transaction ends.</summary>
    private sealed class AmbientEnlistment(AdoProvider ado, SqliteTransaction tran) : IEnlistmentNotification
    {
        public void Prepare(PreparingEnlistment preparingEnlistment) => preparingEnlistment.Prepared();

        public void Commit(Enlistment enlistment) => End(enlistment, true);

        public void Rollback(Enlistment enlistment) => End(enlistment, false);

        public void InDoubt(Enlistment enlistment) => End(enlistment, false);

        private void End(Enlistment enlistment, bool commit)
        {
            try { ado.EndAmbient(tran, commit); }
            finally { enlistment.Done(); }
        }
    }
}
