/*
 * Brings database tables in line with entity classes through SqlSugar CodeFirst. Initialize
 * optionally creates the database and then checks the connection. It narrows the given types with
 * FilterEntityTypes, optionally drops unchanged ones by fingerprint, orders the rest with
 * OrderByPriority and syncs each one with InitializeTable, collecting the outcomes in a
 * CodeFirstResult. GetTableName supplies the name used for filtering, backups, logs and the result
 * lists. A failure on one table is recorded and aborts the run only when StopOnError is set, in
 * which case the caller gets a CodeFirstException instead of a result.
 */
using System.Reflection;
using SyleZo.Core.Logging;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using SqlSugar;

namespace SyleZo.Core.Data.CodeFirst;

/// <summary>
/// CodeFirst 表结构初始化器
/// 根据实体类型自动创建或更新数据库表结构
/// </summary>
public partial class CodeFirstInitializer
{
    private readonly ISqlSugarClient _db;
    private readonly CodeFirstOptions _options;
    private readonly IHostEnvironment _environment;
    private readonly ICodeFirstFingerprint _fingerprint;

    /// <summary>
    /// 执行 CodeFirst 表结构初始化
    /// </summary>
    /// <param name="entityTypes">实体类型集合</param>
    /// <returns>初始化结果</returns>
    public CodeFirstResult Initialize(params Type[] entityTypes)
    {
        // Success starts as false and the skipped paths never set it, so callers should read
        // Skipped before Success.
        var result = new CodeFirstResult();
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        Log.Information<CodeFirstInitializer>("[CodeFirst] 配置: Enabled={Enabled}, CreateDatabase={CreateDatabase}, DiffUpdate={DiffUpdate}, EnableFingerprintCache={EnableFingerprintCache}, ForceFullSync={ForceFullSync}",
                 _options.Enabled, _options.CreateDatabase, _options.DiffUpdate, _options.EnableFingerprintCache, _options.ForceFullSync);
        Log.Information<CodeFirstInitializer>("[CodeFirst] 环境: {Environment}, 实体数量: {EntityCount}",
                 _environment.EnvironmentName, entityTypes.Length);

        // 检查是否启用
        if (!_options.Enabled)
        {
            // This early return and the one for an empty input sit before the try block. The
            // finally never runs for them, so ElapsedMilliseconds stays 0.
            Log.Warning<CodeFirstInitializer>("[CodeFirst] 已禁用，跳过表初始化 - 如需启用请设置 Database:CodeFirst:Enabled=true");
            result.Skipped = true;
            result.Message = "CodeFirst 已在配置中禁用";
            return result;
        }

        if (entityTypes.Length == 0)
        {
            Log.Warning<CodeFirstInitializer>("[CodeFirst] 未传入任何实体类型，跳过初始化");
            result.Skipped = true;
            result.Message = "未传入任何实体类型";
            return result;
        }

        try
        {
            // 创建数据库（如果配置启用）
            if (_options.CreateDatabase)
            {
                Log.Debug<CodeFirstInitializer>("[CodeFirst] 正在创建数据库（如果不存在）...");
                // The database is created before the connection test, because the test query would
                // fail against a database that does not exist yet.
                _db.DbMaintenance.CreateDatabase();
                Log.Information<CodeFirstInitializer>("[CodeFirst] 数据库创建/检查完成");
            }

            // 测试数据库连接
            Log.Debug<CodeFirstInitializer>("[CodeFirst] 正在验证数据库连接...");
            // A failed test returns a result with Success false instead of throwing. The return
            // passes through the finally block, so the elapsed time is still recorded.
            if (!TestDatabaseConnection())
            {
                var message = "数据库连接失败，无法执行 CodeFirst 初始化";
                Log.Error<CodeFirstInitializer>("[CodeFirst] {Message}", message);
                result.Success = false;
                result.Message = message;
                result.Errors.Add(message);
                return result;
            }

            Log.Debug<CodeFirstInitializer>("[CodeFirst] 数据库连接成功");

            // 过滤实体类型 - 使用 ToList() 避免多次迭代
            var filteredEntities = FilterEntityTypes(entityTypes).ToList();
            Log.Debug<CodeFirstInitializer>("[CodeFirst] 过滤后剩余 {Count} 个实体类型待初始化", filteredEntities.Count);

            if (filteredEntities.Count == 0)
            {
                Log.Warning<CodeFirstInitializer>("[CodeFirst] 所有实体类型均被过滤，无需初始化");
                result.Skipped = true;
                result.Message = "所有实体类型均被过滤，无需初始化";
                return result;
            }

            // ── 指纹对比：只处理结构变化的实体（公司级优化） ──
            Dictionary<string, string>? newFingerprints = null;
            List<Type> entitiesToSync;

            // Fingerprint filtering runs only when the cache is enabled and ForceFullSync is off.
            // On every other path newFingerprints stays null, so nothing is written to the cache
            // after the sync.
            if (_options.EnableFingerprintCache && !_options.ForceFullSync)
            {
                Log.Debug<CodeFirstInitializer>("[CodeFirst] 启用指纹缓存，开始对比...");
                if (_fingerprint.EnsureCacheTable(_db))
                {
                    var cachedFingerprints = _fingerprint.LoadCachedFingerprints(_db);
                    var (changedEntities, newFp) = _fingerprint.FilterChangedEntities(filteredEntities, cachedFingerprints);
                    entitiesToSync = changedEntities;
                    newFingerprints = newFp;
                    Log.Information<CodeFirstInitializer>("[CodeFirst] 指纹过滤: {Total} 个实体，需同步 {Changed} 个",
                             filteredEntities.Count, entitiesToSync.Count);
                }
                else
                {
                    Log.Warning<CodeFirstInitializer>("[CodeFirst] 指纹缓存表创建失败，降级为全量同步");
                    entitiesToSync = filteredEntities;
                }
            }
            else
            {
                entitiesToSync = filteredEntities;
                if (_options.ForceFullSync)
                    Log.Information<CodeFirstInitializer>("[CodeFirst] 强制全量同步模式已启用");
            }

            // filteredEntities was already checked to be non-empty, so this list can only be empty
            // after fingerprint filtering.
            if (entitiesToSync.Count == 0)
            {
                Log.Information<CodeFirstInitializer>("[CodeFirst] 所有实体指纹均无变化，跳过初始化");
                result.Skipped = true;
                result.Message = "所有实体指纹均无变化，跳过初始化";
                return result;
            }

            // 按优先级排序实体类型
            var sortedEntities = OrderByPriority(entitiesToSync.ToArray()).ToArray();
            Log.Debug<CodeFirstInitializer>("[CodeFirst] 待初始化的表:");
            foreach (var entity in sortedEntities)
            {
                Log.Debug<CodeFirstInitializer>("  - {TableName} ({EntityName})", GetTableName(entity), entity.Name);
            }

            Log.Information<CodeFirstInitializer>("[CodeFirst] 开始初始化表...");

            // 逐个初始化表
            foreach (var entityType in sortedEntities)
            {
                var tableName = GetTableName(entityType);
                // Each table has its own try block, so one failure does not stop the remaining
                // tables unless StopOnError is set.
                try
                {
                    InitializeTable(entityType);
                    result.InitializedTables.Add(tableName);
                    Log.Information<CodeFirstInitializer>("[CodeFirst] 表 {TableName} 初始化成功", tableName);
                }
                catch (System.Data.Common.DbException dbEx)
                {
                    result.FailedTables.Add(tableName);
                    result.Errors.Add($"{tableName}: {dbEx.Message}");
                    Log.Error<CodeFirstInitializer>("[CodeFirst] 表 {TableName} 初始化失败 - 数据库错误: {Error}", tableName, dbEx.Message);

                    if (_options.StopOnError)
                    {
                        // The outer handler rethrows this CodeFirstException unchanged, so the
                        // caller gets the exception and not the partly filled result. The finally
                        // block still logs the timing.
                        throw new CodeFirstException($"表 {tableName} 初始化失败 - 数据库错误", dbEx);
                    }
                }
                catch (InvalidOperationException opEx)
                {
                    result.FailedTables.Add(tableName);
                    result.Errors.Add($"{tableName}: {opEx.Message}");
                    Log.Error<CodeFirstInitializer>("[CodeFirst] 表 {TableName} 初始化失败 - 操作异常: {Error}", tableName, opEx.Message);

                    if (_options.StopOnError)
                    {
                        throw new CodeFirstException($"表 {tableName} 初始化失败 - 操作异常", opEx);
                    }
                }
                catch (Exception ex)
                {
                    result.FailedTables.Add(tableName);
                    result.Errors.Add($"{tableName}: {ex.Message}");
                    Log.Error<CodeFirstInitializer>("[CodeFirst] 表 {TableName} 初始化失败 - 未预期异常: {Error}", tableName, ex.Message);

                    if (_options.StopOnError)
                    {
                        throw new CodeFirstException($"表 {tableName} 初始化失败", ex);
                    }
                }
            }

            // Success means that no table failed. Example: with two tables synced and one failed,
            // Success is false and the message reports 2 succeeded and 1 failed.
            result.Success = result.FailedTables.Count == 0;
            result.Message = result.Success
                ? $"成功初始化 {result.InitializedTables.Count} 个表"
                : $"初始化完成，{result.InitializedTables.Count} 个成功，{result.FailedTables.Count} 个失败";

            // ── 保存指纹缓存 ──
            if (result.Success && newFingerprints is { Count: > 0 })
            {
                // Fingerprints are saved only when every table succeeded. After any failure, all
                // changed entities, including those that synced, are compared again on the next
                // run.
                _fingerprint.SaveFingerprints(_db, newFingerprints);
            }
        }
        catch (CodeFirstException)
        {
            throw;
        }
        catch (System.Data.Common.DbException dbEx)
        {
            // These handlers catch failures outside the per-table loop, such as CreateDatabase.
            // They turn the failure into a result with Success false and the full exception text
            // in Errors.
            Log.Error<CodeFirstInitializer>("[CodeFirst] 初始化过程发生数据库异常: {Error}", dbEx.Message);
            result.Success = false;
            result.Message = $"数据库异常: {dbEx.Message}";
            result.Errors.Add(dbEx.ToString());
        }
        catch (InvalidOperationException opEx)
        {
            Log.Error<CodeFirstInitializer>("[CodeFirst] 初始化过程发生配置或操作异常: {Error}", opEx.Message);
            result.Success = false;
            result.Message = $"配置或操作异常: {opEx.Message}";
            result.Errors.Add(opEx.ToString());
        }
        catch (Exception ex)
        {
            Log.Error<CodeFirstInitializer>("[CodeFirst] 初始化过程发生未预期异常: {Error}", ex.Message);
            result.Success = false;
            result.Message = ex.Message;
            result.Errors.Add(ex.ToString());
        }
        finally
        {
            stopwatch.Stop();
            result.ElapsedMilliseconds = stopwatch.ElapsedMilliseconds;
            Log.Information<CodeFirstInitializer>("[CodeFirst] 初始化完成: {Message}, 耗时 {Elapsed}ms",
                     result.Message, stopwatch.ElapsedMilliseconds);
        }

        return result;
    }

    /// <summary>
    /// 测试数据库连接
    /// </summary>
    private bool TestDatabaseConnection()
    {
        try
        {
            // A trivial query serves as the connectivity check. Both handlers log the error and
            // return false, so this method never throws.
            _db.Ado.ExecuteCommand("SELECT 1");
            return true;
        }
        catch (System.Data.Common.DbException dbEx)
        {
            Log.Error<CodeFirstInitializer>("[CodeFirst] 数据库连接测试失败 - 数据库错误: {Error}", dbEx.Message);
            return false;
        }
        catch (Exception ex)
        {
            Log.Error<CodeFirstInitializer>("[CodeFirst] 数据库连接测试失败: {Error}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 过滤实体类型
    /// </summary>
    private IEnumerable<Type> FilterEntityTypes(Type[] entityTypes)
    {
        // The filters run in this order, and the first one that matches skips the type:
        // OnlyTables, IgnoreTables, the ignore attribute, then the environment attribute. Table
        // name and environment comparisons ignore case. Example: OnlyTables ["user"] together with
        // IgnoreTables ["User"] skips the user table, because the blacklist still applies to
        // whitelisted names.
        foreach (var entityType in entityTypes)
        {
            var tableName = GetTableName(entityType);

            // 白名单模式：只处理指定的表
            if (_options.OnlyTables.Count > 0 &&
                !_options.OnlyTables.Contains(tableName, StringComparer.OrdinalIgnoreCase))
            {
                Log.Debug<CodeFirstInitializer>("[CodeFirst] 跳过 {TableName}：不在 OnlyTables 列表中", tableName);
                continue;
            }

            // 黑名单模式：跳过指定的表
            if (_options.IgnoreTables.Contains(tableName, StringComparer.OrdinalIgnoreCase))
            {
                Log.Debug<CodeFirstInitializer>("[CodeFirst] 跳过 {TableName}：在 IgnoreTables 列表中", tableName);
                continue;
            }

            // 检查特性忽略
            if (_options.RespectIgnoreAttribute)
            {
                // [IgnoreCodeFirst] is honoured only when RespectIgnoreAttribute is on. The
                // environment check below always applies.
                var ignoreAttr = entityType.GetCustomAttribute<IgnoreCodeFirstAttribute>();
                if (ignoreAttr != null)
                {
                    Log.Debug<CodeFirstInitializer>("[CodeFirst] 跳过 {TableName}：标记了 [IgnoreCodeFirst]，原因：{Reason}",
                             tableName, ignoreAttr.Reason ?? "未指定");
                    continue;
                }
            }

            // 检查环境限制
            var envAttr = entityType.GetCustomAttribute<CodeFirstEnvironmentAttribute>();
            // An attribute with no environments listed matches no environment, so that entity is
            // always skipped. Entities without the attribute are synced in every environment.
            if (envAttr != null && !envAttr.AllowedEnvironments.Contains(_environment.EnvironmentName, StringComparer.OrdinalIgnoreCase))
            {
                Log.Debug<CodeFirstInitializer>("[CodeFirst] 跳过 {TableName}：当前环境 {Env} 不在允许列表中",
                         tableName, _environment.EnvironmentName);
                continue;
            }

            yield return entityType;
        }
    }

    /// <summary>
    /// 按优先级排序实体类型
    /// </summary>
    private IEnumerable<Type> OrderByPriority(Type[] types)
    {
        // A missing attribute gives the same weight as the attribute's default, 100. OrderBy is
        // stable, so ties keep the input order. Example: [A without the attribute, B with Order
        // 10, C with Order 100] sync as B, A, C.
        return types.OrderBy(t => t.GetCustomAttribute<CodeFirstOrderAttribute>()?.Order ?? 100);
    }

    /// <summary>
    /// 初始化单个表
    /// </summary>
    private void InitializeTable(Type entityType)
    {
        var tableName = GetTableName(entityType);

        // 备份现有表（如果启用）
        if (_options.BackupTable && _db.DbMaintenance.IsAnyTable(tableName, true))
        {
            // A backup is made only when the table already exists. The backup name is the table
            // name plus _bak_ and a local timestamp to the second.
            var backupName = $"{tableName}_bak_{DateTime.Now:yyyyMMddHHmmss}";
            Log.Information<CodeFirstInitializer>("[CodeFirst] 备份表 {TableName} -> {BackupName}", tableName, backupName);
            // The copy is taken before InitTables changes the schema, so the backup keeps the old
            // structure and rows.
            _db.Ado.ExecuteCommand($"CREATE TABLE \"{backupName}\" AS SELECT * FROM \"{tableName}\"");
        }

        // 检查是否为分表实体
        var splitAttr = entityType.GetCustomAttribute<SplitTableAttribute>();

        if (splitAttr != null)
        {
            // 分表实体：同步分表结构（SqlSugar 会扫描数据库中已存在的分表进行 schema 同步）
            Log.Debug<CodeFirstInitializer>("[CodeFirst] [分表] {TableName} - SplitType: {SplitType}",
                     tableName, splitAttr.SplitType);
            // SetStringDefaultLength(200) applies on both paths. SplitTables makes SqlSugar sync
            // the split tables instead of a single table.
            _db.CodeFirst.SetStringDefaultLength(200).SplitTables().InitTables(entityType);
        }
        else
        {
            // 普通表同步
            _db.CodeFirst.SetStringDefaultLength(200).InitTables(entityType);
        }
    }

    /// <summary>
    /// 获取实体对应的数据库表名
    /// </summary>
    private string GetTableName(Type entityType)
    {
        // 优先从 SugarTable 特性获取表名
        var tableAttr = entityType.GetCustomAttribute<SugarTable>();
        // Example: a class named UserInfo without SugarTable maps to "userinfo", while
        // [SugarTable("sys_user")] maps it to "sys_user".
        if (tableAttr?.TableName != null)
        {
            return tableAttr.TableName;
        }

        // 否则使用类名小写
        return entityType.Name.ToLower();
    }
}

/// <summary>
/// CodeFirst 初始化结果
/// </summary>
public class CodeFirstResult
{
    /// <summary>
    /// 是否成功
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// 是否跳过初始化
    /// </summary>
    public bool Skipped { get; set; }

    /// <summary>
    /// 结果消息
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// 已初始化的表列表
    /// </summary>
    public List<string> InitializedTables { get; set; } = [];

    /// <summary>
    /// 失败的表列表
    /// </summary>
    public List<string> FailedTables { get; set; } = [];

    /// <summary>
    /// 错误信息列表
    /// </summary>
    public List<string> Errors { get; set; } = [];

    /// <summary>
    /// 执行耗时（毫秒）
    /// </summary>
    public long ElapsedMilliseconds { get; set; }
}

/// <summary>
/// CodeFirst 异常
/// </summary>
public class CodeFirstException : SyleZo.Core.Data.Exceptions.DataException
{
    /// <summary>
    /// Both constructors tag the exception with the CodeFirstFailed database error code.
    /// </summary>
    public CodeFirstException(string message) : base(Core.Exceptions.DatabaseErrorCode.CodeFirstFailed, message)
    {
    }

    public CodeFirstException(string message, Exception innerException) : base(Core.Exceptions.DatabaseErrorCode.CodeFirstFailed, message, innerException)
    {
    }
}
